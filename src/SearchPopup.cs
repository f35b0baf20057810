/*
 * Shows a top-most text box with an optional list of matches under it and hands the chosen entry,
 * the typed text and an Alt flag to a callback. The constructor only builds the window. ShowAt
 * sizes and places it, fills the list, installs the click-away message filter and focuses the box.
 * Every text change then refilters and resizes. _items, _sel and _top are shared by painting, keys
 * and mouse, and closing by Escape, deactivation, a press elsewhere or a pick all meet at _done so
 * it happens once.
 */
namespace BentoBox;

/// <summary>
/// A small borderless top-most box to type into: the address box of a web tab and the quick
/// search. With a filter, what is typed lists its matches below (up to maxRows), the arrows pick
/// one and a click or Enter hands it over; without one, Enter hands over the text. Alt+Enter says
/// "in a new tab". Esc, or a click anywhere else, closes it.
/// </summary>
internal sealed class SearchPopup : Form
{
    private readonly TextBox _box;
    /// <summary>
    /// When null there is never a list: Refilter always yields an empty one, so Enter passes a null
    /// entry with the raw text.
    /// </summary>
    private readonly Func<string, List<QuickSearchModel.Entry>>? _filter;
    /// <summary>
    /// Gets the chosen entry or null, the box text as it was at the pick, and true only for
    /// Alt+Enter.
    /// </summary>
    private readonly Action<QuickSearchModel.Entry?, string, bool> _pick;
    private readonly int _maxRows, _rowH, _boxH;
    private readonly float _k;
    private readonly Color _accent;
    private readonly Font _font, _small;
    private List<QuickSearchModel.Entry> _items = new();
    /// <summary>
    /// _sel of -1 means no row is chosen; _top is the index of the first painted row, so screen row
    /// i shows _items[_top + i].
    /// </summary>
    private int _sel = -1, _top;
    private ClickAway? _clickAway;

    public SearchPopup(string hint, string initial, int dpi, Color accent,
        Func<string, List<QuickSearchModel.Entry>>? filter, Action<QuickSearchModel.Entry?, string, bool> pick, int maxRows)
    {
        // At 144 dpi _k is 1.5, so S(40) gives 60 pixels.
        _k = dpi / 96f;
        _filter = filter;
        _pick = pick;
        // Keeps at least one row, so the height and the scroll clamps never work with zero rows.
        _maxRows = Math.Max(1, maxRows);
        _accent = accent;
        _rowH = S(40);
        _boxH = S(40);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.None;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Text = hint;
        var p = ThemePalette.Current;
        BackColor = ThemePalette.Mix(Color.FromArgb(32, 32, 36), p.MenuBg, p.MenuBg.A / 255f);
        _font = new Font("Segoe UI", S(13), FontStyle.Regular, GraphicsUnit.Pixel);
        _small = new Font("Segoe UI", S(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        _box = new TextBox
        {
            Text = initial, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", S(14), FontStyle.Regular, GraphicsUnit.Pixel),
            BackColor = BackColor, ForeColor = Color.FromArgb(255, p.MenuText), Left = S(12), Top = S(10),
        };
        Controls.Add(_box);
        // Every edit refilters, which also resets the selection and scroll and resizes the window.
        _box.TextChanged += (_, _) => Refilter();
    }

    /// <summary>
    /// Rounds to the nearest pixel: with _k at 1.25, S(1.5) is 1.875 and gives 2, and S(13) is
    /// 16.25 and gives 16.
    /// </summary>
    private int S(float v) => (int)Math.Round(v * _k);

    public void ShowAt(Form owner, Point at, int width)
    {
        Width = width;
        // Leaves S(12) on each side, matching the box's Left of S(12).
        _box.Size = new Size(width - S(24), S(22));
        Location = at;
        // Sizes the window for the initial text before it is shown.
        Refilter();
        // Kept in _clickAway so OnFormClosed can remove the same filter instance.
        Application.AddMessageFilter(_clickAway = new ClickAway(this));
        Show(owner);
        Activate();
        _box.Focus();
        // Selecting all lets the first keystroke replace the initial text.
        _box.SelectAll();
    }

    /// <summary>A press on any other of the program's windows closes the popup.</summary>
    private sealed class ClickAway(SearchPopup popup) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN, WM_NCLBUTTONDOWN, WM_NCRBUTTONDOWN
            if (m.Msg is 0x201 or 0x204 or 0x207 or 0xA1 or 0xA4 && !popup.IsDisposed && !popup._done
                && m.HWnd != popup.Handle && m.HWnd != popup._box.Handle)
                popup.Close();
            // Returning false lets the press still reach the window it was aimed at, so it both
            // closes the popup and acts there.
            return false;
        }
    }

    private void Refilter()
    {
        _items = _filter?.Invoke(_box.Text) ?? new List<QuickSearchModel.Entry>();
        // Blank text selects nothing even with matches, so Enter then passes null and the text as
        // typed.
        _sel = _items.Count > 0 && _box.Text.Trim().Length > 0 ? 0 : -1;
        _top = 0;
        // At 96 dpi with 7 matches and maxRows 5: 40 + 5 × 40 + 6 = 246 pixels.
        Height = _boxH + Math.Min(_items.Count, _maxRows) * _rowH + (_items.Count > 0 ? S(6) : 0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = ThemePalette.Current;
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        if (_box.Text.Length == 0)
            TextRenderer.DrawText(g, Text, _box.Font, _box.Bounds, p.MenuDim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        using (var line = new Pen(Color.FromArgb(160, _accent), Math.Max(1, S(1.5f))))
            g.DrawLine(line, S(12), _boxH - S(4), Width - S(12), _boxH - S(4));
        int shown = Math.Min(_items.Count, _maxRows);
        for (int i = 0; i < shown; i++)
        {
            // _top only grows to keep _sel on the last visible row, so _top + i stays below Count.
            var item = _items[_top + i];
            var r = new Rectangle(S(6), _boxH + i * _rowH, Width - S(12), _rowH);
            if (_top + i == _sel)
                using (var b = new SolidBrush(p.MenuHover(48))) g.FillRectangle(b, r);
            var f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            TextRenderer.DrawText(g, item.Title, _font, new Rectangle(r.X + S(8), r.Y + S(4), r.Width - S(16), S(18)), Color.FromArgb(255, p.MenuText), f);
            TextRenderer.DrawText(g, item.Sub, _small, new Rectangle(r.X + S(8), r.Y + S(21), r.Width - S(16), S(16)), Color.FromArgb(255, p.MenuSub), f);
        }
        using var edge = new Pen(p.MenuBevelDark);
        g.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Enter:
            case Keys.Alt | Keys.Enter:
                // Any selection outside the list passes null; the Alt flag is true exactly when
                // keyData is Alt+Enter.
                Pick(_sel >= 0 && _sel < _items.Count ? _items[_sel] : null, keyData != Keys.Enter);
                return true;
            case Keys.Up:
            case Keys.Down:
                // The arrows are consumed even with no list.
                if (_items.Count == 0) return true;
                // From -1, Down gives 0; Up at 0 stays at 0.
                _sel = Math.Clamp(_sel + (keyData == Keys.Down ? 1 : -1), 0, _items.Count - 1);
                // The list scrolls to keep the pick in view.
                _top = Math.Clamp(_top, Math.Max(0, _sel - _maxRows + 1), _sel);
                Invalidate();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = RowAt(e.Location);
        if (i >= 0 && i != _sel) { _sel = i; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int i = RowAt(e.Location);
        // Only the left button picks, and a click never carries the Alt flag.
        if (e.Button == MouseButtons.Left && i >= 0) Pick(_items[i], false);
    }

    private int RowAt(Point p)
    {
        if (p.Y < _boxH) return -1;
        // At 96 dpi with _top 2, a point at y 125 gives 2 + 85 / 40 = 4.
        int i = _top + (p.Y - _boxH) / _rowH;
        // Points below the last painted row give -1.
        return i < Math.Min(_items.Count, _top + _maxRows) ? i : -1;
    }

    /// <summary>Closes first, so what the pick opens comes up over the window, not under the popup.</summary>
    private void Pick(QuickSearchModel.Entry? e, bool alt)
    {
        // Read before Close, because a modeless form is disposed when it closes.
        string text = _box.Text;
        Close();
        // A failing callback is logged rather than thrown into the key or mouse handler that
        // called Pick.
        try { _pick(e, text, alt); }
        catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>Set once closing starts, so losing activation on the way out doesn't close twice.</summary>
    private bool _done;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A cancelled close leaves _done false, so deactivation or a click elsewhere can still
        // close the popup.
        _done = !e.Cancel;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (!IsDisposed && !_done) Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Removed here so the application-wide filter no longer calls into the closed popup.
        if (_clickAway != null) Application.RemoveMessageFilter(_clickAway);
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The box's font was created in the constructor, so it is disposed here with the other
        // two.
        if (disposing) { _font.Dispose(); _small.Dispose(); _box.Font.Dispose(); }
        base.Dispose(disposing);
    }
}
