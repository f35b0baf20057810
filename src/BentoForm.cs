using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    private bool DockWindow(IntPtr hwnd, int slot, bool fromPicker = false, int at = -1)
    {
        // A window already in a tab here is never docked twice. If it is the active tab of another
        // box it moves to this one, and the call returns false either way; true is returned only
        // when a new tab was added.
        if (TabOf(hwnd) is (var existSlot, var tab))
        {
            if (existSlot != slot && ReferenceEquals(tab, _slots[existSlot].ActiveTab))
                MoveActiveTab(existSlot, slot);
            return false;
        }

        var owner = WorkspaceManager.OwnerOf(hwnd);
        if (owner != null && !ReferenceEquals(owner, this))
        {
            ShowAlert($"That window is already in “{owner.Workstation.Name}”.");
            return false;
        }
        if (!IsDockCandidate(hwnd))
        {
            ShowAlert("That window can't be docked.");
            return false;
        }
        if (Dormant) return false;

        if (_slots[slot].Tabs.Full)
        {
            ShowAlert("That box already has 6 tabs. Close one first (× on its tab).");
            return false;
        }
        // A maximized window is restored first, so it is in normal state when FitTo sizes it into
        // the box.
        if (Native.IsZoomed(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);

        var dw = new DockedWindow(hwnd);
        Trail.Add($"dock '{dw.Title}' ({Native.GetClassName(hwnd)}, {dw.ProcName}) into slot {slot}; " +
                  $"dpi {Native.GetDpiForWindow(hwnd)}, {Native.AwarenessName(Native.GetWindowDpiAwarenessContext(hwnd))}");
        // Content-only mode comes from the per-process setting only when the window has no render
        // child; an empty process name never matches, and the crop then stays 0.
        dw.ContentOnly = !dw.HasRenderChild && dw.ProcName.Length > 0 &&
                         _settings.AppContentOnly.TryGetValue(dw.ProcName, out var remembered) && remembered;
        dw.ManualCropTop = dw.ProcName.Length > 0 ? _settings.AppCropTop.GetValueOrDefault(dw.ProcName) : 0;
        if (_settings.HideTitleBars) dw.StripFrame();
        dw.UpdateInset();
        if (!dw.FitTo(ContentOnScreen(_slots[slot])))
        {
            // Read immediately after the failed FitTo, before Release or ShowAlert can overwrite
            // the thread's last Win32 error.
            var code = Marshal.GetLastWin32Error();
            dw.Release();
            ShowAlert(code == Native.ERROR_ACCESS_DENIED
                ? "Can't dock that window: it runs as administrator. Run BentoBox as admin to dock it."
                : $"Couldn't dock that window (Windows error {code}).", 8000);
            return false;
        }
        var relaunch = ProcessInfo.RelaunchInfo(hwnd);
        var chromeUrl = s_chromeDock.TryGetValue(hwnd, out var u) ? u : null;

        // AddTab can refuse the tab; the DockedWindow is then released, as on the fit failure
        // above.
        if (!AddTab(slot, new BoxTab
        {
            Docked = dw, AppExe = relaunch?.exe, AppArgs = relaunch?.args,
            AppInfoRead = true, ChromeUrl = chromeUrl
        }, at, activate: true))
        {
            dw.Release();
            return false;
        }

        DockStateChanged();
        ScheduleVerify();
        // Insets are re-read and every box refit again at 200 ms and 900 ms, catching changes the
        // app makes after this first fit.
        Later(200, RefreshAll);
        Later(900, RefreshAll);
        if (dw.MinChanged) ScheduleResolve();
        if (fromPicker) Native.SetForegroundWindow(hwnd);
        _lastFocused = hwnd;
        StackDocked(hwnd);

        // Optional: offer a browser's window as one UI for all its tabs.
        if (_settings.BrowserDock != "keep" && chromeUrl == null && IsTabbedBrowserWindow(dw))
            Later(150, () => { if (ReferenceEquals(_slots[slot].Docked, dw)) ConvertBrowser(slot, dw, _settings.BrowserDock); });
        return true;
    }

    private void MoveDocked(int from, int to) => MoveActiveTab(from, to);

    private void UndockSlot(int slot, bool restorePlacement, Point? dropAt = null)
    {
        // Out-of-range slots and boxes whose active tab has nothing docked are ignored.
        if (slot < 0 || slot >= _slots.Count) return;
        if (_slots[slot].ActiveTab is { Docked: not null } tab) UndockTab(slot, tab, restorePlacement, dropAt);
    }

    /// <summary>Undock everything in this window. With <paramref name="restorePlacement"/> false the
    /// apps are simply released where they are.</summary>
    public void UndockAll(bool restorePlacement)
    {
        // Both lists are copied because UndockTab changes the slots and their tabs while this loop
        // runs.
        foreach (var s in _slots.ToList())
            foreach (var tab in s.Tabs.Items.OrderBy(t => t == s.ActiveTab ? 1 : 0).ToList())  // active last → stays on top
                if (tab.Docked != null) UndockTab(s.Index, tab, restorePlacement, null);
    }

    /// <summary>
    /// A no-op while dormant, minimized or before the handle exists. Only synchronous refits
    /// schedule resolve and verify.
    /// </summary>
    private void RefitAll(bool async = false, bool live = false)
    {
        if (Dormant || WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
        foreach (var s in _slots)
            if (s.Docked is { } dw && dw.Alive) dw.FitTo(ContentOnScreen(s), async, live);
        if (!async && DockedList().Any(d => d.MinChanged)) ScheduleResolve();  // app content min changed
        if (!async) ScheduleVerify();
    }

    /// <summary>
    /// Calling again restarts the countdown and resets the rounds to 2, so bursts collapse into one
    /// verification sequence.
    /// </summary>
    private void ScheduleVerify()
    {
        if (IsDisposed) return;
        _verifyRounds = 2;
        _verifyTimer.Stop();
        _verifyTimer.Interval = 150;
        _verifyTimer.Start();
    }

    private void RefreshAll()
    {
        if (IsDisposed) return;
        foreach (var d in DockedList())
            if (d.Alive) d.UpdateInset();
        RefitAll(false);
    }

    private void FocusDocked(DockedWindow dw)
    {
        if (!dw.Alive) return;
        if (Native.IsIconic(dw.Hwnd)) Native.ShowWindow(dw.Hwnd, Native.SW_RESTORE);
        Native.SetForegroundWindow(dw.Hwnd);
        _lastFocused = dw.Hwnd;
        StackDocked(dw.Hwnd);
    }

    // ------------- z-order stacking -------------

    private void StackDocked(IntPtr front)
    {
        // SetWindowPos here can raise foreground and activation events that call back into
        // stacking; _stacking blocks that re-entry, and the finally clears it even if a call
        // throws.
        if (_stacking || Dormant) return;
        var slotted = _slots.Where(s => !s.Hidden && s.Docked is { } d && d.Alive).Select(s => s.Docked!.Hwnd).ToList();
        var hidden = _slots.Where(s => s.Hidden && s.Docked is { } d && d.Alive).Select(s => s.Docked!.Hwnd).ToList();
        var wv = WebHostHandles(true);  // visible WebViews, back→front — they live in our window, so they ride along
        if (slotted.Count == 0 && hidden.Count == 0 && wv.Count == 0) return;
        // With no visible docked windows, each WebView goes under the previous one, the form goes
        // under the last, and hidden boxes' windows go under the form.
        if (slotted.Count == 0)
        {
            _stacking = true;
            try
            {
                for (int k = 1; k < wv.Count; k++)
                    Native.SetWindowPos(wv[k], wv[k - 1], 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                if (wv.Count > 0) Native.SetWindowPos(Handle, wv[^1], 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
                foreach (var h in hidden) Native.SetWindowPos(h, Handle, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER | (Native.IsHungAppWindow(h) ? Native.SWP_ASYNCWINDOWPOS : 0));
            }
            finally { _stacking = false; PlaceCornerOverlay(); }
            return;
        }
        // A front that is zero, gone or in a hidden box falls back to the first visible docked
        // window.
        if (!slotted.Contains(front)) front = slotted[0];
        _stacking = true;
        try
        {
            // slotted stack below front, topmost visible slotted right under it
            IntPtr below = front;
            bool first = true;
            foreach (var h in slotted.Where(h => h != front))
            {
                // SWP_ASYNCWINDOWPOS keeps a hung window's thread from blocking this call;
                // responsive windows are repositioned synchronously.
                Native.SetWindowPos(h, front, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER | (Native.IsHungAppWindow(h) ? Native.SWP_ASYNCWINDOWPOS : 0));
                // Each window is inserted directly under front, so later ones push earlier ones
                // down and the first one placed ends lowest. With visible docked A, B, C and front
                // B the result is B, C, A, and below is A, the bottom of the docked group.
                if (first) { below = h; first = false; }
            }
            // WebViews stack beneath the docked apps, back→front, so a later one slots just under an
            // earlier but above our window.
            IntPtr anchor = below;
            foreach (var bw in wv) { Native.SetWindowPos(bw, anchor, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER); anchor = bw; }
            // Final order from the top: front, the other visible docked windows, the WebViews,
            // this form, then under the form the docked windows of hidden boxes.
            Native.SetWindowPos(Handle, anchor, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            foreach (var h in hidden) Native.SetWindowPos(h, Handle, 0, 0, 0,
                0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER | (Native.IsHungAppWindow(h) ? Native.SWP_ASYNCWINDOWPOS : 0));
        }
        finally { _stacking = false; PlaceCornerOverlay(); }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        RenderLayered();
        PlaceWebViews();  // tabs can attach before this window's handle exists; place them once it does
    }

    /// <summary>Re-establish stacking after a WebView2 tab activated: it raced the app the user just
    /// clicked for the foreground, and its HWND reorder can leave our window above everything.</summary>
    private void OnWebHostActivated()
    {
        // Posted before the early return, so the focus box and overlay update even when restacking
        // is skipped.
        BeginInvoke(UpdateFocusBox);
        BeginInvoke(() => PlaceCornerOverlay());
        if (_stacking || Dormant || IsDisposed) return;
        var slotted = _slots.Where(s => !s.Hidden && s.Docked is { } d && d.Alive).Select(s => s.Docked!).ToList();
        if (slotted.Count == 0) return;
        // The last focused window is used if it is still a visible docked window, else the first
        // one.
        var front = slotted.Any(d => d.Hwnd == _lastFocused) ? _lastFocused : slotted[0].Hwnd;
        Native.SetWindowPos(front, Native.HWND_TOP, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        StackDocked(front);   // WebViews ride along: under the active box, over the others
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        WorkspaceManager.Current?.NoteActive(this);   // alt-tab focus: the shortcut's active workstation follows the focused window
        UpdateFocusBox();
        if (_stacking || Dormant) return;
        var slotted = _slots.Where(s => !s.Hidden && s.Docked is { } d && d.Alive).Select(s => s.Docked!).ToList();
        if (slotted.Count == 0) return;
        var front = slotted.Any(d => d.Hwnd == _lastFocused) ? _lastFocused : slotted[0].Hwnd;
        Native.SetWindowPos(front, Native.HWND_TOP, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        StackDocked(front);
    }

    // ------------- window events from us -------------

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        MoveWebHosts();        // WebViews are children of this window — ride along on any move
        SyncCornerOverlay(false);   // move with a maximized/snapped form, clear of the border
        SyncDragPreview();
        QueueCapture();
        if (LiveResizing) RequestLiveRefit();
        else RefitAll(false);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        SyncCornerOverlay(true);   // window shown/hidden: keep the overlay in step
        SyncDragPreview();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        SyncCornerOverlay(false);   // tracks a maximized (taskbar-safe) or dormant (full) size
        SyncDragPreview();
        // Docked windows are minimized and restored with the form, once per transition as tracked
        // by _isMinimized; while rolled up they are left alone.
        if (WindowState == FormWindowState.Minimized)
        {
            if (!_isMinimized)
            {
                _isMinimized = true;
                if (!_rolledUp)
                    foreach (var d in DockedList().Where(d => d.Alive))
                        Native.ShowWindowAsync(d.Hwnd, Native.SW_SHOWMINNOACTIVE);
            }
            return;
        }
        if (_isMinimized)
        {
            _isMinimized = false;
            if (!_rolledUp)
            {
                foreach (var d in DockedList().Where(d => d.Alive))
                    Native.ShowWindowAsync(d.Hwnd, Native.SW_SHOWNOACTIVATE);
                // Refit and restack wait 120 ms, after the asynchronous restores above have been
                // issued.
                Later(120, () => { RefitAll(false); StackDocked(_lastFocused); });
            }
        }
        // A shell restore of a rolled-up form arrives as Maximized; the unroll is posted and
        // layout is skipped for this change.
        if (_rolledUp && !_rollChanging && WindowState == FormWindowState.Maximized)  // shell un-minimize (taskbar/alt-tab)
        {
            BeginInvoke(Unroll);
            return;
        }
        if (_rolledUp) { RenderLayered(); return; }  // rolled up: moves/resizes off-screen
        DoLayout();
        PlaceWebViews();   // the pages follow their boxes to the new size (a maximize can land after OnShown)
        RenderLayered();
        QueueCapture();
        // During a live resize the refit is batched through the live timer instead of running on
        // every size change.
        if (LiveResizing) RequestLiveRefit();
        else RefitAll(true);
    }

    private void EndMiddleDrag()
    {
        if (!_midDrag) return;
        // Cleared before releasing capture: Capture = false raises OnMouseCaptureChanged, which
        // would otherwise call EndMiddleDrag again.
        _midDrag = false;
        Capture = false;
        Cursor = Cursors.Default;
        _liveTimer.Stop();
        _liveDirty = false;
        RefitAll(false);
        StackDocked(_lastFocused);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (_midDrag && !Capture) EndMiddleDrag();   // capture lost any way other than our mouse-up
        // The corner drag commits only when the left button is already up; capture lost with the
        // button still held cancels it.
        if (_cornerDrag != null && !Capture) EndCornerDrag(commit: (Control.MouseButtons & MouseButtons.Left) == 0);
        if (_tabPress != null && !Capture && (Control.MouseButtons & MouseButtons.Left) != 0)
            CancelTabDrag();   // capture pulled away under the button (a docked window grabbed the drag)
        if (_midTab != null && !Capture && (Control.MouseButtons & MouseButtons.Middle) != 0)
            EndMiddleTab(Point.Empty, commit: false);   // drag aborted → close, don't open
        SyncDragPreview();   // the dragged-out window may have come back / its situation changed: clear the frame
    }

    /// <summary>
    /// Repeated requests only mark work pending; the live timer, started once, does the refit.
    /// </summary>
    private void RequestLiveRefit()
    {
        _liveDirty = true;
        if (!_liveTimer.Enabled) _liveTimer.Start();
    }

    // ------------- edge hover + size snaps -------------

    private void SetHoverEdge(int ht)
    {
        // Leave tracking is requested only when the pointer enters an edge; TME_NONCLIENT asks for
        // WM_NCMOUSELEAVE so the hover can be cleared.
        if (ht == _hoverEdge) return;
        _hoverEdge = ht;
        if (ht != 0)
        {
            var tme = new Native.TRACKMOUSEEVENT
            {
                cbSize = (uint)Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
                dwFlags = Native.TME_LEAVE | Native.TME_NONCLIENT,
                hwndTrack = Handle
            };
            Native.TrackMouseEvent(ref tme);
        }
        Invalidate();
    }

    private double Snap(double ratio, double availPx)
    {
        // The first ratio in SnapRatios within Sc(10.0) pixels wins. Example: with availPx 1000,
        // ratio 0.505 and a target of 0.5 differ by 5 px, so 0.5 is returned when Sc(10.0) is at
        // least 5.
        foreach (var t in SnapRatios)
            if (Math.Abs((ratio - t) * availPx) <= Sc(10.0)) return t;
        return ratio;
    }

    private void SnapSizingRect(ref Native.RECT r, int edge)  // dragged edges: left|top|right|bottom
    {
        if (!_settings.SnapToEdges) return;
        var rect = r.ToRectangle();
        var area = Screen.FromRectangle(rect).WorkingArea;
        // A corner handle sets two flags, e.g. WMSZ_TOPLEFT sets left and top.
        bool left = edge is Native.WMSZ_LEFT or Native.WMSZ_TOPLEFT or Native.WMSZ_BOTTOMLEFT;
        bool right = edge is Native.WMSZ_RIGHT or Native.WMSZ_TOPRIGHT or Native.WMSZ_BOTTOMRIGHT;
        bool top = edge is Native.WMSZ_TOP or Native.WMSZ_TOPLEFT or Native.WMSZ_TOPRIGHT;
        bool bottom = edge is Native.WMSZ_BOTTOM or Native.WMSZ_BOTTOMLEFT or Native.WMSZ_BOTTOMRIGHT;
        var snapped = EdgeSnap.Size(rect, area, Sc(14.0), left, top, right, bottom, MinimumSize, true, (Control.ModifierKeys & Keys.Shift) != 0);
        // Written back into r in place, so the caller's sizing rectangle carries the snapped
        // edges.
        r.Left = snapped.Left; r.Top = snapped.Top; r.Right = snapped.Right; r.Bottom = snapped.Bottom;
    }

    private void SnapMovingRect(ref Native.RECT r)
    {
        if (!_settings.SnapToEdges) return;
        var rect = r.ToRectangle();
        var area = Screen.FromRectangle(rect).WorkingArea;
        var snapped = EdgeSnap.Move(rect, area, Sc(14.0), true, (Control.ModifierKeys & Keys.Shift) != 0);
        r.Left = snapped.Left; r.Top = snapped.Top; r.Right = snapped.Right; r.Bottom = snapped.Bottom;
    }

    /// <summary>
    /// One-shot: the timer stops and disposes itself on its first tick, and the action is skipped
    /// if the form has been disposed by then.
    /// </summary>
    private void Later(int ms, Action a)
    {
        var t = new Timer { Interval = ms };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!IsDisposed) a(); };
        t.Start();
    }

    // ------------- UI-thread event handlers -------------

    private void OnWinEvent(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            // Only whole-window events are handled. The catch keeps exceptions from escaping this
            // hook callback.
            if (idObject != Native.OBJID_WINDOW || idChild != Native.CHILDID_SELF || hwnd == IntPtr.Zero || IsDisposed) return;
            switch (evt)
            {
                case Native.EVENT_SYSTEM_MOVESIZESTART:   // a separate drag may begin
                    if (hwnd == Handle) break;            // our own move start (live-resize clamp) isn't a drag
                {
                    // Only drags of windows docked here, or of windows that could be docked, are
                    // tracked.
                    if (SlotOf(hwnd) < 0 && !IsDockCandidate(hwnd)) break;
                    _dragHwnd = hwnd;
                    Native.GetWindowRect(hwnd, out var r);
                    _dragStartSize = new Size(r.Width, r.Height);
                    _dragWasZoomed = Native.IsZoomed(hwnd);
                    _dragTimer.Start();
                }
                    break;
                case Native.EVENT_SYSTEM_MOVESIZEEND:
                    if (hwnd != _dragHwnd) break;
                    _dragTimer.Stop();
                    bool isMove = IsMoveDrag(hwnd);
                    _dragHwnd = IntPtr.Zero;
                    if (_dropSlot != -1) { _dropSlot = -1; _dropFull = false; Invalidate(); }   // dragging in from outside / edge preview clears at end
                    // The cursor is read at move end, so the posted drop uses the release point.
                    var cursor = Native.CursorPos();
                    BeginInvoke(() => HandleDrop(hwnd, isMove, cursor));
                    break;
                case Native.EVENT_SYSTEM_MINIMIZEEND:
                    if (SlotOf(hwnd) < 0) break;   // not one of our tabs
                    // Restoring a docked window while the form is minimized restores the form;
                    // otherwise the window is re-enforced after 80 ms with its slot looked up
                    // again.
                    if (_isMinimized)
                        WindowState = FormWindowState.Normal;
                    else
                        Later(80, () => { int s = SlotOf(hwnd); if (s >= 0) EnforceSlot(_slots[s].Docked!); });
                    break;
                case Native.EVENT_OBJECT_LOCATIONCHANGE:
                {
                    var slot = SlotOf(hwnd);
                    if (slot < 0) break;
                    var dw = _slots[slot].Docked!;   // slot >= 0 ⇒ Docked is set (SlotOf scans the docked hwnds)
                    // FixPending collapses a burst of location changes into one posted
                    // EnforceSlot; it is cleared just before that call runs.
                    if (dw.FixPending) break;
                    dw.FixPending = true;
                    BeginInvoke(() => { dw.FixPending = false; EnforceSlot(dw); });
                }
                    break;
                case Native.EVENT_SYSTEM_FOREGROUND:
                    UpdateFocusBox();
                    if (SlotOf(hwnd) < 0 || Dormant) break;
                    // ensure the WorkspaceManager focuses this workstation on alt-tab etc (no-op when already active)
                    WorkspaceManager.Current?.NoteActive(this);
                    _activeBoxIndex = SlotOf(hwnd);
                    // a hidden box came to the front → leave the zoomed view
                    if (_slots[SlotOf(hwnd)].Hidden) SetZoom(-1);
                    _lastFocused = hwnd;
                    StackDocked(hwnd);
                    break;
            }
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    private bool IsMoveDrag(IntPtr hwnd)
    {
        // dragging a maximized window is always a move
        if (_dragWasZoomed) return true;
        if (!Native.GetWindowRect(hwnd, out var r)) return false;
        // unchanged size ⇒ moved, not resized
        return Math.Abs(r.Width - _dragStartSize.Width) <= 2 && Math.Abs(r.Height - _dragStartSize.Height) <= 2;
    }

    private void DragTick()
    {
        // Stops itself once no drag is tracked or the window is gone.
        if (_dragHwnd == IntPtr.Zero || !Native.IsWindow(_dragHwnd)) { _dragTimer.Stop(); return; }
        int slot = IsMoveDrag(_dragHwnd) ? SlotAtScreen(Native.CursorPos()) : -1;
        // A full box blocks the drop only if the dragged window is not already one of its tabs.
        bool full = slot >= 0 && _slots[slot].Tabs.Full && TabOf(_dragHwnd)?.Item1 != slot;
        if (slot != _dropSlot || full != _dropFull) { _dropSlot = slot; _dropFull = full; Invalidate(); }
    }

    // ------------- cross-window teleport (WorkspaceManager) -------------

    /// <summary>Whether that box already holds the maximum number of tabs.</summary>
    internal bool BoxFull(int slot)
        => slot >= 0 && slot < _slots.Count && _slots[slot].Tabs.Full;

    /// <summary>Accept a window another workstation handed over: dock it into <paramref name="slot"/>.
    /// Deferred a tick so the source form has let go of it.</summary>
    internal void AcceptWindow(IntPtr hwnd, int slot)
    {
        if (IsDisposed || slot < 0 || slot >= _slots.Count) return;
        BeginInvoke(() =>
        {
            // Checked again inside the posted call, since the form or window may be gone by then.
            if (IsDisposed || !Native.IsWindow(hwnd)) return;
            DockWindow(hwnd, slot);
        });
    }

    private void HandleDrop(IntPtr hwnd, bool isMove, Point cursor)
    {
        if (!Native.IsWindow(hwnd)) return;
        int dropSlot = isMove ? SlotAtScreen(cursor) : -1;
        int slot = SlotOf(hwnd);
        // A window docked here but not showing, such as an inactive tab, is ignored.
        if (slot < 0 && HasDocked(hwnd)) return;         // docked but not showing here — leave it

        if (slot < 0)
        {
            // owned by another workstation: that one handles its drops
            var owner = WorkspaceManager.OwnerOf(hwnd);
            if (owner != null && !ReferenceEquals(owner, this)) return;
        }

        if (slot >= 0)
        {
            bool inside = !Dormant && Bounds.Contains(cursor) && ReferenceEquals(WorkspaceManager.FormAt(cursor), this);
            // A move that ends outside its own box acts, unless it ended on this form outside any
            // box; that case and resizes only refit it back.
            if (isMove && dropSlot != slot && !(dropSlot < 0 && inside))
            {
                if (dropSlot >= 0)
                {
                    if (_slots[dropSlot].Tabs.Full)
                    {
                        ShowAlert("That box already has 6 tabs.");
                        RefitAll(false);
                    }
                    else MoveDocked(slot, dropSlot);
                }
                else if (isMove && WorkspaceManager.FormAt(cursor) is {} target && !ReferenceEquals(target, this) &&
                         target.SlotAtScreen(cursor) is var drop && drop >= 0)
                {
                    // dragged onto another workstation → carry it there
                    if (target.BoxFull(drop)) { ShowAlert("That box already has 6 tabs."); RefitAll(false); }
                    else
                    {
                        // Released here first; AcceptWindow defers the target's dock by a tick.
                        UndockSlot(slot, false);
                        target.AcceptWindow(hwnd, drop);
                    }
                }
                else
                    UndockSlot(slot, false, cursor);
            }
            else RefitAll(false);
            return;
        }
        if (dropSlot >= 0)
        {
            if (_slots[dropSlot].Tabs.Full)
            {
                ShowAlert("That box already has 6 tabs. Close one first (× on its tab).");
                return;
            }
            DockWindow(hwnd, dropSlot);
        }
    }

    // ------------- enforcement (moving an app off its slot shrinks it back) -------------

    private static string R(Rectangle r) => $"{r.X},{r.Y} {r.Width}x{r.Height}";

    private void EnforceSlot(DockedWindow dw, string why = "event")
    {
        // Skipped while dormant, while a box moves or a live resize runs, or when the window is
        // dead or minimized. The slot is looked up again because tabs can move between events.
        if (IsDisposed || Dormant || _boxMoving || LiveResizing || !dw.Alive || Native.IsIconic(dw.Hwnd)) return;
        if (dw.Hwnd == _dragHwnd) return;   // a drag in flight is resolved by the slot-change path at move-end
        int cur = SlotOf(dw.Hwnd);
        if (cur < 0) return;                // hidden (zoomed out) or gone — nothing to enforce
        var slot = _slots[cur];
        var content = ContentOnScreen(slot);
        bool zoomed = Native.IsZoomed(dw.Hwnd);
        bool frameBack = dw.FrameCameBack && _settings.HideTitleBars;   // a title bar grew back → restore
        // an app that made itself topmost loses it again, unless we pinned it
        bool reTopmost = dw.BecameTopmost && (!_settings.AlwaysOnTop || !_madeTopmost.Contains(dw.Hwnd));
        bool insetChanged = !zoomed && dw.UpdateInset();   // shifted edge = apps opening/closing a panel
        // fit is judged against the content region
        bool offSlot = zoomed || !dw.IsOn(content);
        if (!offSlot && Native.GetWindowRect(dw.Hwnd, out var real))
        {
            dw.TrackFullscreen(real.ToRectangle());   // F11 / presentation mode self-entering
            // the window sits where we put it
            dw.NoteFits(dw.ExpectedWindowRect(content));
        }
        bool grewMax = false;
        if (!zoomed && offSlot && Native.GetWindowRect(dw.Hwnd, out var grown))
        {
            var actual = grown.ToRectangle();
            // compare against the window rect we fit, not the content rect
            var exp = dw.ExpectedWindowRect(content);
            bool sameOrigin = Math.Abs(actual.X - exp.X) <= 2 && Math.Abs(actual.Y - exp.Y) <= 2;
            if (dw.TrackFullscreen(actual)) sameOrigin = false;   // just entered/left F11: the box rect isn't a grant
            bool bigger = actual.Width > exp.Width + 2 || actual.Height > exp.Height + 2;
            // Growth is adopted only when the top-left stayed within 2 px of the fitted window
            // rect, width or height grew by more than 2 px, and NoteOversize accepts it; any other
            // off-slot position is snapped back below.
            if (sameOrigin && bigger && dw.NoteOversize(exp, actual))
            {
                grewMax = true;   // app asking for more — adopted
                if (dw.MinChanged) ScheduleResolve();
            }
            // (otherwise a genuine move: the re-fit below snaps it back)
            if (!grewMax) Trail.Add($"{why}: '{Shorten(dw.Title)}' off-slot: actual {R(actual)} expected {R(exp)}");
        }
        dw.EnsureRegion(content, why == "event");

        // do nothing when it's already right (cheap per-event guard)
        if (!frameBack && !insetChanged && !reTopmost && (!offSlot || grewMax)) return;

        // Passes that needed a fix in the last second are kept in FixTimes. Once 6 are queued, the
        // next pass that needs a fix leaves fullscreen (when F11 is pending or on) or backs off
        // for 3 s instead of refitting. Example: fixes at 0, 100 … 500 ms, then a seventh needed
        // at 600 ms triggers the back-off.
        const int fixBudget = 6;                              // enforcement passes per second before backing off
        // Until BackoffUntil passes, every pass that needs a fix returns here without refitting.
        if (DateTime.Now < dw.BackoffUntil) return;

        var now = DateTime.Now;
        while (dw.FixTimes.Count > 0 && now - dw.FixTimes.Peek() > TimeSpan.FromSeconds(1))
            dw.FixTimes.Dequeue();
        bool loop = dw.FixTimes.Count >= fixBudget && dw.F11 is DockedWindow.FullscreenState.Pending or DockedWindow.FullscreenState.F11;
        if (loop)
        {
            dw.FixTimes.Clear();
            ExitF11Fallback(dw, "Chrome kept resizing itself to fill the screen in fullscreen mode", true);
            return;
        }
        if (dw.FixTimes.Count >= fixBudget)
        {
            dw.BackoffUntil = now.AddSeconds(3);   // stop fighting it; try again shortly
            dw.FixTimes.Clear();
            Log.Error(new Exception("'" + dw.Title + "' keeps resizing itself; backing off for 3s to avoid a fight loop."));
            Trail.Add("backing off from '" + Shorten(dw.Title) + "' (keeps resizing itself)");
            ShowStatus("\"" + Shorten(dw.Title) + "\" keeps resizing itself. If it's in fullscreen mode, exit it.", 6000);
            return;
        }
        dw.FixTimes.Enqueue(now);

        if (frameBack) dw.StripFrame();
        if (reTopmost) Native.SetWindowPos(dw.Hwnd, Native.HWND_NOTOPMOST, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        // Hung windows are not restored from maximized, but FitTo below still runs for them.
        if (zoomed && !Native.IsHungAppWindow(dw.Hwnd)) dw.RestoreIntoSlot(content);
        // never restore a zoomed hung window (it would freeze us)
        dw.FitTo(content);
        if (Native.GetForegroundWindow() == dw.Hwnd) StackDocked(dw.Hwnd);
    }

    /// <summary>
    /// Titles over 30 characters keep 28 and gain "...": a 40-character title becomes 31
    /// characters. Null or empty gives "That window".
    /// </summary>
    private static string Shorten(string t) => string.IsNullOrEmpty(t) ? "That window" : (t.Length <= 30 ? t : t[..28] + "...");

    private void ToggleZoom(int slot)
    {
        // Toggling the zoomed box unzooms; any other slot zooms that one.
        SetZoom(_zoomSlot == slot ? -1 : slot);
    }

    /// <summary>True when <paramref name="fg"/> is one of this workstation's own windows — its form or
    /// any docked window of any tab (whichever is showing). Used to decide whether the workstation
    /// switch hotkey targets it or switches instead.</summary>
    internal bool OwnsForeground(IntPtr fg)
        => !IsDisposed && fg != IntPtr.Zero && (fg == Handle || SlotOf(fg) >= 0 ||
            WebTabs().Any(w => w.Host is { } h && !h.IsDisposed && h.IsHandleCreated && h.Handle == fg));

    /// <summary>Zoom the active box from the keyboard: the foreground docked window's box, else the
    /// last one, else whichever has keyboard focus, else the first occupied slot.</summary>
    internal void ToggleZoomFromHotkey()
    {
        if (Dormant) return;                     // no zoom on a dormant workstation
        if (_zoomSlot >= 0) { SetZoom(-1); return; }
        int slot = SlotOf(Native.GetForegroundWindow());
        if (slot < 0) slot = SlotOf(_lastFocused);
        // Falls back to the box whose web view holds keyboard focus.
        if (slot < 0) slot = _slots.FirstOrDefault(s => s.Web != null && s.Web.View.ContainsFocus)?.Index ?? -1;
        if (slot < 0) slot = _slots.FirstOrDefault(s => s.Occupied)?.Index ?? -1;
        if (slot >= 0) SetZoom(slot);
    }
}
