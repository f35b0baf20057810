using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BentoBox
{
    internal sealed partial class BentoForm : Form
    {
        // ── Site smart loading ──────────────────────────────────

        /// <summary>Adds a site to the disabled-sites list, persists it, and converts any of its pages
        /// already in a web box into Chrome/Edge boxes. Pages already in a smart browser are untouched.</summary>
        private void DisableSmartLoadingForSite(string url)
        {
            string? host = SmartLoading.NormalizeEntry(url);
            if (host == null) return;
            _settings.SmartLoadingOff = SmartLoading.Add(_settings.SmartLoadingOff, host);
            _settings.Save();
            // Iterate over copies, because ConvertToChrome can change both the box list and each
            // box's tabs while the loop runs.
            foreach (Slot s in _slots.ToList())
            foreach (BoxTab t in s.Tabs.Items.ToList())
            {
                WebSlot? w = t.Web;
                // Only web-box pages whose URL now matches the disabled list are converted; tabs
                // already docked in a browser have no Web and are skipped.
                if (w == null || !SmartOff(w.Url)) continue;
                string? tabSite = NormalizeUrl(w.Url);
                // A tab whose URL can't be normalized stays a web box instead of being converted
                // with no target.
                if (tabSite != null) ConvertToChrome(s, t, tabSite);
            }
            var (browser, _) = SmartBrowser();
            ShowStatus(browser == SmartLoading.Browser.None
                ? host + ": smart loading off, but no Chrome or Edge was found."
                : host + " now opens in " + SmartLoading.BrowserName(browser) + ", docked in its box.", 5000);
        }

        /// <summary>Removes a host from the disabled-sites list. Pages already in a smart browser stay
        /// where they are (un-converting them would mean discarding their logged-in profile).</summary>
        private void RemoveSmartLoadingSite(string host)
        {
            _settings.SmartLoadingOff = SmartLoading.Remove(_settings.SmartLoadingOff, host);
            _settings.Save();
            ShowStatus(host + " opens in web boxes again (pages already in Chrome stay there).", 4000);
        }

        /// <summary>A web tab's page needed a protected-media key system it can't provide. Offers to
        /// turn smart loading off for the site. Fires once per site per session, never for a site
        /// that's already smart.</summary>
        private void OfferSmartOffAfterDrm(BoxTab tab, string keySystem)
        {
            if (IsDisposed || _closing || tab.Web is not { } wv) return;
            string? host = SmartLoading.HostOf(wv.Url);
            // s_drmOffered.Add returns false for a host already in the set, so the offer appears
            // at most once per host for as long as that set lives.
            if (host == null || SmartOff(wv.Url) || !s_drmOffered.Add(host)) return;
            // The tab may have left every box by the time the key-system failure is reported.
            Slot? slot = _slots.FirstOrDefault(x => x.Tabs.Contains(tab));
            if (slot == null) return;
            Trail.Add("drm: " + keySystem + " unavailable on " + host);
            // Anchors the menu just inside the box's top-left corner, scaled for DPI.
            Point at = PointToScreen(new Point(slot.Bounds.X + Sc(12), slot.Bounds.Y + Sc(34)));
            OpenGlassMenu(() => new List<MenuRow>
            {
                MenuRow.Caption(host + " needs protected video (Widevine) that web boxes can't play"),
                MenuRow.Item("Disable smart loading for this site", () => DisableSmartLoading(slot, tab), "Opens it in your Chrome, docked here (logins, extensions)", true, false, true),
                MenuRow.Item("Open in browser", () => WebSlot.OpenExternal(wv.Url), "A separate browser window"),
                MenuRow.Item("Not now", () => { }),
            }, null, at, 340, 0);
        }

        private void AddSmartLoadingRows(List<MenuRow> rows)
        {
            var (b, _) = SmartBrowser();
            string how = b switch
            {
                SmartLoading.Browser.Chrome => "they open in Google Chrome, docked",
                SmartLoading.Browser.Edge => "Chrome isn't installed: they open in Microsoft Edge, docked",
                _ => "neither Chrome nor Edge found: they open in web boxes",
            };
            List<string> off = SmartLoading.Normalize(_settings.SmartLoadingOff);
            rows.Add(MenuRow.Label("Smart loading off", true));
            // With no sites listed, the browser-detection text would say nothing useful, so a hint
            // is shown instead.
            rows.Add(MenuRow.Caption(off.Count == 0 ? "No sites. Right-click a web tab › Disable smart loading." : how));
            foreach (string host in off)
            {
                rows.Add(MenuRow.ChipRow(host, new[] { new Chip("Remove", () => RemoveSmartLoadingSite(host), true, true) }));
            }
        }

        // ── Snip swap (keep captures deliberate) ────────────────

        /// <summary>Installs the global keyboard hook plus the timer that answers screen-clipping
        /// tools: the instant Win+Shift+S or PrintScreen goes down, capture exclusion flips to WDA_NONE
        /// and the blur freezes until the overlay closes, times out, or 60 s pass. One hook serves
        /// every window and is removed with the last one.</summary>
        private void InstallSnipHook()
        {
            // The Tick handler is attached once per form; reinstalling must not stack duplicate
            // handlers.
            if (!_snipTimerHooked) { _snipTimerHooked = true; _snipTimer.Tick += (_, _) => SnipTick(); }
            // The hook handle is shared by all forms, so a second form reuses the existing hook.
            if (_kbHook != IntPtr.Zero) return;
            // The delegate is kept in a field so the garbage collector can't reclaim it while
            // Windows still holds a pointer to it.
            _kbProc = KeyboardHook;
            _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, GetModuleHandle(null), 0);
            Trail.Add(_kbHook != IntPtr.Zero ? "snip swap: keyboard hook installed"
                : $"snip swap: keyboard hook FAILED (error {Marshal.GetLastWin32Error()})");
        }

        private void RemoveSnipHook()
        {
            _snipTimer.Stop();
            _snipSwap = false;
            // The shared hook is removed only when no other live, non-closing form still needs it.
            if (!WorkspaceManager.Forms.Any(f => !ReferenceEquals(f, this) && !f.IsDisposed && !f._closing)
                && _kbHook != IntPtr.Zero) { UnhookWindowsHookEx(_kbHook); _kbHook = IntPtr.Zero; }
        }

        /// <summary>System-wide key-down watcher, called on the UI thread for every key anywhere on
        /// Windows. We only react to Snipping Tool triggers and always pass the key straight through.</summary>
        private static nint KeyboardHook(int nCode, nint wParam, nint lParam)
        {
            // A negative code must be passed on without processing.
            if (nCode >= 0)
            {
                int msg = (int)wParam;
                if (msg == WM_KEYDOWN_LL || msg == WM_SYSKEYDOWN_LL)
                {
                    // The first field of the low-level keyboard structure is the virtual-key code.
                    int vk = Marshal.ReadInt32(lParam);
                    string? kind = null;
                    if (vk == VK_SNAPSHOT) kind = "PrintScreen";
                    else if (vk == VK_S && (GetAsyncKeyState(Vk.Shift) & 0x8000) != 0
                        && ((GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 || (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0))
                        kind = "Win+Shift+S";
                    if (kind != null)
                        foreach (var f in WorkspaceManager.Forms)
                            if (!f.IsDisposed && !f._closing && f._affinityOk && !f._snipSwap && f._settings.SnipSwap)
                                f.BeginSnipSwap(kind);
                }
            }
            // Always forwards the key; this hook observes and never swallows input.
            return CallNextHookEx(_kbHook, nCode, wParam, lParam);
        }

        /// <summary>Applies a display-affinity value to the form and every native web host (children may
        /// inherit WDA_MONITOR independently, so each gets set explicitly).</summary>
        private void SetCaptureAffinity(uint aff)
        {
            Native.SetWindowDisplayAffinity(Handle, aff);
            foreach (WebSlot w in WebTabs())
            {
                WebHost host = w.Host;
                if (host != null && !host.IsDisposed && host.IsHandleCreated)
                    Native.SetWindowDisplayAffinity(host.Handle, aff);
            }
        }

        /// <summary>Drops capture exclusion and freezes the blur the instant a screenshot attempt is seen,
        /// so the box itself fills the clipping overlay Windows draws over the live desktop.</summary>
        private void BeginSnipSwap(string kind)
        {
            if (IsDisposed || !IsHandleCreated) return;
            _snipSwap = true;
            _snipKind = kind;
            _snipStart = Environment.TickCount64;
            _snipGoneAt = 0;
            _snipOverlaySeen = false;
            // Runs inside the hook call so the affinity change is applied before the clipping
            // overlay captures the screen.
            SetCaptureAffinity(0);            // the form AND its children, synchronously, before the overlay draws
            _blurTimer.Stop();
            _blurKick.Stop();                 // cancel a deferred pending capture
            // BeginInvoke: let the posted affinity message run even if the overlay is already up.
            BeginInvoke(() =>
            {
                Trail.Add("snip swap: " + kind + " -> display affinity WDA_NONE (box capturable), blur frozen");
                // A blur bitmap that already exists is kept as the frozen frame; one is rendered
                // only when none exists.
                if (_blurBmp == null) RenderLayered();     // freeze the current frame once
                _snipTimer.Start();
            });
        }

        /// <summary>UI thread, while armed. Restores protection when the clipping UI is seen and then
        /// gone, or as a safety valve (no overlay within 10 s, PrintScreen without an overlay after
        /// 1.5 s, 60 s cap).</summary>
        private void SnipTick()
        {
            if (!_snipSwap) { _snipTimer.Stop(); return; }
            // TickCount64 doesn't wrap, so the differences below stay valid over long sessions.
            long now = Environment.TickCount64, ms = now - _snipStart;
            string? overlay = SnipOverlay();
            // Each sighting clears the gone time, so the overlay must be absent continuously
            // before protection returns.
            if (overlay != null) { if (!_snipOverlaySeen) Trail.Add($"snip swap: overlay seen ({overlay}) after {ms} ms"); _snipOverlaySeen = true; _snipGoneAt = 0; }
            else if (_snipOverlaySeen)
            {
                if (_snipGoneAt == 0) _snipGoneAt = now;
                // Requires 500 ms of continuous absence. If the overlay vanishes at 3000 ms, the
                // first tick at or after 3500 ms ends the swap.
                if (now - _snipGoneAt >= 500) { EndSnipSwap("overlay closed"); return; }
            }
            else
            {
                // PrintScreen can capture without showing any overlay, so it gets a much shorter
                // wait than Win+Shift+S.
                if (_snipKind == "PrintScreen" && ms >= 1500) { EndSnipSwap("PrintScreen, no overlay (1.5 s)"); return; }
                if (ms >= 10000) { EndSnipSwap("no overlay seen (10 s fallback)"); return; }
            }
            // The 60 s cap applies even while the overlay is still showing.
            if (ms >= 60000) EndSnipSwap("60 s cap");
        }

        /// <summary>Is the screen-clipping UI showing? Checked by process name (the clipping HOST is its
        /// own process), so we never restore while a capture is still being taken. A foreground window
        /// owned by SnippingTool only counts when it covers its whole screen, which rules out the small
        /// history and settings flyouts the Snipping Tool opens too.</summary>
        private string? SnipOverlay()
        {
            IntPtr fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero) return null;
            Native.GetWindowThreadProcessId(fg, out uint pid);
            if (!_procNames.TryGetValue(pid, out string? name))
            {
                // A process that has already exited gets an empty name, which counts as "not
                // clipping" and is cached too.
                try { using var p = Process.GetProcessById((int)pid); name = p.ProcessName; } catch { name = ""; }
                // Keeps the process-name cache small by clearing it whenever it grows past 64
                // entries.
                if (_procNames.Count > 64) _procNames.Clear();
                _procNames[pid] = name;
            }
            bool host = name.Equals("ScreenClippingHost", StringComparison.OrdinalIgnoreCase);
            bool tool = name.Equals("SnippingTool", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("ScreenSketch", StringComparison.OrdinalIgnoreCase);
            if (!host && !tool) return null;
            if (host) return name;     // the host with a foreground window is the overlay, nothing else
            // Tool-owned foreground: the overlay fills its whole screen; the small flyouts do not.
            if (!Native.GetWindowRect(fg, out Native.RECT r)) return null;
            IntPtr mon = Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST);
            // cbSize must be filled in before GetMonitorInfo will accept the structure.
            var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
            if (mon == IntPtr.Zero || !Native.GetMonitorInfo(mon, ref mi)) return null;
            // Uses <= and >= so a window that extends past its monitor's edges still counts as
            // covering it.
            bool full = r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
                        && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
            return full ? name + " (overlay)" : null;
        }

        /// <summary>UI thread. Protection and the frozen blur come back the moment the clip is taken.</summary>
        private void EndSnipSwap(string why, bool reapply = true)
        {
            // Safe to call repeatedly; only the first call after BeginSnipSwap does anything.
            if (!_snipSwap) return;
            _snipSwap = false;
            _snipTimer.Stop();
            long ms = Environment.TickCount64 - _snipStart;
            _snipLast = $"{_snipKind} at {DateTime.Now:HH:mm:ss}, restored after {ms} ms ({why})";
            Trail.Add("snip swap: restored blur + capture exclusion: " + why + $" after {ms} ms");
            // Callers pass reapply=false to stop the swap without restoring affinity.
            if (reapply && !IsDisposed) ApplyAffinity();
        }

        private string SnipInfo() =>
            $"snip swap: hook {(_kbHook != IntPtr.Zero ? "installed" : "NOT installed")}; " +
            (_snipSwap ? $"ACTIVE ({_snipKind}, {Environment.TickCount64 - _snipStart} ms, overlay seen {_snipOverlaySeen})" : "idle") +
            $"; last: {_snipLast}";

        // ── Tab drag (mouse button 1) ───────────────────────────

        /// <summary>True while a tab is being dragged (as opposed to merely pressed).</summary>
        private bool TabDragging => _tabPress is { Dragging: true };

        /// <summary>The tab at a point: (box, tab index), or null if the point isn't on one. Prefers the
        /// drawn tab bar; boxes still without one match the remembered title strip. Header buttons
        /// never start a drag. includeClose lets middle-click close the tab at the cursor instead of
        /// requiring the box's active tab.</summary>
        private (Slot box, int tab, bool singleTitle)? TabAt(Point p, bool includeClose = false)
        {
            int si = SlotAt(p);
            if (si < 0) return null;
            Slot s = _slots[si];
            if (!s.Occupied || !s.Header.Contains(p)) return null;
            var (bi, onClose, hidden) = HeaderHit(s, p);
            // Hidden tabs never hit. The close button hits only when includeClose is set.
            if (hidden || (onClose && !includeClose)) return null;
            if (bi >= 0) return (s, bi, false);
            // Fallback for a box drawn with a title strip instead of pills. Only the first 170 px
            // (scaled) of the title act as its active tab.
            if (s.TabPills.Count == 0 && !s.TitleArea.IsEmpty && s.Tabs.ActiveIndex >= 0)
            {
                var title = new Rectangle(s.TitleArea.X, s.TitleArea.Y,
                    Math.Min(s.TitleArea.Width, Sc(170)), s.TitleArea.Height);
                if (title.Contains(p)) return (s, s.Tabs.ActiveIndex, true);
            }
            return null;
        }

        private bool BeginMiddleTab(MouseEventArgs e)
        {
            var hit = TabAt(e.Location, true);
            if (!hit.HasValue) return false;
            (Slot box, int idx, bool singleTitle) = hit.Value;
            _midTab = new MidTabPress
            {
                Box = box, Tab = box.Tabs[idx],
                Start = e.Location, StartScreen = Cursor.Position,
                AllowMove = singleTitle,
            };
            Capture = true;
            return true;
        }

        private void UpdateMiddleTab(Point p)
        {
            MidTabPress m = _midTab;
            if (!m.AllowMove) return;
            // The window is moved only when it isn't maximized or minimized, and only after the
            // drag threshold is passed.
            if (WindowState != FormWindowState.Normal || !TabDragMath.PastThreshold(m.Start, p)) return;
            // Clearing the press means the later release is treated as a window drag and won't
            // close a tab.
            _midTab = null;
            _midDrag = true;
            _midStartCursor = m.StartScreen;
            _midStartLocation = Location;
            Capture = true;
            Cursor = Cursors.SizeAll;
        }

        private void EndMiddleTab(Point p, bool commit)
        {
            MidTabPress m = _midTab;
            _midTab = null;
            if (m == null) return;
            if (Capture) Capture = false;
            // The box may have been removed while the button was held.
            if (!commit || !_slots.Contains(m.Box)) return;
            var hit = TabAt(p, true);
            // Closes only if the release lands on the same tab of the same box that was pressed;
            // releasing elsewhere cancels.
            if (hit is not { box: var s, tab: var idx } || s != m.Box || s.Tabs[idx] != m.Tab) return;
            Trail.Add($"middle-click: closing tab {idx + 1}/{s.Tabs.Count} of box {s.Index}");
            CloseOrUndockTab(s.Index, idx);
            DoLayout();
            Invalidate();
        }

        private bool BeginTabPress(Point p)
        {
            var hit = TabAt(p);
            if (!hit.HasValue) return false;
            (Slot box, int idx, bool singleTitle) = hit.Value;
            _tabPress = new TabPress { Box = box, Tab = box.Tabs[idx], Start = p, Cur = p,
                                       SingleTitle = singleTitle };
            Capture = true;
            return true;
        }

        private void UpdateTabPress(Point p)
        {
            TabPress m = _tabPress;
            // The dragged tab or its box vanished mid-drag, so the drag is dropped.
            if (!_slots.Contains(m.Box) || !m.Box.Tabs.Contains(m.Tab)) { CancelTabDrag(); return; }
            // Esc cancels a drag mid-flight; press-only (no 6 px move yet) just stays put.
            if (m.Dragging && (AsyncKey(VK_ESCAPE) & 0x8000) != 0) { CancelTabDrag(); return; }
            if (!m.Dragging)
            {
                if (!TabDragMath.PastThreshold(m.Start, p)) return;
                m.Dragging = true;
                UpdateWebTip(-1, -1);
                Trail.Add($"tab drag: '{Shorten(m.Tab.Title)}' from box {m.Box.Index}");
            }
            m.Cur = p;
            // Snapshot of the old target so the trail logs only when what's under the pointer
            // changes.
            var prevTarget = (m.Target, m.TargetFull, m.Insert, m.SplitArea);
            int slot = SlotAt(p);
            m.Target = null;
            m.TargetFull = false;
            m.Insert = -1;
            // Split is tested first; in swap mode the body of a box never offers a split.
            if (!m.SwapBoxes && UpdateTabSplit(m, slot, p))
            {
                Cursor = Cursors.SizeAll;
                if ((m.Target, m.TargetFull, m.Insert, m.SplitArea) != prevTarget)
                    Trail.Add($"tab drag: split box {m.SplitBox.Index} {(m.SplitOrient == SplitOrientation.Horizontal ? "side by side" : "stacked")}, new box {(m.SplitNewFirst ? "first" : "second")}");
                Invalidate();
                return;
            }
            if (m.SwapBoxes)
            {
                if (slot >= 0 && _slots[slot] != m.Box) m.Target = _slots[slot];
            }
            else if (slot >= 0 && _slots[slot] != m.Box)
            {
                m.Target = _slots[slot];
                m.TargetFull = m.Target.Tabs.Full;
            }
            else if (slot >= 0 && !m.SingleTitle && m.Box.TabPills.Count == m.Box.Tabs.Count
                     && p.Y < m.Box.Header.Bottom + Sc(28))
                m.Insert = TabDragMath.InsertionSlot(m.Box.TabPills, p.X);
            // The No cursor means a release here does nothing.
            Cursor = m.TargetFull || (m.Target == null && m.Insert < 0) ? Cursors.No : Cursors.SizeAll;
            if ((m.Target, m.TargetFull, m.Insert, m.SplitArea)  != prevTarget)
                Trail.Add($"tab drag over {(m.Target == null
                    ? (m.Insert < 0 ? "nothing" : $"gap {m.Insert}")
                    : $"box {m.Target.Index}{(m.TargetFull ? " (full)" : "")}")}");
            Invalidate();
        }

        private bool UpdateTabSplit(TabPress m, int slot, Point p)
        {
            Slot s = slot >= 0 ? _slots[slot] : null;
            if (s == null || !s.Occupied || s.Hidden || !s.Content.Contains(p)
                || !_tree.CanSplit || _zoomSlot >= 0 || (s == m.Box && m.Box.Tabs.Count < 2))
            {
                m.SplitBox = null;
                m.SplitArea = Rectangle.Empty;
                m.Axis.Reset();
                return false;
            }
            // Entering a different box resets the anchor; the split direction is measured from
            // where the pointer entered that box.
            if (m.SplitBox != s)
            {
                m.SplitBox = s;
                m.SplitAnchor = p;
                m.Axis.Reset();
                m.SplitArea = Rectangle.Empty;
            }
            if (m.Axis.Update(p.X - m.SplitAnchor.X, p.Y - m.SplitAnchor.Y, Sc(10), SplitDeadZone) is not { } o)
            {
                m.SplitArea = Rectangle.Empty;
                // While no direction is chosen yet, another box's body keeps split mode with no
                // area, so a release there does nothing. Over the drag's own box, it falls back to
                // reordering.
                return s != m.Box;
            }
            Rectangle r = s.Bounds;
            // A box too small for one direction may still fit the other, so the other one is tried
            // before giving up.
            if (!TabSplit.Fits(r, o, Gap, MinBoxSize, SlotMinBounds(s)))
            {
                var other = o == SplitOrientation.Horizontal ? SplitOrientation.Vertical : SplitOrientation.Horizontal;
                if (!TabSplit.Fits(r, other, Gap, MinBoxSize, SlotMinBounds(s))) { m.SplitArea = Rectangle.Empty; return false; }
                o = other;
            }
            m.SplitOrient = o;
            m.SplitNewFirst = TabSplit.NewFirst(r, o, p);
            m.SplitArea = TabSplit.NewArea(r, o, m.SplitNewFirst, Gap);
            return true;
        }

        private bool EndTabPress(Point p)
        {
            TabPress m = _tabPress;
            if (m == null) return false;
            _tabPress = null;
            if (Capture) Capture = false;
            // Returning false lets the normal click handling run.
            if (!m.Dragging) return false;    // a press that never became a drag lets the normal click through
            Cursor = Cursors.Default;
            Invalidate();
            SyncDragPreview();
            // The release is consumed even when the box or tab disappeared during the drag.
            if (!_slots.Contains(m.Box) || !m.Box.Tabs.Contains(m.Tab)) return true;
            int from = m.Box.Tabs.IndexOf(m.Tab);
            if (m.SwapBoxes)
            {
                var t = m.Target;
                if (t != null && _slots.Contains(t)) SwapBoxes(m.Box, t);
                return true;
            }
            if (!m.SplitArea.IsEmpty && m.SplitBox is { } toSplit && _slots.Contains(toSplit))
            {
                // Open the new box first, then move the dragged tab into it.
                Slot child = SplitBoxNew(toSplit, m.SplitOrient, 0.5, m.SplitNewFirst);
                if (child != null)
                {
                    // Indexes are read again because creating the split box can renumber slots.
                    int srcBox = _slots.IndexOf(m.Box), srcTab = m.Box.Tabs.IndexOf(m.Tab);
                    if (srcBox >= 0 && srcTab >= 0 && child.Index >= 0) MoveTabToBox(srcBox, srcTab, child.Index);
                }
                return true;
            }
            if (m.Target is { } to && _slots.Contains(to))
            {
                // Fullness was recorded while hovering; the drop is refused here without moving
                // anything.
                if (m.TargetFull)
                {
                    ShowStatus("That box already has 6 tabs.", 3000);
                    Trail.Add("tab drag: target full, cancelled");
                    return true;
                }
                MoveTabToBox(m.Box.Index, from, to.Index);
            }
            else if (m.Insert >= 0)
                MoveTabWithin(m.Box.Index, from, TabDragMath.TargetIndex(from, m.Insert));
            return true;
        }

        private void CancelTabDrag()
        {
            TabPress m = _tabPress;
            _tabPress = null;
            if (m == null) return;
            if (Capture) Capture = false;
            Cursor = Cursors.Default;
            // A cancelled drag swallows the following mouse-up so it isn't treated as a click.
            _suppressClickUp = m.Dragging;
            if (m.Dragging) Trail.Add("tab drag cancelled");
            Invalidate();
            SyncDragPreview();
        }

        /// <summary>Reorders a tab within one box.</summary>
        private void MoveTabWithin(int slot, int from, int to)
        {
            if (slot < 0 || slot >= _slots.Count) return;
            Slot s = _slots[slot];
            BoxTab moved = from >= 0 && from < s.Tabs.Count ? s.Tabs[from] : null;
            if (moved == null) return;
            int landed = s.Tabs.MoveTab(from, to);
            if (landed < 0) return;
            _activeBoxIndex = slot;
            // A tab that wasn't active becomes active; if it already was, only the layout is
            // saved.
            if (s.ActiveTab != moved) ActivateTab(slot, landed);
            else SaveLayout(true);
            DoLayout();
            Invalidate();
            if (from != landed) Trail.Add($"box {slot}: tab moved {from + 1} -> {landed + 1}");
        }

        /// <summary>Moves a tab to a box that has room (the only cross-box move allowed). The visible
        /// tab hides in place and the target's previous one shows: no zoom, and both boxes end with a
        /// main tab. The moved docked window stacks above the remaining foreground.</summary>
        private void MoveTabToBox(int from, int index, int to)
        {
            if (from == to || from < 0 || to < 0 || from >= _slots.Count || to >= _slots.Count) return;
            Slot src = _slots[from], dst = _slots[to];
            if (index < 0 || index >= src.Tabs.Count) return;
            if (dst.Tabs.Full)
            {
                ShowAlert("That box already has 6 tabs.", 6000);
                RefitAll();
                return;
            }
            // Zoom is cleared before the transfer so both boxes are laid out at normal size.
            SetZoom(-1);
            // -1 appends the tab at the end of the target's tabs.
            var r = TabList<BoxTab>.Transfer(src.Tabs, index, dst.Tabs, -1);
            if (!r.Moved || r.Tab is not { } moved) return;
            // The target's previous main tab is hidden so the moved tab takes its place.
            if (r.TargetOldActive != null) HideTab(r.TargetOldActive);
            // The source shows a new main tab only if the moved tab was the visible one.
            if (r.SourceNewActive != null && r.WasActiveInSource) ShowTab(src, r.SourceNewActive);
            if (r.SourceEmptied) NoteBoxEmptied(src);
            if (_tipSlot == from || _tipSlot == to) UpdateWebTip(-1, -1);
            _activeBoxIndex = to;
            DoLayout();
            ShowTab(dst, moved);          // visibility before foreground changes
            PlaceWebViews();              // reposition before raising the docked child
            SaveLayout(true);
            DockStateChanged();
            RefitAll();
            DockedWindow mw = moved.Docked;
            // The moved docked window is raised. Otherwise the last focused window is restacked so
            // the stacking order stays consistent.
            if (mw != null) { _lastFocused = mw.Hwnd; StackDocked(mw.Hwnd); }
            else StackDocked(_lastFocused);
            Invalidate();
            Trail.Add($"moved tab '{Shorten(moved.Title)}' from box {from} to box {to} ({dst.Tabs.Count}/6)");
        }

        /// <summary>The box under a tab drag gets a glowing edge so it is clear what will be joined.
        /// A drag into a box's body shows where a split would open.</summary>
        private void DrawTabDrag(Graphics g)
        {
            TabPress m = _tabPress;
            if (m == null || !m.Dragging || !_slots.Contains(m.Box)) return;
            if (m.SwapBoxes) { DrawSwapDrag(g, m); return; }
            if (!m.SplitArea.IsEmpty && m.SplitBox != null)
            {
                using (GraphicsPath area = RoundedRect(m.SplitArea, SlotRadius)) // the body would open into a new box
                using (var fill = new SolidBrush(Pal.HeaderAccentA(48)))
                using (var ring = new Pen(Pal.HeaderAccentA(208), Math.Max(2f, Sc(2))))
                { g.FillPath(fill, area); g.DrawPath(ring, area); }
                string label = m.SplitOrient == SplitOrientation.Horizontal ? "Split side by side" : "Split stacked";
                // A temporary Slot carries only the split bounds so the hint pill sits over the
                // new area.
                DrawHintPill(g, new Slot { Bounds = m.SplitArea }, label, Pal.HeaderAccentA(232));
            }
            else if (m.Target is { Hidden: false } to)
            {
                if (m.TargetFull) DrawDropFull(g, to);
                else
                {
                    using (GraphicsPath path = RoundedRect(to.Bounds, SlotRadius))
                    {
                        using (var fill = new SolidBrush(Pal.HeaderAccentA(44)))
                        using (var ring = new Pen(Pal.HeaderAccentA(208), Math.Max(2f, Sc(2))))
                        {
                            g.FillPath(fill, path);
                            g.DrawPath(ring, path);
                        }
                    }
                    DrawHintPill(g, to, "Move tab here", Pal.HeaderAccentA(232));
                }
            }
            else if (m.Insert >= 0 && m.Box.TabPills.Count > 0)
            {
                int ix = TabDragMath.IndicatorX(m.Box.TabPills, m.Insert);
                Rectangle band = DragPreviewGeometry.InsertBar(ix, m.Box.TabPills[0], Math.Max(2, Sc(2.5)), Sc(3));
                int barTop = band.Y, barH = band.Height;
                using (GraphicsPath path = RoundedRect(band, Math.Max(2, Sc(2.5)) / 2))
                using (var b = new SolidBrush(Pal.HeaderAccentA(244))) g.FillPath(b, path);
                int cap = Sc(6);
                using (var b = new SolidBrush(Pal.HeaderAccentA(244)))
                { g.FillEllipse(b, ix - cap / 2, barTop - cap / 2, cap, cap);
                  g.FillEllipse(b, ix - cap / 2, barTop + barH - cap / 2, cap, cap); }
            }
            // A tab with no pill, such as a single-title box, gets a 120 px ghost centered on the
            // press point.
            int bi = m.Box.Tabs.IndexOf(m.Tab);
            Rectangle pill = DragPreviewGeometry.GhostPill(bi >= 0 && bi < m.Box.TabPills.Count
                ? m.Box.TabPills[bi]
                : new Rectangle(m.Start.X - Sc(60), m.Box.Header.Y + Sc(4), Sc(120), Sc(20)), m.Start, m.Cur, Sc(170));
            using (GraphicsPath path = RoundedRect(pill, pill.Height / 2))
            {
                using (var fill = new SolidBrush(Pal.HeaderAccentA(144))) g.FillPath(fill, path);
                using (var rim = new Pen(Pal.HeaderAccentA(224), 1f)) g.DrawPath(rim, path);
            }
            // Dark text on a light accent (luminance above 0.55), light text otherwise.
            bool dark = ThemePalette.Lum(Color.FromArgb(255, Pal.HeaderAccentA(255))) > 0.55;
            var tr = g.TextRenderingHint;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var text = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter, HotkeyPrefix = HotkeyPrefix.None })
            using (var b = new SolidBrush(dark ? Color.FromArgb(244, 16, 18, 22) : Color.FromArgb(244, 246, 248, 250)))
                g.DrawString(m.Tab.Title, _smallFont, b, new RectangleF(pill.X + Sc(8), pill.Y, Math.Max(0, pill.Width - Sc(14)), pill.Height), text);
            // Restores the caller's text hint, which was switched to AntiAliasGridFit only for
            // this label.
            g.TextRenderingHint = tr;
        }
    }
}
