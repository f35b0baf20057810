using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;
using Brushes = System.Drawing.Brushes;
using Pens = System.Drawing.Pens;
using Timer = System.Windows.Forms.Timer;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    /// <summary>Drawn while a tab is actually being dragged (ghost pill following the cursor)
    /// or over a box being swapped (outline + centred pill).</summary>
    void DrawSwapDrag(Graphics g, TabPress d)
    {
        using (var path = RoundedRect(d.Box.Bounds, SlotRadius))  // the box that stays behind
        using (var pen = new Pen(Pal.HeaderAccentA(0x90), MathF.Max(1.5f, Sc(1.5))) { DashStyle = DashStyle.Dash })
            g.DrawPath(pen, path);

        // A hidden target gets no highlight or hint.
        if (d.Target is { Hidden: false } tb)
        {
            using (var p = RoundedRect(tb.Bounds, SlotRadius))
            {
                using (var fill = new SolidBrush(Pal.HeaderAccentA(44)))
                    g.FillPath(fill, p);
                using (var pen = new Pen(Pal.HeaderAccentA(0xD0), MathF.Max(2f, Sc(2))))
                    g.DrawPath(pen, p);
            }
            DrawHintPill(g, tb, "Swap boxes", Pal.HeaderAccentA(0xE8));
        }

        // "Box N" is 1-based and shown only with more than one box; a missing active tab leaves
        // the caption ending after the separator.
        string cap = (_slots.Count > 1 ? $"Box {d.Box.Index + 1}" : "Box") + " · " + d.Box.ActiveTab?.Title;
        // DragPreviewGeometry keeps the lifted tab under the cursor even when the pill is narrower than the header.
        var ghost = DragPreviewGeometry.GhostPill(
            new Rectangle(d.Start.X - Sc(85), d.Box.Header.Y + Sc(4), Sc(170), Sc(20)),
            d.Start, d.Cur, Sc(170));
        using (var ghostPath = RoundedRect(ghost, ghost.Height / 2))
        {
            using (var fill = new SolidBrush(Pal.HeaderAccentA(0x90)))
                g.FillPath(fill, ghostPath);
            using (var pen = new Pen(Pal.HeaderAccentA(0xE0), 1f))
                g.DrawPath(pen, ghostPath);
        }
        // Forced opaque so the accent's alpha doesn't skew the luminance; above 0.55 the caption
        // uses dark text.
        bool lightGhost = ThemePalette.Lum(Color.FromArgb(255, Pal.HeaderAccentA(255))) > 0.55;
        DrawText(g, cap, _smallFont,
            Rectangle.FromLTRB(ghost.X + Sc(8), ghost.Y, ghost.Right - Sc(6), ghost.Bottom),
            lightGhost ? Color.FromArgb(0xF4, 16, 18, 22) : Color.FromArgb(0xF4, 246, 248, 250),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>Accent pill naming a hover target's job (swap/move/split), centered in its
    /// empty drop zone: the tab row for an occupied box, the whole frame for an empty one.</summary>
    void DrawHintPill(Graphics g, Slot s, string text, Color fill)
    {
        SizeF sz = g.MeasureString(text, _smallFont);
        int w = (int)Math.Ceiling(sz.Width) + Sc(18);
        int h = Sc(20);
        // In an occupied box the pill centres in the header row; in an empty box it centres in the
        // whole box.
        int y = s.Occupied ? s.Bounds.Y + (SlotHeader - h) / 2 : s.Bounds.Y + (s.Bounds.Height - h) / 2;
        var r = new Rectangle(s.Bounds.X + (s.Bounds.Width - w) / 2, y, w, h);
        using (var path = RoundedRect(r, h / 2))
        using (var brush = new SolidBrush(fill))
            g.FillPath(brush, path);
        bool light = ThemePalette.Lum(Color.FromArgb(255, fill)) > 0.55;   // label picks the higher-contrast dark/light
        DrawText(g, text, _smallFont, r,
            light ? Color.FromArgb(0xFF, 16, 18, 22) : Color.FromArgb(0xFF, 246, 248, 250),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }


    /// <summary>Tooltip text for a tab pill: a web tab's full title with its URL on the second
    /// line, an app tab's title with the app's program name, else the derived title.</summary>
    static string TabTipText(BoxTab t)
    {
        if (t.Web is { } w)
        {
            string title = string.IsNullOrWhiteSpace(w.Title) ? "" : w.Title.Trim();
            string url = w.Url ?? "";
            // Only the URL is shown when the title is blank or equal to the URL.
            return title.Length > 0 && title != url ? title + "\n" + url : url;
        }
        if (t.Docked is { } d)
        {
            string title = string.IsNullOrWhiteSpace(d.Title) ? "(untitled window)" : d.Title.Trim();
            return string.IsNullOrWhiteSpace(d.ProcName) ? title : title + "\n" + d.ProcName;
        }
        return t.Title;
    }

    // --- tab/docked bookkeeping ------------------------------------------------
    IEnumerable<BoxTab> AllTabs() => _slots.SelectMany(s => s.Tabs.Items);
    IEnumerable<DockedWindow> AllDocked() => AllTabs().Select(t => t.Docked).OfType<DockedWindow>();
    internal IEnumerable<WebSlot> WebTabs() => AllTabs().Select(t => t.Web).OfType<WebSlot>();
    internal bool HasDocked(nint h) => AllDocked().Any(d => d.Hwnd == h);
    internal IEnumerable<Recovery.Entry> RecoveryEntries()
        => AllDocked().Where(d => d.Alive).Select(d => Recovery.EntryFor(d, $"{_ws.OrderIndex}:{_ws.Name}"));

    (int slot, BoxTab tab)? TabOf(nint h)
    {
        foreach (var s in _slots)
            foreach (var t in s.Tabs.Items)
                if (t.Docked is { } d && d.Hwnd == h) return (s.Index, t);
        // Null when no tab holds that window.
        return null;
    }

    /// <summary>Hides the docked window of a background tab. It is reshown, fitted to its current
    /// box, the instant its tab becomes active. For web tabs, the WebView2 host is simply hidden.</summary>
    void HideTab(BoxTab t)
    {
        // _lastFocused is cleared so focus is never handed back to a hidden window.
        if (t.Docked is { } d) { d.HideForTab(); if (_lastFocused == d.Hwnd) _lastFocused = 0; }
        var host = t.Web?.Host;
        if (host is not null && !host.IsDisposed && host.Visible) host.Hide();
    }

    void ShowTab(Slot s, BoxTab t)
    {
        if (t.Docked is { } d && d.Alive)
        { d.ShowForTab(); d.FitTo(ContentOnScreen(s), false, false); _lastFocused = d.Hwnd; }
        PlaceWebViews();
    }

    /// <summary>Adds a tab to <paramref name="slot"/> and, if it becomes the active one, hides the
    /// previously active tab. Returns false when the box is already full (tabs start at the left
    /// edge, so 6 is the most that fits without running off the box).</summary>
    bool AddTab(int slot, BoxTab tab, int at = -1, bool activate = true)
    {
        var s = _slots[slot];
        // This alert is shown before Tabs.Add; Add may still refuse on its own.
        if (s.Tabs.Full) { ShowAlert("That box already has 6 tabs. Close one first (× on its tab).", 6000); return false; }
        var prev = s.ActiveTab;
        // The first tab in an empty box is always made active, even with activate false. A
        // negative result means Tabs.Add refused the tab.
        if (s.Tabs.Add(tab, activate || prev is null, at) < 0) return false;
        // The old active tab is hidden only when the active tab actually changed.
        if (prev is not null && s.ActiveTab != prev) HideTab(prev);
        _activeBoxIndex = slot;
        Trail.Add($"box {slot}: tab {s.Tabs.IndexOf(tab) + 1}/{s.Tabs.Count} added ({(tab.Docked is not null ? "app" : "web")})");
        return true;
    }

    void ActivateTab(int slot, int index)
    {
        if (slot < 0 || slot >= _slots.Count) return;
        var s = _slots[slot];
        _activeBoxIndex = slot;
        var oldTab = s.Tabs.Activate(index);
        // A null old tab means no switch happened, so nothing below is redone.
        if (oldTab is null) return;
        // Hide before show: HideTab may clear _lastFocused, and ShowTab then sets it to the new
        // window.
        HideTab(oldTab);
        var t = s.ActiveTab;
        ShowTab(s, t);
        // A tooltip open on this box described the old tab, so it is reset.
        if (_tipSlot == slot) UpdateWebTip(-1, -1);
        DockStateChanged();
        RefitAll(false);
        if (t.Docked is { } d) { _lastFocused = d.Hwnd; StackDocked(d.Hwnd); }
        else StackDocked(_lastFocused);
        SaveLayout(true);
        Trail.Add($"box {slot}: tab {index + 1}/{s.Tabs.Count} shown");
    }

    /// <summary>Removes a tab from its box (red × on the tab), showing its sibling if it was active.
    /// A zoomed box whose last tab goes drops out of zoom state, and the emptied box is noted.</summary>
    void DropTab(Slot s, BoxTab t)
    {
        var (removed, wasActive, next) = s.Tabs.Remove(t);
        if (!removed) return;
        if (wasActive && next is not null) ShowTab(s, next);
        if (s.Tabs.Empty)
        {
            // A box that empties while zoomed leaves zoom.
            if (_zoomSlot == s.Index) SetZoom(-1);
            NoteBoxEmptied(s);
        }
        if (_tipSlot == s.Index) UpdateWebTip(-1, -1);
    }

    /// <summary>Returns a tab's app to its own desktop and drops the tab. F11 (fullscreen)
    /// is exited first: a window left fullscreen keeps its borderless fullscreen geometry
    /// after release.</summary>
    void UndockTab(int slot, BoxTab tab, bool restorePlacement, Point? dropAt = null)
    {
        var d = tab.Docked;
        if (d is null) return;
        try
        {
            if (d.Alive &&
                d.F11 is DockedWindow.FullscreenState.FromFullscreen or DockedWindow.FullscreenState.InFullscreen)
            {
                int topUi = d.TopUiHeight();
                // F11 is pressed only while the app's top UI measures 0 to 4 px, which the code
                // treats as still fullscreen; a negative result never triggers it. The 350 ms
                // sleep blocks the UI thread so the app can leave fullscreen before Release
                // restores its placement.
                if (topUi >= 0 && topUi <= 4)
                { d.PressF11(); Thread.Sleep(350); }
            }
            // Reset even when no key was pressed, so a dead window or one already out of
            // fullscreen is never pressed again.
            d.F11 = DockedWindow.FullscreenState.Off;
            d.Release(restorePlacement, dropAt);
        }
        catch (Exception ex) { Log.Error(ex); }
        // This bookkeeping runs even when Release threw (the catch only logs), so the tab is
        // always dropped.
        if (_lastFocused == d.Hwnd) _lastFocused = 0;
        _madeTopmost.Remove(d.Hwnd);
        // Cleared before DropTab so AllDocked, HasDocked and TabOf stop reporting the released
        // window.
        tab.Docked = null;
        DropTab(_slots[slot], tab);
        DockStateChanged();
    }

    /// <summary>Closes a web tab: destroys its WebView2. With <paramref name="forget"/> false the
    /// caller re-saves afterwards.</summary>
    void CloseWebTab(int slot, BoxTab tab, bool forget = true)
    {
        if (tab.Web is not { } ws) return;
        // Cleared before Dispose, so WebTabs no longer yields it even if disposal throws.
        tab.Web = null;
        try { ws.Dispose(); } catch (Exception ex) { Log.Error(ex); }
        DropTab(_slots[slot], tab);
        if (forget) SaveLayout(true);
        DockStateChanged();
    }

    /// <summary>× on a tab. An app tab's app window goes back to its own desktop; a web tab's
    /// browser closes; a pending tab is torn down.</summary>
    void CloseOrUndockTab(int slot, int index)
    {
        if (slot < 0 || slot >= _slots.Count) return;
        var s = _slots[slot];
        if (index < 0 || index >= s.Tabs.Count) return;
        var t = s.Tabs[index];
        // Recorded before the tab is removed, while its index is valid.
        RememberClosed(s, index, t);
        if (t.Docked is not null) UndockTab(slot, t, restorePlacement: true);
        else if (t.Web is not null) CloseWebTab(slot, t);
        else ClosePendingTab(s, t);                  // service-pending web tab: torn down
        SaveLayout(true);                     // forget closed web tabs across restart
    }

    void MoveActiveTab(int from, int to)
    {
        if (from < 0 || from >= _slots.Count) return;
        var s = _slots[from];
        if (s.ActiveTab is null) return;
        MoveTabToBox(from, s.Tabs.ActiveIndex, to);
    }

    /// <summary>Closes every tab everywhere: app tabs return their apps to their own desktops,
    /// web tabs close their browsers.</summary>
    void ClearAllTabs()
    {
        // Zoom is cleared before any box changes.
        SetZoom(-1);
        // Snapshots with ToList, because UndockTab and CloseWebTab remove tabs from the
        // collections being walked.
        foreach (var s in _slots.ToList())
            foreach (var t in s.Tabs.Items.ToList())
            {
                if (t.Docked is not null) UndockTab(s.Index, t, restorePlacement: true);
                else if (t.Web is not null) CloseWebTab(s.Index, t, forget: false);
                else ClosePendingTab(s, t);                  // service-pending web tab: torn down
            }
        // CloseWebTab ran with forget false, so the layout is saved once here.
        SaveLayout(true);                     // forget the closed web tabs across restart
        DockStateChanged();
    }

    /// <summary>Finds docked apps that closed themselves, or that came to the front while their tab
    /// was in the background, and hides. The tab state changes only on an actual app close, and a
    /// true foreground handoff switches to that inactive tab; passive renders do not promote it.</summary>
    bool CheckHiddenTabs()
    {
        bool any = false;
        // Snapshots again: dropping or activating a tab changes Tabs.Items during the loop.
        foreach (var s in _slots.ToList())
            foreach (var t in s.Tabs.Items.ToList())
            {
                var d = t.Docked;
                // Only background app tabs are checked; the active tab's window is visible by
                // design.
                if (d is null || t == s.ActiveTab) continue;
                if (!d.Alive)                                        // closed itself
                {
                    // Recorded before DropTab, while the tab's index is still valid.
                    RememberClosed(s, s.Tabs.IndexOf(t), t);
                    Trail.Add($"hidden tab '{Shorten(d.Title)}' in box {s.Index} closed by its app");
                    t.Docked = null;
                    DropTab(s, t);
                    any = true;
                }
                else if (d.HiddenByTab && Native.IsWindowVisible(d.Hwnd))
                {
                    // A window that shows itself and comes to front above a hidden tab: follow
                    // it to that tab so it stays visible and input-reachable.
                    if (Native.GetForegroundWindow() == d.Hwnd)
                    {
                        Trail.Add("'" + Shorten(d.Title) + "' came to the front: showing its tab");
                        ActivateTab(s.Index, s.Tabs.IndexOf(t));
                    }
                    else d.HideForTab();         // a passive restacking: keep it hidden
                }
            }
        return any;
    }

    void LayoutHeader(Slot s)
    {
        var h = s.Bounds;
        int hh = SlotHeader, bs = Sc(22), z = CornerZone, gap = Sc(2);
        int y = h.Y + (hh - bs) / 2;
        // Insets are at least CornerZone, so header buttons never sit inside a corner zone.
        int left = h.X + Math.Max(Sc(8), z), right = h.Right - Math.Max(Sc(6), z);

        // Rebuilt every call: a tab removed since the last layout must not keep its state.
        s.TabPills.Clear(); s.TabCloses.Clear();
        s.BackBtn = s.FwdBtn = s.ReloadBtn = s.AddBtn = s.LockIcon = Rectangle.Empty;

        s.Eject = new Rectangle(right - bs, y, bs, bs);
        s.ZoomBtn = new Rectangle(s.Eject.X - Sc(4) - bs, y, bs, bs);
        right = s.ZoomBtn.X - Sc(4);
        // An empty box gets only its eject and zoom buttons; everything else stays empty from the
        // reset above.
        if (!s.Occupied) { s.TitleArea = Rectangle.Empty; return; }

        // Lock icon: a size lock the user set on the box, leftmost.
        var leaf = _tree.LeafOf(s);
        // The lock icon needs more than 90 px of header; SizeLockMode.All gets the narrower 12 px
        // icon.
        if (leaf is not null && leaf.LockMode != SizeLockMode.None && right - left > Sc(90))
        {
            int iw = leaf.LockMode == SizeLockMode.All ? Sc(12) : Sc(22);
            s.LockIcon = new Rectangle(left, h.Y + (hh - Sc(14)) / 2, iw, Sc(14));
            left += iw + Sc(6);
        }

        // Back / forward / reload for a web tab, then an add button while the box can take another
        // tab — each is dropped, widest first, once the title would drop below 60px.
        bool wantNav = s.Web is not null;
        bool wantAdd = !s.Tabs.Full;
        int needNav = Sc(60), navW = 3 * bs + 2 * gap + Sc(4), addW = bs + Sc(4);
        // Worked example at scale 1: bs 22, gap 2, so navW = 66 + 4 + 4 = 74 and addW = 26. Nav
        // buttons stay beside an add button only if right − left ≥ 74 + 26 + 60 = 160.
        if (wantNav && right - left - navW - (wantAdd ? addW : 0) < needNav) wantNav = false;
        // The add button survives only while at least 40 px remain after it.
        if (wantAdd && right - left - addW < Sc(40)) wantAdd = false;
        if (wantNav)
        {
            s.ReloadBtn = new Rectangle(right - bs, y, bs, bs);
            s.FwdBtn = new Rectangle(s.ReloadBtn.X - gap - bs, y, bs, bs);
            s.BackBtn = new Rectangle(s.FwdBtn.X - gap - bs, y, bs, bs);
            right = s.BackBtn.X - Sc(4);
        }
        if (wantAdd) { s.AddBtn = new Rectangle(right - bs, y, bs, bs); right = s.AddBtn.X - Sc(4); }
        s.TitleArea = new Rectangle(left, h.Y, Math.Max(0, right - left), hh);

        int n = s.Tabs.Count;
        // With fewer than two tabs there are no pills, only the plain title.
        if (n < 2 || s.TitleArea.Width < Sc(40)) return;           // 1 tab: plain title, add button only
        int gapTab = Sc(4), ph = Sc(20), ptp = h.Y + (hh - ph) / 2;
        // Pills share the title width, capped at 170. Example: 400 px and 3 tabs gives (400 − 8) /
        // 3 = 130; 6 tabs gives (400 − 20) / 6 = 63.
        int pillW = Math.Min(Sc(170), (s.TitleArea.Width - (n - 1) * gapTab) / n);
        // Returning here leaves TabPills empty, which DrawHeaderTabs takes as the plain-title
        // layout.
        if (pillW < Sc(18)) return;                                // too narrow for pills: plain title
        for (int i = 0; i < n; i++)
        {
            var pill = new Rectangle(left + i * (pillW + gapTab), ptp, pillW, ph);
            s.TabPills.Add(pill);
            int cs = Sc(14);
            // An empty rectangle keeps TabCloses index-aligned with TabPills; Contains on it is
            // always false.
            s.TabCloses.Add(pillW >= Sc(56)
                ? new Rectangle(pill.Right - Sc(4) - cs, pill.Y + (ph - cs) / 2, cs, cs)
                : Rectangle.Empty);
        }
    }

    void DrawHeaderTabs(Graphics g, Slot s, bool hover)
    {
        // Also reached when there are several tabs but the pills would be under 18 px wide.
        if (s.TabPills.Count == 0)                                 // 1 tab: plain title, like an empty box
        {
            // A mail app's unread count earns the same badge a multi-tab box would give it —
            // the title keeps the space the pill row would take.
            string mailCount = s.ActiveTab is { } one ? MailBadgeText(one) : "";
            int badgeW = MailBadgeWidth(g, mailCount);
            var tr = Rectangle.FromLTRB(s.TitleArea.X + Sc(4), s.TitleArea.Y,
                s.TitleArea.Right - (badgeW > 0 ? badgeW + Sc(6) : 0), s.TitleArea.Bottom);
            DrawText(g, s.ActiveTab?.Title ?? "", _smallFont, tr, Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (badgeW > 0)
            {
                int textW = Math.Min(tr.Width, (int)Math.Ceiling(g.MeasureString(s.ActiveTab!.Title, _smallFont).Width) + Sc(2));
                DrawMailBadge(g, new Rectangle(tr.X + textW + Sc(4),
                    s.TitleArea.Y + (s.TitleArea.Height - Sc(16)) / 2, badgeW, Sc(16)), mailCount);
            }
        }
        else
        {
            int active = s.Tabs.ActiveIndex;
            // The pills switch to anti-aliased GDI+ text; the saved hint is restored below so
            // later drawing is unaffected.
            var save = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var pf = new StringFormat(StringFormatFlags.NoWrap)
            { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None };
            for (int i = 0; i < s.TabPills.Count; i++)
            {
                var pill = s.TabPills[i];
                bool isActive = i == active, pillHover = hover && _hoverTab == i;
                using (var path = RoundedRect(pill, pill.Height / 2))
                {
                    using (var fill = new SolidBrush(isActive ? Pal.HeaderAccentA(pillHover ? 112 : 88)
                                                              : Color.FromArgb(pillHover ? 44 : 20, 255, 255, 255)))
                        g.FillPath(fill, path);
                    using (var pen = new Pen(isActive ? Pal.HeaderAccentA(176) : Color.FromArgb(48, 255, 255, 255), 1f))
                        g.DrawPath(pen, path);
                }

                // The close glyph shows only on the active or hovered pill, and only if layout
                // gave it room.
                bool showClose = !s.TabCloses[i].IsEmpty && (isActive || pillHover);
                int right = showClose ? s.TabCloses[i].X - Sc(2) : pill.Right - Sc(8);
                string title = s.Tabs[i].Title;
                if (s.Tabs[i].Docked is { } dp && dp.Title.Length == 0) title = "(untitled)";
                string mailCount = MailBadgeText(s.Tabs[i]);
                // Badges need a pill of at least 70 px.
                int badgeW = pill.Width >= Sc(70) ? MailBadgeWidth(g, mailCount) : 0;   // keep the title when the pill is narrow
                if (badgeW > 0)
                {
                    right -= badgeW + Sc(3);
                    DrawMailBadge(g, new Rectangle(right + Sc(2), pill.Y + (pill.Height - Sc(14)) / 2, badgeW, Sc(14)), mailCount);
                }
                using (var f = new SolidBrush(isActive ? Color.FromArgb(0xF4, 0xF6, 0xF8, 0xFA) : Color.FromArgb(pillHover ? 0xD8 : 0xA8, 0xD6, 0xD6, 0xDA)))
                    g.DrawString(title, _smallFont, f, new RectangleF(pill.X + Sc(8), pill.Y, Math.Max(0, right - pill.X - Sc(8)), pill.Height), pf);

                if (showClose)
                {
                    var cr = s.TabCloses[i];
                    bool crHover = pillHover && _hoverTabClose;
                    if (crHover) using (var b = new SolidBrush(Color.FromArgb(96, 232, 74, 63))) g.FillEllipse(b, cr);
                    using var pen = new Pen(Color.FromArgb(crHover ? 255 : 176, 230, 230, 234), MathF.Max(1.2f, Sc(1.3))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    float a = cr.Width * 0.24f, cx = cr.X + cr.Width / 2f, cy = cr.Y + cr.Height / 2f;
                    g.DrawLine(pen, cx - a, cy - a, cx + a, cy + a);
                    g.DrawLine(pen, cx + a, cy - a, cx - a, cy + a);
                }
            }
            g.TextRenderingHint = save;
        }
        if (!s.AddBtn.IsEmpty) DrawAddButton(g, s.AddBtn, hover && _hoverAdd);
    }

    void DrawAddButton(Graphics g, Rectangle r, bool hover)
    {
        if (hover) using (var b = new SolidBrush(Pal.HeaderAccentA(72))) g.FillEllipse(b, r);
        using var pen = new Pen(IconColor, MathF.Max(1.5f, Sc(1.6))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        float a = r.Width * 0.24f, cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        g.DrawLine(pen, cx - a, cy, cx + a, cy);
        g.DrawLine(pen, cx, cy - a, cx, cy + a);
    }

    void DrawDropFull(Graphics g, Slot s)
    {
        using (var path = RoundedRect(s.Bounds, SlotRadius))
        using (var pen = new Pen(Color.FromArgb(192, 232, 74, 63), MathF.Max(2, Sc(2))))
            g.DrawPath(pen, path);
        string text = "Max 6 tabs";
        SizeF sz = g.MeasureString(text, _smallFont);
        int w = (int)Math.Ceiling(sz.Width) + Sc(18), h = Sc(20);
        var r = new Rectangle(s.Bounds.X + (s.Bounds.Width - w) / 2, s.Bounds.Y + (SlotHeader - h) / 2, w, h);
        using (var path = RoundedRect(r, h / 2))
        using (var brush = new SolidBrush(Color.FromArgb(224, 138, 34, 28)))
            g.FillPath(brush, path);
        DrawText(g, text, _smallFont, r, Color.FromArgb(255, 255, 242, 240),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    /// <summary>Hit test a point inside a box's header row: (tab index, its close?, add button?).
    /// Index -1 when the point isn't on a tab pill; (-1, false, false) if it isn't in the header.</summary>
    (int index, bool close, bool add) HeaderHit(Slot s, Point p)
    {
        if (!s.Occupied || !s.Header.Contains(p)) return (-1, false, false);
        // The add button is tested before the pills, so it wins where they might overlap.
        if (s.AddBtn.Contains(p)) return (-1, false, true);
        for (int i = 0; i < s.TabPills.Count; i++)
            if (s.TabPills[i].Contains(p)) return (i, s.TabCloses[i].Contains(p), false);
        return (-1, false, false);
    }

    // --- the canvas look -------------------------------------------------------
    // The whole surface is one per-pixel-alpha layered window, so every shape below is drawn
    // anti-aliased into the DIB. The DIB outside those shapes stays transparent, so empty holes
    // let the window underneath show through.
    static ThemePalette Pal => ThemePalette.Current;
    static Color Ink(int a) => Pal.FrameInk(a);            // theme ink
    static Color IconColor => Color.FromArgb(208, 216, 216, 220);
    static Color TextColor => Color.FromArgb(224, 214, 214, 218);
    static Color FrameFill => Pal.OccupiedFill;
    /// <summary>
    /// Alpha 1 rather than 0. With UpdateLayeredWindow, pixels of zero alpha let mouse input fall
    /// through to the window below, so a hole painted with this still takes clicks while looking
    /// empty.
    /// </summary>
    static Color HoleFill => Color.FromArgb(1, 0, 0, 0);
    static Color HeaderFill(bool hover) => hover ? Pal.HeaderFillHover : Pal.HeaderFill;

    static int OsBuild => Environment.OSVersion.Version.Build;

    // --- presentation: per-pixel alpha -----------------------------------------
    bool IsLayered => IsHandleCreated && (Native.GetWindowLong(Handle, Native.GWL_EXSTYLE) & Native.WS_EX_LAYERED) != 0;

    // DWM's own corner rounding (Windows 11) and non-client rendering are switched off: the
    // hand-painted, antialiased corners in the DIB are the window's only edge.
    void ApplyTheme()
    {
        if (!IsHandleCreated || IsDisposed) return;
        const int DWMWA_NCRENDERING_POLICY = 2, DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        int doNotRound = 1;                             // DWMWCP_DONOTROUND
        // The corner preference attribute is set only on build 22000 and later.
        if (OsBuild >= 22000)
            Native.DwmSetWindowAttributeInt(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref doNotRound, sizeof(int));
        int ncDisabled = 1;                             // DWMNCRP_DISABLED
        Native.DwmSetWindowAttributeInt(Handle, DWMWA_NCRENDERING_POLICY, ref ncDisabled, sizeof(int));
        // The old region is disposed only after the form has let go of it.
        Region old = Region;
        Region = null;                                  // a layered window must have no window region
        old?.Dispose();
        if (!_lookApplied)
        {
            _lookApplied = true;
            Trail.Add($"look: layered per-pixel alpha; WS_EX_LAYERED {IsLayered}; build {OsBuild}");
        }
        ApplyAffinity();
        RenderLayered();
    }

    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        QueueRender();
    }

    /// <summary>Coalesces repaint requests (hover, press, resize feedback) into one deferred
    /// UpdateLayeredWindow a turn later.</summary>
    void QueueRender()
    {
        if (_renderQueued || !IsHandleCreated || IsDisposed) return;
        _renderQueued = true;
        // The flag is cleared before rendering, so an invalidation raised during RenderLayered
        // queues one more render instead of being lost. Any number of requests before the posted
        // call runs collapse into one render.
        BeginInvoke(() => { _renderQueued = false; RenderLayered(); });
    }

    /// <summary>Paints the whole window into the BGRA DIB and presents it with UpdateLayeredWindow.
    /// The DIB is kept at the true window size and positioned at the window rect.</summary>
    void RenderLayered()
    {
        // Nothing is rendered while minimized or before the handle exists.
        if (!IsHandleCreated || IsDisposed || WindowState == FormWindowState.Minimized) return;
        // Sized from the screen window rect, not the client size, because the DIB is presented at
        // the window's screen position.
        if (!Native.GetWindowRect(Handle, out var wr)) return;
        int w = wr.Right - wr.Left, h = wr.Bottom - wr.Top;
        if (w < 1 || h < 1) return;
        EnsureDib(w, h);
        if (_dibBmp is null) { _lastUlw = "no DIB"; return; }

        using (var g = Graphics.FromImage(_dibBmp))
        {
            // Cleared every frame so shapes from the previous frame don't linger; untouched pixels
            // stay at alpha 0.
            g.Clear(Color.Transparent);
            g.SetClip(new Rectangle(0, 0, w, h));
            PaintAll(g);
        }

        // The screen DC is released in finally even if the update throws.
        nint screen = Native.GetDC(0);
        try
        {
            var dst = new Native.POINT { X = wr.Left, Y = wr.Top };
            var size = new Native.SIZE { cx = w, cy = h };
            var src = default(Native.POINT);
            var blend = new Native.BLENDFUNCTION
            {
                // BlendOp 0 is AC_SRC_OVER, the only defined value.
                BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = Native.AC_SRC_ALPHA,
            };
            bool ok = Native.UpdateLayeredWindow(Handle, screen, ref dst, ref size, _dibDC,
                                                 ref src, 0, ref blend, Native.ULW_ALPHA);
            _renders++;
            _lastUlw = ok ? $"ok {w}x{h}" : $"FAILED (Win32 error {Marshal.GetLastWin32Error()}) {w}x{h}";
            // _renders counts every attempt, so only failures among the first four renders reach
            // the trail.
            if (!ok && _renders < 5) Trail.Add("UpdateLayeredWindow " + _lastUlw);
        }
        finally { Native.ReleaseDC(0, screen); }
        // The overlays are repositioned after the main surface has been presented.
        SyncCornerOverlay(false);
        SyncDragPreview();
    }

    // WM_PAINT has no surface here anymore (layered windows never take it); the overrides only
    // belt-and-braces against a paint that sneaks in ahead of the first explicit render.
    protected override void OnPaint(PaintEventArgs e) { }
    protected override void OnPaintBackground(PaintEventArgs e) { }
}
