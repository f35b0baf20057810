/*
 * Draws and manages the per-workstation overlays and a few box-focus helpers: the lock badge on a
 * box titlebar, a modal rename dialog, a separate corner-mask window and a drag-preview window.
 * SyncCornerOverlay asks CornerMask which boxes need masking, renders them through
 * PaintCornerMasks and WedgePath only when a cache key changes, and otherwise just moves the
 * window. PlaceCornerOverlay and PlaceDragPreview restack their window directly above this
 * workstation's highest own window, and the Heal methods call them when a z-order map shows
 * something above. Both overlays copy the frame's display affinity, tracked in _cornerAffinity and
 * _dragAffinity.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    /// <summary>SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOOWNERZORDER: a pure Z-order change.</summary>
    private const uint RestackFlags = Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER;
    /// <summary>
    /// Win32 GetWindow code for the window just above the given one in Z order (GW_HWNDPREV).
    /// </summary>
    private const uint GwHwndPrev = 3;

    /// <summary>Lock-state glyph on a box's titlebar: lock body + shackle, plus an H/V tag when the box
    /// is locked horizontally or vertically.</summary>
    private void DrawLockBadge(Graphics g, Slot s)
    {
        // Only a leaf of the layout tree with a lock mode other than Free gets a badge.
        var leaf = _tree.LeafOf(s);
        if (leaf == null || leaf.LockMode == SizeLockMode.Free) return;
        var rect = LockBadgeRect(s);
        // A badge rect narrower than 4 pixels has no room for the glyph.
        if (rect.IsEmpty || rect.Width < 4) return;
        var c = s.Occupied ? IconColor : BoxInk(200);
        // The caller's smoothing mode is saved here and restored at the end, so anti-aliasing does
        // not leak into later titlebar drawing.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bw = Sc(10); var bh = Sc(7);
        // The glyph is Sc(12) tall and is centred vertically: shackle from by to by+Sc(8), body
        // from by+Sc(5) to by+Sc(12). With a 20 px rect at 100% scale, by = rect.Y + 4.
        float bx = rect.X, by = rect.Y + (rect.Height - Sc(12)) / 2f;
        var body = new RectangleF(bx, by + Sc(5), bw, bh);
        using (var pen = new Pen(c, Math.Max(1.3f, Sc(1.4)))
        { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The shackle is 62% of the body width and centred on it: with bw 10, sw is 6.2 and sx
            // is bx + 1.9.
            float sw = bw * 0.62f, sx = bx + (bw - sw) / 2f;
            // In GDI, y points down and angles run clockwise, so sweeping 180 degrees from 180
            // draws the top half of the ellipse. Its ends sit at by+Sc(4), and the legs below drop
            // from there into the body.
            g.DrawArc(pen, sx, by, sw, Sc(8), 180, 180);
            g.DrawLine(pen, sx, by + Sc(4), sx, by + Sc(5.5f));
            g.DrawLine(pen, sx + sw, by + Sc(4), sx + sw, by + Sc(5.5f));
        }
        using (var bodyPath = RoundedRect(Rectangle.Round(body), Math.Max(1, Sc(1.5))))
        using (var bf = new SolidBrush(c)) g.FillPath(bf, bodyPath);
        if (leaf.LockMode is SizeLockMode.Horizontal or SizeLockMode.Vertical)
        {
            string tag = leaf.LockMode == SizeLockMode.Horizontal ? "H" : "V";
            // The H or V tag gets whatever width is left to the right of the body, offset by
            // Sc(1).
            var tr = new Rectangle(rect.X + bw + Sc(1), rect.Y, rect.Width - bw - Sc(1), rect.Height);
            DrawText(g, tag, _smallFont, tr, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        g.SmoothingMode = smoothing;
    }

    /// <summary>
    /// Adds the " — BentoBox" suffix unless the cleaned name already starts with BentoBox, in any
    /// case. For example, "Work" becomes "Work — BentoBox", while "bentobox 2" stays as it is.
    /// </summary>
    private static string WindowTitleFor(string name)
    {
        string sn = Settings.CleanBoxName(name);
        return sn.StartsWith("BentoBox", StringComparison.OrdinalIgnoreCase) ? sn : sn + " — BentoBox";
    }

    /// <summary>Commit a box name: saves it, marks the fitted title as stale, relayouts and repaints.</summary>
    private void ApplyBoxName(string name)
    {
        string clean = Settings.CleanBoxName(name);
        // The change test runs before the overwrite. Saving, retitling and relayout always happen,
        // but the trail entry only appears on a real rename.
        bool changed = clean != _ws.Name;
        _ws.Name = clean;
        _settings.Save();
        Text = WindowTitleFor(clean);
        _fitName = null;
        _hoverTitle = false;
        DoLayout();
        Invalidate();
        RenderLayered();
        if (changed) Trail.Add($"renamed workstation {_ws.OrderIndex} ({_ws.Id}) to '{clean}'");
    }

    private void ShowRename()
    {
        // The rename menu can fire after the form is gone, and prompting then would parent a
        // dialog to a disposed window.
        if (IsDisposed) return;
        var name = PromptBoxName(_ws.Name);
        // A null result means the dialog was cancelled, so nothing is saved.
        if (name != null) ApplyBoxName(name);
    }

    private string PromptBoxName(string current)
    {
        var p = Pal;
        // The menu background's alpha fraction is the mix weight against a fixed dark gray, which
        // flattens a translucent palette colour onto something a Form can use as BackColor.
        Color bg = ThemePalette.Mix(Color.FromArgb(32, 32, 36), p.MenuBg, p.MenuBg.A / 255f);
        // The alpha is forced to 255 so the label and text box get opaque colours.
        var fg = Color.FromArgb(255, p.MenuText);
        var muted = Color.FromArgb(255, ThemePalette.Mix(bg, p.MenuSub, p.MenuSub.A / 255f));
        var fieldBg = p.MenuLight ? ThemePalette.Mix(bg, Color.White, 0.65f) : ThemePalette.Mix(bg, Color.Black, 0.35f);
        var line = ThemePalette.Mix(bg, p.MenuText, p.MenuLight ? 0.28f : 0.22f);
        var acc = p.Accent;
        using var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            KeyPreview = true,
            AutoScaleMode = AutoScaleMode.None,
            BackColor = bg,
            Text = "Rename box",
            ClientSize = new Size(Sc(340), Sc(150)),
        };
        // The two using fonts are disposed at method exit. small is set before the try so the
        // finally can dispose it.
        TextBox tb; Font small;
        using var head = MakeHeadFont(Sc(12));
        using var bodyFont = new Font("Segoe UI", Sc(14), FontStyle.Regular, GraphicsUnit.Pixel);
        small = new Font("Segoe UI", Sc(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        try
        {
            var title = new Label { Text = "RENAME BOX", Font = head, ForeColor = fg, BackColor = bg, AutoSize = true, Left = Sc(16), Top = Sc(14) };
            // MaxLength stops typing at Settings.MaxBoxName characters before the name ever
            // reaches CleanBoxName.
            tb = new TextBox { Text = current, Font = bodyFont, ForeColor = fg, BackColor = fieldBg, BorderStyle = BorderStyle.None, Left = Sc(24), Top = Sc(48), Width = Sc(292), MaxLength = Settings.MaxBoxName };
            var hint = new Label { Text = "Enter to save · Esc to cancel · empty = BentoBox", Font = small, ForeColor = muted, BackColor = bg, AutoSize = true, Left = Sc(16), Top = Sc(86) };
            // Cancel's left edge is Save's left edge plus Sc(72) plus Sc(8), which places it just
            // to Save's right.
            var ok = MakeDialogButton("Save", DialogResult.OK, true, Sc(16));
            var cancel = MakeDialogButton("Cancel", DialogResult.Cancel, false, Sc(16) + Sc(72) + Sc(8));
            f.Controls.AddRange(new Control[] { title, tb, hint, ok, cancel });
            // AcceptButton and CancelButton make Enter and Esc close the dialog with OK and
            // Cancel, which the hint label promises.
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            // The pen is centred on its path, so the rect is inset by half the stroke to keep the
            // whole Sc(4) frame inside the client area. At 100% scale with a 340x150 client, inner
            // is (2,2,336,146).
            f.Paint += (_, e) =>
            {
                var r = f.ClientRectangle;
                int stroke = Sc(4);
                var inner = new Rectangle(stroke / 2, stroke / 2, r.Width - stroke, r.Height - stroke);
                if (inner.Width <= 0 || inner.Height <= 0) return;
                var strokeCol = p.Outline ?? p.Border.FrameBase;
                using var strokePen = new Pen(strokeCol, stroke);
                using var rp = RoundedRect(inner, SlotRadius);
                e.Graphics.DrawPath(strokePen, rp);
            };
            // While the text box has focus it uses a stronger tint of the field colour. LostFocus
            // returns it to fieldBg.
            tb.GotFocus += (_, _) => tb.BackColor = p.MenuLight
                ? ThemePalette.Mix(bg, Color.White, 0.85f)
                : ThemePalette.Mix(bg, Color.Black, 0.55f);
            tb.LostFocus += (_, _) => tb.BackColor = fieldBg;
            // Focusing and selecting everything on Shown means the first keystroke replaces the
            // current name.
            f.Shown += (_, _) => { tb.Focus(); tb.SelectAll(); };
            // A handle can be created more than once for the same form, and the flag keeps the
            // frame colouring to the first time.
            bool framed = false;
            f.HandleCreated += (_, _) =>
            {
                if (framed) return;
                framed = true;
                BentoBox.IconColor.ColorizeFrame(f.Handle, p.Outline);
            };
            // Center over this workstation, clamped to the working area.
            var wa = Screen.FromControl(this).WorkingArea;
            // This point centres the dialog on the workstation. The clamp then keeps it inside the
            // working area, and Math.Max pins it to the left or top edge when the dialog is larger
            // than the area. For example, with a working area 0–1920 wide, a 340 px dialog and
            // p0.X 1800, X becomes 1580.
            var p0 = new Point(Bounds.X + Bounds.Width / 2 - f.Width / 2, Bounds.Y + Bounds.Height / 2 - f.Height / 2);
            f.Location = new Point(Math.Clamp(p0.X, wa.Left, Math.Max(wa.Left, wa.Right - f.Width)),
                                   Math.Clamp(p0.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - f.Height)));
            DialogTop.Prepare(f, this, true);
            // tb.Text is read after ShowDialog returns. The controls are still alive then, because
            // f is only disposed when the method exits.
            return f.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
        }
        finally
        {
            small?.Dispose();
        }
    }

    // ---------- corner masks ----------

    /// <summary>Slot regions as the mask painter reads them.</summary>
    private List<CornerMask.BoxView> CornerViews() =>
        [.. _slots.Select(s => new CornerMask.BoxView(s.Index, s.Occupied, s.Hidden, s.Content))];

    /// <summary>Shows, moves or hides the per-corner mask overlay for this workstation; it re-renders only
    /// when its inputs change. UI thread.</summary>
    private void SyncCornerOverlay(bool restack = false)
    {
        // Overlays are separate top-level windows, so nothing is touched once this frame is
        // closing or has no handle.
        if (IsDisposed || !IsHandleCreated || _closing) return;
        // Shield is true when the workstation is dormant or minimized.
        bool shield = Dormant || WindowState == FormWindowState.Minimized;
        var masked = CornerMask.MaskedBoxes(
            _settings.CurvedInnerOverlay && CornerStyle.Rounded && !AnyWebFullScreen,
            Visible, shield, _zoomSlot, CornerViews());
        // When no box needs a mask, the overlay is hidden and the key cleared, so the next time it
        // shows it renders again instead of just moving.
        if (masked.Count == 0) { _corners?.HideNow(); _cornerKey = ""; return; }
        // The overlay is a separate top-level window, so it is sized and placed from the frame's
        // screen rectangle, not from client coordinates.
        if (!Native.GetWindowRect(Handle, out var rc)) return;
        var frame = rc.ToRectangle();
        if (_corners == null || _corners.IsDisposed)
        {
            _corners = new CornerOverlayWindow(Handle);
            // The uint.MaxValue sentinel makes the affinity check below copy the frame's affinity
            // onto a fresh window.
            _cornerAffinity = uint.MaxValue;
            _cornerKey = "";
        }
        var pal = Pal;
        // The key holds everything the masks are drawn from: size, DPI, window state, palette
        // identity (a reference hash, so a new palette object counts as a change), two colours and
        // each masked slot's content rect. Position is not in the key, so a plain move only calls
        // MoveTo.
        string key = $"{frame.Size}|{DeviceDpi}|{WindowState}|{RuntimeHelpers.GetHashCode(pal)}|{pal.OccupiedFill.ToArgb()}|{pal.Border.Deep.ToArgb()}|"
            + string.Join(";", masked.Select(i => _slots[i].Content.ToString()));
        bool wasShowing = _corners.Showing;
        // Render is also what shows a hidden overlay, so a hidden window always re-renders even
        // when its key matches.
        if (key != _cornerKey || !wasShowing)
        {
            _corners.Render(frame, g => PaintCornerMasks(g, masked));
            _cornerKey = key;
        }
        else _corners.MoveTo(frame.Location);
        // The overlay gets the frame's display affinity, so screen capture treats both windows the
        // same way.
        if (Native.GetWindowDisplayAffinity(Handle, out uint aff) && aff != _cornerAffinity && _corners.IsHandleCreated)
        {
            Native.SetWindowDisplayAffinity(_corners.Handle, aff);
            _cornerAffinity = aff;
        }
        // A restack happens only when the overlay first appears or the caller asks for one. Later
        // drift is handled by HealCornerOverlay.
        if (!wasShowing || restack) PlaceCornerOverlay();
    }

    /// <summary>Z-order: directly above the highest of this workstation's visible docked windows and web
    /// hosts, in the topmost tier when always-on-top is set. Skips the restack when the overlay already sits
    /// right there. UI thread.</summary>
    private void PlaceCornerOverlay()
    {
        var co = _corners;
        if (co == null || co.IsDisposed || !co.IsHandleCreated || !co.Showing) return;
        // The set holds the windows to sit above: visible, alive docked windows of non-hidden
        // slots, plus web hosts.
        var mine = new HashSet<IntPtr>();
        foreach (var s in _slots)
            if (!s.Hidden && s.Docked is { Alive: true } dw && Native.IsWindowVisible(dw.Hwnd)) mine.Add(dw.Hwnd);
        foreach (var h in WebHostHandles(true)) mine.Add(h);
        bool top = _settings.AlwaysOnTop;
        // The overlay's topmost tier is set to match AlwaysOnTop before any relative placement.
        if (top != IsTopmost(co.Handle))
            Native.SetWindowPos(co.Handle, top ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST, 0, 0, 0, 0, RestackFlags);
        // With nothing to sit above, only the tier change applies.
        if (mine.Count == 0) return;
        IntPtr highest = IntPtr.Zero;
        // EnumWindows walks top-level windows from the top of the Z order down, so the first match
        // is the highest one, and returning false stops the walk.
        Native.EnumWindows((h, _) =>
        {
            if (!mine.Contains(h)) return true;
            highest = h;
            return false;
        }, IntPtr.Zero);
        if (highest == IntPtr.Zero) return;
        // Inserting after the window just above `highest` puts the overlay directly over
        // `highest`. When nothing is above it, HWND_TOPMOST or HWND_TOP is used instead.
        var above = Native.GetWindow(highest, GwHwndPrev);
        if (above == co.Handle) return;
        Native.SetWindowPos(co.Handle, above == IntPtr.Zero ? (top ? Native.HWND_TOPMOST : Native.HWND_TOP) : above,
            0, 0, 0, 0, RestackFlags);
    }

    /// <summary>A docked window or web host can land above the overlay without tripping the sync (a box
    /// reappearing after a window switch): restack as soon as one sits above it.</summary>
    private void HealCornerOverlay(Dictionary<IntPtr, int> z)
    {
        var co = _corners;
        // In z, a smaller value means nearer the top, so az < cz means that window sits above the
        // overlay.
        if (co == null || co.IsDisposed || !co.IsHandleCreated || !co.Showing || !z.TryGetValue(co.Handle, out var cz)) return;
        // The first offending docked window or web host triggers a full placement and ends the
        // scan.
        foreach (var s in _slots)
        {
            if (s.Hidden) continue;
            if (s.Docked is { Alive: true } dw && Native.IsWindowVisible(dw.Hwnd)
                && z.TryGetValue(dw.Hwnd, out var az) && az < cz) { PlaceCornerOverlay(); return; }
            if (s.Web?.Host is { IsDisposed: false, IsHandleCreated: true, Visible: true } wh
                && z.TryGetValue(wh.Handle, out var wz) && wz < cz)
            { PlaceCornerOverlay(); return; }
        }
    }

    /// <summary>Per masked slot, clipped to its rounded bounds: the corner wedges (box fill plus grain) for
    /// square content, then the rim and highlight arcs around the content corners.</summary>
    private void PaintCornerMasks(Graphics g, List<int> masked)
    {
        var p = Pal;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The wedge colour comes from CornerMask.Over applied to the occupied fill and the deep
        // border colour.
        using var fill = new SolidBrush(CornerMask.Over(p.OccupiedFill, p.Border.Deep));
        // With no grain tile the brush is null, and wedges get the flat fill only.
        using var grain = GrainTile(p.Border.GrainMax) is { } tile ? new TextureBrush(tile, WrapMode.Tile) : null;
        // The centre line is half the highlight alpha but never below 24. A HighlightA of 80 gives
        // 40, and one of 30 gives 24.
        using var centerLine = new Pen(p.Border.Highlight(Math.Max(24, p.Border.HighlightA / 2)), 1);
        using var surround = new Pen(p.OccupiedFill, CornerMask.RimWidth(DeviceDpi));
        int bleed = CornerMask.Bleed(DeviceDpi);
        foreach (int i in masked)
        {
            // Indices outside _slots are skipped, not thrown on.
            if (i < 0 || i >= _slots.Count) continue;
            var slot = _slots[i];
            var content = slot.Content;
            // rt and rb are the top and bottom corner radii. The arcs and wedges below use rt for
            // the top corners and rb for the bottom ones.
            var (rt, rb) = CornerMask.Radii(SlotRadius, SlotInset, content.Size);
            using var clip = RoundedRect(slot.Bounds, SlotRadius);
            // Saving and restoring the state around each slot stops one slot's clip from narrowing
            // the next.
            var state = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            // Rounded content already shows its own curve; only square content gets the wedges.
            if (!ContentRounded(slot))
            {
                using var wedges = WedgePath(content, rt, rb, bleed);
                g.FillPath(fill, wedges);
                if (grain != null) g.FillPath(grain, wedges);
            }
            // Each corner gets two arcs: the wide rim first, then the thin centre line on top. GDI
            // sweeps 90–180 at the bottom left, 0–90 at the bottom right, 180–270 at the top left
            // and 270–360 at the top right.
            g.DrawArc(surround, content.X, content.Bottom - 2 * rb, 2 * rb, 2 * rb, 90, 90);
            g.DrawArc(surround, content.Right - 2 * rb, content.Bottom - 2 * rb, 2 * rb, 2 * rb, 0, 90);
            g.DrawArc(surround, content.X, content.Y, 2 * rt, 2 * rt, 180, 90);
            g.DrawArc(surround, content.Right - 2 * rt, content.Y, 2 * rt, 2 * rt, 270, 90);
            g.DrawArc(centerLine, content.X, content.Bottom - 2 * rb, 2 * rb, 2 * rb, 90, 90);
            g.DrawArc(centerLine, content.Right - 2 * rb, content.Bottom - 2 * rb, 2 * rb, 2 * rb, 0, 90);
            g.DrawArc(centerLine, content.X, content.Y, 2 * rt, 2 * rt, 180, 90);
            g.DrawArc(centerLine, content.Right - 2 * rt, content.Y, 2 * rt, 2 * rt, 270, 90);
            g.Restore(state);
        }
    }

    /// <summary>The four areas outside a content cell's rounded corners, each pushed outward by the bleed,
    /// as polygons of one path.</summary>
    private static GraphicsPath WedgePath(Rectangle c, int rt, int rb, int bleed)
    {
        var path = new GraphicsPath();
        void Wedge(float cx, float cy, float r, float startAngle, PointF a, PointF corner, PointF h)
        {
            // Each polygon runs from edge point a to the pushed-out corner, on to edge point h,
            // then along the arc back towards a. At the top left, that path is (X+rt, Y−b), (X−b,
            // Y−b), (X−b, Y+rt), then the arc from (X, Y+rt) to (X+rt, Y).
            var pts = new List<PointF> { a, corner, h };
            // Angles are clockwise in screen pixels (y down), matching GDI's arc sweeps.
            int step = Math.Max(4, (int)r);
            for (int k = 0; k <= step; k++)
            {
                double ang = (startAngle + 90.0 * k / step) * Math.PI / 180.0;
                pts.Add(new PointF((float)(cx + r * Math.Cos(ang)), (float)(cy + r * Math.Sin(ang))));
            }
            path.AddPolygon(pts.ToArray());
        }
        float b = bleed;
        Wedge(c.X + rt, c.Y + rt, rt, 180, new(c.X + rt, c.Y - b), new(c.X - b, c.Y - b), new(c.X - b, c.Y + rt));
        Wedge(c.Right - rt, c.Y + rt, rt, 270, new(c.Right + b, c.Y + rt), new(c.Right + b, c.Y - b), new(c.Right - rt, c.Y - b));
        Wedge(c.Right - rb, c.Bottom - rb, rb, 0, new(c.Right - rb, c.Bottom + b), new(c.Right + b, c.Bottom + b), new(c.Right + b, c.Bottom - rb));
        Wedge(c.X + rb, c.Bottom - rb, rb, 90, new(c.X - b, c.Bottom - rb), new(c.X - b, c.Bottom + b), new(c.X + rb, c.Bottom + b));
        return path;
    }

    private void SetCurvedInnerOverlay(bool on)
    {
        // The setting is shared, so every open workstation is told about the change.
        // DefaultIfEmpty(this) still refreshes this form when the manager's list holds no live
        // forms.
        _settings.CurvedInnerOverlay = on;
        _settings.Save();
        Trail.Add("curved inner corners " + (on ? "on" : "off"));
        foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
            f.CornerSettingChanged();
    }

    internal void CornerSettingChanged()
    {
        // Clearing the key forces a re-render, and passing true to SyncCornerOverlay forces a
        // restack.
        _cornerKey = "";
        DoLayout();
        PlaceWebViews();
        RefitAll(false, false);
        SyncCornerOverlay(true);
        Invalidate();
    }

    private void DisposeCornerOverlay()
    {
        // The field is cleared before disposal, so calls made during teardown see no overlay.
        // Failures are only logged.
        var co = _corners;
        _corners = null;
        if (co == null) return;
        try { co.HideNow(); co.Dispose(); }
        catch (Exception ex) { Log.Error(ex); }
    }

    // ---------- drag preview overlay ----------

    /// <summary>Whether the drag preview should show, decided from the corner, divider and tab drag state
    /// and this window's visibility.</summary>
    private bool DragPreviewWanted => DragPreviewGeometry.Visible(
        _cornerDrag != null, _splitDrag != null, Capture, TabDragging, Visible, Dormant || WindowState == FormWindowState.Minimized);

    /// <summary>Renders the drag preview over this window's bounds while a drag wants it, otherwise hides it.
    /// UI thread.</summary>
    private void SyncDragPreview()
    {
        // When no drag wants a preview, the window is hidden but kept, so the next drag reuses it.
        if (IsDisposed || !IsHandleCreated || _closing || !DragPreviewWanted) { HideDragPreview(); return; }
        if (!Native.GetWindowRect(Handle, out var rc)) return;
        var bounds = DragPreviewGeometry.WindowBounds(rc.ToRectangle());
        if (bounds.IsEmpty) { HideDragPreview(); return; }
        if (_dragPreview == null || _dragPreview.IsDisposed)
        {
            _dragPreview = new DragPreviewWindow(Handle);
            _dragAffinity = uint.MaxValue;
        }
        bool wasShowing = _dragPreview.Showing;
        // There is no cache key here, so the preview repaints on every sync while a drag moves.
        _dragPreview.Render(bounds, PaintDragPreview);
        if (Native.GetWindowDisplayAffinity(Handle, out uint aff) && aff != _dragAffinity && _dragPreview.IsHandleCreated)
        {
            Native.SetWindowDisplayAffinity(_dragPreview.Handle, aff);
            _dragAffinity = aff;
        }
        PlaceDragPreview();
        // The trail entry is written only when the preview goes from hidden to shown.
        if (!wasShowing) Trail.Add("drag preview shown");
    }

    /// <summary>
    /// The trail records a hide only when the preview was actually showing.
    /// </summary>
    private void HideDragPreview() { if (_dragPreview is { IsDisposed: false } p && p.Showing) { p.HideNow(); Trail.Add("drag preview hidden"); } }

    private void DisposeDragPreview()
    {
        var p = _dragPreview;
        _dragPreview = null;
        if (p == null) return;
        try { p.HideNow(); p.Dispose(); } catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>Z-order: directly above the highest of this workstation's own windows — the frame, visible
    /// docked windows, web hosts and the corner overlay.</summary>
    private void PlaceDragPreview()
    {
        var dp = _dragPreview;
        if (dp == null || dp.IsDisposed || !dp.IsHandleCreated || !dp.Showing) return;
        // Unlike the corner overlay, the frame itself and the corner overlay are in the set, so
        // the preview lands above both.
        var mine = new HashSet<IntPtr> { Handle };
        foreach (var s in _slots)
            if (!s.Hidden && s.Docked is { Alive: true } dw && Native.IsWindowVisible(dw.Hwnd)) mine.Add(dw.Hwnd);
        foreach (var h in WebHostHandles(true)) mine.Add(h);
        if (_corners is { IsDisposed: false } co && co.IsHandleCreated && co.Showing) mine.Add(co.Handle);
        bool top = _settings.AlwaysOnTop || TopMost; // follow the owner into the topmost tier
        if (top != IsTopmost(dp.Handle))
            Native.SetWindowPos(dp.Handle, top ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST, 0, 0, 0, 0, RestackFlags);
        IntPtr highest = IntPtr.Zero;
        Native.EnumWindows((h, _) =>
        {
            if (!mine.Contains(h)) return true;
            highest = h;
            return false;
        }, IntPtr.Zero);
        if (highest == IntPtr.Zero) return;
        var above = Native.GetWindow(highest, GwHwndPrev);
        if (above == dp.Handle) return;
        Native.SetWindowPos(dp.Handle, above == IntPtr.Zero ? (top ? Native.HWND_TOPMOST : Native.HWND_TOP) : above,
            0, 0, 0, 0, RestackFlags);
    }

    /// <summary>Restacks the preview as soon as a web host, docked window or the corner overlay sits above it.</summary>
    private void HealDragPreview(Dictionary<IntPtr, int> z)
    {
        var dp = _dragPreview;
        // Web hosts are checked first, then docked windows and then the corner overlay. The first
        // one above the preview triggers a restack.
        if (dp == null || dp.IsDisposed || !dp.IsHandleCreated || !dp.Showing || !z.TryGetValue(dp.Handle, out var dz)) return;
        foreach (var h in WebHostHandles(true))
            if (z.TryGetValue(h, out var hz) && hz < dz) { PlaceDragPreview(); return; }
        foreach (var s in _slots)
            if (!s.Hidden && s.Docked is { Alive: true } dw && z.TryGetValue(dw.Hwnd, out var az) && az < dz)
            { PlaceDragPreview(); return; }
        if (_corners is { IsDisposed: false } co && co.IsHandleCreated && z.TryGetValue(co.Handle, out var cz) && cz < dz)
            PlaceDragPreview();
    }

    /// <summary>Draws the corner-drag, divider and tab-drag previews.</summary>
    private void PaintDragPreview(Graphics g)
    {
        // The paint order is corner, then divider, then tab, so later previews draw over earlier
        // ones.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        DrawCornerDragPreview(g);
        DrawDividerDrag(g);
        DrawTabDrag(g);
    }

    private void DrawDividerDrag(Graphics g)
    {
        var sd = _splitDrag;
        // No divider guide is drawn while a box is zoomed.
        if (sd == null || _zoomSlot >= 0) return;
        // The guide's corner radius is half its shorter side, which gives a pill shape at alpha
        // 112. The grip below is at least 3 px thick and drawn at alpha 224.
        var track = DragPreviewGeometry.DividerGuide(sd.Gap, sd.Horizontal, Math.Max(2, Sc(2)), Sc(10));
        if (track.Width > 0 && track.Height > 0)
            using (var tp = RoundedRect(track, Math.Max(1, Math.Min(track.Width, track.Height) / 2)))
            using (var tb = new SolidBrush(Pal.FrameAccentA(112))) g.FillPath(tb, tp);
        int thick = Math.Max(3, Sc(4));
        using var grip = RoundedRect(DragPreviewGeometry.Grip(sd.Gap, sd.Horizontal, thick, Sc(44)), thick / 2);
        using var gb = new SolidBrush(Pal.FrameAccentA(224));
        g.FillPath(gb, grip);
    }

    internal int OrderIndex => _ws.OrderIndex;
    internal string WorkstationName => _ws.Name;

    internal void Redraw()
    {
        if (IsDisposed || !IsHandleCreated) return;
        Invalidate();
    }

    /// <summary>
    /// Shows the form if needed, restores it from minimized and activates it. SetForegroundWindow
    /// runs only when Activate did not already make the frame the foreground window, and the
    /// manager then records the frame as active.
    /// </summary>
    internal void BringForward()
    {
        if (IsDisposed) return;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, Native.SW_RESTORE);
        Activate();
        if (Native.GetForegroundWindow() != Handle) Native.SetForegroundWindow(Handle);
        WorkspaceManager.Current?.NoteActive(this);
    }

    /// <summary>The box holding the foreground docked window or web host, else the last active box, else
    /// the first one.</summary>
    private int ActiveBoxIndex()
    {
        // The fallback chain is: the slot of a docked foreground window, then a web host whose
        // handle is the foreground window, then the stored active index, and finally 0. The result
        // is stored back into _activeBoxIndex.
        var fg = Native.GetForegroundWindow();
        int slot = SlotOf(fg);
        if (slot < 0) slot = _slots.FirstOrDefault(s => s.Web?.Host is { IsDisposed: false, IsHandleCreated: true } w && w.Handle == fg)?.Index ?? -1;
        if (slot < 0) slot = _activeBoxIndex;
        if (slot < 0 || slot >= _slots.Count) slot = 0;
        return _activeBoxIndex = slot;
    }

    /// <summary>"Box n" while the workstation has several boxes, else "Box 1".</summary>
    private string BoxLabel(int i) => _slots.Count > 1 ? $"Box {i + 1}" : "Box 1";

    /// <summary>
    /// Out-of-range slots are ignored. A docked window is recorded as last focused, brought to the
    /// foreground and restacked. A web box activates its host form and focuses the view, and any
    /// failure is logged.
    /// </summary>
    private void FocusBox(int slot)
    {
        if (slot < 0 || slot >= _slots.Count) return;
        _activeBoxIndex = slot;
        var s = _slots[slot];
        if (s.Docked is { Alive: true } dw) { _lastFocused = dw.Hwnd; Native.SetForegroundWindow(dw.Hwnd); StackDocked(dw.Hwnd); }
        else if (s.Web is { Host: { IsDisposed: false } wh } w)
        {
            try
            {
                wh.Activate();
                w.View.Focus();
            }
            catch (Exception ex) { Log.Error(ex); }
        }
    }

    private string TabNote(int slot)
    {
        var s = _slots[slot];
        string t = s.ActiveTab?.Title ?? "";
        // Titles over 32 characters are cut to 31 plus an ellipsis, which keeps the label at 32.
        t = t.Length > 32 ? t[..31] + "…" : t;
        string more = s.Tabs.Count > 1 ? $" ({s.Tabs.ActiveIndex + 1}/{s.Tabs.Count})" : "";
        // With several tabs this gives, for example, "Box 2 · Inbox (2/5)". With an empty title it
        // gives "Box 2 (2/5)".
        return t.Length > 0 ? BoxLabel(slot) + " · " + t + more : BoxLabel(slot) + more;
    }
}
