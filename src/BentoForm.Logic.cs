/*
 * Handles the mouse for the box window and gives a few helpers for docking, status messages and
 * maximizing. A press in OnMouseDown starts at most one gesture: moving a tab, moving the window
 * with the middle button, Alt+right resizing, pressing a title button, dragging a corner, dragging
 * a gap or junction, or pressing a tab or box. OnMouseMove carries the gesture on through fields
 * such as _midDrag, _altResize, _splitDrag and _junctionExtra, or else updates the hover fields
 * used for painting. OnMouseUp finishes the gesture, clears those fields and runs the click for
 * whatever lies under the pointer. The other methods cover maximizing, alerts, crop and frame
 * settings for docked windows, and finding top-level windows that can be docked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Forms;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    /// <summary>
    /// The checks run in order of priority and the first one that takes the press returns, so a
    /// press starts at most one gesture.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // This is cleared on every press; OnMouseUp reads it to drop the click that would follow a
        // press that some helper marked as used.
        _suppressClickUp = false;
        NoteOccupiedClick(e.Location);
        // The middle button first offers the press to tab moving, but only while no other gesture
        // is active; if BeginMiddleTab declines, the window move below may take it.
        if (e.Button == MouseButtons.Middle && !_altResize && _splitDrag == null && _cornerDrag == null
            && _tabPress == null && BeginMiddleTab(e)) return;
        // The window can only be moved this way in the Normal state, so a maximized or minimized
        // window ignores it.
        if (e.Button == MouseButtons.Middle && WindowState == FormWindowState.Normal && !_altResize
            && _splitDrag == null && _cornerDrag == null)
        {
            _midDrag = true;
            _midStartCursor = Cursor.Position;
            _midStartLocation = Location;
            // Capture keeps mouse moves and the release coming to this form even when the pointer
            // leaves it during the drag.
            Capture = true;
            Cursor = Cursors.SizeAll;
            return;
        }
        // The && binds tighter than ||, so this means left, or right without Alt; Alt+right never
        // reaches media handling and goes on to the resize below.
        if ((e.Button == MouseButtons.Left || e.Button == MouseButtons.Right && (ModifierKeys & Keys.Alt) == 0)
            && MediaMouseDown(e)) return;
        if (e.Button == MouseButtons.Right && (ModifierKeys & Keys.Alt) != 0 && WindowState == FormWindowState.Normal)
        {
            _altResize = true;
            _altStartBounds = Bounds;
            _altStartCursor = Cursor.Position;
            // The quadrant of the press picks the corner to move: in a 400-wide client, x=100
            // gives -1, so the left edge follows the pointer.
            _altDirX = e.X < ClientSize.Width / 2 ? -1 : 1;
            _altDirY = e.Y < ClientSize.Height / 2 ? -1 : 1;
            // Equal signs mean the top-left or bottom-right corner, which needs the diagonal NWSE
            // cursor.
            Cursor = _altDirX == _altDirY ? Cursors.SizeNWSE : Cursors.SizeNESW;
            Capture = true;
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // Title buttons are only recorded here; OnMouseUp acts on them, so the action happens on
        // release.
        int btn = TitleButtonAt(e.Location);
        if (btn != 0) { _pressBtn = btn; Invalidate(); return; }
        if (BeginCornerDrag(e.Location)) return;

        // A junction is a spot where more than one gap meets: the first gap becomes the main drag
        // and the rest go in _junctionExtra, and OnMouseMove moves them all together.
        var junction = JunctionAt(e.Location);
        if (junction != null && junction.Count > 1)
        {
            _splitDrag = junction[0];
            _junctionExtra = junction.Skip(1).ToList();
            Capture = true;
            Cursor = Cursors.SizeAll;
            Trail.Add($"junction drag: {junction.Count} gaps");
            Invalidate();
            return;
        }
        var split = SplitAt(e.Location);
        // When no gap is under the pointer, a tab press is tried first and a box swap press only
        // if that declines.
        if (split == null)
        {
            if (!BeginTabPress(e.Location)) BeginBoxSwapPress(e.Location);
            return;
        }
        // A gap held by a locked box is never dragged; the press only shows the No cursor and a
        // hint.
        if (LayoutTree.IsSplitLocked(split, Gap))
        {
            Cursor = Cursors.No;
            ShowStatus("That gap is held by a locked box (right-click the box > Lock size > Off to free it).", 3500);
            return;
        }
        _splitDrag = split;
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Media controls get the move first and may consume it.
        if (MediaMouseMove(e)) return;
        if (_hoverEdge != 0 && !_boxSizing) SetHoverEdge(0);

        // The new position is the start location plus the cursor's movement in screen coordinates,
        // so it does not depend on client coordinates that shift as the window moves.
        if (_midDrag)
        {
            var cur = Cursor.Position;
            var r = new Native.RECT
            {
                Left = _midStartLocation.X + cur.X - _midStartCursor.X,
                Top = _midStartLocation.Y + cur.Y - _midStartCursor.Y
            };
            r.Right = r.Left + Width;
            r.Bottom = r.Top + Height;
            // The rectangle keeps the current size so that snapping sees the whole window, and
            // Location is only set when snapping leaves a real change.
            SnapMovingRect(ref r);
            if (r.Left != Left || r.Top != Top) Location = new Point(r.Left, r.Top);
            return;
        }
        // Only the edges chosen at press time move, and each is clamped so the size never falls
        // below MinimumSize: with left 100, right 500, minW 300 and dx +250, left becomes
        // Math.Min(350, 200) = 200.
        if (_altResize)
        {
            var cur = Cursor.Position;
            int dx = cur.X - _altStartCursor.X, dy = cur.Y - _altStartCursor.Y;
            var start = _altStartBounds;
            int minW = MinimumSize.Width, minH = MinimumSize.Height;
            int left = start.Left, top = start.Top, right = start.Right, bottom = start.Bottom;
            if (_altDirX < 0) left = Math.Min(start.Left + dx, start.Right - minW);
            else right = Math.Max(start.Right + dx, start.Left + minW);
            if (_altDirY < 0) top = Math.Min(start.Top + dy, start.Bottom - minH);
            else bottom = Math.Max(start.Bottom + dy, start.Top + minH);
            var r = new Native.RECT { Left = left, Top = top, Right = right, Bottom = bottom };
            // The edge code tells the snapping which corner is being dragged, matching the resize
            // codes used by window sizing messages.
            int edge = (_altDirX, _altDirY) switch
            {
                (-1, -1) => Native.WMSZ_TOPLEFT,
                (1, -1) => Native.WMSZ_TOPRIGHT,
                (-1, 1) => Native.WMSZ_BOTTOMLEFT,
                _ => Native.WMSZ_BOTTOMRIGHT
            };
            SnapSizingRect(ref r, edge);
            Bounds = r.ToRectangle();
            return;
        }
        if (_cornerDrag != null) { UpdateCornerDrag(e.Location); return; }
        if (_midTab != null) { UpdateMiddleTab(e.Location); return; }
        // A tab press only consumes the move once it has turned into a drag; before that the move
        // falls through to the hover handling.
        if (_tabPress != null)
        {
            UpdateTabPress(e.Location);
            if (_tabPress?.Dragging ?? false) return;
        }

        var drag = _splitDrag;
        if (drag != null)
        {
            // Holding Shift turns off ratio snapping for this move.
            bool snap = (ModifierKeys & Keys.Shift) == 0;
            var nodes = _junctionExtra != null ? _junctionExtra.Prepend(drag).ToList() : new List<SplitNode> { drag };
            foreach (var n in nodes)
            {
                // The span leaves out the gap itself, and a split with no room left is skipped so
                // its ratio keeps its old value.
                double span = (n.Horizontal ? n.Bounds.Width : n.Bounds.Height) - Gap;
                if (span > 0)
                {
                    // Each ratio is held between 0.15 and 0.85, so no side of a split can be
                    // dragged to nothing.
                    double ratio = Math.Clamp(LayoutTree.RatioAt(n, n.Horizontal ? e.X : e.Y, Gap), 0.15, 0.85);
                    if (snap) ratio = Snap(ratio, span);
                    n.Ratio = ratio;
                }
                // At a junction the layout is rerun after each gap, so the next gap computes its
                // ratio from bounds that already reflect the one before it.
                if (_junctionExtra != null) DoLayout();
            }
            if (_junctionExtra != null) Cursor = Cursors.SizeAll;
            DoLayout();
            Invalidate();
            RequestLiveRefit();
            return;
        }

        // Corner hover takes precedence over gap and box hover and clears the slot hover.
        if (UpdateCornerHover(e.Location)) { _hoverSlot = -1; return; }

        var junction = JunctionAt(e.Location);
        if (junction != null && junction.Count > 1)
        {
            // It only repaints when the hovered junction really changes, not on every move.
            if (_hoverSplit != junction[0] || !_hoverJunction)
            {
                _hoverSplit = junction[0];
                _hoverJunction = true;
                Invalidate();
            }
            Cursor = Cursors.SizeAll;
            _hoverSlot = -1;
            return;
        }
        _hoverJunction = false;

        var split = SplitAt(e.Location);
        if (split != _hoverSplit) { _hoverSplit = split; Invalidate(); }
        if (split != null)
        {
            Cursor = LayoutTree.IsSplitLocked(split, Gap) ? Cursors.No
                : split.Horizontal ? Cursors.SizeWE : Cursors.SizeNS;
            _hoverSlot = -1;
            return;
        }

        // Hit tests for every part of a box: nav is 1 for back, 2 for forward and 3 for reload,
        // and only web boxes get it.
        int slot = SlotAt(e.Location);
        int btn = TitleButtonAt(e.Location);
        bool eject = slot >= 0 && _slots[slot].Occupied && _slots[slot].Eject.Contains(e.Location);
        bool header = slot >= 0 && _slots[slot].Occupied && _slots[slot].Header.Contains(e.Location);
        bool zoom = slot >= 0 && _slots[slot].Occupied && _slots[slot].ZoomBtn.Contains(e.Location);
        int nav = slot >= 0 && _slots[slot].Web != null
            ? _slots[slot].BackBtn.Contains(e.Location) ? 1
            : _slots[slot].FwdBtn.Contains(e.Location) ? 2
            : _slots[slot].ReloadBtn.Contains(e.Location) ? 3 : 0
            : 0;
        // An empty box shows no nav buttons, so nav is reset even when the rectangles match.
        if (slot >= 0 && !_slots[slot].Occupied) nav = 0;
        bool close = slot >= 0 && _slots[slot].CloseBtn.Contains(e.Location);
        var (tab, tabClose, add) = slot < 0 ? (-1, false, false) : HeaderHit(_slots[slot], e.Location);

        // A repaint is requested only when some hover flag changes, so a plain move across one
        // part causes none.
        if (slot != _hoverSlot || btn != _hoverBtn || eject != _hoverEject || header != _hoverHeader
            || zoom != _hoverZoom || nav != _hoverNav || close != _hoverClose || tab != _hoverTab
            || tabClose != _hoverTabClose || add != _hoverAdd)
        {
            _hoverSlot = slot;
            _hoverBtn = btn;
            _hoverEject = eject;
            _hoverHeader = header;
            _hoverZoom = zoom;
            _hoverNav = nav;
            _hoverClose = close;
            _hoverTab = tab;
            _hoverTabClose = tabClose;
            _hoverAdd = add;
            Invalidate();
        }

        // Tooltip choice: a hovered tab (not its close mark) shows that tab; the title of a box
        // without tab pills shows the active tab; a bare part of the header shows the box with tab
        // -1; anything else passes -1 to hide it.
        bool titleArea = tab < 0 && !add && slot >= 0 && _slots[slot].TabPills.Count == 0
            && _slots[slot].TitleArea.Contains(e.Location);
        if (tab >= 0 && !tabClose) UpdateWebTip(slot, tab);
        else if (titleArea && header) UpdateWebTip(slot, _slots[slot].Tabs.ActiveIndex);
        else UpdateWebTip(header && !eject && !zoom && nav == 0 && tab < 0 && !add ? slot : -1, -1);

        bool title = TitleHitRect().Contains(e.Location);
        if (title != _hoverTitle)
        {
            _hoverTitle = title;
            // Only the top bar strip is repainted when the title hover changes.
            Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
        }
        // Empty boxes get the hand cursor because clicking them opens the picker.
        Cursor = btn != 0 || eject || header || title || slot >= 0 && !_slots[slot].Occupied
            ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        int slot = SlotAt(e.Location);
        if (slot < 0) return;
        var s = _slots[slot];
        var dw = s.Docked;
        // Scrolling over the header of a content-only docked window without a render child changes
        // its top crop by 8 scaled pixels; scrolling up (positive Delta) crops less.
        if (dw != null && dw.ContentOnly && !dw.HasRenderChild && s.Header.Contains(e.Location))
            AdjustCrop(dw, e.Delta > 0 ? -Sc(8) : Sc(8));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Every hover flag is reset so nothing stays lit after the pointer leaves; corner hover is
        // kept during a corner drag and the edge hover during box sizing.
        MediaMouseLeave();
        _hoverSlot = -1;
        _hoverBtn = 0;
        _hoverSplit = null;
        _hoverNav = 0;
        _hoverEject = _hoverHeader = _hoverZoom = _hoverTitle = _hoverClose = false;
        _hoverTab = -1;
        _hoverTabClose = _hoverAdd = false;
        if (_cornerDrag == null) _hoverCorner = null;
        UpdateWebTip(-1, -1);
        if (!_boxSizing) _hoverEdge = 0;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Gestures end in about the order OnMouseDown starts them, and each one that is active
        // swallows the release.
        if (MediaMouseUp(e)) return;
        if (_midTab != null)
        {
            // A moved tab is only dropped on the middle button's release; other buttons released
            // meanwhile are swallowed.
            if (e.Button == MouseButtons.Middle) EndMiddleTab(e.Location, true);
            return;
        }
        if (_tabPress != null && e.Button == MouseButtons.Left && EndTabPress(e.Location)) return;
        if (_midDrag)
        {
            if (e.Button == MouseButtons.Middle) EndMiddleDrag();
            return;
        }
        if (_altResize)
        {
            // The end of an Alt resize stops the live refresh timer and does one full refit at the
            // final size.
            ClearPreGrow();
            _altResize = false;
            Capture = false;
            Cursor = Cursors.Default;
            _liveTimer.Stop();
            _liveDirty = false;
            RefitAll(false, false);
            Invalidate();
            return;
        }
        if (_cornerDrag != null)
        {
            if (e.Button == MouseButtons.Left) EndCornerDrag(true);
            _suppressClickUp = false;
            return;
        }
        // A press marked as used produces no click.
        if (_suppressClickUp) { _suppressClickUp = false; return; }

        var drag = _splitDrag;
        if (drag != null)
        {
            _splitDrag = null;
            var extra = _junctionExtra;
            _junctionExtra = null;
            Capture = false;
            _liveTimer.Stop();
            _liveDirty = false;
            // Ratios are recomputed from the laid-out size of the first child, so the saved value
            // matches the pixels: a first width of 300 with a bounds width of 610 and a gap of 10
            // gives 300 / 600 = 0.5.
            var nodes = extra != null ? extra.Prepend(drag).ToList() : new List<SplitNode> { drag };
            foreach (var n in nodes)
            {
                var first = n.First.Bounds;
                double span = (n.Horizontal ? n.Bounds.Width : n.Bounds.Height) - Gap;
                if (span > 0) n.Ratio = (n.Horizontal ? first.Width : first.Height) / span;
            }
            SaveLayout(true);
            Invalidate();
            SyncDragPreview();
            RefitAll(false, false);
            return;
        }

        var p = e.Location;
        // A title button acts only when released over the same button that was pressed, so sliding
        // off it before release cancels it.
        if (_pressBtn != 0)
        {
            int pressed = _pressBtn;
            _pressBtn = 0;
            Invalidate();
            if (e.Button == MouseButtons.Left)
            {
                if (pressed == 2 && _closeBtn.Contains(p)) Close();
                else if (pressed == 1 && _minBtn.Contains(p)) WindowState = FormWindowState.Minimized;
                else if (pressed == 3 && _maxBtn.Contains(p)) OnMaxButton();
                return;
            }
        }

        int slot = SlotAt(p);
        // Any release over a box makes it the active box, before buttons are checked.
        if (slot >= 0) _activeBoxIndex = slot;
        // Mouse side buttons navigate in the box header: XButton1 goes back, XButton2 goes
        // forward.
        if ((e.Button == MouseButtons.XButton1 || e.Button == MouseButtons.XButton2)
            && HeaderNavButton(slot, p, e.Button == MouseButtons.XButton1)) return;
        if (e.Button == MouseButtons.Right && (ModifierKeys & Keys.Alt) == 0 && TryShowBoxMenu(p)) return;
        if (e.Button != MouseButtons.Left) return;

        if (TitleHitRect().Contains(p))
        {
            Capture = false;
            // Capture is released and the menu opened through BeginInvoke, so it only opens after
            // this mouse handler has returned.
            BeginInvoke(new Action(ToggleTitleMenu));
            return;
        }
        // A release over a title button also acts when the press did not start on it.
        if (_closeBtn.Contains(p)) { Close(); return; }
        if (_minBtn.Contains(p)) { WindowState = FormWindowState.Minimized; return; }
        if (_maxBtn.Contains(p)) { OnMaxButton(); return; }
        if (slot < 0) return;

        var s = _slots[slot];
        // On an empty box the close mark removes the box; anywhere else the picker opens for it.
        if (!s.Occupied && s.CloseBtn.Contains(p))
        {
            Capture = false;
            BeginInvoke(new Action(() => RemoveEmptyBox(slot)));
            return;
        }
        if (!s.Occupied)
        {
            Capture = false;
            BeginInvoke(new Action(() => ShowPicker(slot, null)));
            return;
        }

        var (tab, onClose, onAdd) = HeaderHit(s, p);
        if (onAdd)
        {
            Capture = false;
            // In a web box the add button opens a new web tab; with Shift held, or in other boxes,
            // it opens the picker.
            if (s.Web != null && (ModifierKeys & Keys.Shift) == 0)
                BeginInvoke(new Action(() => NewWebTab(slot, -1, null)));
            else
                BeginInvoke(new Action(() => ShowPicker(slot, null)));
            return;
        }
        if (tab >= 0 && onClose) { CloseOrUndockTab(slot, tab); return; }
        if (tab >= 0 && tab != s.Tabs.ActiveIndex) { ActivateTab(slot, tab); return; }
        // Clicking the title of the active tab, or the single title of a web box, opens its
        // address box.
        if (s.Web != null && !onClose
            && (tab == s.Tabs.ActiveIndex || tab < 0 && TabAt(p, false)?.singleTitle == true))
        {
            var active = s.ActiveTab;
            BeginInvoke(new Action(() => ShowAddressBox(active, null)));
            return;
        }
        // A tab that is still pending handles the click itself, before the web buttons are
        // checked.
        if (s.ActiveTab?.Pending != null) { PendingClick(s, p); return; }

        if (s.Web != null)
        {
            if (s.BackBtn.Contains(p)) s.Web.Back();
            else if (s.FwdBtn.Contains(p)) s.Web.Forward();
            else if (s.ReloadBtn.Contains(p)) s.Web.Reload();
            else if (s.Eject.Contains(p)) CloseOrUndockTab(slot, s.Tabs.ActiveIndex);
            else if (s.ZoomBtn.Contains(p)) ToggleZoom(slot);
            else if (s.Header.Contains(p))
            {
                // A click on a bare part of the web header activates the host and focuses the web
                // view.
                s.Web.Host.Activate();
                s.Web.View.Focus();
            }
            return;
        }
        if (s.Eject.Contains(p)) CloseOrUndockTab(slot, s.Tabs.ActiveIndex);
        else if (s.ZoomBtn.Contains(p)) ToggleZoom(slot);
        else if (s.Header.Contains(p) && s.Docked != null) FocusDocked(s.Docked);
    }

    private int TitleButtonAt(Point p)
    {
        // The codes are 1 minimize, 2 close and 3 maximize; close is tested first, so overlapping
        // rectangles resolve to close.
        if (_closeBtn.Contains(p)) return 2;
        if (_maxBtn.Contains(p)) return 3;
        if (_minBtn.Contains(p)) return 1;
        return 0;
    }

    private void ToggleMaximize()
    {
        // A minimized window ignores the toggle; press and edge hover state is cleared so nothing
        // stays lit after the state change.
        if (WindowState == FormWindowState.Minimized) return;
        _pressBtn = 0; _hoverEdge = 0;
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized;
        Trail.Add($"box {(WindowState == FormWindowState.Maximized ? "maximized" : "restored")}: "
            + $"{Bounds.Width}x{Bounds.Height} at {Bounds.X},{Bounds.Y}");
        FitMaximized();
    }

    // Fits the window to the work area again; runs even when it is already maximized.
    private void FitMaximized()
    {
        if (IsDisposed || !IsHandleCreated || WindowState != FormWindowState.Maximized) return;
        // The monitor nearest the window supplies the work area; if the monitor lookup fails, or
        // the window already fills the work area, nothing moves.
        nint m = Native.MonitorFromWindow(Handle, Native.MONITOR_DEFAULTTONEAREST);
        var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (m == IntPtr.Zero || !Native.GetMonitorInfo(m, ref mi)) return;
        var work = mi.rcWork.ToRectangle();
        Rectangle cur = Native.GetWindowRect(Handle, out Native.RECT r)
            ? r.ToRectangle() : Rectangle.Empty;
        if (cur == work) return;
        Trail.Add($"maximized box re-fit to work area {work.Width}x{work.Height} at {work.X},{work.Y} "
            + $"(was {cur.Width}x{cur.Height} at {cur.X},{cur.Y})");
        Native.SetWindowPos(Handle, IntPtr.Zero, work.X, work.Y, work.Width, work.Height,
            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        if (MediaHitAt(e.Location) != 0) return;
        // A double click on a free part of the top bar, away from the buttons, the title, the
        // boxes and the gaps, goes to the title bar handler.
        if (e.Y < TopBar && TitleButtonAt(e.Location) == 0 && !TitleHitRect().Contains(e.Location)
            && SlotAt(e.Location) < 0 && SplitAt(e.Location) == null)
        {
            OnTitleDoubleClick();
            return;
        }
        var split = SplitAt(e.Location);
        if (split != null)
        {
            // Double-clicking a gap puts its split back to an even 0.5, unless a locked box holds
            // it.
            if (LayoutTree.IsSplitLocked(split, Gap)) return;
            split.Ratio = 0.5;
            SaveLayout(true);
            DoLayout();
            Invalidate();
            RefitAll(false, false);
            return;
        }
        int slot = SlotAt(e.Location);
        if (slot < 0) return;
        var s = _slots[slot];
        var p = e.Location;
        // Zoom only toggles when the double click lands on a free part of an occupied box's
        // header, away from every button, tab, lock icon and web nav control.
        if (s.Occupied && s.Header.Contains(p) && !s.Eject.Contains(p) && !s.ZoomBtn.Contains(p)
            && !s.AddBtn.Contains(p) && !s.TabCloses.Any(r => r.Contains(p))
            && !s.TabPills.Any(r => r.Contains(p)) && !s.LockIcon.Contains(p)
            && (s.Web == null || !s.BackBtn.Contains(p) && !s.FwdBtn.Contains(p) && !s.ReloadBtn.Contains(p)))
            ToggleZoom(slot);
    }

    private int SlotAt(Point client)
    {
        // It returns the first visible box containing the point, giving its Index, or -1 when none
        // does.
        foreach (var s in _slots) if (!s.Hidden && s.Bounds.Contains(client)) return s.Index;
        return -1;
    }

    internal int SlotAtScreen(Point screen)
    {
        // A dormant, hidden or disposed form never reports a box.
        if (Dormant || !Visible || IsDisposed) return -1;
        // A BentoBox window in front of this one takes precedence, so this one reports no box.
        var front = WorkspaceManager.FormAt(screen);
        if (front != null && front != this) return -1;
        return SlotAt(PointToClient(screen));
    }

    public void ShowStatus(string text, int ms = 4500)
    {
        if (IsDisposed) return;
        // The status text is recorded in Trail once the check above has passed.
        Trail.Add("status: " + text);
    }

    private static ToolTip MakeAlertTip()
    {
        // The tooltip is drawn by hand: a fixed dark grey mixed with the palette tooltip colour
        // using that colour's alpha, a faint menu-text border, and centred wrapped text.
        var tip = new ToolTip { UseAnimation = false, UseFading = false, OwnerDraw = true };
        tip.Draw += (_, e) =>
        {
            var pal = Pal;
            using (var bg = new SolidBrush(ThemePalette.Mix(Color.FromArgb(32, 32, 34), pal.TooltipBg, pal.TooltipBg.A / 255f)))
                e.Graphics.FillRectangle(bg, e.Bounds);
            using (var border = new Pen(Color.FromArgb(96, pal.MenuText)))
                e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, Color.FromArgb(255, pal.MenuText),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        };
        return tip;
    }

    public void ShowAlert(string text, int ms = 6000)
    {
        if (IsDisposed) return;
        Trail.Add("alert: " + text);
        // An alert is always recorded, but only shown near the cursor while the window has a
        // handle, is visible and is not minimized; its time is held between 2 and 10 seconds.
        if (!IsHandleCreated || !Visible || WindowState == FormWindowState.Minimized) return;
        var at = PointToClient(Cursor.Position);
        _alertTip.Show(text, this, new Point(at.X + Sc(16), at.Y + Sc(20)), Math.Clamp(ms, 2000, 10000));
    }

    /// <summary>
    /// The name is numbered from one only when there are several boxes: index 2 gives "box 3".
    /// </summary>
    private string SlotName(int i) => _slots.Count > 1 ? $"box {i + 1}" : "box";

    private void SetContentOnly(DockedWindow dw, bool on)
    {
        // Windows with a render child go through browser fullscreen instead of the crop inset.
        if (dw.HasRenderChild) { SetBrowserFullscreen(dw, on, true); return; }
        dw.ContentOnly = on;
        // The choice is saved per process name and only when that name is known.
        if (dw.ProcName.Length > 0)
        {
            _settings.AppContentOnly[dw.ProcName] = on;
            _settings.Save();
        }
        dw.UpdateInset();
        RefitAll(false, false);
        UpdateMinimumAndGrow(true);
        Invalidate();
        // The hint appears only when content-only mode is turned on and no manual crop is set yet.
        if (on && dw.ManualCropTop == 0)
            ShowStatus("Set how much to crop: BentoBox menu > Docked windows, or scroll on the box header. Some apps may draw over BentoBox.", 8000);
    }

    private void AdjustCrop(DockedWindow dw, int delta)
    {
        int slot = SlotOf(dw.Hwnd);
        if (slot < 0) return;
        // The crop is held between 0 and Sc(600): a crop of 4 with a delta of -8 becomes 0.
        dw.ManualCropTop = Math.Clamp(dw.ManualCropTop + delta, 0, Sc(600));
        if (dw.ProcName.Length > 0)
        {
            _settings.AppCropTop[dw.ProcName] = dw.ManualCropTop;
            _settings.Save();
        }
        dw.UpdateInset();
        // Only this window is refitted to its box, not the whole layout.
        dw.FitTo(ContentOnScreen(_slots[slot]), false, false);
        ShowStatus($"Top crop: {dw.ManualCropTop} px", 2000);
    }

    private void SetHideTitleBars(bool hide)
    {
        _settings.HideTitleBars = hide;
        _settings.Save();
        foreach (var slot in _slots.Where(s => s.Docked != null))
        {
            // Every docked window has its frame stripped or restored, and its inset is recomputed
            // to match.
            if (hide) slot.Docked.StripFrame();
            else slot.Docked.RestoreFrame(false);
            slot.Docked.UpdateInset();
        }
        DockStateChanged();
        RefitAll(false, false);
    }

    private bool IsDockCandidate(nint h, bool strict = false)
    {
        // A window is rejected when it is null, this form, gone, invisible, not its own root,
        // owned by this process, a child, a tool window without the app-window style, a shell
        // class or cloaked.
        if (h == IntPtr.Zero || h == Handle) return false;
        if (!Native.IsWindow(h) || !Native.IsWindowVisible(h)) return false;
        if (Native.GetAncestor(h, 2u) != h) return false;                 // GA_ROOT
        Native.GetWindowThreadProcessId(h, out uint pid);
        if (pid == _ourPid) return false;
        long style = Native.GetWindowLong(h, Native.GWL_STYLE);
        long exStyle = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
        if ((style & 0x40000000L) != 0) return false;                     // WS_CHILD
        if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0 && (exStyle & 0x40000L) == 0) return false;   // WS_EX_TOOLWINDOW without WS_EX_APPWINDOW
        if (ShellClasses.Contains(Native.GetClassName(h))) return false;
        if (Native.IsCloaked(h)) return false;
        if (strict)
        {
            // Strict mode also drops owned windows without the app-window style and windows with
            // no title.
            if (Native.GetWindow(h, 4u) != IntPtr.Zero && (exStyle & 0x40000L) == 0) return false;   // GW_OWNER
            if (string.IsNullOrWhiteSpace(Native.GetWindowText(h))) return false;
        }
        return true;
    }

    private List<(nint, string, string)> ListPickableWindows()
    {
        var result = new List<(nint, string, string)>();
        Native.EnumWindows((h, _) =>
        {
            // Windows already held by a workspace are left out.
            if (WorkspaceManager.OwnerOf(h) == null && IsDockCandidate(h, true))
            {
                string proc = "";
                try
                {
                    Native.GetWindowThreadProcessId(h, out uint pid);
                    using var process = Process.GetProcessById((int)pid);
                    proc = process.ProcessName;
                }
                catch { }
                result.Add((h, Native.GetWindowText(h), proc));
            }
            // Returning true keeps EnumWindows going through every top-level window.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private IEnumerable<DockedWindow> DockedList() => _slots.Where(s => s.Docked != null).Select(s => s.Docked);

    private int SlotOf(nint h)
    {
        // It returns the Index of the box docking that window handle, or -1 when no box docks it.
        foreach (var s in _slots) if (s.Docked?.Hwnd == h) return s.Index;
        return -1;
    }
}
