/*
 * Builds a diagnostic snapshot of the box, reconciles docked windows with their slots on each
 * watch tick, and keeps the flat slot list in step with the layout tree. LoadLayout turns the
 * workspace's saved state into the tree. SyncSlots projects the tree's leaves into _slots.
 * RestoreWebBoxes then recreates the saved tabs, and SaveLayout writes the tree back into the
 * workspace. Structural edits such as splitting, removing or resetting a box go through
 * LayoutChanged, which resyncs, grows, lays out, refits and persists in that order. WatchTick
 * repairs stray windows, closed apps, title changes and fullscreen exits, then reports tab changes
 * once.
 */
using System.Diagnostics;

namespace BentoBox;
internal sealed partial class BentoForm
{
    /// <summary>
    /// Gathers build, DPI, layout, theme, monitor, per-slot window and event-trail details into one
    /// text block. It appends the block to debug.log and then tries to reveal the file in Explorer.
    /// Any exception is logged and shown as an alert instead of propagating.
    /// </summary>
    private void WriteDebugLog()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // Stamp the exact build first: everything else in the log describes what that build does.
            var version = typeof(BentoForm).Assembly.GetName().Version;
            sb.AppendLine($"===== BentoBox {version} debug snapshot {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
            sb.AppendLine($"OS {Environment.OSVersion.VersionString}; .NET {Environment.Version}");
            sb.AppendLine($"BentoBox awareness: {Native.AwarenessName(Native.GetThreadDpiAwarenessContext())}; "
                + $"box dpi {Native.GetDpiForWindow(Handle)} (DeviceDpi {DeviceDpi})");
            sb.AppendLine($"Box bounds {R(Bounds)} client {ClientSize.Width}x{ClientSize.Height} "
                + $"state {WindowState} min {MinimumSize.Width}x{MinimumSize.Height} "
                + $"required {RequiredBoxSize().Width}x{RequiredBoxSize().Height}");
            sb.AppendLine($"Layout {_tree} ({_slots.Count} of {LayoutTree.MaxBoxes} boxes); required at ratios "
                + $"{RequiredBoxSizeAtRatios().Width}x{RequiredBoxSizeAtRatios().Height}; "
                + $"pre-growth {(_preGrowBounds is { } g ? R(g) : "-")}; zoom slot {_zoomSlot}; hide title bars {_settings.HideTitleBars}");
            sb.Append(ZOrderReport());

            // Tab numbers are shown 1-based (ActiveIndex + 1). Hidden apps counts the tabs whose
            // docked window has HiddenByTab set.
            sb.AppendLine($"Workstation {_ws.OrderIndex} \"{_ws.Name}\" id {_ws.Id}; open BentoBoxes {WorkspaceManager.Forms.Count}; tabs {string.Join(" | ", _slots.Select(x => $"box {x.Index}: {x.Tabs.Count} (showing {x.Tabs.ActiveIndex + 1}, hidden apps {x.Tabs.Items.Count(t => t.Docked?.HiddenByTab == true)})"))}");
            for (int wi = 0; wi < _slots.Count; wi++)
            {
                var web = _slots[wi].Web;
                // Only slots holding a web view get a line; wi is that slot's list index.
                if (web == null) continue;
                // The host's screen rect is read only once its handle exists; otherwise "-" is
                // printed.
                sb.AppendLine($"Web slot {wi}: {web.Url} ready {web.Ready} failed {web.Failed} zoom {web.Zoom:0.00} host window {(web.Host.IsHandleCreated ? R(WinRect(web.Host.Handle)) : "-")} content on screen {R(RectangleToScreen(_slots[wi].Content))} visible {web.Host.Visible} owner ok {ReferenceEquals(web.Host.Owner, this)}");
            }
            sb.AppendLine($"Look: layered per-pixel alpha (no DWM backdrop, no accent, no region); occupied slot fill #{FrameFill.ToArgb():X8}; empty slots alpha {HoleFill.A} at Slots opacity 0");
            sb.AppendLine($"   Theme border: {Pal.Describe(Pal.Border)}");
            sb.AppendLine($"   Theme boxes (slots): {Pal.Describe(Pal.Slots)}; accent {ThemePalette.ToHex(Pal.Accent)} (frame {ThemePalette.ToHex(Pal.FrameAccent)}); bright frame {Pal.BrightFrame}; menu bg #{Pal.MenuBg.ToArgb():X8}{(Pal.MenuLight ? " (dark text)" : "")}");
            sb.AppendLine($"   WS_EX_LAYERED {IsLayered}; window region {(Region == null ? "none" : "SET (unexpected)")}; UpdateLayeredWindow {_lastUlw}; renders {_renders};");
            sb.AppendLine($"   display affinity / {BlurInfo()}");
            sb.AppendLine($"   {SnipInfo()}");
            sb.AppendLine($"   Windows build {OsBuild}; controls on the box: {string.Join(", ", Controls.Cast<Control>().Select(c => $"{c.GetType().Name}[{R(c.Bounds)} bg #{c.BackColor.ToArgb():X8}]"))}");
            sb.AppendLine($"WebView2 runtime: {(WebSlot.RuntimeAvailable(out var ver) ? ver : "missing")}; popups {_settings.WebPopups}; browser dock {_settings.BrowserDock}");
            foreach (var mon in Screen.AllScreens)
            {
                // Copies the monitor bounds into a native RECT so MonitorFromRect can resolve the
                // monitor whose DPI is reported.
                var r = new Native.RECT { Left = mon.Bounds.Left, Top = mon.Bounds.Top, Right = mon.Bounds.Right, Bottom = mon.Bounds.Bottom };
                sb.AppendLine($"Monitor {mon.DeviceName}{(mon.Primary ? " (primary)" : "")}: bounds {R(mon.Bounds)} work {R(mon.WorkingArea)} dpi {Native.MonitorDpi(Native.MonitorFromRect(ref r))}");
            }
            foreach (var s in _slots)
            {
                // Lists every tab except the active one. App tabs report their window's state, and
                // web tabs report only their URL.
                foreach (var t in s.Tabs.Items.Where(t => t != s.ActiveTab))
                    sb.AppendLine($"-- Box {s.Index} hidden tab: {(t.Docked is { } hd ? $"app 0x{(long)hd.Hwnd:X} '{hd.Title}' alive {hd.Alive} visible {Native.IsWindowVisible(hd.Hwnd)} hidden-by-tab {hd.HiddenByTab}" : $"web {t.Web?.Url}")}");
                sb.AppendLine($"-- Box {s.Index} (id {s.BoxId}, {SlotName(s.Index)}){(s.Hidden ? " [hidden by zoom]" : "")}: bounds(client) {R(s.Bounds)} content(client) {R(s.Content)} "
                    + $"content(screen) {R(ContentOnScreen(s))} min {SlotMinBounds(s.Index).Width}x{SlotMinBounds(s.Index).Height}");
                var d = s.Docked;
                // An empty slot gets a single line, and the per-window detail below is skipped.
                if (d == null) { sb.AppendLine("   empty"); continue; }
                var h = d.Hwnd;
                sb.AppendLine($"   window 0x{(long)h:X} alive {d.Alive} class {Native.GetClassName(h)} proc {d.ProcName} pid {d.Pid} title \"{d.Title}\"");
                sb.AppendLine($"   style 0x{Native.GetWindowLong(h, Native.GWL_STYLE):X} exstyle 0x{Native.GetWindowLong(h, Native.GWL_EXSTYLE):X} zoomed {Native.IsZoomed(h)} iconic {Native.IsIconic(h)} hung {Native.IsHungAppWindow(h)} stripped {d.Stripped}");
                sb.AppendLine($"   dpi {Native.GetDpiForWindow(h)} monitor dpi {Native.MonitorDpiOfWindow(h)} awareness {Native.AwarenessName(Native.GetWindowDpiAwarenessContext(h))}");
                sb.AppendLine($"   browser fullscreen {d.F11} top UI {d.TopUiHeight()}px");
                sb.AppendLine($"   content-only {d.ContentOnly} render child {d.HasRenderChild} manual crop {d.ManualCropTop} inset {d.CurrentInset} margins {d.Margins}");
                var contentRect = ContentOnScreen(s);
                sb.AppendLine($"   requested window rect {R(d.ExpectedWindowRect(contentRect))}");
                Native.GetWindowRect(h, out var rect);
                sb.AppendLine($"   actual GetWindowRect  {R(rect.ToRectangle())}  on-slot {d.IsOn(contentRect)}");
                sb.AppendLine($"   DWM frame bounds      {R(Native.VisibleRect(h))}");
                int rt = Native.GetWindowRgnBox(h, out var rb);
                sb.AppendLine($"   region type {rt} (0=none,1=empty,2=rect,3=complex) box {rb.Left},{rb.Top},{rb.Right},{rb.Bottom} "
                    + $"expected {R(d.RegionRect(contentRect))} scale {d.RegionScale():0.###} failed {d.RegionFailed} unreliable {d.RegionUnreliable} last: {d.LastRegionNote}");
                // The backoff time is printed only while it is still in the future.
                sb.AppendLine($"   min window {d.MinWindow.Width}x{d.MinWindow.Height} min content {d.MinContent.Width}x{d.MinContent.Height} backoff until {(d.BackoffUntil > DateTime.Now ? d.BackoffUntil.ToString("HH:mm:ss") : "-")}");
            }
            sb.AppendLine("-- Recent events:");
            foreach (string l in Trail.Snapshot()) sb.AppendLine("   " + l);
            sb.AppendLine();
            string file = Path.Combine(AppPaths.Dir, "debug.log");
            // Appending keeps earlier snapshots, so repeated writes accumulate in the same file.
            File.AppendAllText(file, sb.ToString());
            ShowStatus("Debug log written to %APPDATA%\\BentoBox\\debug.log", 8000);
            // A failed Explorer launch is ignored because the log has already been written.
            try { Process.Start("explorer.exe", $"/select,\"{file}\""); } catch { }
        }
        catch (Exception ex) { Log.Error(ex); ShowAlert("Couldn't write the debug log (see error.log).", 6000); }
    }

    /// <summary>
    /// Heals z-order and focus first, then checks hidden tabs before the per-slot pass. Each docked
    /// window is checked for closure, title change, fullscreen exit and drift off its slot.
    /// DockStateChanged is called at most once per tick, for all changes together.
    /// </summary>
    private void WatchTick()
    {
        HealZOrder();
        UpdateFocusBox();
        bool tabsChanged = CheckHiddenTabs(); // swapped-out apps keep running; don't read an inert HWND as closed
        // Iterates over a copy, so the loop is unaffected if the slot list changes while tabs are
        // dropped.
        foreach (var s in _slots.ToList())
        {
            if (s.Docked != null)
            {
                if (!s.Docked.Alive)
                {
                    var closedTab = s.ActiveTab;                                         // capture before the shift re-homes tabs
                    // Records the closed tab at its current position so it can be remembered
                    // before it leaves the tab list.
                    RememberClosed(s, s.Tabs.IndexOf(closedTab), closedTab);
                    Trail.Add($"'{Shorten(closedTab.Docked!.Title)}' in box {s.Index} closed by its app");
                    // Clears the dead window from the tab before DropTab, so the dropped tab no
                    // longer references it.
                    closedTab.Docked = null;
                    DropTab(s, closedTab);
                    tabsChanged = true;
                }
                else
                {
                    string t = Native.GetWindowText(s.Docked.Hwnd);
                    // Only repaints the header when the window text actually differs from the
                    // cached title.
                    if (t != s.Docked.Title) { s.Docked.Title = t; Invalidate(s.Header); }
                    // Browser F11 exit via keyboard: end the latch. A FrameChanged before the fit lets EnforceSlot see
                    // the now-visible title bar and restore the mode/crop state; then the normal refit adds everything
                    // back. 300ms later we run AFTER any bounce-back's dwell-guarded refit, so ours is the one that stands.
                    if (s.Docked.F11 == DockedWindow.FullscreenState.Active
                        && !Native.IsIconic(s.Docked.Hwnd) && s.Docked.TopUiHeight() > 8)
                    {
                        s.Docked.F11 = DockedWindow.FullscreenState.Off;
                        s.Docked.ContentOnly = false;
                        Trail.Add($"'{Shorten(s.Docked.Title)}' left fullscreen (user)");
                        // Captures this window so the delayed refit acts on it even if the slot
                        // holds something else 300ms later.
                        var d = s.Docked;
                        Later(300, () => { d.UpdateInset(); RefitAll(false, false); });
                    }
                    // A stray repositioning isn't self-dispatched, so the WndProc guard misses it. If the content
                    // moved off its slot while no move is deliberately in progress, pull it back.
                    // If the app changed its own inset mid-session, refit it to the slot.
                    if (!Dormant && !_boxMoving && !LiveResizing && !Native.IsIconic(s.Docked.Hwnd) && !Native.IsHungAppWindow(s.Docked.Hwnd))
                    {
                        var contentRect = ContentOnScreen(s);
                        // An inset change takes priority and triggers a full fit. Otherwise a
                        // window that is off its slot is enforced back, and a window already on
                        // its slot only has its region reapplied.
                        if (s.Docked.UpdateInset()) s.Docked.FitTo(contentRect);
                        else if (!s.Docked.IsOn(contentRect)) EnforceSlot(s.Docked, "watch");
                        else s.Docked.EnsureRegion(contentRect);
                    }
                }
            }
        }

        // An app's minimum may have appeared or changed after it was docked; recompute the layout
        if (DockedList().Any(d => d.MinChanged)) ScheduleResolve();

        if (_zoomSlot >= 0 && !_slots[_zoomSlot].Occupied) { SetZoom(-1); tabsChanged = true; } // zoomed box closed by its app
        if (tabsChanged) DockStateChanged();
    }

    // ---------------------------------------------------------------- hit testing

    private int CornerZone => Sc(20);
    private int CornerThreshold => Sc(10);
    private int SplitDeadZone => Sc(28);

    // ---------------------------------------------------------------- tree <-> slots

    // The slot list is the leaf-order projection of the tree. This refills the list,
    // reassigns .Index, and clears every list-index based interaction state.
    private void SyncSlots()
    {
        // Indices follow leaf order; for example, a tree with three leaves yields slots indexed 0,
        // 1 and 2, each also given its leaf's BoxId.
        _slots.Clear();
        foreach (var leaf in _tree.Leaves())
        {
            leaf.Box.Index = _slots.Count;
            leaf.Box.BoxId = leaf.BoxId;
            _slots.Add(leaf.Box);
        }
        // After a rebuild the same index may name a different box, so every index-based hover,
        // drop and zoom state is reset.
        _zoomSlot = -1;
        _hoverSlot = -1;
        _dropSlot = -1;
        _hoverCorner = null;
        _hoverSplit = null;
        if (_tipSlot >= 0) UpdateWebTip(-1, -1); // list indices shifted under the hover tooltip
    }

    private void LoadLayout()
    {
        // Builds the tree from the saved state, using a factory for each new Slot. Each leaf's
        // saved tabs are stashed on its Slot for RestoreWebBoxes to recreate later.
        _tree = LayoutTree.FromState(_ws.Layout,
            () => new Slot(),
            (leaf, ls) =>
            {
                var tabs = ls.TabsOrLegacy();
                leaf.Box.RestoreTabs = tabs.Count > 0 ? tabs : null;
                // Clamps the saved active index into range; for example, 5 with 3 tabs becomes 2,
                // and with no tabs Max(0, -1) gives 0.
                leaf.Box.RestoreActive = Math.Clamp(ls.ActiveTab, 0, Math.Max(0, tabs.Count - 1));
            });
        SyncSlots();
        if (_ws.Layout == null) SaveLayout(save: true); // first visit: record the default single box
        Trail.Add($"layout of \"{_ws.Name}\": {_tree} ({_slots.Count} box{(_slots.Count == 1 ? "" : "es")})");
    }

    // Recreate each box's saved tabs: web tabs directly, app tabs as pending relaunches when enabled.
    private void RestoreWebBoxes()
    {
        // Each slot's stash is cleared before its tabs are recreated, so a second call does not
        // restore them again.
        foreach (var slot in _slots.ToList())
        {
            var tabs = slot.RestoreTabs;
            slot.RestoreTabs = null;
            if (tabs == null) continue;
            var relaunches = new List<BoxTab>();
            foreach (var ts in tabs)
            {
                if (ts.IsApp)
                {
                    if (_settings.RelaunchApps)
                    {
                        // App tabs are added as pending entries without starting; they are started
                        // later by the staggered relaunch below.
                        var t = AddPendingTab(slot.Index, ts.Exe!, ts.Args ?? "", ts.Title, -1, start: false, adopt: true);
                        if (t != null) relaunches.Add(t);
                    }
                }
                else if (ts.Url != null)
                {
                    // reload at its saved zoom
                    var url = NormalizeUrl(ts.Url);
                    // URLs that NormalizeUrl rejects are skipped silently.
                    if (url != null) CreateWebSlot(slot.Index, url, quiet: true, ts.Zoom, at: -1, save: false, activate: false);
                }
            }
            // Stagger the relaunches so the saved apps don't all start at once.
            var delay = 400;
            // Three relaunches start at 400, 650 and 900 ms. Each lambda captures its own foreach
            // variable t.
            foreach (var t in relaunches) { Later(delay, () => StartRelaunch(t, adopt: true)); delay += 250; }
            // restore which tab was showing
            if (slot.Tabs.Count > 1)
            {
                // Activate returns the previously shown tab, which is then hidden before web views
                // are repositioned.
                var oldTab = slot.Tabs.Activate(Math.Clamp(slot.RestoreActive, 0, slot.Tabs.Count - 1));
                if (oldTab != null) HideTab(oldTab);
                PlaceWebViews();
            }
        }
        // Persists the restored state, then lays out and repaints the whole box.
        SaveLayout(save: true);
        DoLayout();
        Invalidate();
    }

    private void SaveLayout(bool save = true)
    {
        // Rewrites the workspace layout from the tree, letting each leaf fill in its tab list and
        // active index.
        _ws.Layout = _tree.ToState((leaf, ls) =>
        {
            var s = leaf.Box;
            // Record the live zoom and URL of web tabs
            foreach (var t in s.Tabs.Items)
                if (t.Web != null)
                {
                    try { t.WebZoom = Math.Round(t.Web.Zoom, 2); } catch { } // may be disposed mid-save
                    t.SavedUrl = t.Web.Url;
                }
            var (tabs, active) = TabSnapshot.SaveMixed(s.Tabs.Items.Select(SavedTabOf), s.Tabs.ActiveIndex);
            // Without this fallback, saving before the stash is restored would overwrite the saved
            // tabs with an empty list.
            if (s.RestoreTabs != null && tabs.Count == 0) { tabs = s.RestoreTabs; active = s.RestoreActive; } // ws switch while slots are blank
            ls.Tabs = tabs;
            // The same clamp as on load keeps the stored index valid even when there are no tabs.
            ls.ActiveTab = Math.Clamp(active, 0, Math.Max(0, tabs.Count - 1));
        });
        // With save false, only _ws.Layout in memory is updated and the settings are not written.
        if (save) _settings.Save();
    }

    // Structural change -> resync + grow + relayout + refit + persist.
    private void LayoutChanged(string what)
    {
        // Resync comes first so the minimum-size, layout and refit steps see current indices. The
        // refit follows layout so windows move to the new slot rectangles, and persistence comes
        // last.
        SyncSlots();
        UpdateMinimumAndGrow(true);
        DoLayout();
        Invalidate();
        RefitAll(false, false);
        SaveLayout();
        Trail.Add($"layout {what}: {_tree}");
    }

    // Splits a box with a new empty sibling; false when the split didn't happen.
    private bool SplitBox(Slot box, SplitOrientation o, double ratio = 0.5, bool newFirst = false)
        => SplitBoxNew(box, o, ratio, newFirst) != null;

    // SplitBox plus the fresh slot, or null when the split failed
    private Slot? SplitBoxNew(Slot box, SplitOrientation o, double ratio, bool newFirst)
    {
        // The new empty Slot is created up front and handed to the tree as the sibling leaf.
        var fresh = new Slot();
        var leaf = _tree.LeafOf(box);
        // Returns null without touching zoom or layout when the box has no leaf or the tree
        // refuses the split.
        if (leaf == null || _tree.Split(leaf, o, ratio, newFirst, fresh) == null) return null;
        SetZoom(-1);
        LayoutChanged($"split box {box.Index} {(o == SplitOrientation.Horizontal ? "left|right" : "top/bottom")} at {ratio:0.00}");
        // The fresh slot is returned only if the resync actually placed it in _slots.
        return _slots.Contains(fresh) ? fresh : null;
    }

    // The user-driven X on an empty box; the last box always stays.
    private void RemoveEmptyBox(int index)
    {
        // Out-of-range indices are ignored.
        if (index < 0 || index >= _slots.Count) return;
        var s = _slots[index];
        // Occupied boxes are never removed, and neither is the only remaining box.
        if (s.Occupied || _slots.Count <= 1) return;   // never dock-less
        if (_tree.LeafOf(s) is not { } leaf || !_tree.Remove(leaf)) return;
        SetZoom(-1);
        LayoutChanged($"removed empty box {index}");
        // After the removal has been laid out and saved, gives MaybeShrinkBack the chance to
        // return the box toward its earlier size.
        MaybeShrinkBack();
    }

    private void ResetLayout()
    {
        SetZoom(-1);
        ClearAllTabs();
        // Reuses the first slot object as the single remaining leaf, or a new one when there are
        // no slots. Clearing its stash prevents old tabs from being restored into it.
        var keep = _slots.Count > 0 ? _slots[0] : new Slot();
        keep.RestoreTabs = null;
        _tree.Reset(keep);
        LayoutChanged("reset to one box");
        // Tabs were cleared above, so dock state is reported changed after the new single-box
        // layout is in place.
        DockStateChanged();
        AutoResetSizeLimits([keep]); // fresh single box -> fresh required minimum and preferred maximum
    }

    private void NoteBoxEmptied(Slot s)
    {
        // Only records the slot in _emptied; nothing else is done with it here.
        _emptied.Add(s);
    }
}
