using System.Diagnostics;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace BentoBox;

/// <summary>
/// BentoForm's core: the constructor and the window state it sets up, the layout of the top bar
/// and the boxes, the window's own size limits, the box and tab commands the menus call, and the
/// window messages (hit-test, move/size snapping, closing) the other parts rely on.
/// </summary>
internal sealed partial class BentoForm
{
    // ---- the workstation ----
    private readonly WorkstationState _ws;
    private readonly Settings _settings;
    private readonly List<Slot> _slots = new();
    private LayoutTree _tree = null!;
    private readonly uint _ourPid = (uint)Process.GetCurrentProcess().Id;

    // ---- boxes, focus, zoom ----
    private int _activeBoxIndex;
    private int _zoomSlot = -1;
    private nint _lastFocused;
    private int _focusBox = -1;
    private readonly HashSet<Slot> _emptied = new();
    private bool _emptiedPending;
    private readonly HashSet<nint> _madeTopmost = new();
    private bool _stacking;

    // ---- window state ----
    private bool _closing, _closeInProgress, _savePending;
    private bool _isMinimized, _rolledUp, _rollChanging;
    private Rectangle _rollRestore;
    private Rectangle? _preGrowBounds;
    private bool _boxMoving, _boxSizing;
    private bool _resolveQueued;

    // ---- top bar buttons, hover and press ----
    private Rectangle _closeBtn, _maxBtn, _minBtn;
    private int _hoverBtn, _pressBtn, _hoverSlot = -1, _hoverTab = -1, _hoverNav, _hoverEdge;
    private bool _hoverEject, _hoverHeader, _hoverZoom, _hoverClose, _hoverTabClose, _hoverAdd, _hoverTitle, _hoverJunction;
    private CornerHit? _hoverCorner;
    private SplitNode? _hoverSplit;
    private bool _suppressClickUp;

    // ---- drags ----
    private CornerDrag? _cornerDrag;
    private SplitNode? _splitDrag;
    private List<SplitNode>? _junctionExtra;
    private TabPress? _tabPress;
    private MidTabPress? _midTab;
    private bool _midDrag;
    private Point _midStartCursor, _midStartLocation;
    private bool _altResize;
    private int _altDirX, _altDirY;
    private Rectangle _altStartBounds;
    private Point _altStartCursor;
    private DragPreviewWindow? _dragPreview;

    // ---- other windows being dragged over the boxes ----
    private nint _dragHwnd;
    private Size _dragStartSize;
    private bool _dragWasZoomed;
    private int _dropSlot = -1;
    private bool _dropFull;

    // ---- timers ----
    private readonly Timer _liveTimer = new() { Interval = 30 };
    private bool _liveDirty;
    private readonly Timer _dragTimer = new() { Interval = 60 };
    private readonly Timer _verifyTimer = new() { Interval = 150 };
    private int _verifyRounds;
    private readonly Timer _watchTimer = new() { Interval = 1000 };

    // ---- win event hooks ----
    private readonly List<nint> _hooks = new();
    private readonly Dictionary<uint, nint> _pidHooks = new();
    private Native.WinEventProc _winEventProc = null!;

    // ---- tooltips and fonts ----
    private readonly ToolTip _tip = new() { UseAnimation = false, UseFading = false };
    private int _tipSlot = -1, _tipTab = -1;
    private readonly ToolTip _alertTip = MakeAlertTip();
    private readonly Font _smallFont;

    /// <summary>One BentoBox window for one workstation. WorkspaceManager creates one per
    /// workstation and shows it.</summary>
    public BentoForm(WorkstationState ws, Settings settings)
    {
        _ws = ws;
        _settings = settings;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = true;
        KeyPreview = true;
        Text = WindowTitleFor(_ws.Name);
        try
        {
            using var ico = typeof(BentoForm).Assembly.GetManifestResourceStream("BentoBox.bentobox.ico");
            if (ico != null) Icon = new Icon(ico);
        }
        catch (Exception ex) { Log.Error(ex); }
        _smallFont = new Font("Segoe UI", Sc(12), FontStyle.Regular, GraphicsUnit.Pixel);
        _titleFont = MakeTitleFont();
        MinimumSize = BentoFile.MinWindowAt(DeviceDpi);
        // The saved place when it still lies on a screen, otherwise the default size centred on
        // the primary screen.
        var saved = new Rectangle(_ws.X, _ws.Y, _ws.Width, _ws.Height);
        Bounds = saved.Width > 0 && saved.Height > 0 && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved))
            ? saved : DefaultBounds();
        if (_ws.PreGrowWidth > 0 && _ws.PreGrowHeight > 0)
            _preGrowBounds = new Rectangle(Left, Top, _ws.PreGrowWidth, _ws.PreGrowHeight);
        if (RollUpRules.OnLaunch(_ws.Maximized, _ws.RolledUp, _settings.RollUp).Maximized)
            WindowState = FormWindowState.Maximized;
        TopMost = _settings.AlwaysOnTop;

        _liveTimer.Tick += (_, _) =>
        {
            // Live refits are batched: one per tick while something asked for it.
            if (!_liveDirty) { _liveTimer.Stop(); return; }
            _liveDirty = false;
            RefitAll(true, true);
        };
        _dragTimer.Tick += (_, _) => DragTick();
        _verifyTimer.Tick += (_, _) => VerifyTick();
        _watchTimer.Tick += (_, _) => { if (!IsDisposed && !_closing) WatchTick(); };

        HandleCreated += (_, _) => OnHandleReady();
        LoadLayout();
        AttachMedia();
        InstallSnipHook();
        Trail.Add($"workstation {_ws.OrderIndex} \"{_ws.Name}\" opened at {R(Bounds)}");
    }

    /// <summary>The saved state this window shows and edits.</summary>
    internal WorkstationState Workstation => _ws;

    // ------------------------------------------------------------------ window setup

    private void OnHandleReady()
    {
        // Moves and resizes of other windows (drag-to-dock), foreground changes and restores of
        // docked windows come in as out-of-context win events.
        _winEventProc = OnWinEvent;
        foreach (var (lo, hi) in new[]
                 {
                     (Native.EVENT_SYSTEM_MOVESIZESTART, Native.EVENT_SYSTEM_MOVESIZEEND),
                     (Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND),
                     (Native.EVENT_SYSTEM_MINIMIZEEND, Native.EVENT_SYSTEM_MINIMIZEEND),
                 })
        {
            var h = Native.SetWinEventHook(lo, hi, IntPtr.Zero, _winEventProc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
            if (h != IntPtr.Zero) _hooks.Add(h);
        }
        SyncPidHooks();
        DoLayout();
        NoteThemeApplied();
        ApplyTheme();
        _watchTimer.Start();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        UpdateMinimumAndGrow(false);
        RestoreWebBoxes();
        RestoreRollUpOnLaunch();
        if (WindowState == FormWindowState.Maximized) FitMaximized();
    }

    // ------------------------------------------------------------------ scale and metrics

    /// <summary>The window's DPI as the system reports it for the window (96 before the window
    /// exists). Declared here because the WinForms of some runtimes have no Control.DeviceDpi.</summary>
    public new int DeviceDpi => IsHandleCreated ? (int)Native.GetDpiForWindow(Handle) : 96;

    /// <summary>A 96-dpi length at this window's DPI, in whole pixels.</summary>
    private int Sc(double v) => (int)Math.Round(v * DeviceDpi / 96.0);

    /// <summary>The space between two boxes (the user's gap size, scaled).</summary>
    private int Gap => Sc(_settings.GapPx);
    /// <summary>The margin around the boxes and before the title.</summary>
    private int Pad => Sc(10);
    /// <summary>Height of the top bar: title, media and window buttons.</summary>
    private int TopBar => Sc(40);
    private int SlotRadius => CornerStyle.R(Sc(10));
    private int BoxRadius => CornerStyle.R(Sc(14));
    /// <summary>How far a box's content sits inside its sides and bottom.</summary>
    private int SlotInset => Sc(3);
    /// <summary>The smallest box, as a new box is made.</summary>
    private Size MinBoxSize => new(Sc(LayoutTree.MinBoxPx), Sc(LayoutTree.MinBoxPx));

    private static short AsyncKey(int vk) => GetAsyncKeyState(vk);

    /// <summary>True while the window or a divider is being dragged: refits are batched through
    /// the live timer and enforcement stands back.</summary>
    private bool LiveResizing => _boxSizing || _boxMoving || _altResize || _midDrag || _splitDrag != null;

    private Rectangle ContentOnScreen(Slot s) => RectangleToScreen(s.Content);

    // ------------------------------------------------------------------ layout

    /// <summary>Places the window buttons and every box, with its header, content and buttons,
    /// for the current client size, zoom and gap.</summary>
    private void DoLayout()
    {
        if (_tree == null || IsDisposed) return;
        var cs = ClientSize;
        int b = Sc(28), by = (TopBar - Sc(6) - b) / 2;
        _closeBtn = new Rectangle(cs.Width - Pad - b, by, b, b);
        _maxBtn = new Rectangle(_closeBtn.X - b - Sc(2), by, b, b);
        _minBtn = new Rectangle(_maxBtn.X - b - Sc(2), by, b, b);

        var area = new Rectangle(Pad, TopBar, Math.Max(0, cs.Width - 2 * Pad), Math.Max(0, cs.Height - TopBar - Pad));
        _tree.Arrange(area, Gap, Gap + Sc(8), l => SlotMinBounds(l.Box));
        bool zoomed = _zoomSlot >= 0 && _zoomSlot < _slots.Count;
        foreach (var s in _slots)
        {
            s.Hidden = zoomed && s.Index != _zoomSlot;
            s.Bounds = zoomed && !s.Hidden ? area : _tree.LeafOf(s)?.Bounds ?? Rectangle.Empty;
            var r = s.Bounds;
            s.Header = s.Occupied ? new Rectangle(r.X, r.Y, r.Width, Math.Min(SlotHeader, r.Height)) : Rectangle.Empty;
            s.Content = s.Occupied
                ? Rectangle.FromLTRB(r.X + SlotInset, r.Y + SlotHeader, Math.Max(r.X + SlotInset, r.Right - SlotInset), Math.Max(r.Y + SlotHeader, r.Bottom - SlotInset))
                : Rectangle.Inflate(r, -SlotInset, -SlotInset);
            // An empty box can be closed from its top right corner while another box can take its
            // place.
            int c = Sc(22);
            s.CloseBtn = !s.Occupied && _slots.Count > 1 && !s.Hidden
                ? new Rectangle(r.Right - Sc(8) - c, r.Y + Sc(8), c, c) : Rectangle.Empty;
            LayoutHeader(s);
        }
    }

    /// <summary>The smallest size a box can have: a new box's size, or what its docked app needs
    /// around its content.</summary>
    private Size SlotMinBounds(Slot s)
    {
        var min = MinBoxSize;
        if (s.Docked is { Alive: true } d && d.MinContent is { Width: > 0, Height: > 0 } mc)
            min = new Size(Math.Max(min.Width, mc.Width + 2 * SlotInset), Math.Max(min.Height, mc.Height + SlotHeader + SlotInset));
        return min;
    }

    private Size SlotMinBounds(int index) => index >= 0 && index < _slots.Count ? SlotMinBounds(_slots[index]) : MinBoxSize;

    /// <summary>The window size the boxes need, each at its minimum.</summary>
    private Size RequiredBoxSize() => AroundBoxes(LayoutTree.MinSize(_tree.Root, Gap, l => SlotMinBounds(l.Box)));

    /// <summary>The window size the boxes need at their current ratios.</summary>
    private Size RequiredBoxSizeAtRatios() => AroundBoxes(LayoutTree.MinSizeAtRatios(_tree.Root, Gap, l => SlotMinBounds(l.Box)));

    private Size AroundBoxes(Size boxes) => new(boxes.Width + 2 * Pad, boxes.Height + TopBar + Pad);

    /// <summary>Raises the window's minimum to what the boxes need (never below the first-launch
    /// floor, never past the work area). With <paramref name="grow"/> a window too small for the
    /// boxes at their ratios grows, and the size it had before is kept for shrinking back.</summary>
    private void UpdateMinimumAndGrow(bool grow = false)
    {
        if (IsDisposed || _tree == null || _rolledUp) return;
        var wa = Screen.FromControl(this).WorkingArea;
        var floor = BentoFile.MinWindowAt(DeviceDpi);
        var req = RequiredBoxSize();
        var min = new Size(Math.Min(wa.Width, Math.Max(floor.Width, req.Width)), Math.Min(wa.Height, Math.Max(floor.Height, req.Height)));
        var need = grow ? RequiredBoxSizeAtRatios() : min;
        need = new Size(Math.Min(wa.Width, Math.Max(need.Width, min.Width)), Math.Min(wa.Height, Math.Max(need.Height, min.Height)));
        if (WindowState == FormWindowState.Normal && IsHandleCreated && (Width < need.Width || Height < need.Height))
        {
            if (_preGrowBounds == null)
            {
                _preGrowBounds = Bounds;
                _ws.PreGrowWidth = Width;
                _ws.PreGrowHeight = Height;
            }
            var to = new Rectangle(Left, Top, Math.Max(Width, need.Width), Math.Max(Height, need.Height));
            // Kept on the work area: a window grown past the right or bottom edge moves back in.
            to.X = Math.Max(wa.Left, Math.Min(to.X, wa.Right - to.Width));
            to.Y = Math.Max(wa.Top, Math.Min(to.Y, wa.Bottom - to.Height));
            if (MinimumSize != min) MinimumSize = min;
            Bounds = to;
            Trail.Add($"grew to {to.Width}x{to.Height} for the boxes (min {min.Width}x{min.Height})");
            return;
        }
        if (MinimumSize != min) MinimumSize = min;
    }

    /// <summary>After boxes went away: a window that was grown for them shrinks back toward its
    /// size before, never below what the boxes still need.</summary>
    private void MaybeShrinkBack()
    {
        if (!IsHandleCreated || IsDisposed || WindowState != FormWindowState.Normal || _rolledUp || _preGrowBounds is not { } pg) return;
        var req = RequiredBoxSizeAtRatios();
        var to = new Size(Math.Min(Width, Math.Max(pg.Width, req.Width)), Math.Min(Height, Math.Max(pg.Height, req.Height)));
        if (to.Width < Width || to.Height < Height)
        {
            Bounds = new Rectangle(Left, Top, to.Width, to.Height);
            Trail.Add($"shrank back to {to.Width}x{to.Height}");
        }
        if (to.Width <= pg.Width && to.Height <= pg.Height) ClearPreGrow();
    }

    /// <summary>Forgets the size from before an automatic grow: the user sized the window.</summary>
    private void ClearPreGrow()
    {
        _preGrowBounds = null;
        _ws.PreGrowWidth = _ws.PreGrowHeight = 0;
    }

    /// <summary>A docked app's minimum changed: the layout is worked out again a moment later,
    /// once for a burst of changes.</summary>
    private void ScheduleResolve()
    {
        if (_resolveQueued || IsDisposed) return;
        _resolveQueued = true;
        Later(80, () =>
        {
            _resolveQueued = false;
            if (_closing) return;
            foreach (var d in DockedList()) d.MinChanged = false;
            UpdateMinimumAndGrow(true);
            DoLayout();
            Invalidate();
            RefitAll(true);
        });
    }

    /// <summary>"Reset size limits": the minimums learned from docked apps and the size from
    /// before an automatic grow are forgotten, and the limits worked out again.</summary>
    private void ResetSizeLimits()
    {
        foreach (var d in DockedList()) d.ResetMins();
        ClearPreGrow();
        MinimumSize = BentoFile.MinWindowAt(DeviceDpi);
        UpdateMinimumAndGrow(false);
        DoLayout();
        Invalidate();
        RefitAll(false);
        _settings.Save();
        ShowStatus($"Size limits reset: min {MinimumSize.Width}x{MinimumSize.Height}", 3000);
    }

    /// <summary>The divider whose grab strip holds <paramref name="p"/>; none while zoomed.</summary>
    private SplitNode? SplitAt(Point p)
    {
        if (_zoomSlot >= 0 || _tree == null) return null;
        foreach (var s in _tree.Splits())
            if (s.Hit.Contains(p)) return s;
        return null;
    }

    /// <summary>The dividers meeting where <paramref name="p"/> is (a crossing of a vertical and a
    /// horizontal gap), the primary pair first; null off any crossing.</summary>
    private List<SplitNode>? JunctionAt(Point p)
    {
        if (_zoomSlot >= 0 || _tree == null) return null;
        var splits = _tree.Splits().ToList();
        var gaps = splits.Select((s, i) => new Junctions.Gap(i, s.Hit, s.Horizontal, LayoutTree.IsSplitLocked(s, Gap))).ToList();
        var hit = Junctions.At(gaps, p, Sc(3), Sc(4));
        return hit == null ? null : hit.Vertical.Concat(hit.Horizontal).Select(i => splits[i]).ToList();
    }

    /// <summary>Records where the window is and how (maximized, rolled up) on the workstation;
    /// the caller saves the settings.</summary>
    private void SaveWindowState()
    {
        var (max, rolled) = RollUpRules.ToSave(WindowState == FormWindowState.Maximized, _rolledUp);
        _ws.Maximized = max;
        _ws.RolledUp = rolled;
        var r = _rolledUp ? _rollRestore : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (r.Width > 0 && r.Height > 0) { _ws.X = r.X; _ws.Y = r.Y; _ws.Width = r.Width; _ws.Height = r.Height; }
    }

    private void VerifyTick()
    {
        // A few passes after a change catch apps that move themselves back after a fit.
        if (IsDisposed || _closing) { _verifyTimer.Stop(); return; }
        foreach (var d in DockedList().ToList()) if (d.Alive) EnforceSlot(d, "verify");
        if (--_verifyRounds <= 0) _verifyTimer.Stop();
        else _verifyTimer.Interval = 600;
    }

    // ------------------------------------------------------------------ box menu commands

    /// <summary>Box menu "Remove box": its apps are given back and its pages closed first.</summary>
    private void RemoveBox(Slot s)
    {
        if (!_slots.Contains(s)) return;
        ShowStatus(RemoveBoxSafely(s.Index), 4000);
    }

    /// <summary>Box menu "Add web tab…": asks for a page for the box the menu is on.</summary>
    private void AddWebTab()
    {
        int slot = _activeBoxIndex;
        if (slot < 0 || slot >= _slots.Count) return;
        BeginInvoke(() => { if (!IsDisposed && slot < _slots.Count) AskWebPage(slot); });
    }

    /// <summary>Box menu "Dock a window or open a site…": the picker for the box the menu is on.</summary>
    private void AddTabFromCtx()
    {
        int slot = _activeBoxIndex;
        if (slot < 0 || slot >= _slots.Count) return;
        BeginInvoke(() => { if (!IsDisposed && slot < _slots.Count) ShowPicker(slot); });
    }

    /// <summary>Box menu "Undock all in box".</summary>
    private void ClearTabsFromMenu(Slot s)
    {
        if (!_slots.Contains(s)) return;
        int n = s.Index + 1;
        var (apps, pages) = ClearBoxTabs(s);
        ShowStatus(ClearNote(apps, pages, $"Box {n} emptied"), 4000);
    }

    // ------------------------------------------------------------------ tab menu commands

    /// <summary>Runs one of the tab menu's commands (TabMenuModel) on a tab of box
    /// <paramref name="slot"/>.</summary>
    private void ExecuteTabCommand(int slot, BoxTab tab, string command)
    {
        if (slot < 0 || slot >= _slots.Count || !_slots[slot].Tabs.Contains(tab)) return;
        var s = _slots[slot];
        switch (command)
        {
            case "DuplicateTab":
                if (tab.Web is { } w)
                {
                    double zoom = 1.0;
                    try { zoom = w.Zoom; } catch { }
                    CreateWebSlot(slot, w.Url, false, zoom, s.Tabs.IndexOf(tab) + 1);
                }
                break;
            case "ReloadTab":
                tab.Web?.Reload();
                break;
            case "CopyTabUrl":
                var url = tab.Web?.Url ?? tab.ChromeUrl;
                if (string.IsNullOrEmpty(url)) return;
                try { Clipboard.SetText(url); ShowStatus("Address copied.", 2000); }
                catch (Exception ex) { Log.Error(ex); ShowAlert("Couldn't copy the address."); }
                break;
            case "RelaunchTab":
                StartRelaunch(tab, true);
                break;
            case "PopOutTab":
                PopOutTab(s, tab);
                break;
        }
        Trail.Add($"tab command {command} on box {slot}");
    }

    /// <summary>The tab menu's smart loading toggle: a web page goes to Chrome/Edge docked here,
    /// a Chrome tab comes back as a web box.</summary>
    private void ToggleSmart(BoxTab tab)
    {
        var s = _slots.FirstOrDefault(x => x.Tabs.Contains(tab));
        if (s == null) return;
        if (tab.ChromeUrl != null) EnableSmartLoading(s, tab);
        else if (tab.Web != null) DisableSmartLoading(s, tab);
    }

    // ------------------------------------------------------------------ docking a replacement

    /// <summary>Docks <paramref name="hwnd"/> into box <paramref name="slot"/>. 0 when it was
    /// docked, otherwise a code for <see cref="DockErrorMessage"/>.</summary>
    private int TryDock(int slot, nint hwnd)
    {
        if (slot < 0 || slot >= _slots.Count) return 1;
        if (!Native.IsWindow(hwnd)) return 2;
        if (_slots[slot].Tabs.Full) return 3;
        if (WorkspaceManager.OwnerOf(hwnd) is { } owner && !ReferenceEquals(owner, this)) return 4;
        if (!IsDockCandidate(hwnd)) return 5;
        return DockWindow(hwnd, slot) || HasDocked(hwnd) ? 0 : 6;
    }

    private static string DockErrorMessage(int code, string where) => code switch
    {
        1 => "That box is gone.",
        2 => "The new window closed before it could be docked.",
        3 => "That box already has 6 tabs. Close one first (× on its tab).",
        4 => "The new window is already in another BentoBox.",
        5 => "The new window can't be docked.",
        _ => $"Couldn't dock the new window ({where}).",
    };

    // ------------------------------------------------------------------ window messages

    private const int WM_NCHITTEST = 0x0084, WM_NCLBUTTONDBLCLK = 0x00A3, WM_SIZING = 0x0214, WM_MOVING = 0x0216,
        WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232, WM_NCMOUSELEAVE = 0x02A2;
    private const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
        HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_NCHITTEST:
            {
                int ht = HitTest(PointToClient(new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16)))));
                m.Result = (IntPtr)ht;
                SetHoverEdge(ht is >= HTLEFT and <= HTBOTTOMRIGHT ? ht : 0);
                return;
            }
            case WM_NCLBUTTONDBLCLK when (int)m.WParam == HTCAPTION:
                OnTitleDoubleClick();
                return;
            case WM_NCMOUSELEAVE:
                if (!_boxSizing) SetHoverEdge(0);
                break;
            case WM_ENTERSIZEMOVE:
                _boxMoving = _boxSizing = false;
                break;
            case WM_MOVING:
            {
                _boxMoving = true;
                var r = Marshal.PtrToStructure<Native.RECT>(m.LParam);
                SnapMovingRect(ref r);
                Marshal.StructureToPtr(r, m.LParam, false);
                m.Result = (IntPtr)1;
                return;
            }
            case WM_SIZING:
            {
                _boxSizing = true;
                var r = Marshal.PtrToStructure<Native.RECT>(m.LParam);
                SnapSizingRect(ref r, (int)m.WParam);
                Marshal.StructureToPtr(r, m.LParam, false);
                m.Result = (IntPtr)1;
                return;
            }
            case WM_EXITSIZEMOVE:
            {
                // A size the user chose is the size to keep: nothing to shrink back to.
                if (_boxSizing) ClearPreGrow();
                _boxMoving = _boxSizing = false;
                _liveTimer.Stop();
                _liveDirty = false;
                SetHoverEdge(0);
                DoLayout();
                Invalidate();
                RefitAll(false);
                StackDocked(_lastFocused);
                SaveWindowState();
                _settings.Save();
                break;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>The hit-test of a borderless window: resize edges around a normal window, the top
    /// bar's free space as the caption (dragging moves the window), everything else client.</summary>
    private int HitTest(Point p)
    {
        var cs = ClientSize;
        if (WindowState == FormWindowState.Normal)
        {
            int e = Sc(6);
            bool l = p.X < e, r = p.X >= cs.Width - e, t = p.Y < e, b = p.Y >= cs.Height - e;
            int ht = t ? (l ? HTTOPLEFT : r ? HTTOPRIGHT : HTTOP)
                   : b ? (l ? HTBOTTOMLEFT : r ? HTBOTTOMRIGHT : HTBOTTOM)
                   : l ? HTLEFT : r ? HTRIGHT : 0;
            if (ht != 0) return RollUpRules.HitTest(_rolledUp, ht);
        }
        if (p.Y >= 0 && p.Y < TopBar && TitleButtonAt(p) == 0 && !TitleHitRect().Contains(p)
            && MediaHitAt(p) == 0 && SlotAt(p) < 0 && SplitAt(p) == null)
            return HTCAPTION;
        // A rolled-up window is all bar.
        return _rolledUp && TitleButtonAt(p) == 0 && !TitleHitRect().Contains(p) && MediaHitAt(p) == 0 ? HTCAPTION : HTCLIENT;
    }

    // ------------------------------------------------------------------ closing

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel || _closing) return;
        _closing = true;
        Trail.Add($"closing workstation {_ws.OrderIndex} \"{_ws.Name}\" ({e.CloseReason})");
        _liveTimer.Stop(); _dragTimer.Stop(); _verifyTimer.Stop(); _watchTimer.Stop();
        CancelDrags();
        try
        {
            // The layout and place are recorded first, while every tab is still there; giving the
            // apps back and closing the pages below doesn't save again.
            SaveWindowState();
            SaveLayout(false);
            UndockAll(true);
            foreach (var s in _slots)
                foreach (var t in s.Tabs.Items.ToList())
                    if (t.Web is { } w)
                    {
                        t.Web = null;
                        try { w.Dispose(); } catch (Exception ex) { Log.Error(ex); }
                    }
            _settings.Save();
        }
        catch (Exception ex) { Log.Error(ex); }
        foreach (var h in _hooks) Native.UnhookWinEvent(h);
        _hooks.Clear();
        SyncPidHooks();
        RemoveSnipHook();
        DisposeCornerOverlay();
        DisposeDragPreview();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        foreach (var t in new[] { _liveTimer, _dragTimer, _verifyTimer, _watchTimer }) t.Dispose();
        _tip.Dispose();
        _alertTip.Dispose();
        FreeDib();
        FreeCap();
    }
}

/// <summary>Dialogs over a BentoBox window: a window that may be topmost must not hide the
/// dialogs it opens, so they are owned by it, put in the same tier and centred on it.</summary>
internal static class DialogTop
{
    /// <summary>Readies <paramref name="dlg"/> to show over <paramref name="owner"/>: topmost when
    /// the owner is, centred on it when asked.</summary>
    public static void Prepare(Form dlg, Form? owner, bool center = false)
    {
        if (owner is { IsDisposed: false } && (owner.TopMost || IsTopmostWindow(owner)))
            dlg.TopMost = true;
        if (!center) return;
        if (owner is { IsDisposed: false, Visible: true, WindowState: not FormWindowState.Minimized })
        {
            dlg.StartPosition = FormStartPosition.Manual;
            var b = owner.Bounds;
            var wa = Screen.FromControl(owner).WorkingArea;
            var at = new Point(b.X + (b.Width - dlg.Width) / 2, b.Y + (b.Height - dlg.Height) / 2);
            dlg.Location = new Point(Math.Max(wa.Left, Math.Min(at.X, wa.Right - dlg.Width)),
                                     Math.Max(wa.Top, Math.Min(at.Y, wa.Bottom - dlg.Height)));
        }
        else dlg.StartPosition = FormStartPosition.CenterScreen;
    }

    /// <summary>A message box over <paramref name="owner"/>, in its tier.</summary>
    public static DialogResult Message(Form owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        using var host = Host(owner);
        return MessageBox.Show(host, text, caption, buttons, icon);
    }

    /// <summary>An invisible owner window for the system dialogs (colour, folder, message box),
    /// centred on <paramref name="owner"/> and topmost when it is; dispose it afterwards.</summary>
    public static Form Host(Form owner)
    {
        var host = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(1, 1),
            Opacity = 0,
            Text = owner.Text,
        };
        var b = owner.IsDisposed ? Screen.PrimaryScreen!.WorkingArea : owner.Bounds;
        host.Location = new Point(b.X + b.Width / 2, b.Y + b.Height / 3);
        Prepare(host, owner);
        host.Show();
        return host;
    }

    /// <summary>Brings an open window back to the front.</summary>
    public static void Raise(Form f)
    {
        if (f.IsDisposed) return;
        if (!f.Visible) f.Show();
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.Activate();
        if (f.IsHandleCreated && Native.GetForegroundWindow() != f.Handle) Native.SetForegroundWindow(f.Handle);
    }

    private static bool IsTopmostWindow(Form f) =>
        f.IsHandleCreated && (Native.GetWindowLong(f.Handle, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
}

/// <summary>A box's tabs as saved: the tabs that have a saved form, and the active one among them.</summary>
internal static class TabSnapshot
{
    /// <summary>Keeps the tabs that can be saved (web pages, Chrome pages and apps to relaunch);
    /// a tab that can't (null) is left out, and the active index moves to its nearest saved
    /// neighbour before it.</summary>
    public static (List<TabState> Tabs, int Active) SaveMixed(IEnumerable<TabState?> tabs, int active)
    {
        var kept = new List<TabState>();
        int at = 0, i = 0;
        foreach (var t in tabs)
        {
            if (t != null)
            {
                if (i <= active) at = kept.Count;
                kept.Add(t);
            }
            i++;
        }
        return (kept, kept.Count == 0 ? 0 : Math.Clamp(at, 0, kept.Count - 1));
    }
}
