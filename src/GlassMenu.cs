/*
 * Pops up a scrollable list of menu rows in a borderless top-most window, measures them into
 * rectangles, paints them with GDI+ and turns left-button clicks, drags and wheel turns into row
 * actions. Rebuild asks the builder delegate for fresh rows and hands them to Arrange, which fills
 * two lists in content coordinates: _laid with one rectangle per visible row, and _hits with every
 * pressable area, chips and tiles included. OnPaint, HitAt and SlideTo all read those lists and
 * shift them by the scroll offset, so they hold only until the next Rebuild. ShowAt opens the menu
 * and installs a message filter that OnFormClosed removes; a press elsewhere, Escape or
 * deactivation closes it.
 */
using System.Drawing.Drawing2D;

namespace BentoBox;

/// <summary>
/// The menu the MenuRow lists are shown in: a small borderless top-most window, drawn with GDI+ in
/// the theme's menu colours and sized to its rows. The rows come from the builder each time the
/// menu is (re)built, so they read the state as it is then. Sections and groups fold open and shut
/// through the shared expanded set; a click runs the row and closes the menu unless the row keeps
/// it open, in which case the rows are built again. Losing activation closes it.
/// </summary>
internal sealed class GlassMenu : Form
{
    /// <summary>A laid-out row, and the pressable parts inside it (a whole row, a chip, a tile).</summary>
    private sealed record Laid(MenuRow Row, Rectangle R);
    /// <summary>
    /// A pressable area in content coordinates, before scrolling. Arrange sets at most one of Chip
    /// and Tile; with neither set, the area is the whole row, and pressing it runs or folds the row
    /// itself.
    /// </summary>
    private sealed record Hit(Rectangle R, MenuRow Row, Chip? Chip = null, Tile? Tile = null);

    /// <summary>
    /// Passed to Show, so the menu is an owned window of it.
    /// </summary>
    private readonly BentoForm _owner;
    /// <summary>
    /// Called by every Rebuild. The rows it returns are kept only until the next call, though
    /// SlideTo writes slider values back into them.
    /// </summary>
    private readonly Func<List<MenuRow>> _build;
    /// <summary>
    /// Keys of the sections and groups that are open. When the caller passes a set, folds made here
    /// change that set and outlive this menu; with null, a private empty set is used and every
    /// section starts shut.
    /// </summary>
    private readonly HashSet<string> _expanded;
    /// <summary>
    /// Scale from 96 DPI to the given DPI: 144 DPI gives 1.5.
    /// </summary>
    private readonly float _k;
    private readonly ToolTip _chipTip = new();
    /// <summary>
    /// Visible rows in display order with their rectangles; each Arrange rebuilds it.
    /// </summary>
    private readonly List<Laid> _laid = new();
    /// <summary>
    /// Every pressable area, in the order Arrange adds them: a row's tiles or chips come before the
    /// row's own hit, and only some row kinds get a hit of their own.
    /// </summary>
    private readonly List<Hit> _hits = new();
    private Font _font, _bold, _small, _head;
    /// <summary>
    /// Requested top-left corner in screen coordinates. Every Rebuild clamps the window to the
    /// working area of the screen that holds this point.
    /// </summary>
    private Point _at;
    /// <summary>
    /// Bottom of the last row plus a margin; 0 until the first Arrange.
    /// </summary>
    private int _contentH;
    private int _scrollY;
    /// <summary>
    /// The live hit under the pointer and the one the left button went down on. Both point into
    /// _hits, so Rebuild clears them when it replaces the list.
    /// </summary>
    private Hit? _hot, _press;
    /// <summary>
    /// The slider row being dragged. While it is set, pointer moves drive the slider instead of the
    /// hover state.
    /// </summary>
    private MenuRow? _slide;

    /// <summary>How far the rows are scrolled, in pixels.</summary>
    public int ScrollY
    {
        get => _scrollY;
        // Clamps into 0 to content height minus window height. With 600 px of content in a 400 px
        // window, setting 250 keeps 200. When the content fits, the upper bound is negative and
        // the outer Max makes it 0. Before any layout, only the lower bound applies.
        set { _scrollY = _contentH > 0 ? Math.Max(0, Math.Min(value, _contentH - ClientSize.Height)) : Math.Max(0, value); Invalidate(); }
    }

    /// <summary>
    /// width is in 96-DPI pixels and is scaled here. The height is a placeholder that ShowAt's
    /// Rebuild replaces.
    /// </summary>
    public GlassMenu(BentoForm owner, Func<List<MenuRow>> build, HashSet<string>? expanded, int dpi, int width)
    {
        _owner = owner;
        _build = build;
        _expanded = expanded ?? new HashSet<string>();
        _k = dpi / 96f;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // Every size is already scaled through S, so the form must not scale them again.
        AutoScaleMode = AutoScaleMode.None;
        // Hover changes repaint the whole window, so painting is buffered and done entirely in
        // OnPaint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Text = "BentoBox menu";
        // Pixel units make font sizes follow _k directly rather than the system DPI. S rounds, so
        // 11.5 becomes 12 at 96 DPI.
        _font = new Font("Segoe UI", S(13), FontStyle.Regular, GraphicsUnit.Pixel);
        _bold = new Font("Segoe UI", S(13), FontStyle.Bold, GraphicsUnit.Pixel);
        _small = new Font("Segoe UI", S(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        _head = new Font("Segoe UI", S(11.5f), FontStyle.Bold, GraphicsUnit.Pixel);
        ClientSize = new Size(S(width), S(40));
    }

    /// <summary>
    /// Scales a 96-DPI length and rounds it: at 120 DPI, S(13) is 16.25, which gives 16.
    /// </summary>
    private int S(float v) => (int)Math.Round(v * _k);
    /// <summary>
    /// Read fresh on each paint, so after a theme change Redraw is enough to pick up the new
    /// colours.
    /// </summary>
    private static ThemePalette Pal => ThemePalette.Current;

    /// <summary>Opens the menu with its top-left corner at a screen point, kept on that screen.</summary>
    public void ShowAt(Point at)
    {
        // _at must be set before Rebuild, which places the window from it.
        _at = at;
        Rebuild(true);
        // The filter sees messages for every window on this thread; OnFormClosed removes it again.
        Application.AddMessageFilter(_clickAway = new ClickAway(this));
        Show(_owner);
        // Activation is what later lets OnDeactivate close the menu when focus moves elsewhere.
        Activate();
    }

    /// <summary>A press on any other of the program's windows closes the menu, as losing
    /// activation does, also where no window manager moves the activation.</summary>
    private sealed class ClickAway(GlassMenu menu) : IMessageFilter
    {
        /// <summary>
        /// Closes the menu on a button press aimed at any other window of this thread. It returns
        /// false, so the press still reaches that window.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN, WM_NCLBUTTONDOWN, WM_NCRBUTTONDOWN
            if (m.Msg is 0x201 or 0x204 or 0x207 or 0xA1 or 0xA4 && m.HWnd != menu.Handle && !menu.IsDisposed && !menu._done)
                menu.Close();
            return false;
        }
    }
    private ClickAway? _clickAway;

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Without this, the application-wide filter list would keep the closed menu and keep
        // calling into it.
        if (_clickAway != null) Application.RemoveMessageFilter(_clickAway);
        base.OnFormClosed(e);
    }

    public void CloseMenu()
    {
        // Does nothing once the window is disposed, so it can be called more than once.
        if (!IsDisposed) Close();
    }

    /// <summary>The theme changed: draw again in its colours.</summary>
    public void Redraw()
    {
        if (!IsDisposed) Invalidate();
    }

    /// <summary>Builds the rows again, re-sizes the window to them and, unless asked to keep it,
    /// scrolls back to the top.</summary>
    public void Rebuild(bool keepScroll)
    {
        // A disposed menu is left alone.
        if (IsDisposed) return;
        List<MenuRow> rows = _build();
        // The old hits are about to be replaced, so hover, press and any drag in progress are
        // dropped.
        _hot = _press = null;
        _slide = null;
        Arrange(rows);
        // The working area leaves out the taskbar. The screen is chosen from _at, not from the
        // window's current location.
        var wa = Screen.FromPoint(_at).WorkingArea;
        // A menu taller than the working area less 16 px is cut to fit and scrolls. At 96 DPI,
        // with 1040 px of working area and 1200 px of content, the window is 1024 px tall.
        int h = Math.Min(_contentH, wa.Height - S(16));
        // Never shorter than 8 px, even with no rows.
        ClientSize = new Size(ClientSize.Width, Math.Max(S(8), h));
        // Each axis is pulled back inside the working area. A 300 px wide menu asked for at x 1900
        // on a screen ending at 1920 lands at 1620. When the menu is wider than the screen, the
        // left or top bound wins.
        Location = new Point(Math.Max(wa.Left, Math.Min(_at.X, wa.Right - Width)), Math.Max(wa.Top, Math.Min(_at.Y, wa.Bottom - Height)));
        // Assigning through the property re-clamps the kept offset against the new content height,
        // for example after a section folds shut.
        ScrollY = keepScroll ? _scrollY : 0;
        Invalidate();
    }

    // ---- layout ----------------------------------------------------------------

    /// <summary>Which rows show: a section's rows only while it is expanded, a group's rows only
    /// while their group is.</summary>
    private IEnumerable<MenuRow> VisibleRows(List<MenuRow> rows)
    {
        // Key of the section the loop is in. Rows before the first section have none and skip the
        // section test.
        string? section = null;
        foreach (var r in rows)
        {
            // A section header always shows, open or not, so it can be clicked open.
            if (r.Kind == RowKind.Section) { section = r.Key; yield return r; continue; }
            if (section != null && !_expanded.Contains(section)) continue;
            // The members of a group are the rows that name its key in Group. A closed group hides
            // them even when their section is open.
            if (r.Group != null && !_expanded.Contains(r.Group)) continue;
            yield return r;
        }
    }

    private void Arrange(List<MenuRow> rows)
    {
        _laid.Clear();
        _hits.Clear();
        // A throwaway 1x1 bitmap gives a Graphics for measuring text before the window paints.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // x and w inset rows 6 px from each side, pad insets their content by 10 more, and y walks
        // down from 6 px. With a 300 px window at 96 DPI, rows are 288 px wide and their content
        // 268 px.
        int x = S(6), w = ClientSize.Width - S(12), pad = S(10), y = S(6);
        foreach (var row in VisibleRows(rows))
        {
            int h;
            // The height is 0 because only X, Right and Width of inner are used here.
            var inner = new Rectangle(x + pad, y, w - 2 * pad, 0);
            switch (row.Kind)
            {
                case RowKind.Separator: h = S(9); break;
                case RowKind.Section: h = S(32); break;
                case RowKind.Group: h = S(30); break;
                case RowKind.Slider: h = S(42); break;
                case RowKind.Label:
                    // Wraps to the content width, so long labels grow taller.
                    h = TextHeight(g, row.Text, row.Subtle ? _small : row.Bold ? _bold : _font, inner.Width) + S(8);
                    break;
                case RowKind.Chips:
                {
                    int left = inner.X;
                    // A caption or dot takes at most two fifths of the width before the chips
                    // start. With 268 px of content and a 150 px caption, the chips begin 107 px
                    // in rather than 160.
                    if (row.Text.Length > 0 || row.Dot != null)
                        left += Math.Min(inner.Width * 2 / 5, LabelWidth(g, row) + S(10));
                    // The row height runs from the row top to the bottom of the last chip line
                    // plus 4 px.
                    h = FlowChips(g, row, row.Chips!, left, inner.Right, y + S(4)) - y + S(4);
                    break;
                }
                case RowKind.Tiles:
                {
                    // Four columns with 6 px gaps: 268 px of content gives tiles 62 px wide and 58
                    // px tall.
                    int n = row.Tiles!.Count, cols = 4, gap = S(6), tw = (inner.Width - (cols - 1) * gap) / cols, th = S(58);
                    // Tile i goes to column i % 4 and line i / 4. Tile hits are added here, ahead
                    // of any row hit, and this row kind gets no row hit.
                    for (int i = 0; i < n; i++)
                        _hits.Add(new Hit(new Rectangle(inner.X + i % cols * (tw + gap), y + S(4) + i / cols * (th + gap), tw, th), row, Tile: row.Tiles[i]));
                    // The number of lines is n/4 rounded up. Five tiles make 2 lines, so h = 8 + 2
                    // × 64 − 6 = 130; with no tiles, h is 8.
                    h = S(8) + (n + cols - 1) / cols * (th + gap) - (n > 0 ? gap : 0);
                    break;
                }
                case RowKind.Card:
                {
                    // Text starts after a 28 px badge with 10 px on either side. Chips go 8 px
                    // below whichever is taller, the badge or the title plus the wrapped subtitle,
                    // and the row ends 18 px below the last chip line.
                    int top = y + S(8) + S(10);
                    int tx = inner.X + S(10) + S(28) + S(10), tr = inner.Right - S(10);
                    int textH = _bold.Height + S(2) + TextHeight(g, row.Sub ?? "", _small, tr - tx);
                    int chipsTop = top + Math.Max(S(28), textH) + S(8);
                    h = FlowChips(g, row, row.Chips!, inner.X + S(10), tr, chipsTop) - y + S(18);
                    break;
                }
                default: // Item, Toggle
                    // Item and Toggle rows are 30 px tall, or 44 px with a subtitle.
                    h = row.Sub != null ? S(44) : S(30);
                    // Without a keycap the subtitle is drawn wrapping. The row then grows to the
                    // title height plus the wrapped subtitle, measured in the same text span
                    // DrawRow uses.
                    if (row.Sub != null && row.Keycap == null)
                        h = Math.Max(h, S(10) + _font.Height + TextHeight(g, row.Sub, _small, TextRight(inner, row) - TextLeft(inner, row)));
                    break;
            }
            var r = new Rectangle(x, y, w, h);
            _laid.Add(new Laid(row, r));
            // Only these kinds are pressable as a whole. Labels, separators, and chip, tile and
            // card rows react only through their parts.
            if (row.Kind is RowKind.Item or RowKind.Toggle or RowKind.Section or RowKind.Group or RowKind.Slider)
                _hits.Add(new Hit(r, row));
            y += h;
        }
        // A 6 px bottom margin that matches the top one.
        _contentH = y + S(6);
    }

    /// <summary>
    /// The width is kept at least 1, so a very narrow span still measures as wrapping text.
    /// </summary>
    private int TextHeight(Graphics g, string text, Font f, int width)
        => (int)Math.Ceiling(g.MeasureString(text, f, Math.Max(1, width)).Height);

    /// <summary>
    /// The extra 14 px matches DrawRow's 8 px dot plus its gap.
    /// </summary>
    private int LabelWidth(Graphics g, MenuRow row)
        => (int)Math.Ceiling(g.MeasureString(row.Text, _font).Width) + (row.Dot != null ? S(14) : 0);

    /// <summary>
    /// Text moves 26 px right to clear the 18 px icon badge.
    /// </summary>
    private int TextLeft(Rectangle inner, MenuRow row) => inner.X + (row.Icon != null ? S(26) : 0);
    /// <summary>
    /// Toggle text stops 42 px short of the right edge to clear the 34 px switch.
    /// </summary>
    private int TextRight(Rectangle inner, MenuRow row) => inner.Right - (row.Kind == RowKind.Toggle ? S(42) : 0);

    private int ChipWidth(Graphics g, Chip c)
    {
        // Glyph chips have a fixed width, whatever their text.
        if (c.Glyph != null) return S(30);
        int tw = (int)Math.Ceiling(g.MeasureString(c.Text, c.Bold ? _bold : _font).Width);
        // Text width plus 10 px on each side, and 16 px more for a colour swatch.
        return tw + S(20) + (c.Swatch != null ? S(16) : 0);
    }

    /// <summary>Lays chips left to right, wrapping, and returns the bottom of the last line.</summary>
    private int FlowChips(Graphics g, MenuRow row, List<Chip> chips, int left, int right, int top)
    {
        // Chips are 26 px tall, with 6 px between them across and down.
        int cx = left, cy = top, ch = S(26), gap = S(6);
        foreach (var c in chips)
        {
            // A chip is never wider than the line, so a long one takes a line to itself and its
            // text is cut with an ellipsis.
            int cw = Math.Min(ChipWidth(g, c), right - left);
            // Wraps only when the chip is not the first on its line. With left 100, right 368 and
            // widths 120, 120 and 60, the third chip would start at 352 and end at 412, so it
            // moves to the next line.
            if (cx > left && cx + cw > right) { cx = left; cy += ch + gap; }
            _hits.Add(new Hit(new Rectangle(cx, cy, cw, ch), row, Chip: c));
            cx += cw + gap;
        }
        // With no chips this still returns one chip height below top.
        return cy + ch;
    }

    // ---- drawing ---------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        // The palette is read once per paint.
        var p = Pal;
        var g = e.Graphics;
        // A plain window can't be translucent, so the menu colour is laid on a dark base at its
        // own alpha, as the rename dialog does.
        var bg = ThemePalette.Mix(Color.FromArgb(32, 32, 36), p.MenuBg, p.MenuBg.A / 255f);
        g.Clear(bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Rows are drawn in content coordinates under a shifted transform. Restoring the state
        // afterwards keeps the scrollbar and border fixed to the window.
        var state = g.Save();
        g.TranslateTransform(0, -_scrollY);
        // Rows wholly above or below the visible band are skipped.
        foreach (var l in _laid)
            if (l.R.Bottom >= _scrollY && l.R.Top <= _scrollY + ClientSize.Height)
                DrawRow(g, p, l.Row, l.R);
        g.Restore(state);
        // A thumb appears only when the content overflows.
        if (_contentH > ClientSize.Height)
        {
            // The thumb's length follows the visible share and its top follows the scroll share. A
            // 400 px window over 800 px of content gives a 392 px track and a 196 px thumb, and
            // scrolling 200 of 400 puts its top at 4 + 196 × 200 / 400 = 102.
            int track = ClientSize.Height - S(8);
            int th = Math.Max(S(24), track * ClientSize.Height / _contentH);
            int ty = S(4) + (track - th) * _scrollY / Math.Max(1, _contentH - ClientSize.Height);
            using var thumb = new SolidBrush(p.MenuDim);
            using var tp = BentoForm.RoundedRect(new Rectangle(ClientSize.Width - S(6), ty, S(3), th), S(2));
            g.FillPath(thumb, tp);
        }
        // A one-pixel dark outline and a light line under the top edge make the bevel.
        using var edge = new Pen(p.MenuBevelDark);
        g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        using var light = new Pen(p.MenuBevelLight);
        g.DrawLine(light, 1, 1, ClientSize.Width - 2, 1);
    }

    private void DrawRow(Graphics g, ThemePalette p, MenuRow row, Rectangle r)
    {
        int pad = S(10);
        var inner = new Rectangle(r.X + pad, r.Y, r.Width - 2 * pad, r.Height);
        // The whole row counts as hovered only when the hovered hit is the row itself, not one of
        // its chips or tiles, and the row is enabled. ReferenceEquals compares row identity.
        bool hot = _hot is { Chip: null, Tile: null } h && ReferenceEquals(h.Row, row) && row.Enabled;
        // Sliders get no hover fill; their knob grows instead. The fill deepens while the button
        // is down.
        if (hot && row.Kind != RowKind.Slider)
            using (var hp = BentoForm.RoundedRect(r, S(6)))
            using (var hb = new SolidBrush(p.MenuHover(_press != null ? 56 : 36)))
                g.FillPath(hb, hp);
        var textColor = row.Enabled ? p.MenuText : p.MenuDim;
        switch (row.Kind)
        {
            case RowKind.Separator:
                // A horizontal rule through the middle of the row.
                using (var pen = new Pen(p.MenuDim))
                    g.DrawLine(pen, inner.X, r.Y + r.Height / 2, inner.Right, r.Y + r.Height / 2);
                break;
            case RowKind.Section:
            case RowKind.Group:
            {
                // The open state comes from the same key, with null read as empty, that Press
                // toggles.
                bool open = _expanded.Contains(row.Key ?? "");
                var f = row.Kind == RowKind.Section ? _head : _bold;
                // Section headings are upper-cased. Groups keep their text and add a member count,
                // right-aligned 20 px short of the fold arrow.
                string t = row.Kind == RowKind.Section ? row.Text.ToUpperInvariant() : row.Text;
                Str(g, t, f, row.Kind == RowKind.Section ? p.MenuHead : textColor, inner, false);
                if (row.Kind == RowKind.Group)
                    Str(g, row.Count.ToString(), _small, p.MenuSub, new Rectangle(inner.X, r.Y, inner.Width - S(20), r.Height), false, StringAlignment.Far);
                Str(g, open ? "▾" : "▸", _font, p.MenuSub, inner, false, StringAlignment.Far);
                break;
            }
            case RowKind.Label:
                // Subtle labels are small and dimmed. Other labels are bold or regular and dim
                // when disabled. The text wraps from the top, 4 px down, which matches the height
                // Arrange measured.
                Str(g, row.Text, row.Subtle ? _small : row.Bold ? _bold : _font, row.Subtle ? p.MenuSub : textColor,
                    new Rectangle(inner.X, r.Y + S(4), inner.Width, r.Height - S(4)), true, StringAlignment.Near, StringAlignment.Near);
                break;
            case RowKind.Chips:
            {
                int lx = inner.X;
                // The dot sits 13 px down and pushes the caption 14 px right, the same 14 px
                // LabelWidth counted.
                if (row.Dot is { } dot)
                {
                    using var db = new SolidBrush(dot);
                    g.FillEllipse(db, lx, r.Y + S(13), S(8), S(8));
                    lx += S(14);
                }
                if (row.Text.Length > 0)
                    Str(g, row.Text, _font, textColor, new Rectangle(lx, r.Y + S(4), inner.Width, S(26)), false);
                // Chips are drawn at the rectangles Arrange stored, so drawing assumes _hits came
                // from these same rows.
                DrawChips(g, p, row);
                break;
            }
            case RowKind.Tiles:
                // Tiles, too, are drawn from their stored hits.
                foreach (var t in _hits.Where(x => ReferenceEquals(x.Row, row) && x.Tile != null))
                    DrawTile(g, p, t);
                break;
            case RowKind.Card:
            {
                // The card panel is inset 6 px at the top and bottom of the row.
                var card = new Rectangle(inner.X, r.Y + S(6), inner.Width, r.Height - S(12));
                using (var cp = BentoForm.RoundedRect(card, S(8)))
                using (var cb = new SolidBrush(p.MenuHover(24)))
                    g.FillPath(cb, cp);
                // The badge letter comes from Icon when it is set, otherwise from the title.
                Badge(g, p, row.Icon ?? row.Text, new Rectangle(card.X + S(10), card.Y + S(10), S(28), S(28)));
                int tx = card.X + S(48), tr = card.Right - S(10);
                // The title stops 14 px short, leaving room for the status dot, which is centred
                // on the title line.
                Str(g, row.Text, _bold, p.MenuText, new Rectangle(tx, card.Y + S(8), tr - tx - S(14), _bold.Height), false);
                if (row.Dot is { } d)
                    using (var db = new SolidBrush(d))
                        g.FillEllipse(db, tr - S(8), card.Y + S(8) + (_bold.Height - S(8)) / 2, S(8), S(8));
                Str(g, row.Sub ?? "", _small, p.MenuSub, new Rectangle(tx, card.Y + S(10) + _bold.Height, tr - tx, r.Height), true, StringAlignment.Near, StringAlignment.Near);
                DrawChips(g, p, row);
                break;
            }
            case RowKind.Slider:
            {
                Str(g, row.Text, _font, textColor, new Rectangle(inner.X, r.Y + S(2), inner.Width, S(22)), false);
                // ValueText formats the value when it is given; otherwise the plain number shows.
                Str(g, row.ValueText?.Invoke(row.Value) ?? row.Value.ToString(), _small, p.MenuSub,
                    new Rectangle(inner.X, r.Y + S(2), inner.Width, S(22)), false, StringAlignment.Far);
                var tr = Track(r);
                using (var tp = BentoForm.RoundedRect(tr, tr.Height / 2))
                using (var tb = new SolidBrush(p.MenuHover(60)))
                    g.FillPath(tb, tp);
                // The value is a percentage of the track: on a 268 px track, 25 puts the knob 67
                // px from its start.
                int kx = tr.X + tr.Width * row.Value / 100;
                // At 0 there is no filled part, so no path is built.
                if (kx > tr.X)
                    using (var fp = BentoForm.RoundedRect(new Rectangle(tr.X, tr.Y, kx - tr.X, tr.Height), tr.Height / 2))
                    using (var fb = new SolidBrush(p.Accent))
                        g.FillPath(fb, fp);
                // The knob grows from 12 to 14 px while it is hovered or dragged.
                int kd = S(hot || _slide == row ? 14 : 12);
                using (var kb = new SolidBrush(p.MenuText))
                    g.FillEllipse(kb, kx - kd / 2, tr.Y + tr.Height / 2 - kd / 2, kd, kd);
                break;
            }
            default: // Item, Toggle
            {
                int tl = TextLeft(inner, row), trt = TextRight(inner, row);
                // An 18 px icon badge, centred vertically.
                if (row.Icon != null) Badge(g, p, row.Icon, new Rectangle(inner.X, r.Y + (r.Height - S(18)) / 2, S(18), S(18)));
                int kw = 0;
                if (row.Keycap != null)
                {
                    // The keycap is its text width plus 12 px. It is right-aligned at the text's
                    // right edge, which for a toggle already clears the switch.
                    kw = (int)Math.Ceiling(g.MeasureString(row.Keycap, _small).Width) + S(12);
                    var kr = new Rectangle(trt - kw, r.Y + (r.Height - S(22)) / 2, kw, S(22));
                    // Broken keycaps use the fixed rose colour and unbound ones the dim colour.
                    var kc = row.KeyStyle switch
                    {
                        KeycapStyle.Broken => Rose,
                        KeycapStyle.Unbound => p.MenuDim,
                        _ => p.MenuText,
                    };
                    // Bound keycaps get a stronger fill than the others.
                    using (var kp = BentoForm.RoundedRect(kr, S(5)))
                    using (var kb = new SolidBrush(p.MenuHover(row.KeyStyle == KeycapStyle.Bound ? 40 : 16)))
                    using (var kpen = new Pen(kc))
                    {
                        g.FillPath(kb, kp);
                        g.DrawPath(kpen, kp);
                    }
                    Str(g, row.Keycap, _small, kc, kr, false, StringAlignment.Center);
                    // The keycap and an 8 px gap are taken off the text width below.
                    kw += S(8);
                }
                var tf = row.Bold ? _bold : _font;
                // Without a subtitle, the title is centred in the row. With one, title and
                // subtitle stack from 5 px down, and the subtitle wraps only when there is no
                // keycap, as Arrange assumed.
                if (row.Sub == null)
                    Str(g, row.Text, tf, textColor, new Rectangle(tl, r.Y, trt - tl - kw, r.Height), false);
                else
                {
                    Str(g, row.Text, tf, textColor, new Rectangle(tl, r.Y + S(5), trt - tl - kw, tf.Height), false);
                    Str(g, row.Sub, _small, row.Enabled ? p.MenuSub : p.MenuDim,
                        new Rectangle(tl, r.Y + S(5) + tf.Height, trt - tl - kw, r.Height - S(5) - tf.Height), row.Keycap == null,
                        StringAlignment.Near, StringAlignment.Near);
                }
                // The switch is 34 by 18 px, right-aligned and centred vertically.
                if (row.Kind == RowKind.Toggle) DrawSwitch(g, p, row, new Rectangle(inner.Right - S(34), r.Y + (r.Height - S(18)) / 2, S(34), S(18)));
                break;
            }
        }
    }

    /// <summary>
    /// A colour for broken keycaps that does not change with the theme.
    /// </summary>
    private static readonly Color Rose = Color.FromArgb(240, 232, 92, 110);

    /// <summary>
    /// The slider track is inset 10 px, sits 28 px below the row top and is 4 px tall. DrawRow and
    /// SlideTo both use it, so dragging maps onto exactly what is drawn.
    /// </summary>
    private Rectangle Track(Rectangle r) => new(r.X + S(10), r.Y + S(28), r.Width - S(20), S(4));

    private void DrawSwitch(Graphics g, ThemePalette p, MenuRow row, Rectangle sw)
    {
        using var path = BentoForm.RoundedRect(sw, sw.Height / 2);
        // When on, the switch is filled with the accent, or with the dim colour when disabled.
        // When off, it is outlined only.
        if (row.On)
            using (var b = new SolidBrush(row.Enabled ? p.Accent : p.MenuDim)) g.FillPath(b, path);
        else
            using (var pen = new Pen(p.MenuDim, Math.Max(1, S(1.5f)))) g.DrawPath(pen, path);
        // The knob's diameter is the height less 6 px, so an 18 px switch has a 12 px knob, 3 px
        // from the left edge when off and from the right edge when on.
        int d = sw.Height - S(6);
        using var knob = new SolidBrush(row.On ? p.OnAccent : p.MenuSub);
        g.FillEllipse(knob, row.On ? sw.Right - S(3) - d : sw.X + S(3), sw.Y + S(3), d, d);
    }

    private void DrawChips(Graphics g, ThemePalette p, MenuRow row)
    {
        // The row's chips come from _hits, in the order FlowChips placed them.
        foreach (var h in _hits.Where(x => ReferenceEquals(x.Row, row) && x.Chip != null))
        {
            var c = h.Chip!;
            // Only an enabled chip under the pointer is hot.
            bool hot = c.Enabled && ReferenceEquals(_hot?.Chip, c);
            using var path = BentoForm.RoundedRect(h.R, h.R.Height / 2);
            // The ink is dim when the chip is disabled, the accent-contrast colour on a selected
            // chip, and the normal text colour otherwise.
            var ink = !c.Enabled ? p.MenuDim : c.Selected ? p.OnAccent : p.MenuText;
            // Selected chips fill with the accent. Others get a hover wash that deepens when hot
            // and again while pressed.
            using (var fill = new SolidBrush(c.Selected ? p.Accent : p.MenuHover(hot ? (_press != null ? 64 : 48) : 22)))
                g.FillPath(fill, path);
            // The plus glyph replaces the text entirely; continue skips the text drawing.
            if (c.Glyph == "plus") { Plus(g, ink, new Rectangle(h.R.X + (h.R.Width - S(14)) / 2, h.R.Y + (h.R.Height - S(14)) / 2, S(14), S(14))); continue; }
            var tr = h.R;
            if (c.Swatch is { } sw)
            {
                // The swatch is drawn fully opaque whatever alpha it carries, and the text shifts
                // 16 px right past it.
                using var sb = new SolidBrush(Color.FromArgb(255, sw));
                g.FillEllipse(sb, h.R.X + S(9), h.R.Y + (h.R.Height - S(12)) / 2, S(12), S(12));
                tr = new Rectangle(h.R.X + S(16), h.R.Y, h.R.Width - S(16), h.R.Height);
            }
            Str(g, c.Text, c.Bold ? _bold : _font, ink, tr, false, StringAlignment.Center);
        }
    }

    private void DrawTile(Graphics g, ThemePalette p, Hit h)
    {
        var t = h.Tile!;
        // Tiles have no enabled flag; hover is decided by tile identity.
        bool hot = ReferenceEquals(_hot?.Tile, t);
        using (var path = BentoForm.RoundedRect(h.R, S(8)))
        {
            // Fill strength goes selected over hovered over plain. Selected tiles also get an
            // accent outline.
            using (var fill = new SolidBrush(p.MenuHover(t.Selected ? 56 : hot ? 40 : 16))) g.FillPath(fill, path);
            if (t.Selected) using (var pen = new Pen(p.Accent, Math.Max(1, S(1.5f)))) g.DrawPath(pen, path);
        }
        // A 24 px badge centred at the top, with the name below it on one line, cut with an
        // ellipsis.
        Badge(g, p, t.Name, new Rectangle(h.R.X + (h.R.Width - S(24)) / 2, h.R.Y + S(7), S(24), S(24)));
        Str(g, t.Name, _small, p.MenuText, new Rectangle(h.R.X + S(2), h.R.Y + S(33), h.R.Width - S(4), h.R.Height - S(35)), false, StringAlignment.Center);
        // A fixed green dot at the top right marks SignedIn, and a star at the top left marks
        // Favorite.
        if (t.SignedIn)
            using (var on = new SolidBrush(Color.FromArgb(240, 76, 190, 110)))
                g.FillEllipse(on, h.R.Right - S(12), h.R.Y + S(5), S(7), S(7));
        if (t.Favorite)
            Str(g, "★", _small, p.Accent, new Rectangle(h.R.X + S(4), h.R.Y + S(2), S(14), S(14)), false);
    }

    /// <summary>A round badge with the first letter of an icon or name.</summary>
    private void Badge(Graphics g, ThemePalette p, string name, Rectangle r)
    {
        using (var b = new SolidBrush(p.MenuHover(70))) g.FillEllipse(b, r);
        // An empty name gives a question mark.
        string letter = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
        // The letter size is half the badge height, at least 6 px. The font is made and disposed
        // on every call.
        using var f = new Font("Segoe UI", Math.Max(6, r.Height * 0.5f), FontStyle.Bold, GraphicsUnit.Pixel);
        Str(g, letter, f, p.MenuIcon, r, false, StringAlignment.Center);
    }

    private void Plus(Graphics g, Color c, Rectangle r)
    {
        // The stroke is at least 1.5 px with round caps, and both bars are inset 2 px from the
        // box.
        using var pen = new Pen(c, Math.Max(1.5f, S(2))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, r.X + r.Width / 2f, r.Y + S(2), r.X + r.Width / 2f, r.Bottom - S(2));
        g.DrawLine(pen, r.X + S(2), r.Y + r.Height / 2f, r.Right - S(2), r.Y + r.Height / 2f);
    }

    private static void Str(Graphics g, string s, Font f, Color c, Rectangle r, bool wrap,
                            StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Center)
    {
        // Text stays on one line unless wrap is set and is cut with an ellipsis when it doesn't
        // fit. '&' shows literally rather than as a mnemonic.
        using var sf = new StringFormat(wrap ? 0 : StringFormatFlags.NoWrap)
        { Alignment = h, LineAlignment = v, Trimming = StringTrimming.EllipsisCharacter, HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None };
        using var b = new SolidBrush(c);
        g.DrawString(s, f, b, r, sf);
    }

    // ---- input -----------------------------------------------------------------

    private Hit? HitAt(Point client)
    {
        // The pointer position is moved into content coordinates by adding the scroll offset.
        var p = new Point(client.X, client.Y + _scrollY);
        // Chips and tiles lie inside their rows, so they are found before a whole row.
        return _hits.FirstOrDefault(h => (h.Chip != null || h.Tile != null) && h.R.Contains(p))
            ?? _hits.FirstOrDefault(h => h.R.Contains(p));
    }

    /// <summary>
    /// A hit is live when its row is enabled and, for a chip, when the chip is enabled too. Tiles
    /// depend on their row only.
    /// </summary>
    private static bool Live(Hit h) => h.Row.Enabled && (h.Chip?.Enabled ?? true);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // During a drag every move goes to the slider, even off the window, because the mouse is
        // captured.
        if (_slide != null) { SlideTo(e.X, false); return; }
        var h = HitAt(e.Location);
        // Disabled areas count as nothing under the pointer: they get no hand cursor and no
        // highlight.
        if (h is { } x && !Live(x)) h = null;
        // Nothing changed, so there is nothing to repaint.
        if (h == _hot) return;
        _hot = h;
        Cursor = h != null ? Cursors.Hand : Cursors.Default;
        // The tip shows for 4 s just under the chip. Subtracting the scroll offset converts its
        // position back to window coordinates.
        if (h?.Chip?.Tip is { } tip) _chipTip.Show(tip, this, h.R.X, h.R.Bottom - _scrollY + S(4), 4000);
        else _chipTip.Hide(this);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Hover is kept during a drag, so the knob stays enlarged.
        if (_slide != null || _hot == null) return;
        _hot = null;
        _chipTip.Hide(this);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button presses.
        if (e.Button != MouseButtons.Left) return;
        _press = HitAt(e.Location);
        if (_press is { } h && !Live(h)) _press = null;
        // Pressing a slider row starts a drag at once. The mouse is captured so moves outside the
        // window still arrive, and the knob jumps to the press point.
        if (_press is { Row.Kind: RowKind.Slider, Chip: null } s)
        {
            _slide = s.Row;
            Capture = true;
            SlideTo(e.X, false);
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        if (_slide != null)
        {
            // A release always commits, even if the value did not change on the last move.
            Capture = false;
            SlideTo(e.X, true);
            _slide = null;
            _press = null;
            Invalidate();
            return;
        }
        // The press is cleared before Press runs, so a Rebuild inside it starts from a clean
        // state.
        var pressed = _press;
        _press = null;
        Invalidate();
        // A click counts only where it went down.
        if (pressed != null && HitAt(e.Location) == pressed) Press(pressed);
    }

    /// <summary>A slider follows the pointer: Slide while dragging, Commit on release.</summary>
    private void SlideTo(int x, bool commit)
    {
        var row = _slide!;
        // The row may have been laid out again or dropped; with no layout for it, the drag does
        // nothing.
        var laid = _laid.FirstOrDefault(l => ReferenceEquals(l.Row, row));
        if (laid == null) return;
        var tr = Track(laid.R);
        // Maps the pointer onto 0..100 across the track. On a track starting at 16 and 268 px
        // wide, x 150 gives 134 × 100 / 268 = 50. Points past either end clamp.
        int v = Math.Clamp((int)Math.Round((x - tr.X) * 100.0 / Math.Max(1, tr.Width)), 0, 100);
        // While dragging, an unchanged value raises nothing; a commit always fires.
        if (v == row.Value && !commit) return;
        row.Value = v;
        Invalidate();
        // Slide reports live values and Commit the final one. Handler exceptions are logged, so
        // the mouse handling carries on.
        try { (commit ? row.Commit : row.Slide)?.Invoke(v); }
        catch (Exception ex) { Log.Error(ex); }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One wheel notch (120) scrolls 40 px. A positive delta, from turning the wheel up,
        // scrolls toward the top.
        ScrollY -= e.Delta * S(40) / 120;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the menu without running anything.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Runs what was clicked. A section or group folds; a tile or a row that keeps the
    /// menu open runs and the rows are built again; anything else closes the menu first.</summary>
    private void Press(Hit h)
    {
        // Checks liveness again for callers that did not.
        if (!Live(h)) return;
        // Section and group headers fold. Remove fails when the key was absent, and the key is
        // then added, so each press flips the state.
        if (h.Chip == null && h.Tile == null && h.Row.Kind is RowKind.Section or RowKind.Group)
        {
            string key = h.Row.Key ?? "";
            if (!_expanded.Remove(key)) _expanded.Add(key);
            Rebuild(true);
            return;
        }
        // The most specific handler wins: chip, then tile, then row.
        Action? act = h.Chip?.Click ?? h.Tile?.Click ?? h.Row.Click;
        // A chip decides for itself. Otherwise tiles always keep the menu open and rows follow
        // KeepOpen.
        bool keep = h.Chip?.KeepOpen ?? (h.Tile != null || h.Row.KeepOpen);
        // Closing first means the action runs with the menu already gone.
        if (!keep) Close();
        try { act?.Invoke(); }
        catch (Exception ex) { Log.Error(ex); }
        // Rebuilds only if the action left the menu open and visible, so the rows show the new
        // state.
        if (keep && !IsDisposed && Visible) Rebuild(true);
    }

    /// <summary>Set once closing starts, so losing activation on the way out doesn't close twice.</summary>
    private bool _done;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Set only when the close goes ahead; after a cancelled close the menu can still close
        // later.
        _done = !e.Cancel;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // A click anywhere else closes the menu.
        if (!IsDisposed && !_done) Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts and the tooltip are owned here and released with the form.
        if (disposing)
        {
            _chipTip.Dispose();
            _font.Dispose(); _bold.Dispose(); _small.Dispose(); _head.Dispose();
        }
        base.Dispose(disposing);
    }
}
