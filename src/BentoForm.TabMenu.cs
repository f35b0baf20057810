using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using BentoBox.Accessibility;

namespace BentoBox;

internal sealed partial class BentoForm : Form
{
    // ---- media buttons ----------------------------------------------------------
    private void DrawMediaButton(Graphics g, Rectangle r, int glyph, bool enabled, bool lightFrame)
    {
        // Play and pause are one button, so glyphs 2 and 5 share hover slot 2; any unknown glyph
        // also falls back to slot 2.
        int slot = glyph switch { 1 => 1, 3 => 3, 6 => 6, _ => 2 };
        bool hover = enabled && _mediaHover == slot, press = hover && _mediaPress == slot;
        if (hover)
        {
            var hoverBase = Pal.Slots.Base;
            // On a light frame the hover tint is the palette base at low alpha, on a dark one
            // white; pressing lowers the alpha.
            var fill = lightFrame ? Color.FromArgb(press ? 28 : 40, hoverBase) : Color.FromArgb(press ? 20 : 30, 255, 255, 255);
            using (var p = RoundedRect(Rectangle.Inflate(r, -1, -1), Math.Max(3, r.Height / 3)))
            using (var b = new SolidBrush(fill))
                g.FillPath(b, p);
        }
        // The value passed is 255 when hovered, 220 idle and 70 disabled.
        using var brush = new SolidBrush(Ink(enabled ? (hover ? 255 : 220) : 70));
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        float sz = Sc(1);
        switch (glyph)
        {
            case 2: // play
                g.FillPolygon(brush, new[] { new PointF(cx - 3.5f * sz, cy - 5.5f * sz), new PointF(cx + 5.5f * sz, cy), new PointF(cx - 3.5f * sz, cy + 5.5f * sz) });
                break;
            case 5: // pause
                g.FillRectangle(brush, cx - 4.5f * sz, cy - 5f * sz, 3f * sz, 10f * sz);
                g.FillRectangle(brush, cx + 1.5f * sz, cy - 5f * sz, 3f * sz, 10f * sz);
                break;
            case 1: // previous track
                g.FillRectangle(brush, cx - 5f * sz, cy - 4.5f * sz, 2f * sz, 9f * sz);
                g.FillPolygon(brush, new[] { new PointF(cx + 4.5f * sz, cy - 4.5f * sz), new PointF(cx - 2.5f * sz, cy), new PointF(cx + 4.5f * sz, cy + 4.5f * sz) });
                break;
            case 3: // next track
                g.FillRectangle(brush, cx + 3f * sz, cy - 4.5f * sz, 2f * sz, 9f * sz);
                g.FillPolygon(brush, new[] { new PointF(cx - 4.5f * sz, cy - 4.5f * sz), new PointF(cx + 2.5f * sz, cy), new PointF(cx - 4.5f * sz, cy + 4.5f * sz) });
                break;
            case 6: // chevron
                // The pen is at least 1.5 wide so the chevron stays visible at small sizes.
                using (var pen = new Pen(brush.Color, Math.Max(1.5f, 1.6f * sz)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(cx - 4f * sz, cy - 2f * sz), new PointF(cx, cy + 2f * sz), new PointF(cx + 4f * sz, cy - 2f * sz) });
                break;
        }
    }

    // ---- note glyph ----------------------------------------------------------------

    /// <summary>Two beamed music notes in the given colour.</summary>
    private void DrawNoteGlyph(Graphics g, Rectangle r, Color c)
    {
        // Only the width sets the unit: an 18 px box gives u = 1, a 36 px box u = 2; the glyph
        // spans 16 units down whatever the height.
        float u = r.Width / 18f;                 // 18-unit design grid
        using var fill = new SolidBrush(c);
        using var pen = new Pen(c, Math.Max(1.4f, 1.8f * u));
        g.FillEllipse(fill, r.X + 1f * u, r.Y + 11f * u, 6f * u, 5f * u);
        g.FillEllipse(fill, r.X + 10f * u, r.Y + 9f * u, 6f * u, 5f * u);
        g.DrawLine(pen, r.X + 6.5f * u, r.Y + 13f * u, r.X + 6.5f * u, r.Y + 3f * u);
        g.DrawLine(pen, r.X + 15.5f * u, r.Y + 11f * u, r.X + 15.5f * u, r.Y + 1f * u);
        g.FillPolygon(fill, new[]
        {
            new PointF(r.X + 5.6f * u, r.Y + 2.4f * u),
            new PointF(r.X + 16.4f * u, r.Y + 0.2f * u),
            new PointF(r.X + 16.4f * u, r.Y + 3.4f * u),
            new PointF(r.X + 5.6f * u, r.Y + 5.6f * u),
        });
    }

    // ---- reopening closed tabs (Leader+Shift+T) -------------------------------------

    /// <summary>Takes the newest closed tab that hasn't been reopened since.</summary>
    internal static ClosedTab? PopClosed() => s_closed.Pop();

    /// <summary>Remembers a tab that's about to be removed well enough to bring it back: what it
    /// was showing and where it sat.</summary>
    private void RememberClosed(Slot slot, int index, BoxTab tab)
    {
        // A failure here is logged and swallowed so the tab removal still goes ahead.
        try
        {
            // Nothing is recorded while the form is closing or for a negative index.
            if (_closing || index < 0) return;
            // A Chrome tab is recorded as a web tab at zoom 1, so it comes back as a page.
            var url = tab.ChromeUrl;
            if (url != null)
                s_closed.Push(new ClosedTab(_ws.Id, slot.BoxId, index, "web", tab.Title) { Url = url, Zoom = 1 });
            else if (tab.Web is { } w)
            {
                double zoom = 1;
                // Reading the zoom can throw while the view is going away; the tab is then
                // remembered at 1.
                try { zoom = w.Zoom; } catch { }
                s_closed.Push(new ClosedTab(_ws.Id, slot.BoxId, index, "web", tab.Title) { Url = w.Url, Zoom = zoom });
            }
            else if (tab.Docked is { } d)
            {
                EnsureAppInfo(tab); // the exe is still readable while it is open
                // The window handle is kept only while it is alive; 0 makes a restore relaunch the
                // exe instead.
                s_closed.Push(new ClosedTab(_ws.Id, slot.BoxId, index, "app", d.Title)
                {
                    Hwnd = d.Alive ? d.Hwnd : 0,
                    Exe = tab.AppExe, Args = tab.AppArgs,
                });
            }
            else if (tab.Pending is { } p)
                s_closed.Push(new ClosedTab(_ws.Id, slot.BoxId, index, "app", p.Name) { Exe = p.Exe, Args = p.Args });
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>Reads the program an app tab launched, so it can be brought back after it dies.</summary>
    private static void EnsureAppInfo(BoxTab t)
    {
        if (t.AppInfoRead || t.Docked is not { } d || !d.Alive) return;
        // Set before the lookup so a failed lookup isn't repeated every time the tab closes.
        t.AppInfoRead = true;
        var li = ProcessInfo.RelaunchInfo(d.Hwnd);
        // With no result both stay null, and a restore then reports the app can't be brought back.
        t.AppExe = li?.Item1;
        t.AppArgs = li?.Item2;
    }

    /// <summary>Puts a remembered tab back: its site reopened at its place, or its app re-docked
    /// (the original window if it is still this same one, otherwise relaunched).</summary>
    internal string? RestoreClosedTab(ClosedTab tab)
    {
        if (IsDisposed) return null;
        BringForward();
        // The old box on this workstation if it's still there, else the current one if it has room,
        // else any box with room.
        var keep = _slots.FirstOrDefault(x => x.BoxId == tab.BoxId && tab.WorkstationId == _ws.Id);
        var cur = ActiveBoxIndex();
        var slot = keep is { Tabs.Full: false } ? keep
                 : cur >= 0 && cur < _slots.Count && !_slots[cur].Tabs.Full ? _slots[cur]
                 : _slots.FirstOrDefault(x => !x.Tabs.Full);
        // The entry goes back on the stack so a full grid doesn't lose it; it can be reopened once
        // a box has room.
        if (slot == null) { s_closed.Push(tab); return "Every box has 6 tabs"; }
        // The saved position is honoured only in the original box and is clamped to the tab count:
        // index 4 with 2 tabs left becomes 2. Any other box gets -1.
        var index = ReferenceEquals(slot, keep) ? Math.Clamp(tab.Index, 0, slot.Tabs.Count) : -1;
        var title = Short(tab.Title, 30);
        if (tab.IsWeb)
        {
            var url = NormalizeUrl(tab.Url);
            // An address that doesn't normalise is dropped, not pushed back.
            if (url == null) return "Nothing to reopen";
            CreateWebSlot(slot.Index, url, false, tab.Zoom, index, true, true);
            FocusBox(slot.Index);
            return "Reopened: " + title;
        }
        // The app's own window, if it's still around and isn't somebody else's now.
        if (tab.Hwnd != IntPtr.Zero && Native.IsWindow(tab.Hwnd)
            && WorkspaceManager.OwnerOf(tab.Hwnd) == null && IsDockCandidate(tab.Hwnd, false)
            && DockWindow(tab.Hwnd, slot.Index, true, index))
            return "Re-docked: " + title;
        if (!string.IsNullOrWhiteSpace(tab.Exe))
        {
            AddPendingTab(slot.Index, tab.Exe!, tab.Args ?? "", tab.Title, index, true, false);
            return "Relaunching: " + title;
        }
        return "That app can't be brought back";
    }

    // ---- the tab context menu ------------------------------------------------------

    /// <summary>Right-clicking a strip tab opens its menu, drawn in the grid's glass language; the
    /// verbs come from TabMenuModel per tab kind. Returns false off a tab so the strip falls back
    /// to switching. Posted via BeginInvoke so the item's action (which can navigate, relaunch or
    /// split) runs outside the mouse event.</summary>
    private bool TryShowTabMenu(Point p)
    {
        var hit = TabAt(p, true);
        if (hit == null) return false;
        var (slot, index, _) = hit.Value;
        var tab = slot.Tabs[index];
        Capture = false; // the strip captured the mouse at press; let go before the menu runs
        var at = PointToScreen(p);
        BeginInvoke(new Action(() =>
        {
            // The box or tab may be gone by the time this posted call runs.
            if (IsDisposed || !_slots.Contains(slot) || !slot.Tabs.Contains(tab)) return;
            // The menu is built when it opens, so it reflects the tab as it is then.
            OpenGlassMenu(() => BuildTabMenu(slot, tab, at), null, at, 300, 0);
        }));
        return true;
    }

    /// <summary>
    /// Order matters: a Chrome tab still waiting on its launch has both ChromeUrl and Pending set
    /// and must read as "chrome", which the "smart" row relies on to offer "Open in Chrome again".
    /// </summary>
    private static string KindOf(BoxTab t) =>
        t.Web != null ? "web" : t.ChromeUrl != null ? "chrome" : t.Pending != null ? "pending" : "app";

    private List<MenuRow> BuildTabMenu(Slot s, BoxTab tab, Point at)
    {
        var rows = new List<MenuRow>();
        if (!_slots.Contains(s) || !s.Tabs.Contains(tab))
        {
            rows.Add(MenuRow.Label("That tab is gone"));
            return rows;
        }
        var kind = KindOf(tab);
        rows.Add(MenuRow.Caption(Short(tab.Title, 44)));
        foreach (var id in TabMenuModel.Items(kind, s.Tabs.Count, s.Tabs.Full, _tree.CanSplit))
            switch (id)
            {
                case "close":
                    rows.Add(MenuRow.Item(kind == "app" ? "Undock" : "Close tab",
                        () => CloseOrUndockTab(s.Index, s.Tabs.IndexOf(tab)),
                        kind == "app" ? "Gives the app back (Leader+T re-docks it)" : "Leader+T brings it back"));
                    break;
                case "others":
                    rows.Add(MenuRow.Item("Close other tabs", () => CloseOtherTabs(s, tab), "Other apps are given back, pages closed"));
                    break;
                case "duplicate":
                    rows.Add(MenuRow.Item("Duplicate", () => ExecuteTabCommand(s.Index, tab, "DuplicateTab"),
                        "The same page in a new tab next to it"));
                    break;
                case "reload":
                    rows.Add(MenuRow.Item("Reload", () => ExecuteTabCommand(s.Index, tab, "ReloadTab")));
                    break;
                case "copyurl":
                    rows.Add(MenuRow.Item("Copy address", () => ExecuteTabCommand(s.Index, tab, "CopyTabUrl"),
                        Short(tab.Web?.Url ?? "", 46)));
                    break;
                case "address":
                    rows.Add(MenuRow.Item("Edit address…", () => ShowAddressBox(tab), "Ctrl+L in the page"));
                    break;
                case "smart":
                {
                    var (tl, tv) = SmartLoading.MenuToggle(kind == "chrome");
                    if (kind == "chrome")
                    {
                        if (tab.Pending is { Failed: true })
                            rows.Add(MenuRow.Item("Open in Chrome again", () => StartChromeLaunch(tab)));
                        rows.Add(MenuRow.Toggle(tl, tv, () => ToggleSmart(tab), "Closes this Chrome window, back to a web box"));
                        break;
                    }
                    var (b, _) = SmartBrowser();
                    rows.Add(MenuRow.Toggle(tl, tv, () => ToggleSmart(tab),
                        b == SmartLoading.Browser.None ? "Needs Google Chrome or Microsoft Edge"
                        : b == SmartLoading.Browser.Edge ? "Chrome not found: opens in Microsoft Edge, docked here"
                        : "Opens this site in your Chrome, docked here",
                        b != SmartLoading.Browser.None));
                    break;
                }
                case "relaunch":
                    rows.Add(MenuRow.Item("Relaunch", () => ExecuteTabCommand(s.Index, tab, "RelaunchTab"),
                        Short(tab.Pending?.Exe ?? "", 46)));
                    break;
                case "popout":
                    rows.Add(MenuRow.Item("Pop out to a new box", () => ExecuteTabCommand(s.Index, tab, "PopOutTab"),
                        "Splits this box; the tab moves into the new half"));
                    break;
                case "box":
                    rows.Add(MenuRow.Sep());
                    rows.Add(MenuRow.Item("Box options…", () => ShowBoxMenu(s, at), "Lock size, split, zoom, remove"));
                    break;
            }
        return rows;
    }

    /// <summary>Closes every other tab in this box, bringing the chosen one to the front first.
    /// Web pages go away; applications are given back: a docked window returns to its desktop
    /// and can be brought back with Leader+T.</summary>
    private void CloseOtherTabs(Slot s, BoxTab keep)
    {
        if (!_slots.Contains(s) || !s.Tabs.Contains(keep)) return;
        if (!ReferenceEquals(s.ActiveTab, keep))
            ActivateTab(s.Index, s.Tabs.IndexOf(keep));
        // The list is copied first because closing changes the tab list, and it is walked from the
        // end so indexes of tabs still to close stay valid. Each tab is rechecked because closing
        // one can already have taken another away.
        foreach (var other in s.Tabs.Items.Where(t => t != keep).Reverse().ToList()) // from the end
            if (s.Tabs.Contains(other)) CloseOrUndockTab(s.Index, s.Tabs.IndexOf(other));
        DoLayout();
        Invalidate();
    }

    /// <summary>Pop-out only: the tab joins a NEW box made of this box's own space, so nothing else
    /// has to fit on the screen.</summary>
    private void PopOutTab(Slot s, BoxTab tab)
    {
        // Needs at least two tabs, so the box being split never ends up empty.
        if (!_slots.Contains(s) || !s.Tabs.Contains(tab) || s.Tabs.Count < 2) return;
        // The slots from before the split identify the new box afterwards.
        var before = _slots.ToHashSet();
        // The longer side is split: a box at least as wide as tall is split Vertical.
        var orientation = s.Bounds.Width >= s.Bounds.Height ? SplitOrientation.Vertical : SplitOrientation.Horizontal;
        if (!SplitBox(s, orientation, 0.5, false)) { ShowAlert("No room to split that box."); return; }
        var newSlot = _slots.FirstOrDefault(x => !before.Contains(x));
        // The split may have replaced the original box; then nothing is moved.
        if (newSlot == null || !_slots.Contains(s)) return;
        MoveTabToBox(s.Index, s.Tabs.IndexOf(tab), newSlot.Index);
    }

    /// <summary>The back/forward glyphs are buttons: a click in the header navigates the page.</summary>
    private bool HeaderNavButton(int slot, Point p, bool back)
    {
        if (slot < 0 || slot >= _slots.Count) return false;
        var s = _slots[slot];
        if (s.Web is not { } w || !s.Header.Contains(p)) return false;
        if (back) w.Back(); else w.Forward();
        return true;
    }

    /// <summary>Glue that only a web box has: Ctrl+L opens the address box over the box's own
    /// header, site zoom is recalled when a page settles and remembered when it changes, and a
    /// page that reports DRM earns an offer to turn smart loading off.</summary>
    private void WireWebQol(BoxTab tab, WebSlot ws)
    {
        ws.AddressRequested += () =>
        {
            // Deferred so the popup opens after the page's event handler has returned.
            if (!IsDisposed && !_closing)
                BeginInvoke(new Action(() => ShowAddressBox(tab)));
        };
        ws.DrmUnsupported += (key) =>
        {
            if (!IsDisposed && !_closing)
                BeginInvoke(new Action(() => OfferSmartOffAfterDrm(tab, key)));
        };
        ws.SiteZoomFor = url =>
        {
            var key = SiteZoom.HostKey(url);
            return key != null && _settings.SiteZoom.TryGetValue(key, out var z) ? SiteZoom.Clamp(z) : null;
        };
        ws.ZoomChanged += (url, z) =>
        {
            if (IsDisposed || _closing) return;
            // Stored to two decimals: 1.2499 becomes 1.25.
            tab.WebZoom = Math.Round(z, 2);
            // Settings are saved only when Remember reports a change.
            if (SiteZoom.Remember(_settings.SiteZoom, url, z))
                ScheduleSettingsSave();
        };
    }

    /// <summary>Saves a working change (new site zoom) a little later: without this, a site's
    /// zoom dies with the process.</summary>
    private void ScheduleSettingsSave()
    {
        // Changes within 900 ms share one save: five quick zoom steps write the settings once.
        if (_savePending) return;
        _savePending = true;
        Later(900, () => { _savePending = false; _settings.Save(); });
    }

    /// <summary>The address bar for a web box (Ctrl+L, or the tab menu): a glass address popup
    /// anchored to the box's own header, so it reads as part of the box wearing the URL and doesn't
    /// cover the one you are looking at. Enter loads it here; Alt+Enter (or a tab that isn't this
    /// box's web tab any more) opens it in a new tab next to this one.</summary>
    private void ShowAddressBox(BoxTab tab, string? initial = null)
    {
        if (IsDisposed || tab.Web is not { } ws) return;
        var si = _slots.FindIndex(x => x.Tabs.Contains(tab));
        if (si < 0) return;
        var slot = _slots[si];
        BringForward();
        var host = slot.TitleArea.IsEmpty ? slot.Header : slot.TitleArea;
        // Width is the box width less 16, between 320 and 640: a 500 box gives 484, a 1000 box
        // 640, a 200 box 320, which is wider than the box.
        var width = Math.Max(Sc(320), Math.Min(Sc(640), slot.Bounds.Width - Sc(16)));
        // Left edge follows the title area but stays 8 inside the box; when the popup is wider
        // than the box the left margin wins.
        var at = PointToScreen(new Point(Math.Max(slot.Bounds.X + Sc(8), Math.Min(host.X, slot.Bounds.Right - width - Sc(8))),
                                         slot.Bounds.Y + Sc(2)));
        var popup = new SearchPopup("Search " + SearchEngines.Name(_settings.SearchEngine) + " or type an address (Alt+Enter: new tab)",
            initial ?? ws.Url ?? "", DeviceDpi, Pal.HeaderAccentA(255), null,
            (_, text, alt) =>
            {
                text = text.Trim();
                if (text.Length == 0 || IsDisposed) return;
                var target = SearchEngines.Resolve(text, _settings.SearchEngine);
                var current = _slots.FindIndex(x => x.Tabs.Contains(tab));
                // A new tab is opened on Alt+Enter, or when the tab has left every box or no
                // longer holds a page.
                if (alt || current < 0 || tab.Web == null)
                {
                    // The tab's own box if it has room, otherwise the first box with room.
                    var ni = current >= 0 && !_slots[current].Tabs.Full ? current : _slots.FindIndex(x => !x.Tabs.Full);
                    if (ni < 0) { ShowAlert("Every box has 6 tabs."); return; }
                    // Placed right after the original tab when in the same box; -1 otherwise.
                    var nt = CreateWebSlot(ni, target, false, 1, current == ni ? _slots[current].Tabs.IndexOf(tab) + 1 : -1, true, true);
                    if (nt != null && ni == current) nt.Opener = tab; // may close back to this one
                }
                else
                {
                    tab.Web.Navigate(target);
                    // Focus failures are ignored; the navigation has already started.
                    try { tab.Web.Host.Activate(); tab.Web.View.Focus(); } catch { }
                }
            }, 8);
        popup.ShowAt(this, at, width);
    }

    private BoxTab? AddPendingTab(int slot, string exe, string args, string title, int at, bool start, bool adopt)
    {
        // AppInfoRead is set so EnsureAppInfo never overwrites the saved exe and arguments.
        var pending = new BoxTab { Pending = new PendingApp { Exe = exe, Args = args, SavedTitle = title }, AppExe = exe, AppArgs = args, AppInfoRead = true };
        // If the tab can't be added, nothing is started and null is returned.
        if (!AddTab(slot, pending, at)) return null;
        DockStateChanged();
        if (start) StartRelaunch(pending, adopt);
        return pending;
    }

    private bool TabAlive(BoxTab tab) =>
        !IsDisposed && !_closing && _slots.Any(x => x.Tabs.Contains(tab));

    /// <summary>Snapshot of every dockable top-level window, filtered to one exe.</summary>
    private List<(nint hwnd, RelaunchRules.Candidate c)> RelaunchCandidates(string exe, HashSet<nint>? before)
    {
        var found = new List<(nint, RelaunchRules.Candidate)>();
        var pathsByPid = new Dictionary<uint, string>(); // many windows share a pid
        Native.EnumWindows((h, _) =>
        {
            // Windows already owned by a workspace, or claimed by a relaunch that is about to
            // dock, are never offered.
            if (!IsDockCandidate(h, true) || WorkspaceManager.OwnerOf(h) != null || s_claimed.Contains(h)) return true;
            uint pid = ProcessInfo.PidOf(h);
            // Many windows share a process, so each pid's image path is looked up only once per
            // scan.
            if (!pathsByPid.TryGetValue(pid, out var path)) pathsByPid[pid] = path = ProcessInfo.ImagePath(pid);
            if (AppCommand.SameExe(path, exe))
                found.Add((h, new RelaunchRules.Candidate((long)h, Native.GetWindowText(h), before != null && !before.Contains(h))));
            return true;
        }, 0);
        return found;
    }

    /// <summary>Brings a relaunched app to the tab. Two jobs:
    /// 1 — ADOPT a running instance of the same exe if one fits this saved tab;
    /// 2 — otherwise start a NEW instance and wait, a bounded time, for its window.
    /// The attempt number in the closure guards against a slow retry docking into a tab that a
    /// Reload has already moved on from.</summary>
    private void StartRelaunch(BoxTab tab, bool adopt)
    {
        // A "Chrome:" tab's "app" is Chrome running THIS url.
        if (tab.ChromeUrl != null)
        {
            StartChromeLaunch(tab);
            return;
        }
        if (tab.Pending is not { } p || !TabAlive(tab)) return;
        // Each start bumps the attempt number; a timer or delayed dock from an older attempt sees
        // the mismatch and gives up.
        var attempt = ++p.Attempt;
        p.Failed = false;
        p.Running = true;
        Invalidate();
        // A running instance is tried before the exe is checked, so adoption still works when the
        // saved path no longer exists.
        if (adopt && RelaunchRules.PickExisting(RelaunchCandidates(p.Exe, null).Select(x => x.c).ToList(), p.SavedTitle, p.Exe) is { } chosen)
        {
            Trail.Add("relaunch: re-docking running '" + Shorten(p.Name) + "'");
            CompletePending(tab, (nint)chosen);
            return;
        }
        if (!File.Exists(p.Exe)) { FailPending(tab, "not found: " + p.Exe); return; }

        var before = new HashSet<nint>();
        // Every window that exists before the start is recorded so the poll can tell which windows
        // are new.
        Native.EnumWindows((h, _) => { before.Add(h); return true; }, 0);
        try
        {
            // Started from its own folder, with its saved arguments.
            var load = new ProcessStartInfo(p.Exe, p.Args) { UseShellExecute = false };
            // GetDirectoryName returns null for a root path, so the working directory then falls
            // back to empty.
            load.WorkingDirectory = Path.GetDirectoryName(p.Exe) ?? "";
            // Only the Process handle is disposed; the started program keeps running.
            Process.Start(load)?.Dispose();
            Trail.Add("relaunch: started " + Path.GetFileName(p.Exe) + " " + (p.Args.Length > 0 ? "(with args)" : ""));
        }
        catch (Exception ex) { FailPending(tab, ex.Message); return; }

        var sw = Stopwatch.StartNew();
        // Polls every 400 ms for up to 15 s, about 37 ticks; the last tick tells the picker it is
        // the last chance before failing.
        var timer = new System.Windows.Forms.Timer { Interval = 400 };
        timer.Tick += (_, _) =>
        {
            // Stops silently once the tab is gone, its pending record was replaced, or a newer
            // attempt started; only one attempt's timer can dock.
            if (!TabAlive(tab) || !ReferenceEquals(tab.Pending, p) || p.Attempt != attempt)
            { timer.Stop(); timer.Dispose(); return; }
            bool lastChance = sw.ElapsedMilliseconds >= 15_000;
            List<(nint hwnd, RelaunchRules.Candidate c)> found;
            // A failed window scan counts as "nothing yet" for this tick rather than ending the
            // wait.
            try { found = RelaunchCandidates(p.Exe, before); }
            catch (Exception ex) { Log.Error(ex); found = new(); }
            if (RelaunchRules.PickAfterLaunch(found.Select(x => x.c).ToList(), p.SavedTitle, lastChance) is { } picked)
            {
                timer.Stop(); timer.Dispose();
                var h = (nint)picked;
                s_claimed.Add(h); // no other tab may grab this window in the gap before DockWindow claims it
                // The window stays in s_claimed for the 350 ms before docking, and is docked then
                // only if the tab is still waiting on this same attempt.
                Later(350, () => { s_claimed.Remove(h); if (TabAlive(tab) && ReferenceEquals(tab.Pending, p) && p.Attempt == attempt) CompletePending(tab, h); });
            }
            else if (lastChance) { timer.Stop(); timer.Dispose(); FailPending(tab, "no window in 15 s"); }
        };
        timer.Start();
    }

    private void FailPending(BoxTab tab, string why)
    {
        if (tab.Pending is not { } p) return;
        // The tab stays in place as a failed pending tab, which the menu can relaunch.
        p.Running = false;
        p.Failed = true;
        Trail.Add("relaunch of '" + Shorten(p.Name) + "' failed: " + why);
        DoLayout();
        Invalidate();
    }

    private void CompletePending(BoxTab tab, nint hwnd)
    {
        var at = _slots.FindIndex(x => x.Tabs.Contains(tab));
        if (at < 0 || tab.Pending is not { } p) return;
        var slot = _slots[at];
        var index = slot.Tabs.IndexOf(tab);
        var wasActive = ReferenceEquals(slot.ActiveTab, tab);
        var shown = slot.ActiveTab;
        // The pending tab comes out first so DockWindow can put the docked window at the same
        // index; if docking fails it is put back.
        slot.Tabs.Remove(tab);
        p.Running = false;
        // A window already docked in any box is left where it is.
        if (!WorkspaceManager.Forms.Any(f => f.HasDocked(hwnd)) && DockWindow(hwnd, at, false, index))
        {
            tab.Pending = null;
            // Docking activates the window's tab; the previously shown tab is brought back if the
            // pending one wasn't active.
            if (!wasActive && shown != null && slot.Tabs.Contains(shown)) ActivateTab(at, slot.Tabs.IndexOf(shown));
            SaveLayout();
            Trail.Add($"relaunch: '{Shorten(p.Name)}' re-docked in box {at} tab {index + 1}");
        }
        else
        {
            // Put back at its old place, clamped to the current count.
            slot.Tabs.Add(tab, wasActive, Math.Min(index, slot.Tabs.Count));
            if (wasActive && !ReferenceEquals(shown, tab) && shown != null) HideTab(shown);
            FailPending(tab, "couldn't dock its window");
            DockStateChanged();
        }
    }
}
