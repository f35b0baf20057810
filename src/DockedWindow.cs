/*
 * Wraps one foreign top-level window while it is docked into a slot. The constructor snapshots its
 * original styles, placement, topmost state and frame margins so that Release can put them back.
 * FitTo does the placement: it un-minimizes or restores the window, grows the slot by CurrentInset
 * into an outer window rectangle, clips the window to the slot with a region, then moves and sizes
 * it. MeasureMin then compares the actual size with the requested one to learn a minimum size.
 * CurrentInset keeps its last value until UpdateInset runs, and ExpectedWindowRect, RegionRect and
 * MinContent all read it.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace BentoBox;

sealed class DockedWindow
{
    public nint Hwnd { get; }
    public uint Pid { get; }
    public string ProcName { get; } = "";
    public string Title { get; set; } = "";
    public long OrigStyle { get; }
    public long OrigExStyle { get; }
    public Native.WINDOWPLACEMENT OrigPlacement { get; }
    public bool WasMaximized { get; }
    public bool Stripped { get; private set; }
    public bool ContentOnly { get; set; }
    /// <summary>
    /// Window class of the render child that FindRenderChild looks for; whether one exists decides
    /// if ManualCropTop is applied.
    /// </summary>
    public const string ChromeRenderClass = "Chrome_RenderWidgetHostHWND";

    /// <summary>
    /// Frame margins from Native.GetFrameMargins, re-measured only while the window is neither
    /// maximized nor minimized.
    /// </summary>
    Inset _margins;
    public bool FixPending;

    public int ManualCropTop { get; set; }
    public bool HasRenderChild { get; private set; }
    public Inset CurrentInset { get; private set; }
    public string LastRegionNote { get; private set; } = "";
    /// <summary>
    /// Timestamps of EnsureRegion re-applies, pruned to the last 3 seconds; more than 6 of them
    /// marks the region unreliable.
    /// </summary>
    readonly Queue<DateTime> _regionReapplies = new();
    public bool RegionFailed { get; private set; }

    public Inset Margins => _margins;
    public Size MinWindow { get; private set; } = Size.Empty;
    public bool MinChanged { get; set; }

    public DateTime FullscreenChangedAt { get; set; } = DateTime.MinValue;

    public DockedWindow(nint hwnd)
    {
        Hwnd = hwnd;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        Pid = pid;
        // ProcName stays empty if the process is gone or can't be opened, because the exception is
        // swallowed.
        try { using var p = System.Diagnostics.Process.GetProcessById((int)pid); ProcName = p.ProcessName.ToLowerInvariant(); } catch { }
        OrigStyle = Native.GetWindowLong(hwnd, Native.GWL_STYLE);
        OrigExStyle = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        OrigPlacement = Native.GetPlacement(hwnd);
        // A minimized window still counts as maximized when placement flag 2 is set, which in
        // WINDOWPLACEMENT means it will restore to maximized.
        WasMaximized = Native.IsZoomed(hwnd) || (Native.IsIconic(hwnd) && (OrigPlacement.flags & 2) != 0);
        Title = Native.GetWindowText(hwnd);
        var (l, t, r, b) = Native.GetFrameMargins(hwnd);
        _margins = new Inset(l, t, r, b);
        HasRenderChild = FindRenderChild(out _);
    }

    public bool Alive => Native.IsWindow(Hwnd);

    public Size NormalSize
    {
        // Uses at least 200x150, so a window with a tiny or empty remembered normal rectangle
        // still gets a usable size when dropped.
        get { var p = OrigPlacement; return new Size(Math.Max(200, p.rcNormalPosition.Width), Math.Max(150, p.rcNormalPosition.Height)); }
    }

    public enum FullscreenState { Off, Requested, Active, Failed, Pending = Requested, F11 = Active, InFullscreen = Active, FromFullscreen = Requested }
    public FullscreenState F11 { get; set; } = FullscreenState.Off;
    public DateTime F11Since { get; set; }

    public static Func<bool> LearningPaused { get; set; } = () => false;

    /// <summary>
    /// True when the window put frame style bits back after StripFrame removed them.
    /// </summary>
    public bool FrameCameBack => Stripped && Alive && (Native.GetWindowLong(Hwnd, Native.GWL_STYLE) & Native.FrameStyleMask) != 0;
    /// <summary>
    /// Only reports topmost gained while docked; a window that was topmost from the start is left
    /// topmost by Release.
    /// </summary>
    public bool BecameTopmost => (OrigExStyle & Native.WS_EX_TOPMOST) == 0 && (Native.GetWindowLong(Hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;

    public void StripFrame()
    {
        long s = Native.GetWindowLong(Hwnd, Native.GWL_STYLE);
        // A window with no frame bits returns here, so Stripped stays false and RestoreFrame will
        // not add a frame it never had.
        if ((s & Native.FrameStyleMask) == 0) return;
        Native.SetWindowLong(Hwnd, Native.GWL_STYLE, s & ~Native.FrameStyleMask);
        // The SetWindowPos frame-change call makes the style change take effect; margins are then
        // re-measured, because they shrink once the frame is gone.
        Native.SetWindowPos(Hwnd, IntPtr.Zero, 0, 0, 0, 0, Native.FrameChangedFlags);
        Stripped = true;
        MeasureMargins();
    }

    public void RestoreFrame(bool async)
    {
        if (!Stripped) return;
        // Stripped is cleared before the liveness check, so a window that died is never restored
        // on a later call.
        Stripped = false;
        if (!Alive) return;
        long s = Native.GetWindowLong(Hwnd, Native.GWL_STYLE);
        // Only ORs the original frame bits back, so other style changes the app made meanwhile are
        // kept.
        Native.SetWindowLong(Hwnd, Native.GWL_STYLE, s | (OrigStyle & Native.FrameStyleMask));
        Native.SetWindowPos(Hwnd, IntPtr.Zero, 0, 0, 0, 0, Native.FrameChangedFlags | (async ? Native.SWP_ASYNCWINDOWPOS : 0));
        // With an async reposition the frame may not be rebuilt yet, so the margins would be stale
        // and are not measured.
        if (!async) MeasureMargins();
    }

    void MeasureMargins()
    {
        // Margins read from a maximized or minimized window don't describe its normal frame, so
        // the old values are kept. Clearing the region also resets the cached region, so the next
        // ApplyRegion applies it again.
        if (!Alive || Native.IsZoomed(Hwnd) || Native.IsIconic(Hwnd)) return;
        ClearRegion();
        var (l, t, r, b) = Native.GetFrameMargins(Hwnd);
        _margins = new Inset(l, t, r, b);
    }

    /// <summary>
    /// Picks the visible render-class child with the largest screen area, so a 800x600 child wins
    /// over a 200x100 one. Returns false and an empty rect when none is found.
    /// </summary>
    public bool FindRenderChild(out Native.RECT rect)
    {
        var best = new Native.RECT();
        long bestArea = 0;
        Native.EnumChildWindows(Hwnd, (h, _) =>
        {
            if (Native.IsWindowVisible(h) && Native.GetClassName(h) == ChromeRenderClass && Native.GetWindowRect(h, out var r))
            {
                long area = (long)r.Width * r.Height;
                if (area > bestArea) { bestArea = area; best = r; }
            }
            return true;
        }, IntPtr.Zero);
        rect = best;
        return bestArea > 0;
    }

    public bool UpdateInset()
    {
        // Returns false and leaves CurrentInset alone while the window is gone, maximized or
        // minimized.
        if (!Alive || Native.IsZoomed(Hwnd) || Native.IsIconic(Hwnd)) return false;
        var inset = _margins;
        HasRenderChild = FindRenderChild(out _);
        // The manual top crop applies only in content-only mode without a render child. For
        // example, a top margin of 8 with a crop of 40 gives an inset top of 48.
        if (ContentOnly && !HasRenderChild && ManualCropTop > 0) inset = inset with { T = inset.T + ManualCropTop };
        // The result tells the caller whether the expected window rect and the region need
        // recomputing.
        bool changed = inset != CurrentInset;
        CurrentInset = inset;
        return changed;
    }

    public double RegionScale()
    {
        uint wDpi = Native.GetDpiForWindow(Hwnd);
        uint mDpi = Native.MonitorDpiOfWindow(Hwnd);
        // Ratio of window DPI to monitor DPI, or 1.0 when either DPI reads 0 or both are equal;
        // for example, window 144 and monitor 96 gives 1.5.
        return wDpi == 0 || mDpi == 0 || wDpi == mDpi ? 1.0 : (double)wDpi / mDpi;
    }

    public Rectangle RegionRect(Rectangle target)
    {
        double s = RegionScale();
        var i = CurrentInset;
        // The region is in window pixels and starts at the inset. When scaled, each edge is
        // rounded separately: inset L=8, T=30, target 800x600 at 1.5 gives (12,45)-(1212,945).
        if (s == 1.0)
            return new Rectangle(i.L, i.T, target.Width, target.Height);
        int left = (int)Math.Round(i.L * s), top = (int)Math.Round(i.T * s);
        return Rectangle.FromLTRB(left, top, (int)Math.Round((i.L + target.Width) * s), (int)Math.Round((i.T + target.Height) * s));
    }

    public (int Top, int Bottom) CornerRadii { get; set; }
    /// <summary>
    /// Counts as rounded only if the last successful apply used a nonzero radius and the region is
    /// still trusted.
    /// </summary>
    public bool RegionRounded => !RegionFailed && !RegionUnreliable && _appliedRegion != Rectangle.Empty && (_appliedRadii.Top > 0 || _appliedRadii.Bottom > 0);

    public void ApplyRegion(Rectangle target)
    {
        var r = RegionRect(target);
        var radii = CornerMask.Scale(CornerRadii, RegionScale());
        // Skipped when rect and radii match the last success, or when the window is hung.
        if ((r == _appliedRegion && radii == _appliedRadii) || Native.IsHungAppWindow(Hwnd)) return;
        IntPtr rgn = (radii.Top > 0 || radii.Bottom > 0) ? Native.PolygonRegion(CornerMask.Outline(r, radii.Top, radii.Bottom)) : IntPtr.Zero;
        // If the rounded polygon can't be made, a plain rectangle is used and the radii are
        // recorded as zero.
        if (rgn == IntPtr.Zero) { radii = (0, 0); rgn = Native.CreateRectRgn(r.Left, r.Top, r.Right, r.Bottom); }
        if (rgn == IntPtr.Zero) return;
        // On success the system owns the region handle, so it is deleted only on failure. The
        // error is logged once per run of failures, and the next success clears RegionFailed.
        if (Native.SetWindowRgn(Hwnd, rgn, true) == 0)
        {
            Native.DeleteObject(rgn);
            if (!RegionFailed) Log.Error(new Exception($"SetWindowRgn failed for '{Title}' (error {Marshal.GetLastWin32Error()})."));
            RegionFailed = true;
        }
        else
        {
            RegionFailed = false;
            _appliedRegion = r;
            _appliedRadii = radii;
            LastRegionNote = $"applied {r.Width}x{r.Height}@{r.X},{r.Y}";
        }
    }

    public void EnsureRegion(Rectangle target, bool fromEvent = false)
    {
        // Once the region is unreliable, event-driven checks stop; direct calls still re-apply it.
        if (RegionUnreliable && fromEvent) return;
        var r = RegionRect(target);
        // When the scaled radii changed, for example after a DPI move, the region is re-applied
        // directly, and this does not count as a reset.
        if (CornerMask.Scale(CornerRadii, RegionScale()) != _appliedRadii && _appliedRegion != Rectangle.Empty) { ApplyRegion(target); return; }
        // GetWindowRgnBox returns 0 when the window has no region; a box equal to the expected
        // rect means nothing needs doing.
        if (Native.GetWindowRgnBox(Hwnd, out var box) != 0 && box.Left == r.Left && box.Top == r.Top && box.Right == r.Right && box.Bottom == r.Bottom) return;
        var now = DateTime.Now;
        _regionReapplies.Enqueue(now);
        while (_regionReapplies.Count > 0 && now - _regionReapplies.Peek() > TimeSpan.FromSeconds(3)) _regionReapplies.Dequeue();
        // The seventh reset inside 3 seconds flags the region unreliable; this is logged only
        // once.
        if (_regionReapplies.Count > 6 && !RegionUnreliable)
        {
            RegionUnreliable = true;
            Trail.Add("region keeps getting reset for '" + Title + "' - relying on size enforcement");
        }
        Native.GetWindowRgnBox(Hwnd, out var got);
        LastRegionNote = $"was missing/different (box {got.Left},{got.Top},{got.Right},{got.Bottom}), re-applied";
        // Clearing the cache makes ApplyRegion skip its same-as-last shortcut.
        _appliedRegion = Rectangle.Empty;
        ApplyRegion(target);
    }

    public void ClearRegion()
    {
        if (!Alive) return;
        // SetWindowRgn is called only when a region is cached or the window reports one; the cache
        // is always reset.
        if (_appliedRegion != Rectangle.Empty || Native.GetWindowRgnBox(Hwnd, out _) != 0)
            Native.SetWindowRgn(Hwnd, IntPtr.Zero, true);
        _appliedRegion = Rectangle.Empty;
        _appliedRadii = (0, 0);
    }

    public bool IsOn(Rectangle target)
    {
        if (!Native.GetWindowRect(Hwnd, out var r)) return false;
        var want = ExpectedWindowRect(target);
        // Each edge may be up to 2 px off and still count as placed.
        return Math.Abs(r.Left - want.Left) <= 2 && Math.Abs(r.Top - want.Top) <= 2 &&
               Math.Abs(r.Right - want.Right) <= 2 && Math.Abs(r.Bottom - want.Bottom) <= 2;
    }

    public bool HiddenByTab { get; private set; }

    public void HideForTab()
    {
        if (!Alive) return;
        // The flag lets ShowForTab and Release know the window needs showing again.
        HiddenByTab = true;
        Native.ShowWindow(Hwnd, Native.SW_HIDE);
    }

    public void ShowForTab()
    {
        if (!HiddenByTab) return;
        HiddenByTab = false;
        if (Alive) Native.ShowWindow(Hwnd, Native.SW_SHOWNOACTIVATE);
    }

    public void Release(bool restorePlacement = true, Point? dropAt = null)
    {
        if (!Alive) return;
        // Shows a tab-hidden window first, so a released window is never left invisible.
        if (HiddenByTab) { HiddenByTab = false; Native.ShowWindow(Hwnd, Native.SW_SHOWNOACTIVATE); }
        if (!Native.IsHungAppWindow(Hwnd))
            ClearRegion();
        // When the placement won't be restored, the frame is restored asynchronously and margins
        // are not re-measured.
        RestoreFrame(async: !restorePlacement);
        if (BecameTopmost)
            Native.SetWindowPos(Hwnd, Native.HWND_NOTOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_ASYNCWINDOWPOS);
        // Centers the normal size horizontally on the drop point, with the top 12 px above it: a
        // point (1000,500) and an 800x600 size give (600,488).
        if (dropAt is Point p)
        {
            var sz = NormalSize;
            Native.SetWindowPos(Hwnd, IntPtr.Zero, p.X - sz.Width / 2, p.Y - 12, sz.Width, sz.Height,
                Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER | Native.SWP_ASYNCWINDOWPOS);
        }
        else if (restorePlacement)
        {
            var placement = OrigPlacement;
            // SetWindowPlacement needs length set; the show command brings back the original
            // maximized or normal state.
            placement.length = Marshal.SizeOf<Native.WINDOWPLACEMENT>();
            placement.showCmd = WasMaximized ? Native.SW_SHOWMAXIMIZED : Native.SW_SHOWNORMAL;
            Native.SetWindowPlacement(Hwnd, ref placement);
        }
    }

    public int TopUiHeight()
    {
        // Height of the UI above the render child, excluding the top frame margin, or -1 when
        // there is no child or no rect. For example, window top 100, child top 185 and margin 8
        // give 77.
        if (!Alive || !FindRenderChild(out var child) || !Native.GetWindowRect(Hwnd, out var full)) return -1;
        return Math.Max(0, child.Top - full.Top - _margins.T);
    }

    public void PressF11()
    {
        if (!Alive) return;
        FullscreenChangedAt = DateTime.Now;
        // SendInput reaches only the foreground window, so the window is made foreground first. If
        // that fails or not all inputs are inserted, the keys are posted instead.
        if (Native.GetForegroundWindow() == Hwnd || (Native.SetForegroundWindow(Hwnd) && Native.GetForegroundWindow() == Hwnd))
        {
            var inputs = new Native.INPUT[]
            {
                new() { type = Native.INPUT_KEYBOARD, U = new() { ki = new() { wVk = Native.VK_F11, wScan = Native.SCAN_F11 } } },
                new() { type = Native.INPUT_KEYBOARD, U = new() { ki = new() { wVk = Native.VK_F11, wScan = Native.SCAN_F11, dwFlags = Native.KEYEVENTF_KEYUP } } },
            };
            if (Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>()) == inputs.Length)
            { Trail.Add("F11 sent (SendInput) to '" + Title + "'"); return; }
        }
        Native.PostMessage(Hwnd, Native.WM_KEYDOWN, (nint)Native.VK_F11, (nint)(1 | (Native.SCAN_F11 << 16)));
        // The key-up lParam holds repeat count 1, the scan code in bits 16-23, and bits 30 and 31
        // set for a key that was down and is being released.
        Native.PostMessage(Hwnd, Native.WM_KEYUP, (nint)Native.VK_F11, (nint)unchecked((int)(0xC0000000u | (Native.SCAN_F11 << 16) | 1)));
        Trail.Add("F11 posted (PostMessage) to '" + Title + "'");
    }

    public Rectangle ExpectedWindowRect(Rectangle target)
    {
        var i = CurrentInset;
        // Grows the slot by the inset: slot (100,50,800,600) with inset (8,31,8,8) gives
        // (92,19,816,639).
        return new Rectangle(target.X - i.L, target.Y - i.T, target.Width + i.L + i.R, target.Height + i.T + i.B);
    }

    /// <summary>
    /// The learned window minimum minus the inset; an axis with no learned minimum is 0.
    /// </summary>
    public Size MinContent => new(
        MinWindow.Width > 0 ? Math.Max(0, MinWindow.Width - CurrentInset.L - CurrentInset.R) : 0,
        MinWindow.Height > 0 ? Math.Max(0, MinWindow.Height - CurrentInset.T - CurrentInset.B) : 0);

    public void RestoreIntoSlot(Rectangle target)
    {
        var ew = ExpectedWindowRect(target);
        var p = Native.GetPlacement(Hwnd);
        int offX = 0, offY = 0;
        // For windows without the tool-window style, rcNormalPosition is in work-area coordinates.
        // Screen coordinates are therefore shifted by the work area's offset, which is 40 when a
        // 40 px bar sits on top.
        if ((Native.GetWindowLong(Hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) == 0 &&
            Native.TryGetMonitorInfo(Hwnd, out var mi))
        { offX = mi.rcWork.Left - mi.rcMonitor.Left; offY = mi.rcWork.Top - mi.rcMonitor.Top; }
        p.length = Marshal.SizeOf<Native.WINDOWPLACEMENT>();
        // Zero flags drop restore-to-maximized, so the window comes back at the slot size.
        p.flags = 0;
        p.showCmd = Native.SW_SHOWNOACTIVATE;
        p.rcNormalPosition = new Native.RECT { Left = ew.Left - offX, Top = ew.Top - offY, Right = ew.Right - offX, Bottom = ew.Bottom - offY };
        Native.SetWindowPlacement(Hwnd, ref p);
    }

    public bool FitTo(Rectangle target, bool async = false, bool live = false)
    {
        // Targets smaller than 10 px on either side are refused.
        if (!Alive || target.Width < 10 || target.Height < 10) return false;
        if (Native.IsIconic(Hwnd)) { if (async) Native.ShowWindowAsync(Hwnd, Native.SW_SHOWNOACTIVATE); else Native.ShowWindow(Hwnd, Native.SW_SHOWNOACTIVATE); }
        if (Native.IsZoomed(Hwnd))
        {
            // Async or hung windows are restored with ShowWindowAsync, which does not wait for the
            // window.
            if (async || Native.IsHungAppWindow(Hwnd)) Native.ShowWindowAsync(Hwnd, Native.SW_RESTORE);
            else RestoreIntoSlot(target);
        }
        var want = ExpectedWindowRect(target);
        // In busy mode the move is async, with no DPI handling and no minimum learning.
        bool busy = async || Native.IsHungAppWindow(Hwnd);
        if (!busy)
        {
            var wantR = new Native.RECT { Left = want.Left, Top = want.Top, Right = want.Right, Bottom = want.Bottom };
            var targetMon = Native.MonitorFromRect(ref wantR, Native.MONITOR_DEFAULTTONEAREST);
            // When the target is on another monitor with a different DPI, the window is moved
            // first without resizing. The inset is then re-read, since the frame may change with
            // DPI, and the target rectangle is recomputed.
            if (targetMon != Native.MonitorFromWindow(Hwnd, Native.MONITOR_DEFAULTTONEAREST) &&
                Native.MonitorDpi(targetMon) != Native.MonitorDpiOfWindow(Hwnd))
            {
                Native.SetWindowPos(Hwnd, IntPtr.Zero, want.X, want.Y, 0, 0,
                    Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOSIZE | Native.SWP_NOOWNERZORDER);
                Trail.Add($"'{Title}' crossed to a {Native.MonitorDpi(targetMon)}-DPI monitor; moved first, then sizing");
                UpdateInset();
                want = ExpectedWindowRect(target);
            }
        }
        ApplyRegion(target);
        uint flags = Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER | (busy ? Native.SWP_ASYNCWINDOWPOS : 0u);
        // During live resizing with a real size change, NOCOPYBITS stops old window contents from
        // being copied into the new bounds.
        if (live && Native.GetWindowRect(Hwnd, out var cur) && (cur.Width != want.Width || cur.Height != want.Height))
            flags |= Native.SWP_NOCOPYBITS;
        if (!Native.SetWindowPos(Hwnd, IntPtr.Zero, want.X, want.Y, want.Width, want.Height, flags))
            return false;
        // Only a synchronous, non-live fit feeds minimum-size learning.
        if (!busy && !live) MeasureMin(want);
        return true;
    }

    public void MeasureMin(Rectangle requested)
    {
        if (!Native.GetWindowRect(Hwnd, out var r)) return;
        var actual = r.ToRectangle();
        // Within 2 px in both dimensions counts as a fit; anything else is treated as possibly
        // oversize.
        if (Math.Abs(actual.Width - requested.Width) <= 2 && Math.Abs(actual.Height - requested.Height) <= 2) NoteFits(requested);
        else NoteOversize(requested, actual);
    }

    public bool IsMonitorSized(Rectangle r)
    {
        // Maximized counts as monitor-sized. Otherwise both dimensions must be within 4 px of the
        // monitor or of the work area, so 1916x1076 counts on a 1920x1080 monitor.
        if (Native.IsZoomed(Hwnd)) return true;
        if (!Native.TryGetMonitorInfo(Hwnd, out var mi)) return false;
        var monitor = mi.rcMonitor.ToRectangle();
        var work = mi.rcWork.ToRectangle();
        return (r.Width >= monitor.Width - 4 && r.Height >= monitor.Height - 4) ||
               (r.Width >= work.Width - 4 && r.Height >= work.Height - 4);
    }

    bool _wasBig;

    public bool TrackFullscreen(Rectangle actual)
    {
        bool big = IsMonitorSized(actual);
        // Only transitions stamp the time and drop the pending candidate.
        if (big != _wasBig)
        {
            _wasBig = big;
            FullscreenChangedAt = DateTime.Now;
            ResetMinCandidate();
            Trail.Add("'" + Title + "' " + (big ? "went fullscreen/monitor-sized" : "left fullscreen"));
        }
        return big;
    }

    public void NoteFits(Rectangle fitted)
    {
        ResetMinCandidate();
        if (MinWindow.IsEmpty) return;
        // Only lowers known minimums: a minimum of 900x700 with a fitted 850x720 becomes 850x700.
        int w = MinWindow.Width > 0 && fitted.Width < MinWindow.Width ? fitted.Width : MinWindow.Width;
        int h = MinWindow.Height > 0 && fitted.Height < MinWindow.Height ? fitted.Height : MinWindow.Height;
        if (w == MinWindow.Width && h == MinWindow.Height) return;
        MinWindow = new Size(w, h);
        MinChanged = true;
        Trail.Add($"min size lowered for '{Title}': window {w}x{h} (it fit smaller)");
    }

    public void ResetMins() { ResetMinCandidate(); MinWindow = Size.Empty; MinChanged = true; }

    public bool NoteOversize(Rectangle expected, Rectangle actual)
    {
        // Only axes more than 2 px over the request count; the other axis is 0.
        var raw = new Size(
            actual.Width > expected.Width + 2 ? actual.Width : 0,
            actual.Height > expected.Height + 2 ? actual.Height : 0);
        if (raw.Width == 0 && raw.Height == 0) return false;

        string? refuse = null;
        bool inPlace = Math.Abs(actual.X - expected.X) <= 2 && Math.Abs(actual.Y - expected.Y) <= 2;
        // Refusals are checked in order. TrackFullscreen comes first and also updates the
        // fullscreen state. There is a 1200 ms settle period after a change, and a 70% work-area
        // cap: with a 1920 px wide work area, widths over 1344 are refused.
        if (TrackFullscreen(actual))
            refuse = "fullscreen/monitor-sized";
        else if (F11 == FullscreenState.Requested)
            refuse = "F11 transition";
        else if ((DateTime.Now - FullscreenChangedAt).TotalMilliseconds < 1200)
            refuse = "just changed fullscreen state";
        else if (LearningPaused())
            refuse = "box/gap drag";
        else if (!inPlace)
            refuse = "not where we put it";
        else if (Native.TryGetMonitorInfo(Hwnd, out var mi) &&
                 (raw.Width > mi.rcWork.ToRectangle().Width * 0.7 || raw.Height > mi.rcWork.ToRectangle().Height * 0.7))
            refuse = "larger than 70% of the screen (transient, not a minimum)";

        if (refuse != null)
        {
            ResetMinCandidate();
            Trail.Add($"ignored oversize {actual.Width}x{actual.Height} for '{Title}': {refuse}");
            return false;
        }

        // Readings within 4 px of the candidate count as hits: 1000x0 followed by 1003x0 makes 2
        // hits. The first reading stays the candidate.
        if (Math.Abs(raw.Width - _minCandidate.Width) <= 4 && Math.Abs(raw.Height - _minCandidate.Height) <= 4)
            _minCandidateHits++;
        else
        {
            _minCandidate = raw;
            _minCandidateHits = 1;
        }
        if (_minCandidateHits < 2) return false;

        // Minimums only grow. Returns true once the size is confirmed, even if it is unchanged.
        int w = Math.Max(MinWindow.Width, raw.Width);
        int h = Math.Max(MinWindow.Height, raw.Height);

        if (w == MinWindow.Width && h == MinWindow.Height) return true;
        MinWindow = new Size(w, h);
        MinChanged = true;
        Trail.Add($"min size confirmed for '{Title}': window {w}x{h} (asked {expected.Width}x{expected.Height})");
        return true;
    }

    Size _minCandidate = Size.Empty;
    int _minCandidateHits;
    public readonly Queue<DateTime> FixTimes = new();
    public DateTime BackoffUntil = DateTime.MinValue;

    public void ResetMinCandidate() { _minCandidate = Size.Empty; _minCandidateHits = 0; }

    Rectangle _appliedRegion = Rectangle.Empty;
    (int Top, int Bottom) _appliedRadii;
    public bool RegionUnreliable { get; private set; }
}
