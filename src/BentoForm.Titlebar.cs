/*
 * Builds the rows of the title-bar menu and of the per-box picker, and holds the small setting
 * handlers those rows call. BuildTitleMenu reads the current settings, layout and window state
 * each time it runs, so labels, checked states and enabled flags match the moment the menu is
 * built; it is passed to OpenGlassMenu as a delegate, together with _menuExpanded, the set of
 * expanded group keys. Most handlers write one setting, call _settings.Save() straight away, then
 * apply the change or show a status line. Integration tiles share a single _intOpen id, and
 * EditHotkey reopens the menu at its saved scroll position after the recorder returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BentoBox;

internal sealed partial class BentoForm
{
    /// <summary>
    /// Rows are appended in display order, and each Section row carries a string key such as
    /// "layout" or "integrations"; the "integrations" key is also looked up in _menuExpanded
    /// further down.
    /// </summary>
    private List<MenuRow> BuildTitleMenu()
    {
        var rows = new List<MenuRow>();
        bool maxed = WindowState == FormWindowState.Maximized;
        // mgr can be null; the New BentoBox chip is then built with its fourth argument false, and
        // its action does nothing through the null-conditional call.
        WorkspaceManager? mgr = WorkspaceManager.Current;

        // Name & new window.
        rows.Add(MenuRow.ChipRow("",
        [
            new("New BentoBox", () => mgr?.NewWorkstation(this), false, mgr != null, false)
            { Glyph = "plus", Tip = "New BentoBox" },
            new("Rename…", ShowRename, false, true, false) { Bold = true },
        ]));
        // The window's position is shown only when more than one form is open: OrderIndex 1 with 3
        // windows reads "BentoBox 2 of 3". A 40-character name is cut by Short to 29 characters
        // plus "…".
        int windowCount = WorkspaceManager.Forms.Count;
        rows.Add(MenuRow.Caption(windowCount > 1
            ? $"“{Short(_ws.Name, 30)}” · BentoBox {_ws.OrderIndex + 1} of {windowCount}" : $"“{Short(_ws.Name, 30)}”"));
        rows.Add(MenuRow.Sep());
        rows.Add(MenuRow.Section("layout", "Layout"));
        // A rolled-up window shows "Unroll" even if it is also maximized; all three labels run the
        // same OnMaxButton handler.
        rows.Add(MenuRow.Item(_rolledUp ? "Unroll" : maxed ? "Restore size" : "Maximize",
            OnMaxButton, "Fills this monitor's work area. Double-clicking the title bar does the same."));
        rows.Add(MenuRow.Item("Minimize", () => WindowState = FormWindowState.Minimized));
        rows.Add(MenuRow.Item("Reset box sizes", ResetBoxSizes, "Every gap back to an even split", enabled: _slots.Count > 1));
        // Disabled only when the layout is already a single empty box, which is exactly what this
        // command produces.
        rows.Add(MenuRow.Item("Reset layout (1 box)", ResetLayout, "Gives back every app, closes every page, one empty box",
            enabled: _slots.Count > 1 || _slots.Any(x => x.Occupied)));
        rows.Add(MenuRow.Item("Undock all", ClearAllTabs, "Every tab in every box; the boxes stay",
            enabled: _slots.Any(x => x.Occupied)));
        // The row appears only while _zoomSlot is non-negative, and it passes -1 to SetZoom.
        if (_zoomSlot >= 0)
        {
            rows.Add(MenuRow.Item("Exit zoom", () => SetZoom(-1),
                $"Back to all the boxes ({HotkeyHint("ZoomBox")})", true));
        }
        rows.Add(MenuRow.Label("Drag inward from a box's corner to split it; drag the gaps to resize. Up to 6 boxes, 6 tabs each."));

        // Appearance: one expandable group for every look setting.
        rows.Add(MenuRow.Section("look", "Appearance"));
        AddAppearanceRows(rows);
        // The toggle shows as on only when both SnipSwap and Pal.BlurWanted are true, and
        // Pal.BlurWanted is also passed as the last argument. A click flips the stored SnipSwap
        // value whatever the toggle displays.
        rows.Add(MenuRow.Toggle("Auto screenshot swap", _settings.SnipSwap && Pal.BlurWanted,
            () => { _settings.SnipSwap = !_settings.SnipSwap; _settings.Save(); },
            "Win+Shift+S / PrtSc make BentoBox capturable", Pal.BlurWanted));
        rows.Add(MenuRow.Toggle("Always on top", _settings.AlwaysOnTop,
            () => SetAlwaysOnTop(!_settings.AlwaysOnTop), "The box and its docked windows stay above other windows", true));
        rows.Add(MenuRow.Toggle("Hide docked windows' title bars", _settings.HideTitleBars,
            () => SetHideTitleBars(!_settings.HideTitleBars), enabled: true));
        rows.Add(MenuRow.Toggle("Rounded corners", _settings.RoundedCorners,
            () => SetRoundedCorners(!_settings.RoundedCorners), "Off: every box, window, overlay and preview is square", true));
        // Shown as on only while rounded corners are on, with RoundedCorners as the last argument.
        // A click flips only CurvedInnerOverlay, so that stored value is kept while rounded
        // corners are off.
        rows.Add(MenuRow.Toggle("Curved inner corners", _settings.CurvedInnerOverlay && _settings.RoundedCorners,
            () => SetCurvedInnerOverlay(!_settings.CurvedInnerOverlay), "Round docked apps' and pages' corners to match the boxes", _settings.RoundedCorners));
        rows.Add(MenuRow.Toggle("Roll up", _settings.RollUp,
            () => SetRollUp(!_settings.RollUp), "Double-click a maximized BentoBox's top bar to roll it up to the bar", true));
        rows.Add(MenuRow.Toggle("Show media controls in top bar", _settings.ShowMediaControls,
            () => SetMediaControls(!_settings.ShowMediaControls), "What's playing (Spotify, Chrome, web boxes): click its icon for controls", true));
        // The hint reads the current keys of the three media bindings, so it follows any rebinding
        // the next time the menu is built.
        rows.Add(MenuRow.Toggle("Media hotkeys", _settings.MediaHotkeys,
            () => SetMediaHotkeys(!_settings.MediaHotkeys),
            $"Leader then {Vk.Name(_settings.Hotkeys.Get("MediaPlayPause").Key)} play / pause, {Vk.Name(_settings.Hotkeys.Get("MediaPrevious").Key)} previous, {Vk.Name(_settings.Hotkeys.Get("MediaNext").Key)} next", true));
        rows.Add(MenuRow.Toggle("Focus highlight", _settings.FocusHighlight,
            () => SetFocusHighlight(!_settings.FocusHighlight), "A subtle accent outline on the box you're working in", true));
        // The slider works in slider units, and GapRules converts in both directions. The first
        // callback applies the gap with save: false; the second leaves save at SetGap's
        // default.
        MenuRow gap = MenuRow.Slider("gap", "Gap size", GapRules.ToSlider(_settings.GapPx),
            v => SetGap(GapRules.FromSlider(v), save: false),
            v => SetGap(GapRules.FromSlider(v)));
        // The value label runs the same FromSlider conversion as the callbacks, so it shows the
        // pixel gap the callbacks apply rather than the raw slider unit.
        gap.ValueText = v => GapRules.FromSlider(v) + " px";
        rows.Add(gap);

        // Integrations, one group per category.
        rows.Add(MenuRow.Section("integrations", "Integrations"));
        // The refresh runs only while the group is expanded, and BeginInvoke queues it on the UI
        // thread instead of running it in the middle of the build.
        if (_menuExpanded.Contains("integrations"))
        {
            BeginInvoke(() => Integrations.RefreshAsync(force: false));
        }
        // Each category adds a caption and a tile row, plus a detail card when the open provider
        // belongs to that category.
        foreach (IntegrationCategory cat in Integrations.Categories)
        {
            AddIntegrationRows(rows, cat);
        }

        // Master switch, the Leader, every shortcut, one click to reset.
        rows.Add(MenuRow.Section("hotkeys", "Hotkeys"));
        AddHotkeyRows(rows);

        rows.Add(MenuRow.Section("extensions", "Extensions"));
        AddExtensionRows(rows);

        // Everything else.
        rows.Add(MenuRow.Section("advanced", "Advanced"));
        // The last chip argument is true only for the option matching the stored BrowserDock
        // string, so exactly one chip is marked when the stored value is one of the three keys.
        rows.Add(MenuRow.ChipRow("Docked browser tab",
        [
            new("Web tab", () => SetBrowserDock("convert"), true, true, _settings.BrowserDock == "convert"),
            new("App window", () => SetBrowserDock("app"), true, true, _settings.BrowserDock == "app"),
            new("Keep as-is", () => SetBrowserDock("keep"), true, true, _settings.BrowserDock == "keep"),
        ]));
        rows.Add(MenuRow.Toggle("Web full screen fills the monitor", _settings.WebFullScreenMonitor,
            () => { _settings.WebFullScreenMonitor = !_settings.WebFullScreenMonitor; _settings.Save(); PlaceWebViews(); },
            "Off: a full-screen video fills just its box", true));
        AddSmartLoadingRows(rows);
        // The stored engine goes through SearchEngines.Normalize before it is compared with each
        // id, so at most one chip is marked.
        rows.Add(MenuRow.ChipRow("Search engine",
            SearchEngines.All.Select(id => new Chip(SearchEngines.Name(id), () => SetSearchEngine(id),
                true, true, SearchEngines.Normalize(_settings.SearchEngine) == id)).ToArray()));
        rows.Add(MenuRow.ChipRow("Web popups",
        [
            new("New tab", () => SetPopups("tab"), true, true, _settings.WebPopups == "tab"),
            new("Smart", () => SetPopups("auto"), true, true, _settings.WebPopups == "auto"),
            new("Same box", () => SetPopups("same"), true, true, _settings.WebPopups == "same"),
            new("Default browser", () => SetPopups("browser"), true, true, _settings.WebPopups == "browser"),
        ]));
        rows.Add(MenuRow.Label("New tab: links that open a new window (and middle / Ctrl+click) open as a tab in the same box; sign-in popups stay popups. Smart: same site stays in the box, other sites open in your browser."));
        rows.Add(MenuRow.Toggle("Show welcome guide", _settings.ShowWelcomeGuide,
            () => SetShowWelcomeGuide(!_settings.ShowWelcomeGuide), "The quick-start text in a lone empty box", true));
        rows.Add(MenuRow.Toggle("“New › BentoBox” & right-click Open BentoBox", _settings.ExplorerNewEntry,
            () => SetExplorerNewEntry(!_settings.ExplorerNewEntry), "Desktop / folder right-click opens a new BentoBox (no files made)", true));
        rows.Add(MenuRow.Toggle("Snap to screen edges", _settings.SnapToEdges,
            () => SetSnapToEdges(!_settings.SnapToEdges),
            "Edges stick to the screen while moving / resizing (Shift = free). Windows' Snap layouts always work", true));
        rows.Add(MenuRow.Toggle("Relaunch docked apps", _settings.RelaunchApps,
            () => SetRelaunchApps(!_settings.RelaunchApps), "Reopen and re-dock saved apps when BentoBox opens", true));
        rows.Add(MenuRow.Sep());
        rows.Add(MenuRow.Item("Write debug log", WriteDebugLog,
            @"%APPDATA%\BentoBox\debug.log"));
        rows.Add(MenuRow.Item("Reset size limits", ResetSizeLimits, "Forget learned minimum sizes"));
        // Only the text before the first '+' of the product version is shown, so "1.2.3+abc" is
        // displayed as "1.2.3".
        rows.Add(MenuRow.Label($"BentoBox {Application.ProductVersion.Split('+')[0]}. Title font Montserrat ExtraBold (SIL OFL)."));
        // With a manager every BentoBox quits through QuitAll; without one only this form is
        // closed. The tip appears only when more than one form is open.
        rows.Add(MenuRow.Item("Quit BentoBox", () =>
        {
            if (WorkspaceManager.Current is { } quitMgr)
            {
                quitMgr.QuitAll();
            }
            else Close();
        }, WorkspaceManager.Forms.Count > 1 ? "Closes every BentoBox; they all reopen next time" : null, true));
        rows.Add(MenuRow.Sep());
        // BeginInvoke runs ConfirmReset later on the UI thread instead of inside the row's click
        // handler.
        rows.Add(MenuRow.Item("Reset to defaults…",
            () => BeginInvoke(ConfirmReset),
            "Everything back to first launch; site sign-ins are kept", true));

        return rows;
    }

    // Favorites are starred per provider.
    private bool IsFavorite(Provider p) => _settings.FavoriteIntegrations.Contains(p.Id);

    /// <summary>
    /// Remove returns false when the id is absent, so this one call both stars and unstars. The
    /// trail message reads the state after the change.
    /// </summary>
    private void ToggleFavorite(Provider p)
    {
        if (!_settings.FavoriteIntegrations.Remove(p.Id))
        {
            _settings.FavoriteIntegrations.Add(p.Id);
        }

        _settings.Save();
        Trail.Add($"integrations: {p.Name} {(IsFavorite(p) ? "favorited" : "unfavorited")}");
    }

    /// <summary>
    /// Clicking a tile sets _intOpen to that provider's id, or back to null if it was already open.
    /// Because _intOpen holds one id, at most one card is open across all categories.
    /// </summary>
    private void AddIntegrationRows(List<MenuRow> rows, IntegrationCategory cat)
    {
        rows.Add(MenuRow.Caption(cat.Name));
        rows.Add(MenuRow.TileRow(cat.Providers.Select(p => new Tile(
            p.Id, p.Name, p.Id,
            () => { _intOpen = _intOpen == p.Id ? null : p.Id; },
            Integrations.StatusOf(p) == SignInStatus.SignedIn, IsFavorite(p), _intOpen == p.Id))));
        var open = cat.Providers.FirstOrDefault(p => p.Id == _intOpen);
        if (open == null) return;

        var status = Integrations.StatusOf(open);
        var actions = new List<Chip>();
        // When the status is neither SignedIn nor SignedOut, both Sign in and Sign out can appear
        // together.
        if (status != SignInStatus.SignedIn)
        {
            actions.Add(new Chip("Sign in", () => Integrations.SignIn(open), false, true, false));
        }

        // Sign out is offered only for providers that list session cookies.
        if (status != SignInStatus.SignedOut && open.SessionCookies.Length != 0)
        {
            actions.Add(new Chip("Sign out", () => Integrations.SignOutAsync(open), true, true, false));
        }

        bool fav = IsFavorite(open);
        actions.Add(new Chip(fav ? "Favorited ★" : "Favorite", () => ToggleFavorite(open), true, true, fav));

        // Protected-video sites can be opened in the browser, and smart loading can be turned off for their host.
        if (MediaSites.ById(open.Id) is { } site && MediaSites.ProtectedVideo(site))
        {
            actions.Add(new Chip("Open in browser", () => WebSlot.OpenExternal(open.Home), false, true, false));
            bool off = SmartOff(open.Home);
            // The chip can only turn smart loading off: once SmartOff is true the action does
            // nothing, and the label gains a check mark.
            actions.Add(new Chip(off ? "Smart loading off ✓" : "Disable smart loading for this site",
                () => { if (!SmartOff(open.Home)) DisableSmartLoadingForSite(open.Home); }, off, true, off));
        }

        // The detail line is the status text, followed by a Google note when Account is "google",
        // a protected-video note for such sites, and the provider's Note only when it has no
        // Account.
        string detail = Integrations.StatusText(open) + (open.Account == "google" ? " · Google account (Gmail, Gemini, YouTube)" : "")
                      + (MediaSites.ById(open.Id) is { } byId && MediaSites.ProtectedVideo(byId) ? " · protected video (PlayReady)" : "")
                      + (open.Note != null && open.Account == null ? " · " + open.Note : "");
        rows.Add(MenuRow.Card(open.Name, detail, Integrations.StatusColor(open), open.Id, actions));
    }

    // "Box 1 ... 6" or plain "Box" when there's only one.
    private string SlotShort(int i) => _slots.Count > 1 ? $"Box {i + 1}" : "Box";

    // Every split back to an even ratio.
    private void ResetBoxSizes()
    {
        // Every split goes back to a 0.5 ratio, then the layout is saved, recomputed and
        // repainted, and every box is refit.
        foreach (SplitNode s in _tree.Splits())
        {
            s.Ratio = 0.5;
        }

        SaveLayout(true);
        DoLayout();
        Invalidate();
        RefitAll(false);
    }

    // Capitalizes the first letter.
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Keeps the result at n characters: with n = 30, a 40-character string becomes its first 29
    /// characters plus "…".
    /// </summary>
    private static string Short(string s, int n = 34) => s.Length <= n ? s : s[..(n - 1)] + "…";

    // Docked-browser policy.
    private void SetBrowserDock(string key) { _settings.BrowserDock = key; _settings.Save(); }
    private void SetPopups(string key) { _settings.WebPopups = key; _settings.Save(); }
    /// <summary>
    /// Starts Chrome directly when WebSlot.ChromePath finds it, passing the URL as a single
    /// ArgumentList entry. With no path, or when Process.Start throws, the error is logged and the
    /// URL goes to WebSlot.OpenExternal.
    /// </summary>
    private void OpenInBrowser(string url)
    {
        string? chrome = WebSlot.ChromePath();
        if (chrome == null)
        {
            WebSlot.OpenExternal(url); return;
        }

        try
        {
            var psi = new ProcessStartInfo(chrome) { UseShellExecute = false };
            psi.ArgumentList.Add(url);
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.Error(ex); WebSlot.OpenExternal(url);
        }
    }
    private void AskWebPage(int slot)
    {
        string? raw = PromptForUrl(_settings.WebPagePrefill, $"Web page in the {SlotName(slot)}");
        // Input that NormalizeUrl cannot turn into a URL is handed to the search engine; a null
        // result from both ends the method without saving anything.
        string? url = NormalizeUrl(raw) ?? SearchEngines.Resolve(raw, _settings.SearchEngine);
        if (url == null)
        {
            return;
        }

        // LastWebUrl is saved before the slot index is checked, so it is stored even when the slot
        // is out of range.
        _settings.LastWebUrl = url;
        _settings.Save();
        if (slot >= 0 && slot < _slots.Count)
        {
            CreateWebSlot(slot, url, quiet: false);
        }
    }

    // On/off for the Explorer "New › BentoBox" and Show more options ▸ Open BentoBox entries.
    private void SetExplorerNewEntry(bool on)
    {
        _settings.ExplorerNewEntry = on;
        _settings.Save();
        // The registry entries are added or removed only after the setting has been saved.
        if (on)
        {
            ExplorerRegistry.Ensure(true);
        }
        else
        {
            ExplorerRegistry.Unregister();
        }

        ShowStatus(on
            ? "Right-click the desktop › New › BentoBox (or Show more options › Open BentoBox) opens a new BentoBox. No files are made."
            : "Removed New › BentoBox and Open BentoBox from Explorer.", 5000);
    }

    // Edge-sticking; Shift while dragging defeats it.
    private void SetSnapToEdges(bool on)
    {
        _settings.SnapToEdges = on; _settings.Save();
        Trail.Add("snap to screen edges " + (on ? "on" : "off"));
        ShowStatus(on ? "BentoBox's edges now stick to the screen edges (hold Shift to place freely)."
                      : "BentoBox now moves freely (no sticky screen edges).", 3500);
    }

    // Factory reset behind a confirmation.
    private void ConfirmReset()
    {
        // ConfirmReset is reached through BeginInvoke, so the form may already be disposed when it
        // runs.
        if (IsDisposed)
        {
            return;
        }

        Rectangle th = TitleHitRect();
        // The confirmation anchors just under the title hit area. Reset is queued with
        // BeginInvoke, and Cancel's action is empty.
        OpenGlassMenu(() =>
        [
            MenuRow.Label("Reset BentoBox to defaults?", bold: true),
            MenuRow.Label("Every docked app is given back and every page closed. All BentoBoxes, the theme, hotkeys and settings go back to how they were at first launch. Site sign-ins and your .bento files are kept."),
            MenuRow.Label("This can't be undone.", bold: true),
            MenuRow.ChipRow("",
            [
                new("Reset", () => BeginInvoke(() => WorkspaceManager.Current?.ResetToDefaults()), false, true, false) { Bold = true },
                new("Cancel", () => { }, false, true, false),
            ]),
        ], null, PointToScreen(new Point(th.X, TopBar - Sc(6))), 340);
    }

    // The setting is shared, so every open BentoBox redraws.
    private void SetShowWelcomeGuide(bool on)
    {
        _settings.ShowWelcomeGuide = on;
        _settings.Save();
        // DefaultIfEmpty(this) makes this form redraw even when Forms holds no undisposed form.
        foreach (BentoForm f in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
        {
            f.Redraw();
        }
    }

    private void AddHotkeyRows(List<MenuRow> rows)
    {
        HotkeySettings hk = _settings.Hotkeys;
        WorkspaceManager? mgr = WorkspaceManager.Current;

        // Master switch, then the Leader and every shortcut by group.
        rows.Add(MenuRow.Toggle("Global hotkeys", hk.Enabled,
            () => { hk.Enabled = !hk.Enabled; if (mgr != null) mgr.HotkeysChanged(); else _settings.Save(); },
            hk.Enabled ? "Work from any app; click a shortcut to change it" : "Off: no BentoBox shortcuts anywhere", true));
        // The Leader counts as broken only while hotkeys are enabled and the manager reports it
        // failed; its keycap then reads "In use".
        bool leaderBroken = hk.Enabled && (mgr?.Hotkeys.Failed("Leader") ?? false);
        rows.Add(MenuRow.Hotkey("Leader key", leaderBroken ? "In use" : hk.Keycap("Leader"),
            leaderBroken ? KeycapStyle.Broken : (hk.Enabled && hk.Leader.IsBound) ? KeycapStyle.Bound : KeycapStyle.Unbound,
            () => EditHotkey("Leader")));
        rows.Add(MenuRow.Label("Tap " + (hk.Leader.IsBound ? hk.Leader.Combo() : "the Leader") + ", then:"));
        foreach (var (group, actions) in HotkeyGroups)
        {
            rows.Add(MenuRow.Caption(group));
            foreach (string id in actions)
            {
                HotkeyBinding b = hk.Get(id);
                // Only Direct-kind bindings are checked for failure. Style order: Unbound when
                // unbound or disabled, otherwise Broken, otherwise Bound.
                bool broken = hk.Enabled && b.Kind == HotkeyKind.Direct && (mgr?.Hotkeys.Failed(id) ?? false);
                KeycapStyle style = !b.IsBound || !hk.Enabled ? KeycapStyle.Unbound
                                  : broken ? KeycapStyle.Broken : KeycapStyle.Bound;
                string keycap = hk.Keycap(id);
                rows.Add(MenuRow.Hotkey(HotkeyAction.NameOf(id), keycap, style, () => EditHotkey(id)));
            }
        }

        rows.Add(MenuRow.Sep());
        rows.Add(MenuRow.Item("Reset defaults", () =>
        {
            hk.ResetDefaults();
            // Takes the same notify-or-save path as the master switch.
            if (mgr != null) mgr.HotkeysChanged(); else _settings.Save();
        }, "Alt+Shift+B, then 1–6, =, -, Tab…", true, bold: true));
    }

    // Shows the recorder, then reopens the menu where it was.
    private void EditHotkey(string id)
    {
        if (IsDisposed)
        {
            return;
        }

        // The scroll offset is captured before the recorder opens, and IsDisposed is checked again
        // once HotkeyRecorder.Edit returns.
        int scroll = _titleMenuScroll;
        HotkeyRecorder.Edit(this, _settings, id);
        if (IsDisposed)
        {
            return;
        }

        // Reopen with the hotkeys group expanded.
        _menuExpanded.Add("hotkeys");
        Rectangle th = TitleHitRect();
        BeginInvoke(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            OpenGlassMenu(BuildTitleMenu, _menuExpanded,
                PointToScreen(new Point(th.X, TopBar - Sc(6))), 360, scroll);
        });
    }

    // Pick what goes in a box: a web page, a service, or an open window.
    private void ShowPicker(int slot, Point? at = null)
    {
        Rectangle r = _slots[slot].Bounds;
        // Marks the box as active; without an explicit point, the menu opens 12 scaled pixels
        // inside the box's top-left corner.
        _activeBoxIndex = slot;
        Point p = at ?? PointToScreen(new Point(r.X + Sc(12), r.Y + Sc(12)));
        OpenGlassMenu(() =>
        {
            var rows = new List<MenuRow>
            {
                MenuRow.Item("Web page…", () => AskWebPage(slot), _slots[slot].Occupied ? "A new web tab in this box" : "Built in, no browser UI", true, false, true),
                EmailPickerRow(slot),
            };

            // One expandable group per category: picker categories list every service, favorites first; the others only favorites.
            foreach (IntegrationCategory cat in Integrations.Categories)
            {
                // Picker categories list every provider, favorites first; OrderBy is stable, so
                // each part keeps its original order. Other categories list only favorites, and a
                // category with none is skipped.
                List<Provider> ps = MediaSites.PickerCategories.Contains(cat.Name)
                    ? cat.Providers.OrderBy(p => IsFavorite(p) ? 0 : 1).ToList()
                    : cat.Providers.Where(IsFavorite).ToList();
                if (ps.Count == 0)
                {
                    continue;
                }

                // The "pick:" key ties each provider item to its group row through In(key).
                string key = "pick:" + cat.Name;
                rows.Add(MenuRow.GroupRow(key, cat.Name, ps.Count));
                foreach (var prov in ps)
                {
                    rows.Add(MenuRow.Item(prov.Name, () => CreateWebSlot(slot, prov.Home, quiet: false), null, true).WithIcon(prov.Id).In(key));
                }
            }

            rows.Add(MenuRow.Sep());
            rows.Add(MenuRow.Label(_slots[slot].Occupied
                ? $"Add a window as a new tab ({_slots[slot].Tabs.Count} of 6):" : $"Put a window in the {SlotName(slot)}:"));
            int n = 0;
            // Each listed window is docked into this slot by DockWindow(hwnd, slot, true, -1). Its
            // process name becomes the tip only when non-empty, and a placeholder label is added
            // when no window is listed.
            foreach ((nint hwnd, string title, string procName) in ListPickableWindows())
            {
                rows.Add(MenuRow.Item(Short(title, 46), () => DockWindow(hwnd, slot, true, -1),
                    procName.Length > 0 ? procName : null));
                n++;
            }

            if (n == 0)
            {
                rows.Add(MenuRow.Label("No other windows open"));
            }

            // A fresh empty set is passed, so the picker opens with no group keys expanded.
            return rows;
        }, new HashSet<string>(), p, 340);
    }
}
