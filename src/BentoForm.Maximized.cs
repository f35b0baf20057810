#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BentoBox;

partial class BentoForm
{
    // Minimized or rolled up: nothing is visible, so moving windows about is pure churn.
    private bool Dormant => _isMinimized || _rolledUp;

    // --------------------------------------------------- maximise / roll up / unroll

    // One gesture, three meanings: restore, maximise, or roll up -- chosen by a Settings switch.
    private void OnTitleDoubleClick()
    {
        switch (RollUpRules.OnTitleDoubleClick(_settings.RollUp,
                    WindowState == FormWindowState.Maximized, _rolledUp))
        {
            case RollUpRules.TitleAction.RollUp: RollUpNow(); break;
            case RollUpRules.TitleAction.Unroll: Unroll(); break;
            default: ToggleMaximize(); break;
        }
    }

    // The maximise button stays maximise unless the switch says otherwise; from a rolled-up bar it
    // only unrolls.
    private void OnMaxButton()
    {
        if (RollUpRules.OnMaxButton(_rolledUp) == RollUpRules.TitleAction.Unroll) Unroll();
        else ToggleMaximize();
    }

    // Rolls a maximised window up to its caption row: every tab is hidden, the corner overlay
    // goes, and the window shrinks to the bar so the rest of the screen is free.
    private void RollUpNow()
    {
        if (_rolledUp || WindowState != FormWindowState.Maximized || IsDisposed) return;
        // Held for the whole change and cleared in finally even if a step throws.
        _rollChanging = true;
        try
        {
            // Taken while still maximised, because the bar is worked out from these bounds.
            Rectangle before = Bounds;
            _rollRestore = RestoreBounds;           // so Unroll puts it back as a maximised window
            _rolledUp = true;
            CancelDrags();
            // Only the active tab in each box is hidden here.
            foreach (Slot s in _slots)
                if (s.ActiveTab is {} t) HideTab(t);
            foreach (Slot s in _slots)              // belt and braces: a web box cached as Visible
                foreach (BoxTab t in s.Tabs.Items)  // can still be on screen with the form hidden
                    if (t.Web?.Host is {} h && !h.IsDisposed && h.Visible) h.Hide();
            _corners?.HideNow();
            // Cleared so the next overlay sync does not treat the old key as current.
            _cornerKey = "";
            WindowState = FormWindowState.Normal;   // straight from Maximized, so the bar is *ours* and
                                                    // the OS never rubs off its rounded corners
            Rectangle bar = RollUpRules.BarBounds(before, TopBar);
            MinimumSize = new Size(Math.Min(bar.Width, Sc(320)), bar.Height);  // let the OS move us off-screen
            Native.SetWindowPos(Handle, IntPtr.Zero, bar.X, bar.Y, bar.Width, bar.Height,
                                Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            _ws.RolledUp = true;
            SaveWindowState();                      // so a crash still comes back the way it was left
            _settings.Save();
            // No focus ring on a rolled-up bar.
            _focusBox = -1;
            Trail.Add($"rolled up to {bar.Width}x{bar.Height} at {bar.X},{bar.Y}");
        }
        finally { _rollChanging = false; }
        // Drawn after _rollChanging is cleared.
        RenderLayered();
        SyncDragPreview();
    }

    private void Unroll()
    {
        if (!_rolledUp || IsDisposed) return;
        _rollChanging = true;
        try
        {
            _rolledUp = false;
            _ws.RolledUp = false;
            // Restored before resizing, because roll-up lowered it to the bar's height.
            MinimumSize = BentoFile.MinWindowAt(DeviceDpi);
            if (WindowState != FormWindowState.Maximized)
            {
                // Skipped when no restore size was recorded, so the current bounds are kept.
                if (_rollRestore.Width > 0 && _rollRestore.Height > 0) Bounds = _rollRestore;
                WindowState = FormWindowState.Maximized;   // WM_GETMINMAXINFO sizes it over the taskbar
            }
            FitMaximized();
            UpdateMinimumAndGrow(false);
            // Laid out before tabs are shown, so each appears in its final place. Hidden boxes
            // stay hidden.
            DoLayout();
            foreach (Slot s in _slots)
                if (s.ActiveTab is {} t && !s.Hidden) ShowTab(s, t);
            PlaceWebViews();
            SaveWindowState();
            _settings.Save();
            Trail.Add("unrolled (maximized again)");
        }
        finally { _rollChanging = false; }
        // These run after _rollChanging is cleared.
        Invalidate();
        RefitAll(false, false);
        StackDocked(_lastFocused);
        // Reset so SyncCornerOverlay rebuilds the corners that roll-up hid.
        _cornerKey = "";
        SyncCornerOverlay(true);
        UpdateFocusBox();
    }

    // A workspace saved while rolled up comes back the same way.
    private void RestoreRollUpOnLaunch()
    {
        // When it will not come back rolled, a stale RolledUp flag is cleared so it is not saved
        // again.
        if (!RollUpRules.OnLaunch(_ws.Maximized, _ws.RolledUp, _settings.RollUp).RolledUp) { if (_ws.RolledUp) _ws.RolledUp = false; return; }
        // Deferred until the current message has been handled. RollUpNow acts only on a maximised
        // window, hence maximising first.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            if (WindowState != FormWindowState.Maximized) ToggleMaximize();
            Later(400, RollUpNow);                  // let maximising settle before shrinking again
        }));
    }

    private void SetRollUp(bool on)
    {
        _settings.RollUp = on;
        _settings.Save();
        Trail.Add("roll up " + (on ? "on" : "off"));
        // Switching it off also unrolls every workspace already up: leaving them stuck as bars with
        // the only switch to get them back now gone is a dead end.
        foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
            if (RollUpRules.UnrollOnDisable(on, f._rolledUp)) f.Unroll();
    }

    private void SetRoundedCorners(bool on)
    {
        _settings.RoundedCorners = on;
        CornerStyle.Rounded = on;
        _settings.Save();
        Trail.Add("rounded corners " + (on ? "on" : "off"));
        // DefaultIfEmpty(this): with no registered workspace, this form still applies the change.
        foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
            f.CornerSettingChanged();
    }

    // A gesture underway when the form is switched off has to stop here; otherwise it would carry
    // on, or finish drawing corners that are about to be taken away.
    private void CancelDrags()
    {
        if (_cornerDrag != null) EndCornerDrag(false);
        if (_tabPress != null) CancelTabDrag();
        if (_splitDrag != null)
        {
            // A split drag is simply dropped and the mouse released.
            _splitDrag = null;
            _junctionExtra = null;
            if (Capture) Capture = false;
        }
    }

    // -------------------------------------------- smart loading

    // The two browsers smart loading can use, Chrome first; Edge stands in when Chrome is not
    // installed at all.
    private static (SmartLoading.Browser B, string? Exe) SmartBrowser()
    {
        string? c = null, e = null;
        // A lookup error is logged and counts as not found. Edge is looked up only when Chrome is
        // missing.
        try { c = WebSlot.ChromePath(); } catch (Exception ex) { Log.Error(ex); }
        if (c == null) { try { e = WebSlot.EdgePath(); } catch (Exception ex) { Log.Error(ex); } }
        return SmartLoading.Choose(new[] { c ?? "" }, new[] { e ?? "" }, File.Exists);
    }

    private bool SmartOff(string url) => SmartLoading.IsDisabled(_settings.SmartLoadingOff, url);

    // Turning it off for a site opens it in a browser window docked as a tab. When neither
    // Chrome nor Edge is installed the site stays in its web box.
    private BoxTab? OpenSmartOffTab(int slot, string url, int at = -1, bool activate = true)
    {
        // Every failure returns null and adds no tab.
        if (slot < 0 || slot >= _slots.Count) return null;
        var (b, exe) = SmartBrowser();
        string? args = SmartLoading.BrowserArgs(url);
        // A null from BrowserArgs also counts as having no browser.
        if (b == SmartLoading.Browser.None || exe == null || args == null)
        {
            ShowAlert("Smart loading is off for this site, but neither Google Chrome nor Microsoft Edge " +
                      "was found. Opening it in a web box.", 8000);
            return null;
        }
        if (_slots[slot].Tabs.Full)
        {
            ShowAlert("That box already has 6 tabs. Close one first (× on its tab).", 6000);
            return null;
        }
        string host = SmartLoading.HostOf(url) ?? "page";
        // The tab starts asleep with its app already known (AppInfoRead). ChromeUrl makes
        // SavedTabOf save it as a "chrome" tab. With no host in the url, the title reads "page
        // (Edge)" or "page (Chrome)".
        var tab = new BoxTab
        {
            Pending = new PendingApp
            {
                Exe = exe, Args = args,
                SavedTitle = host + " (" + (b == SmartLoading.Browser.Chrome ? "Chrome" : "Edge") + ")",
            },
            AppExe = exe, AppArgs = args, AppInfoRead = true,
            ChromeUrl = url,
        };
        if (!AddTab(slot, tab, at, activate)) return null;
        DockStateChanged();
        if (b == SmartLoading.Browser.Edge)
            ShowStatus("Google Chrome isn't installed: opening in Microsoft Edge instead.", 6000);
        // Launches started together would all watch the same new windows and could claim one
        // another's. Starting them a moment apart keeps them from ever going for the same window.
        DateTime now = DateTime.UtcNow;
        // s_nextChromeLaunch is static, so launches from every workspace queue together. Three at
        // once wait 50 ms, 2.5 s and 5 s.
        DateTime due = s_nextChromeLaunch > now ? s_nextChromeLaunch : now;
        s_nextChromeLaunch = due.AddMilliseconds(2500);
        Later((int)Math.Max(50, (due - now).TotalMilliseconds), () => StartChromeLaunch(tab));
        Trail.Add($"smart loading off: opening {host} in {SmartLoading.BrowserName(b)} (box {slot})");
        return tab;
    }

    // No browser window for the tab exists until this moment, so the new window that appears
    // is the tab's own. Then it goes through the ordinary app-dock path.
    private void StartChromeLaunch(BoxTab tab)
    {
        if (tab.Pending is not {} p || tab.ChromeUrl is not {} url || !TabAlive(tab)) return;
        // A later Attempt bump, from another launch or from ClosePendingTab, ends this launch's
        // timer.
        int attempt = ++p.Attempt;
        // Running shows "Starting it again…" and hides the Relaunch button.
        p.Failed = false; p.Running = true; Invalidate();
        if (!File.Exists(p.Exe)) { FailPending(tab, "not found: " + p.Exe); return; }

        // Every top-level window before launch, so only windows that appear afterwards count as
        // new.
        var before = new HashSet<IntPtr>();
        Native.EnumWindows((h, _) => { before.Add(h); return true; }, IntPtr.Zero);

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(p.Exe, p.Args) { UseShellExecute = false };
            psi.WorkingDirectory = Path.GetDirectoryName(p.Exe) ?? "";
            // The process object is not kept. The window is found by comparing against the
            // snapshot.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception e) { FailPending(tab, e.Message); return; }

        string? host = SmartLoading.HostOf(url);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polled every 400 ms for up to 15 s, about 37 checks.
        var timer = new System.Windows.Forms.Timer { Interval = 400 };
        timer.Tick += (_, _) =>
        {
            // Stops once the tab is gone, holds another pending app, or a newer attempt has begun.
            if (!TabAlive(tab) || tab.Pending != p || p.Attempt != attempt) { timer.Stop(); timer.Dispose(); return; }
            var cands = new List<SmartLoading.Candidate>();
            // An enumeration error is logged, and this tick goes on with whatever was collected.
            try
            {
                foreach (var (w, c) in RelaunchCandidates(p.Exe, before))
                    cands.Add(new SmartLoading.Candidate(w, Native.GetClassName(w), c.Title, c.IsNew));
            }
            catch (Exception e) { Log.Error(e); }
            long? pick = SmartLoading.PickNewWindow(cands, host);
            if (pick is {} wl)
            {
                timer.Stop(); timer.Dispose();
                IntPtr hw = new(wl);
                // Claimed until it is docked, so nothing else takes the same window meanwhile.
                s_claimed.Add(hw);
                // Remembered as this tab's page before it is docked.
                s_chromeDock[hw] = url;
                Later(350, () =>
                {
                    s_claimed.Remove(hw);
                    if (TabAlive(tab) && tab.Pending == p && p.Attempt == attempt)
                        CompletePending(tab, hw);
                    // Whichever tab holds the window now gets the URL, whether or not this attempt
                    // docked it, and the layout is saved with it.
                    if (TabOf(hw) is {} holder) { holder.tab.ChromeUrl = url; SaveLayout(true); }
                });
            }
            else if (sw.ElapsedMilliseconds >= 15000)
            {
                timer.Stop(); timer.Dispose();
                FailPending(tab, "no new browser window in 15 s");
            }
        };
        timer.Start();
    }

    // From the toolbar while the active tab is a web page.
    private void DisableSmartLoading(Slot s, BoxTab tab)
    {
        if (!_slots.Contains(s) || !s.Tabs.Contains(tab) || tab.Web is not {} w) return;
        string? url = NormalizeUrl(w.Url);
        if (url == null || SmartLoading.HostOf(url) == null)
        {
            ShowAlert("Smart loading can only be turned off for web pages (http / https).", 6000);
            return;
        }
        // Remembered before converting, so the site stays listed even when no browser is found.
        _settings.SmartLoadingOff = SmartLoading.Add(_settings.SmartLoadingOff, url);
        _settings.Save();
        ConvertToChrome(s, tab, url);
    }

    private void ConvertToChrome(Slot s, BoxTab tab, string url)
    {
        int idx = s.Tabs.IndexOf(tab);
        bool wasActive = ReferenceEquals(s.ActiveTab, tab);
        if (SmartBrowser().B == SmartLoading.Browser.None)
        {
            // Told before the tab is touched, so the click is never seemingly ignored.
            ShowAlert("Neither Google Chrome nor Microsoft Edge was found, so this page stays in its web box. " +
                      "The site is remembered.", 8000);
            return;
        }
        if (!s.Tabs.Full)
        {
            // The web box is only closed once its replacement exists, so a failed open loses nothing.
            if (OpenSmartOffTab(s.Index, url, idx + 1, wasActive) != null) CloseWebTab(s.Index, tab, forget: true);
        }
        else
        {
            // A full box has no room beside the page, so the web tab goes first and the browser
            // tab takes its index, clamped to the count. Saving waits for the single save below.
            CloseWebTab(s.Index, tab, forget: false);
            OpenSmartOffTab(s.Index, url, Math.Min(idx, s.Tabs.Count), wasActive);
        }
        // One save and layout cover both branches.
        SaveLayout(true); DoLayout(); Invalidate();
    }

    // Back in a web box, in the same spot, as the same box of page it was.
    private void EnableSmartLoading(Slot s, BoxTab tab)
    {
        if (!_slots.Contains(s) || !s.Tabs.Contains(tab) || tab.ChromeUrl is not {} url) return;
        _settings.SmartLoadingOff = SmartLoading.Remove(_settings.SmartLoadingOff, url);
        _settings.Save();
        int idx = s.Tabs.IndexOf(tab);
        bool wasActive = ReferenceEquals(s.ActiveTab, tab);
        // Inserted right after the old tab, so once that tab goes the page sits where it was. With
        // no web tab (a full box), the browser tab stays.
        BoxTab? newTab = CreateWebSlot(s.Index, url, false, 1.0, at: idx + 1, activate: wasActive);
        if (newTab != null && tab.Docked is {} d)
        {
            // The handle is kept before undocking so the window can still be closed afterwards.
            nint hw = d.Hwnd;
            s_chromeDock.Remove(hw);
            UndockTab(s.Index, tab, restorePlacement: true);
            try { if (Native.IsWindow(hw)) Native.PostMessage(hw, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }   // was opened for the tab, so it goes too
            catch (Exception e) { Log.Error(e); }
        }
        else if (newTab != null && tab.Pending != null) ClosePendingTab(s, tab);  // asleep / still loading / never came back: drop it
        if (newTab == null) ShowAlert("Smart loading is back on for this site.", 6000);
        SaveLayout(true); DoLayout(); Invalidate();
        Trail.Add("smart loading on again: " + SmartLoading.HostOf(url));
    }
}
