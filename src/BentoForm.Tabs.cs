#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BentoBox;

partial class BentoForm
{
    // Close a tab whose app never came back. The relaunch timer stops resolving a
    // pending tab once it is gone, so without this X would leave it dead.
    private void ClosePendingTab(Slot s, BoxTab t)
    {
        // Raising Attempt makes a relaunch timer holding the old number see a mismatch and stop,
        // so it never docks a window into a tab that is gone.
        if (t.Pending is {} pend) pend.Attempt++;   // anything still waking up backs off
        t.Pending = null;
        DropTab(s, t);
        DockStateChanged();
    }

    // A tab that is asleep, still starting, or whose app did not come back. Kept by
    // DropTab precisely so it is never lost; this is what makes it visible and
    // dismissible instead of an invisible numbered stub.
    private void DrawPendingContent(Graphics g, Slot s, PendingApp p)
    {
        Rectangle c = s.Content;
        // Too small for the text and button. The button rectangle is cleared so PendingClick
        // cannot hit one left over from a larger paint.
        if (c.Width < Sc(60) || c.Height < Sc(50))
        {
            s.RelaunchBtn = Rectangle.Empty;
            return;
        }
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // Rows hang off the vertical centre. With Sc(n) == n and cy = 200, the name sits at
        // 154–174, the status at 176–194 and the button at 202–230.
        int cy = c.Y + c.Height / 2, pad = Sc(8);
        DrawText(g, p.Name, _smallFont, new Rectangle(c.X + pad, cy - Sc(46), c.Width - Sc(16), Sc(20)),
                 Color.FromArgb(240, 0xF4, 0xF5, 0xF7), flags);
        string line = p.Running
            ? "Starting it again…"
            : p.Failed ? "It didn't come back. Start it again?" : "Waiting to relaunch";
        DrawText(g, line, _smallFont, new Rectangle(c.X + pad, cy - Sc(24), c.Width - Sc(16), Sc(18)),
                 Color.FromArgb(176, 0xD6, 0xD6, 0xDA), flags);
        // No button while starting, so a second launch cannot be fired from here.
        if (p.Running)
        {
            s.RelaunchBtn = Rectangle.Empty;
            return;
        }
        int bw = Sc(110), bh = Sc(28);
        // Centred: content 300 px wide at X 0 puts the 110 px button at X 95.
        s.RelaunchBtn = new Rectangle(c.X + (c.Width - bw) / 2, cy + Sc(2), bw, bh);
        using (GraphicsPath rr = RoundedRect(s.RelaunchBtn, bh / 2))
        {
            using (var b = new SolidBrush(Pal.HeaderAccentA(112))) g.FillPath(b, rr);
            using var border = new Pen(Pal.HeaderAccentA(208), 1f);
            g.DrawPath(border, rr);
        }
        DrawText(g, "Relaunch", _smallFont, s.RelaunchBtn, Color.FromArgb(0xF6, 0xF8, 0xFA), flags);
    }

    private void PendingClick(Slot s, Point p)
    {
        BoxTab? t = s.ActiveTab;
        if (!s.RelaunchBtn.IsEmpty && s.RelaunchBtn.Contains(p)) { StartRelaunch(t, true); return; }
        if (s.Eject.Contains(p)) { CloseOrUndockTab(s.Index, s.Tabs.ActiveIndex); return; }
        if (s.ZoomBtn.Contains(p)) ToggleZoom(s.Index);
    }

    // What a tab looks like on disk. Null means "keep last time's entry as it was".
    private TabState? SavedTabOf(BoxTab t)
    {
        if (t.ChromeUrl is {} curl)
            // Checked first: a smart loading chrome tab's Docked.Title is the page title rather than
            // "Google Chrome", and must not be saved as a plain app tab.
            return new TabState { Kind = "chrome", Url = curl,
                                  Title = t.Docked?.Title ?? t.Pending?.SavedTitle };
        if (t.Web is {} w) return new TabState { Url = w.Url, Title = w.Title, Zoom = t.WebZoom };
        if (!_settings.RelaunchApps) return null;       // asleep / not found: leave it untouched
        // No window exists, so the saved exe, args and title are all there is to record.
        if (t.Pending is {} p) return TabState.App(p.Exe, p.Args, p.SavedTitle);
        if (t.Docked is {} d)
        {
            EnsureAppInfo(t);                           // docked without going to sleep: must record its app too
            // An app whose exe is unknown cannot be relaunched, so the previous entry stands.
            if (t.AppExe == null) return null;
            return TabState.App(t.AppExe, t.AppArgs, d.Title);
        }
        return null;
    }

    private void SetRelaunchApps(bool on)
    {
        _settings.RelaunchApps = on;
        // Layouts are rewritten before the settings are saved because SavedTabOf reads
        // RelaunchApps, so every workspace's saved tabs follow the new value.
        foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed)) f.SaveLayoutQuiet();
        _settings.Save();
        ShowStatus(on ? "Docked apps will be reopened and re-docked next time."
                      : "Docked apps won't be reopened next time.", 3500);
    }

    internal void SaveLayoutQuiet() => SaveLayout(false);

    // A press on a box's header, away from its buttons, tabs and corners: a drag from here
    // moves the whole box.
    private bool BeginBoxSwapPress(Point p)
    {
        int si = SlotAt(p);
        // No box-swap while any box is zoomed.
        if (si < 0 || _zoomSlot >= 0) return false;
        Slot s = _slots[si];
        if (!s.Occupied || !s.Header.Contains(p)) return false;
        BoxTab? t = s.ActiveTab;
        // Each header control takes the press itself. A header with no active tab has nothing to
        // move.
        if (t is null || s.Eject.Contains(p) || s.ZoomBtn.Contains(p) || s.AddBtn.Contains(p) ||
            s.LockIcon.Contains(p) || s.BackBtn.Contains(p) || s.FwdBtn.Contains(p) ||
            s.ReloadBtn.Contains(p) || s.TabPills.Any(r => r.Contains(p)) || s.TabCloses.Any(r => r.Contains(p))) return false;
        if (CornerHitAt(p)) return false;                       // starts a corner drag, not a box-swap
        _tabPress = new TabPress { Box = s, Tab = t, Start = p, Cur = p, SingleTitle = true, SwapBoxes = true };
        // Capture keeps mouse moves coming while the drag leaves the form.
        Capture = true;
        return true;
    }

    private bool CornerHitAt(Point p)
    {
        int z = CornerZone;
        foreach (Slot s in _slots)
        {
            Rectangle b = s.Bounds;
            if (!b.Contains(p)) continue;
            // A corner lies within CornerZone of both a side and the top or bottom. With z = 10
            // and a box spanning X 0..200, X 0–9 and 190–199 count as sides.
            bool w = p.X < b.X + z, e = p.X >= b.Right - z, n = p.Y < b.Y + z, so = p.Y >= b.Bottom - z;
            if ((w || e) && (n || so)) return true;
        }
        return false;
    }

    private void SwapBoxes(Slot a, Slot b)
    {
        // The same box twice, or a box no longer in the layout, does nothing.
        if (ReferenceEquals(a, b) || !_slots.Contains(a) || !_slots.Contains(b)) return;
        // Unzoomed first so the layout afterwards covers every box.
        SetZoom(-1);
        // Tabs and remembered restore state swap together, so each box keeps what it would bring
        // back.
        TabList<BoxTab>.SwapContents(a.Tabs, b.Tabs);
        (a.RestoreTabs, b.RestoreTabs) = (b.RestoreTabs, a.RestoreTabs);
        (a.RestoreActive, b.RestoreActive) = (b.RestoreActive, a.RestoreActive);
        _activeBoxIndex = b.Index;              // keep the toolbar on the same box it was on
        if (_tipSlot >= 0) UpdateWebTip(-1, -1);   // the hover tip may still point at the old pairing
        UpdateMinimumAndGrow(true);
        DoLayout();
        PlaceWebViews();
        RefitAll(false, false);
        if (a.Tabs.Empty) NoteBoxEmptied(a);
        if (b.Tabs.Empty) NoteBoxEmptied(b);
        SaveLayout(true);
        DockStateChanged();
        // b now holds what a held, so focus follows the moved window.
        var focus = b.Docked;
        if (focus != null) { _lastFocused = focus.Hwnd; StackDocked(focus.Hwnd); }
        else StackDocked(_lastFocused);
        Invalidate();
        Trail.Add($"swapped box {a.Index} and box {b.Index}");
    }

    private void SetGap(int px, bool save = true)
    {
        px = GapRules.Clamp(px);
        // Other workspaces are refitted when the clamped value actually moved, and by the final
        // saving call even when it repeats the last live value.
        bool changed = _settings.GapPx != px;
        _settings.GapPx = px;
        // live is !save: refits during a drag are live, and the final saving call is not.
        if (changed || save)
            foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed))
                f.GapChanged(live: !save);
        // A form missing from WorkspaceManager.Forms is not reached by the loop, so it is told
        // directly.
        if (!WorkspaceManager.Forms.Contains(this)) GapChanged(live: !save);
        if (save) { _settings.Save(); Trail.Add($"gap size {px} px"); }
    }

    internal void GapChanged(bool live)
    {
        if (IsDisposed) return;
        UpdateMinimumAndGrow(true);
        DoLayout();
        Invalidate();
        RefitAll(live, live);
        SyncDragPreview();
    }

    private int FocusedBoxIndex()
    {
        if (Dormant || IsDisposed) return -1;
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero) return -1;
        // Root owner, so a dialog or popup owned by a docked app still marks that app's box.
        IntPtr root = Native.GetAncestor(fg, 3u);   // GA_ROOTOWNER
        foreach (Slot s in _slots)
        {
            // Hidden boxes never take the highlight.
            if (s.Hidden) continue;
            if (s.Docked is {} d && (d.Hwnd == fg || d.Hwnd == root)) return s.Index;
            if (s.Web is {} wv && wv.Host is {} h && !h.IsDisposed && h.IsHandleCreated &&
                (h.Handle == fg || h.ContainsFocus)) return s.Index;
        }
        // When the workspace window itself has focus, the active box counts, but only if its index
        // is in range and it holds tabs.
        if (fg == Handle && _activeBoxIndex is >= 0 and var ai && ai < _slots.Count && _slots[ai].Occupied)
            return ai;
        return -1;
    }

    private void UpdateFocusBox()
    {
        if (IsDisposed) return;
        int box = _settings.FocusHighlight ? FocusedBoxIndex() : -1;
        // Repainted only on a change.
        if (box == _focusBox) return;
        _focusBox = box;
        Invalidate();
    }

    private void DrawFocusHighlight(Graphics g, Slot s)
    {
        // Skipped with a single box and during a tab drag. The ring is pulled 1 px inside the box
        // and kept at least 1.5 px thick.
        if (!_settings.FocusHighlight || s.Index != _focusBox || _slots.Count < 2 || s.Hidden || TabDragging) return;
        using GraphicsPath path = RoundedRect(Rectangle.Inflate(s.Bounds, -1, -1), SlotRadius);
        using var pen = new Pen(Pal.HeaderAccentA(168), Math.Max(1.5f, Sc(1.6)));
        g.DrawPath(pen, path);
    }

    private void SetFocusHighlight(bool on)
    {
        _settings.FocusHighlight = on;
        _settings.Save();
        // The switch is shared, so every open workspace refreshes.
        foreach (var f in WorkspaceManager.Forms.Where(f => !f.IsDisposed)) f.RefreshFocusBox();
        UpdateFocusBox();
    }

    /// <summary>
    /// Always repaints, unlike UpdateFocusBox, which repaints only on a change.
    /// </summary>
    internal void RefreshFocusBox() { UpdateFocusBox(); Invalidate(); }

    // Every tab in this workspace, for the quick search. The Tag is (form, tab).
    internal IEnumerable<QuickSearchModel.Entry> QuickEntries()
    {
        foreach (Slot s in _slots)
            foreach (BoxTab t in s.Tabs.Items)
            {
                // Boxes are numbered from 1. A single-box workspace shows just "Box".
                string where = _ws.Name + " · " + (_slots.Count > 1 ? $"Box {s.Index + 1}" : "Box");
                string detail = t.Web is {} w ? where + " · " + (SiteZoom.HostKey(w.Url) ?? w.Url)
                              : t.Docked is {} d ? where + " · " + d.ProcName
                              : where + " · waiting to relaunch";
                // The Tag (this, t) lets RunQuickPick hand the pick back to the workspace that
                // owns the tab.
                yield return new QuickSearchModel.Entry(QuickSearchModel.Kind.Tab,
                    t.Title.Length > 0 ? t.Title : "(untitled)", detail, "") { Tag = (this, t) };
            }
    }

    // Ctrl+L. One search box over every tab of every workspace, plus a way to go to anything else:
    // type a result and Enter jumps to it, type a web address and Enter opens it, type a search and
    // Enter searches the web.
    internal void ShowQuickSearch()
    {
        if (IsDisposed) return;
        BringForward();
        // This workspace's tabs come first, then the others by OrderIndex. The list is taken once,
        // when the popup opens.
        var all = WorkspaceManager.Forms.Where(f => !f.IsDisposed)
            .OrderBy(f => f == this ? 0 : 1).ThenBy(f => f.OrderIndex).SelectMany(f => f.QuickEntries()).ToList();
        // Width stays between 360 and 560: a 500 px form gives 460, and a 900 px form gives 560.
        int w = Math.Min(Sc(560), Math.Max(Sc(360), Width - Sc(40)));
        Rectangle wa = Screen.FromControl(this).WorkingArea;
        var at = new Point(Left + (Width - w) / 2, Top + TopBar + Sc(6));
        // Kept on the working area. Math.Max stops Clamp's upper bound falling below its lower one
        // when the screen is narrower than the popup, which would make Math.Clamp throw. 420 is
        // the height kept clear below.
        at.X = Math.Clamp(at.X, wa.Left, Math.Max(wa.Left, wa.Right - w));
        at.Y = Math.Clamp(at.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - Sc(420)));
        var pop = new SearchPopup("Jump to a tab, or search the web / type an address", "", DeviceDpi, Pal.HeaderAccentA(255),
            q => QuickSearchModel.Filter(all, q, SearchEngines.Prefix(_settings.SearchEngine), 30),
            (e, text, _) => RunQuickPick(e, text), maxRows: 8);
        pop.ShowAt(this, at, w);
        Trail.Add($"quick search: {all.Count} tab(s)");
    }

    private void RunQuickPick(QuickSearchModel.Entry? e, string text)
    {
        // With no entry picked, the typed text is opened as an address or searched for. Blank text
        // does nothing.
        if (e is null)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            OpenUrlInActiveBox(SearchEngines.Resolve(text, _settings.SearchEngine));
            return;
        }
        // Entries other than tabs carry their address in Key.
        if (e.Kind != QuickSearchModel.Kind.Tab) { OpenUrlInActiveBox(e.Key); return; }
        // The owning workspace may have closed since the popup opened.
        if (e.Tag is (BentoForm f, BoxTab tab) && !f.IsDisposed) f.JumpToTab(tab);
    }

    // Bring a tab into view in its own box, in its own workspace, and leave it active.
    internal void JumpToTab(BoxTab t)
    {
        // The tab may have closed since the list was taken.
        int si = _slots.FindIndex(x => x.Tabs.Contains(t));
        if (si < 0) return;
        BringForward();
        // Only a zoom on another box is dropped.
        if (_zoomSlot >= 0 && _zoomSlot != si) SetZoom(-1);
        Slot s = _slots[si];
        if (!ReferenceEquals(s.ActiveTab, t)) ActivateTab(si, s.Tabs.IndexOf(t));
        _activeBoxIndex = si;
        FocusBox(si);
        UpdateFocusBox();
    }

    private void OpenUrlInActiveBox(string url)
    {
        if (IsDisposed) return;
        int si = ActiveBoxIndex();
        // Falls back to the first box with room.
        if (si < 0 || si >= _slots.Count || _slots[si].Tabs.Full) si = _slots.FindIndex(x => !x.Tabs.Full);
        if (si < 0) { ShowAlert("Every box has 6 tabs. Close one first.", 6000); return; }
        CreateWebSlot(si, url, false, 1.0, -1, true, true);
        FocusBox(si);
    }
}
