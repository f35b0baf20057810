/*
 * Manages how docked windows and web boxes behave inside their slots. It covers zooming one slot,
 * resyncing recovery data and per-process location hooks after any docking change, and a browser's
 * own F11 fullscreen with delayed checks that fall back when it fails. It also converts a docked
 * browser into an app-mode window or a web box, reading the address bar through UI Automation on a
 * worker thread and marshalling the result back with BeginInvoke. WebView2 hosts are separate
 * owned top-level windows, so PlaceWebViews and MoveWebHosts keep them over each slot's content in
 * screen coordinates. The methods share _slots, _settings, _lastFocused, _pidHooks and the form's
 * disposed state.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Automation;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    /// <summary>
    /// A slot of -1 means no zoom. The early return for an unchanged value avoids needless
    /// relayouts, and layout and repaint still run before the handle check, with native window
    /// placement only after it.
    /// </summary>
    void SetZoom(int slot)
    {
        // only occupied slots can be zoomed
        if (slot >= 0 && !_slots[slot].Occupied)
            slot = -1;
        if (slot == _zoomSlot)
            return;
        _zoomSlot = slot;
        DoLayout();
        Invalidate();
        if (IsDisposed || !IsHandleCreated)
            return;
        PlaceWebViews();
        RefitAll(false);
        // When unzooming, windows restack around the last focused one. When zooming, they restack
        // around the zoomed slot's docked window, or around _lastFocused if that slot holds no
        // docked window.
        StackDocked(slot < 0 ? _lastFocused : (_slots[slot].Docked?.Hwnd ?? _lastFocused));
    }

    /// <summary>
    /// Recovery data is written before the IsDisposed check, so the latest docking state is
    /// persisted even during teardown. An open workspace takes over the recovery write from the
    /// plain Recovery store.
    /// </summary>
    void DockStateChanged()
    {
        if (WorkspaceManager.Current != null)
            WorkspaceManager.Current.WriteRecovery();
        else
            Recovery.Write(RecoveryEntries());
        // This runs before the disposed check so that stale hooks are still removed while the form
        // is going away.
        SyncPidHooks();
        if (IsDisposed)
            return;
        SyncTopmost();
        UpdateMinimumAndGrow(false);
        MaybeShrinkBack();
        DoLayout();
        Invalidate();
        ScheduleEmptiedReset();
    }

    /// <summary>
    /// Keeps one out-of-context location-change hook per process id of live docked windows, so two
    /// windows from one process share a hook. Stale hooks are removed before the disposed and
    /// _hooks guard, so they go even during teardown, and new ones are only added while _hooks is
    /// non-empty.
    /// </summary>
    void SyncPidHooks()
    {
        var want = DockedList().Where(d => d.Alive).Select(d => d.Pid).ToHashSet();
        // ToList snapshots the keys because the dictionary is modified inside the loop.
        foreach (uint pid in _pidHooks.Keys.Where(p => !want.Contains(p)).ToList())
        {
            Native.UnhookWinEvent(_pidHooks[pid]);
            _pidHooks.Remove(pid);
        }

        if (IsDisposed || _hooks.Count == 0)
            return;
        foreach (uint pid in want.Where(p => !_pidHooks.ContainsKey(p)))
        {
            var h = Native.SetWinEventHook(
                Native.EVENT_OBJECT_LOCATIONCHANGE,
                Native.EVENT_OBJECT_LOCATIONCHANGE,
                IntPtr.Zero,
                _winEventProc,
                pid,
                0,
                Native.WINEVENT_OUTOFCONTEXT);
            // A failed hook is not recorded, so the next sync tries that process again.
            if (h != IntPtr.Zero)
                _pidHooks[pid] = h;
        }
    }

    static bool IsAppCapableBrowser(string proc) => AppCapableBrowsers.Contains(proc);

    // toggle content-only mode, optionally remembered per app; turning it on asks the browser for F11
    void SetBrowserFullscreen(DockedWindow dw, bool on, bool remember)
    {
        dw.ContentOnly = on;
        // The setting is keyed by process name, so a window without one can only be toggled for
        // this session.
        if (remember && dw.ProcName.Length > 0)
        {
            _settings.AppContentOnly[dw.ProcName] = on;
            _settings.Save();
        }

        if (on)
        {
            // The state is reset first; RequestF11 either moves it to Requested or leaves it Off
            // when there is no browser UI to hide.
            dw.F11 = DockedWindow.FullscreenState.Off;
            RequestF11(dw);
        }
        else
        {
            // F11 is pressed only while the top UI measures 0 to 4 pixels, meaning the browser
            // really is fullscreen; pressing it with the UI showing would enter fullscreen instead
            // of leaving it.
            if (dw.F11 is DockedWindow.FullscreenState.Requested or DockedWindow.FullscreenState.Active)
            {
                int chromeOff = dw.TopUiHeight();
                if (chromeOff is >= 0 and <= 4)
                    dw.PressF11();
            }

            dw.F11 = DockedWindow.FullscreenState.Off;
            // The delay gives the browser time to redraw its UI before the inset is measured and
            // slots are refit.
            Later(400, () =>
            {
                dw.UpdateInset();
                RefitAll(false);
            });
        }

        Invalidate();
    }

    // send the browser its own F11; CheckF11 later confirms it stays inside the slot or falls back
    void RequestF11(DockedWindow dw)
    {
        // Nothing is sent to dead windows, undocked windows or while dormant.
        if (!dw.Alive || SlotOf(dw.Hwnd) < 0 || Dormant)
            return;
        int chromeNow = dw.TopUiHeight();
        // A top UI of 0 to 4 pixels already means nothing to hide, for example an app-mode window,
        // so F11 would gain nothing.
        if (chromeNow is >= 0 and <= 4)
        {
            dw.F11 = DockedWindow.FullscreenState.Off;
            ShowStatus("This window has no browser UI to hide.", 4500);
            return;
        }

        dw.F11 = DockedWindow.FullscreenState.Requested;
        dw.F11Since = DateTime.Now;
        dw.PressF11();
        // Two checks: at 1.5 s the result is judged, and the 3.5 s check falls past CheckF11's
        // 3-second limit, so the "covering the screen" fallback can fire then.
        Later(1500, () => CheckF11(dw));
        Later(3500, () => CheckF11(dw));
    }

    void CheckF11(DockedWindow dw)
    {
        // Only Requested and Active states are checked; Failed and Off end the follow-ups
        // scheduled by RequestF11.
        if (!dw.Alive || SlotOf(dw.Hwnd) < 0 || dw.F11 is DockedWindow.FullscreenState.Off or DockedWindow.FullscreenState.Failed)
            return;
        var housing = ContentOnScreen(_slots[SlotOf(dw.Hwnd)]);
        int chrome = dw.TopUiHeight();
        // Success needs both a hidden UI and the window sitting on its slot's content rectangle;
        // the trail entry is written only on the change into Active.
        if (chrome is >= 0 and <= 4 && dw.IsOn(housing))
        {
            if (dw.F11 != DockedWindow.FullscreenState.Active)
                Trail.Add($"'{Shorten(dw.Title)}' is fullscreen inside its slot");
            dw.F11 = DockedWindow.FullscreenState.Active;
        }
        // browser UI still showing: F11 didn't take
        else if (chrome > 8)
            ExitF11Fallback(dw, "Chrome wouldn't stay fullscreen inside the box", pressKey: false);
        else if (!dw.IsOn(housing) && (DateTime.Now - dw.F11Since).TotalSeconds > 3)
            ExitF11Fallback(dw, "Chrome kept covering the screen in fullscreen mode", pressKey: true);
        // not on its slot: fit it back
        else if (!dw.IsOn(housing))
            EnforceSlot(dw, "f11");
    }

    /// <summary>
    /// Marks the window Failed so later CheckF11 calls stop, and clears content-only mode. When
    /// pressKey is set, F11 is pressed only if the UI is hidden, which toggles the browser out of
    /// fullscreen rather than into it.
    /// </summary>
    void ExitF11Fallback(DockedWindow dw, string why, bool pressKey = true)
    {
        if (pressKey)
        {
            int chrome = dw.TopUiHeight();
            if (chrome is >= 0 and <= 4)
                dw.PressF11();
        }

        dw.F11 = DockedWindow.FullscreenState.Failed;
        dw.ContentOnly = false;
        Trail.Add($"F11 fallback for '{Shorten(dw.Title)}': {why}");
        Later(400, () =>
        {
            dw.UpdateInset();
            RefitAll(false);
        });
        ShowStatus($"{why}. Showing the normal browser.", 9000);
    }

    // button/menu "App window": new instance of this browser in app mode at the current URL, then swap it into the slot
    void OpenAsAppWindow(int slot)
    {
        var dw = _slots[slot].Docked;
        if (dw == null || !dw.Alive)
            return;
        string exe;
        // MainModule can throw, for example when access is denied; any failure leaves an empty
        // path. The Process object is disposed by the using.
        try { using var p = Process.GetProcessById((int)dw.Pid); exe = p.MainModule?.FileName ?? ""; }
        catch { exe = ""; }
        if (exe.Length == 0)
        {
            ShowAlert("Couldn't find the browser's program file.", 6000);
            return;
        }

        ShowStatus("Reading the page address...", 4000);
        // The handle is captured before the background read so the lambda does not touch dw off
        // the UI thread.
        var cur = dw.Hwnd;
        // The UI Automation read runs on the thread pool; a faulted task passes null, which leads
        // to the URL prompt.
        Task.Run(() => ReadAddressBar(cur))
            .ContinueWith(t =>
            {
                if (IsDisposed)
                    return;
                BeginInvoke(() => LaunchAppWindow(slot, cur, exe, t.IsCompletedSuccessfully ? t.Result : null));
            });
    }

    // UIA value of the address bar; retried briefly in case the engine exposes it late
    static string? ReadAddressBar(IntPtr hwnd)
    {
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            var edits = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var bar = root.FindFirst(TreeScope.Descendants, edits);
                if (bar != null && bar.TryGetCurrentPattern(ValuePattern.Pattern, out var vp))
                {
                    string v = ((ValuePattern)vp).Current.Value?.Trim() ?? "";
                    if (v.Length > 0)
                        return v;
                }

                Thread.Sleep(400);
            }
        }
        catch (Exception e)
        {
            Trail.Add($"address bar read failed: {e.Message}");
        }

        return null;
    }

    static string? NormalizeUrl(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return null;
        v = v.Trim();
        if (v.Contains(' '))
            return null; // search terms, not an address
        if (Uri.TryCreate(v, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https" or "file"))
            return u.ToString();
        if (v.Contains('.') && Uri.TryCreate($"https://{v}", UriKind.Absolute, out u))
            return u.ToString();
        return null;
    }

    void LaunchAppWindow(int slot, IntPtr oldHwnd, string exe, string? read)
    {
        string? url = NormalizeUrl(read);
        if (url == null)
        {
            string preFill = "";
            // A clipboard failure is ignored, and clipboard text is offered only if it normalizes,
            // otherwise the box starts empty.
            try { if (Clipboard.ContainsText()) preFill = NormalizeUrl(Clipboard.GetText()) ?? ""; } catch { }
            url = NormalizeUrl(PromptForUrl(preFill));
            if (url == null)
            {
                ShowAlert("No address, so nothing was opened.", 6000);
                return;
            }
        }

        // Every existing top-level window is recorded so the app window can later be recognised as
        // one not in this set.
        var before = new HashSet<IntPtr>();
        Native.EnumWindows((h, _) => { before.Add(h); return true; }, IntPtr.Zero);
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            // ArgumentList quotes the value, so the whole URL reaches the browser as a single
            // argument.
            psi.ArgumentList.Add($"--app={url}");
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            ShowAlert("Couldn't start the browser in app mode.", 6000);
            return;
        }

        Trail.Add($"launched app window: {url}");
        ShowStatus("Opening the page as an app window...", 6000);
        int ticks = 0;
        // Polls the foreground window every 250 ms; the counter gives up on the 30th tick, about
        // 7.5 s after launch.
        var poll = new System.Windows.Forms.Timer { Interval = 250 };
        poll.Tick += (_, _) =>
        {
            if (ticks++ > 28)
            {
                poll.Dispose();
                ShowAlert("The app window didn't appear.", 6000);
                return;
            }

            IntPtr fresh = Native.GetForegroundWindow();
            // The form itself and any window that existed before the launch are ignored.
            if (fresh == IntPtr.Zero || fresh == Handle || before.Contains(fresh))
                return;

            poll.Dispose();
            if (fresh == _lastFocused)
                _lastFocused = IntPtr.Zero;
            // A window already docked in some slot is left alone and the old window is not closed.
            if (SlotOf(fresh) >= 0)
                return;

            // The flag is raised only around posting WM_CLOSE and then restored to its earlier
            // value rather than cleared.
            bool was = _closeInProgress;
            _closeInProgress = true;
            try { Native.PostMessage(oldHwnd, Native.WM_CLOSE); }
            finally { _closeInProgress = was; }

            // TryDock returns 0 on success; any other code is turned into a message for the user.
            int code = TryDock(slot, fresh);
            if (code != 0)
            {
                ShowAlert(DockErrorMessage(code, $"{_slots[slot]}"), 6000);
                return;
            }

            Trail.Add($"converted docked window into an app window for slot {slot}");
            // The fit cache is cleared so the new window is sized from scratch.
            _fitCache.Clear();
            DockStateChanged();
        };
        poll.Start();
    }

    /// <summary>
    /// Modal URL dialog sized through Sc. It returns the raw text on OK and null on Cancel; callers
    /// normalize it.
    /// </summary>
    string? PromptForUrl(string initial, string caption = "Open as app window")
    {
        using var dlg = new Form
        {
            Text = caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(Sc(460), Sc(110)),
        };
        var label = new Label { Text = "Page address (URL):", Left = Sc(12), Top = Sc(12), AutoSize = true };
        var tb = new TextBox { Left = Sc(12), Top = Sc(36), Width = Sc(436), Text = initial };
        var ok = new Button { Text = "Open", DialogResult = DialogResult.OK, Left = Sc(292), Top = Sc(70), Width = Sc(75) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = Sc(373), Top = Sc(70), Width = Sc(75) };
        dlg.Controls.AddRange([label, tb, ok, cancel]);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        DialogTop.Prepare(dlg, this, true);
        dlg.Shown += (_, _) =>
        {
            tb.Focus();
            tb.SelectAll();
        };
        return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }

    /// <summary>
    /// Web tabs live in separate host windows shown owned by this form. Only the active tab of a
    /// visible slot with a non-empty content area is shown, and every other host is hidden.
    /// </summary>
    void PlaceWebViews()
    {
        if (!IsHandleCreated || IsDisposed || Dormant || WindowState == FormWindowState.Minimized)
            return;
        foreach (var slot in _slots)
        {
            foreach (var tab in slot.Tabs.Items)
            {
                if (tab.Web == null)
                    continue;
                var host = tab.Web.Host;
                if (host.IsDisposed)
                    continue;
                var screen = RectangleToScreen(slot.Content);
                bool show = Visible && !slot.Hidden && ReferenceEquals(tab, slot.ActiveTab) && screen.Width > 0 && screen.Height > 0;
                // Fullscreen pages use the rectangle, DPI and radius from WebFullScreenRules. With
                // the monitor setting the host is re-asserted topmost on every call; otherwise it
                // moves only when its rectangle differs.
                if (show && tab.Web.FullScreen)
                {
                    bool subTop = _settings.WebFullScreenMonitor;
                    var (winRect, dpi, radius) = WebFullScreenRules.Target(true, subTop, RectangleToScreen(slot.Bounds), screen,
                                                                          Screen.FromHandle(Handle).Bounds,
                                                                          ContentRadii(slot), SlotRadius);
                    ApplyHostShape(host, winRect.Size, dpi, radius);
                    if (!host.Visible)
                        host.Show(this);
                    var cur = WinRect(host.Handle);
                    if (subTop)
                        Native.SetWindowPos(host.Handle, Native.HWND_TOPMOST, winRect.X, winRect.Y, winRect.Width, winRect.Height,
                                            Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                    else if (cur != winRect)
                        Native.SetWindowPos(host.Handle, IntPtr.Zero, winRect.X, winRect.Y, winRect.Width, winRect.Height,
                                            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                    continue;
                }

                if (show)
                {
                    var cur = WinRect(host.Handle);

                    ApplyHostCorners(host, slot, screen.Size);

                    // only move/resize when it actually changed, firing every repaint made it laggy
                    if (cur != screen)
                        Native.SetWindowPos(host.Handle, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height,
                                            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                    // On first show the host is positioned again after Show, and the topmost state
                    // is synced after the current message finishes.
                    if (!host.Visible)
                    {
                        host.Show(this);

                        Native.SetWindowPos(host.Handle, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height,
                                            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                        BeginInvoke(SyncTopmost);
                    }
                }
                else if (host.Visible)
                {
                    host.Hide();
                }
            }
        }
    }

    /// <summary>
    /// On leaving fullscreen with the monitor setting, the host's topmost flag is reset to match
    /// AlwaysOnTop, because the fullscreen path forced it topmost.
    /// </summary>
    void OnWebFullScreen(WebSlot ws)
    {
        Trail.Add($"web full screen {(ws.FullScreen ? "on" : "off")}: {ws.Url}");
        if (!ws.FullScreen && _settings.WebFullScreenMonitor && !ws.Host.IsDisposed && ws.Host.IsHandleCreated)
        {
            // settle its z-order without stealing focus
            Native.SetWindowPos(ws.Host.Handle, _settings.AlwaysOnTop ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST,
                                0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        }
        PlaceWebViews();
        // Clearing the key makes SyncCornerOverlay treat the corner state as changed.
        _cornerKey = ""; // force the corners to recompute
        SyncCornerOverlay(true);
        if (!ws.FullScreen && _settings.WebFullScreenMonitor)
        {
            SyncTopmost();
            StackDocked(_lastFocused);
        }
    }

    // true if any visible slot is currently showing a web page in fullscreen mode
    bool AnyWebFullScreen => _slots.Any(s => !s.Hidden && s.ActiveTab?.Web is { FullScreen: true });

    /// <summary>
    /// Moves visible hosts without resizing them (SWP_NOSIZE), for when the form moves but slots
    /// keep their size. It uses each slot's Web rather than every tab, and hidden hosts are
    /// skipped.
    /// </summary>
    void MoveWebHosts()
    {
        if (!IsHandleCreated || Dormant || WindowState == FormWindowState.Minimized)
            return;
        foreach (var slot in _slots)
        {
            var host = slot.Web?.Host;
            if (host == null || host.IsDisposed || !host.Visible)
                continue;

            // while a slot is fullscreen the host follows it to another monitor (PlaceWebViews); don't snap it back
            if (slot.Web!.FullScreen && _settings.WebFullScreenMonitor)
                continue;
            // while a page is fullscreen the host shows past the window edge; keep its left/top edge where PlaceWebViews put it
            var at = PointToScreen(slot.Web.FullScreen ? slot.Bounds.Location : slot.Content.Location);
            Native.SetWindowPos(host.Handle, IntPtr.Zero, at.X, at.Y, 0, 0,
                                Native.SWP_NOZORDER | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        }
    }

    // full window rect; empty if it can't be read
    static Rectangle WinRect(IntPtr h) =>
        Native.GetWindowRect(h, out var r) ? r.ToRectangle() : Rectangle.Empty;

    // keeps web slots' config in the workspace
    void SaveWebSlots() => SaveLayout(true);

    void ShowRuntimeMissing()
    {
        // The download page is opened only when the user answers Yes.
        if (DialogTop.Message(this,
                "Web boxes need the Microsoft Edge WebView2 Runtime, which normally comes with Windows 11 " +
                "but isn't installed here.\n\n" +
                "Open the download page now? (Install the \"Evergreen Bootstrapper\", then try again.)\n\n" +
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                "BentoBox: WebView2 Runtime missing", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            WebSlot.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
    }

    // null = runtime missing (message already shown)
    BoxTab? CreateWebSlot(int slot, string url, bool quiet = false, double zoom = 1.0, int at = -1, bool save = true, bool activate = true)
    {
        // With quiet set, a short alert replaces the modal runtime dialog.
        if (!WebSlot.RuntimeAvailable(out string rtVer))
        {
            if (quiet)
                ShowAlert("Web boxes need the WebView2 Runtime (click an empty box > Web page... for the link).", 8000);
            else
                ShowRuntimeMissing();
            return null;
        }

        // The smart-off path is tried first; if it yields no tab, a normal WebView2 tab is created
        // below.
        if (SmartOff(url) && !_slots[slot].Tabs.Full && SmartBrowser().B != SmartLoading.Browser.None)
        {
            var smartTab = OpenSmartOffTab(slot, url, at, activate);
            if (smartTab != null)
                return smartTab;
        }

        if (_slots[slot].Tabs.Full)
        {
            ShowAlert("That box already has 6 tabs. Close one first (× on its tab).", 6000);
            return null;
        }

        // A zoom of zero or less falls back to 1.0.
        var tab = new BoxTab { WebZoom = zoom > 0 ? zoom : 1.0 };
        var ws = new WebSlot(url, tab.WebZoom) { PopupMode = () => _settings.WebPopups };
        tab.Web = ws;
        WireWebQol(tab, ws);
        WireWebTabs(tab, ws);
        // The tab's slot is looked up on each change because tabs can move between slots. The
        // layout is saved only when the URL differs from SavedUrl, and the tooltip is rebuilt if
        // it belongs to this slot.
        ws.Changed += () =>
        {
            if (IsDisposed || _closing)
                return;
            int idx = _slots.FindIndex(x => x.Tabs.Contains(tab));
            if (idx < 0)
                return;
            if (tab.SavedUrl != ws.Url)
                SaveWebSlots();
            Invalidate(_slots[idx].Header); // tab tooltips update too
            if (_tipSlot == idx)
            {
                _tipSlot = -1; // force refresh
                UpdateWebTip(idx);
            }
        };
        // If the tab cannot be added, the WebSlot is disposed and null is returned.
        if (!AddTab(slot, tab, at, activate))
        {
            ws.Dispose();
            return null;
        }

        ws.Host.Activated += (_, _) => OnWebHostActivated();
        ws.FullScreenChanged += () =>
        {
            if (!IsDisposed && !_closing)
                OnWebFullScreen(ws);
        };
        // Reading Handle forces the window to be created without showing it.
        _ = ws.Host.Handle; // create handle without showing (popup stays hidden until placed)
        SetHostAffinity(ws.Host);
        ws.View.CreateControl();
        PlaceWebViews();
        if (save)
            SaveWebSlots();
        DockStateChanged();
        Invalidate();
        Trail.Add($"web tab in box {slot}: {url} (WebView2 {rtVer})");
        // Initialization is not awaited; its failures become an alert inside InitWebAsync.
        _ = InitWebAsync(ws);
        return tab;
    }

    /// <summary>
    /// After a successful init the hosts are placed again so the new view is shown at its slot.
    /// </summary>
    async Task InitWebAsync(WebSlot ws)
    {
        try
        {
            await ws.InitAsync();
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;
            ShowAlert("Couldn't start the web page view: " + ex.Message, 10000);
            return;
        }

        if (IsDisposed)
            return;
        PlaceWebViews();
        Invalidate();
    }

    /// <summary>
    /// Only the active tab is closed, and only if it is a web tab; an out-of-range slot does
    /// nothing but repaint.
    /// </summary>
    void CloseWebSlot(int slot, bool forget = true)
    {
        // close the active tab if it's a web page
        if (slot >= 0 && slot < _slots.Count && _slots[slot].ActiveTab is { Web: not null } active)
            CloseWebTab(slot, active, forget);
        Invalidate();
    }

    /// <summary>
    /// The last slot and tab shown are cached so repeated hovers do nothing. A tab of -1 means the
    /// header is hovered off any tab, which shows the page URL, and an invalid slot or a tab drag
    /// hides the tooltip.
    /// </summary>
    void UpdateWebTip(int slot, int tab = -1)
    {
        if (slot == _tipSlot && tab == _tipTab)
            return;
        _tipSlot = slot;
        _tipTab = tab;
        if (slot < 0 || slot >= _slots.Count || TabDragging)
        {
            _tipSlot = -1;
            _tipTab = -1;
            _tip.Hide(this);
            return;
        }

        var s = _slots[slot];
        var hdr = s.Header;
        if (tab >= 0 && tab < s.Tabs.Count)
        {
            // Falls back to the title area when there are fewer pills than tabs.
            var pill = tab < s.TabPills.Count ? s.TabPills[tab] : s.TitleArea;
            _tip.Show(TabTipText(s.Tabs[tab]), this, Math.Max(hdr.X + Sc(4), pill.X), hdr.Bottom + Sc(4), 8000);
            return;
        }

        // no tab hovered: show the page URL
        var ws = s.Web;
        if (ws == null)
        {
            _tip.Hide(this);
            return;
        }

        _tip.Show(ws.Url, this, hdr.X + Sc(12), hdr.Bottom + Sc(4), 6000);
    }

    /// <summary>
    /// The 56-pixel threshold is scaled from 96 DPI, with a DPI of 0 read as 96. For example, at
    /// 144 DPI it becomes 56*144/96 = 84, so the top UI must exceed 84 pixels.
    /// </summary>
    static bool IsTabbedBrowserWindow(DockedWindow dw)
    {
        if (!dw.HasRenderChild || !IsAppCapableBrowser(dw.ProcName))
            return false;
        // a tabbed window has a tall top UI (tab strip plus toolbar)
        int chrome = dw.TopUiHeight();
        uint dpi = Native.GetDpiForWindow(dw.Hwnd);
        return chrome > 56 * (int)(dpi == 0 ? 96u : dpi) / 96;
    }

    /// <summary>
    /// Mode "app" opens an app window, "convert" turns the slot into a web box, and any other mode
    /// is ignored.
    /// </summary>
    void ConvertBrowser(int slot, DockedWindow dw, string mode)
    {
        if (mode == "app")
        {
            OpenAsAppWindow(slot);
            return;
        }
        if (mode != "convert")
            return;

        if (!WebSlot.RuntimeAvailable(out _))
        {
            ShowRuntimeMissing();
            return;
        }

        // convert: same slot becomes a web box on the window's address
        ShowStatus("Turning the browser tab into a web box...", 4000);
        var hwnd = dw.Hwnd;
        Task.Run(() => ReadAddressBar(hwnd))
            .ContinueWith(t =>
            {
                if (IsDisposed)
                    return;
                BeginInvoke(() =>
                {
                    string? initial = t.IsCompletedSuccessfully ? t.Result : null;
                    string? url = NormalizeUrl(initial);
                    if (url == null)
                    {
                        string pre = "";
                        try { if (Clipboard.ContainsText()) pre = NormalizeUrl(Clipboard.GetText()) ?? ""; } catch { }
                        url = NormalizeUrl(PromptForUrl(pre, "Convert tab to web box"));
                        if (url == null)
                        {
                            ShowAlert("No address, so nothing was changed.");
                            return;
                        }
                    }

                    // With quiet set, a failure shows a short alert instead of the runtime dialog,
                    // and the box is focused only when a tab was created.
                    var tab = CreateWebSlot(slot, url, quiet: true);
                    if (tab != null) FocusBox(slot);
                });
            });
    }
}
