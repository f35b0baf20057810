/*
 * Tests web tabs through BentoForm's private methods and checks both the live tabs and the saved
 * settings text. Page writes an HTML file into the desk's folder and returns its file URI, so URLs
 * compare exactly. NewWeb creates a tab with CreateWebSlot and waits until the tab is ready, at
 * the requested URL and titled. Tests then drive tab keys, the address popup, popup policy, site
 * zoom, smart loading and extensions. Restart tests build a second Desk from the first one's saved
 * text.
 */
namespace BentoBox.Tests;

/// <summary>Web tabs, their header and popups, site zoom, smart loading and extensions, through
/// the BentoForm the workspace creates (pages come from the WebView2 stand-in).</summary>
public class WebTabTests
{
    /// <summary>
    /// S reads the form's private _settings, the in-memory copy that rows change.
    /// </summary>
    static Settings S(BentoForm f) => Desk.Get<Settings>(f, "_settings");

    static string Page(Desk desk, string name, string html)
    {
        var path = Path.Combine(desk.Dir, name);
        File.WriteAllText(path, html);
        return new Uri(path).AbsoluteUri;
    }

    static BoxTab NewWeb(BentoForm f, string url, int slot = 0)
    {
        var tab = (BoxTab)Desk.Call(f, "CreateWebSlot", slot, url, false, 1.0, -1, true, true)!;
        // Waiting for a title as well as Ready and the URL means the page has loaded before later
        // steps act on it.
        WaitFor(() => tab.Web!.Ready && tab.Web.Url == url && tab.Web.Title.Length > 0);
        return tab;
    }

    [Fact]
    public void Web_page_row_opens_a_page_or_a_search_and_refuses_an_empty_entry()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        var url = Page(desk, "a.html", "<html><head><title>Alpha Page</title></head></html>");

        // The reply set by Answer is what AskWebPage receives. A full URL opens as it is.
        Answer(url);
        Desk.Call(f, "AskWebPage", 0);
        var tabs = Slots(f)[0].Tabs;
        WaitFor(() => tabs.Count == 1 && tabs[0].Web!.Title == "Alpha Page");
        Assert.Equal(url, tabs[0].Web!.Url);
        Assert.Contains(url, desk.SettingsText); // LastWebUrl and the layout

        Answer("cats and dogs");
        Desk.Call(f, "AskWebPage", 0);
        WaitFor(() => tabs.Count == 2);
        // Text with spaces is not an address, so it becomes a search with the spaces encoded as
        // %20. That URL is also stored as LastWebUrl.
        Assert.Equal("https://www.google.com/search?q=cats%20and%20dogs", tabs[1].Web!.Url);
        Assert.Equal(tabs[1].Web!.Url, S(f).LastWebUrl);

        Answer("   ");
        Desk.Call(f, "AskWebPage", 0);
        Desk.Pump(300);
        // An entry of only spaces is refused. No tab is added and LastWebUrl keeps its previous
        // value.
        Assert.Equal(2, tabs.Count);
        Assert.Equal("https://www.google.com/search?q=cats%20and%20dogs", S(f).LastWebUrl);
    }

    [Fact]
    public void New_tab_switch_close_and_undo_close_bring_the_page_back_at_its_zoom()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        var tabs = Slots(f)[0].Tabs;
        var url = Page(desk, "a.html", "<title>Alpha</title>");
        var first = NewWeb(f, url);
        // The zoom is set before the tab closes, so the undo below must restore it.
        first.Web!.View.ZoomFactor = 1.5;

        Desk.Call(f, "OnWebKey", first, "newtab");           // Ctrl+T in the page
        Assert.Equal(2, tabs.Count);
        Assert.Equal(1, tabs.ActiveIndex);
        Desk.Call(f, "OnWebKey", tabs[1], "next");            // Ctrl+Tab cycles back to the first
        // "next" from the last tab wraps round to index 0.
        Assert.Equal(0, tabs.ActiveIndex);

        Desk.Call(f, "OnWebKey", first, "close");             // Ctrl+W
        Assert.Single(tabs.Items);
        desk.Manager.RunHotkey("UndoCloseTab");               // Ctrl+Shift+T / Leader T
        Assert.Equal(2, tabs.Count);
        Assert.Equal(url, tabs[0].Web!.Url);
        // UndoCloseTab brings the tab back at index 0 with both its URL and its 1.5 zoom.
        Assert.Equal(1.5, tabs[0].Web!.Zoom);
    }

    [Fact]
    public void Header_buttons_and_the_address_box_go_back_forward_here_or_in_a_new_tab()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        var tabs = Slots(f)[0].Tabs;
        var a = Page(desk, "a.html", "<title>Alpha</title>");
        var b = Page(desk, "b.html", "<title>Beta</title>");
        var tab = NewWeb(f, a);

        Desk.Call(f, "ShowAddressBox", tab, null);            // Ctrl+L / a click on the title
        var popup = Application.OpenForms.OfType<SearchPopup>().Single();
        // The popup's private _pick takes an entry, the typed text and a new-tab flag. It is
        // called directly with no entry, so the text alone decides.
        var pick = Desk.Get<Action<QuickSearchModel.Entry?, string, bool>>(popup, "_pick");
        pick(null, b, false);                                 // Enter
        WaitFor(() => tab.Web!.Title == "Beta");
        tab.Web!.Back();
        WaitFor(() => tab.Web.Url == a);
        tab.Web.Forward();
        WaitFor(() => tab.Web.Url == b);

        pick(null, "hello world", true);                      // Alt+Enter
        Assert.Equal(2, tabs.Count);
        Assert.Equal("https://www.google.com/search?q=hello%20world", tabs[1].Web!.Url);
        // With the flag set, the search opens as a second tab, and the tab it came from is
        // recorded as its Opener.
        Assert.Same(tab, tabs[1].Opener);
    }

    [Fact]
    public void New_window_links_follow_the_web_popups_chips()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        var tabs = Slots(f)[0].Tabs;
        var opener = NewWeb(f, Page(desk, "a.html", "<title>Alpha</title>"));
        var core = opener.Web!.View.CoreWebView2!;

        Desk.Call(core, "Follow", "https://example.com/one", true);   // a target=_blank link, "New tab"
        Assert.Equal(2, tabs.Count);
        Assert.Equal("https://example.com/one", tabs[1].Web!.Url);
        Assert.Same(opener, tabs[1].Opener);

        ClickChip(f, "Web popups", "Same box");
        Assert.Contains("\"WebPopups\": \"same\"", desk.SettingsText);
        Desk.Call(core, "Follow", "https://example.com/two", true);
        WaitFor(() => opener.Web.Url == "https://example.com/two");
        // Under "same", a new-window link navigates the opener itself, and no tab is added.
        Assert.Equal(2, tabs.Count);
    }

    [Fact]
    public void Page_zoom_is_remembered_per_site_and_web_tabs_reopen_after_a_restart()
    {
        string saved;
        using (var desk = new Desk())
        {
            var f = desk.Form(0);
            var tab = NewWeb(f, "https://www.example.com/a");
            tab.Web!.View.ZoomFactor = 1.25;                  // Ctrl+wheel in the page
            WaitFor(() => desk.SettingsText.Contains("\"example.com\": 1.25"), 3000);

            var other = NewWeb(f, "https://example.com/b?q=a%20b");   // same site, opened at 100 %
            // The second tab opens at 100% and takes 1.25 from the site's saved entry.
            WaitFor(() => other.Web!.Zoom == 1.25);
            // Activating tab 0 before copying the settings lets the restart check that the active
            // tab is restored.
            Desk.Call(f, "ActivateTab", 0, 0);
            saved = desk.SettingsText;
        }
        using var again = new Desk(saved);
        var tabs = Slots(again.Form(0))[0].Tabs;
        Assert.Equal(0, tabs.ActiveIndex);
        WaitFor(() => tabs[0].Web!.Ready && tabs[0].Web!.Zoom == 1.25 && tabs[1].Web!.Title.Length > 0);
        // The address comes back escaped, as it was saved, so the next start restores it again.
        Assert.Equal(["https://www.example.com/a", "https://example.com/b?q=a%20b"], tabs.Items.Select(t => t.Web!.Url));
    }

    [Fact]
    public void Smart_loading_off_and_back_on_and_the_browser_dock_chips_are_saved()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        Desk.Call(f, "DisableSmartLoadingForSite", "https://www.example.com/video");
        Assert.Contains("example.com", S(f).SmartLoadingOff);
        Assert.Contains("example.com", desk.SettingsText);

        // The list row is labelled by its site, and its Remove chip drops the entry from the saved
        // settings.
        ClickChip(f, "example.com", "Remove");   // the list's "Remove"
        Assert.DoesNotContain("example.com", desk.SettingsText);

        ClickChip(f, "Docked browser tab", "App window");
        Assert.Contains("\"BrowserDock\": \"app\"", desk.SettingsText);

        // Back on in a full box: the web tab has no room, so the browser tab stays.
        var tabs = Slots(f)[0].Tabs;
        for (int i = 0; i < 6; i++)
            Desk.Call(f, "AddTab", 0, new BoxTab { ChromeUrl = "https://example.com/" + i, Pending = new PendingApp { Exe = "/bin/true" } }, -1, true);
        Desk.Call(f, "ToggleSmart", tabs[5]);
        Assert.Equal("https://example.com/5", tabs[5].ChromeUrl);
    }

    [Fact]
    public void Extension_rows_switch_and_remove_an_unpacked_folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bentobox-ext-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A minimal manifest with a name and version is enough for the folder to be listed as an
        // extension.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), """{ "manifest_version": 3, "name": "Test Ext", "version": "1" }""");
        // The path is written with JsonSerializer, so any characters in the temp path are escaped
        // correctly inside the JSON.
        using var desk = new Desk($$"""{ "Extensions": [ { "Path": {{System.Text.Json.JsonSerializer.Serialize(dir)}}, "Name": "Test Ext", "Enabled": false } ] }""");
        var f = desk.Form(0);
        NewWeb(f, "https://example.com/");                   // extensions load with the web boxes

        // The chip shows the current state. Pressing "Off" turns the extension on, saves Enabled
        // true, and loads it.
        ClickChip(f, "Test Ext", "Off");
        Assert.Contains("\"Enabled\": true", desk.SettingsText);
        WaitFor(() => BrowserExtensions.StatusOf(dir) == "Loaded");

        // Pressing "On" reverses that, and the extension's status goes back to Off.
        ClickChip(f, "Test Ext", "On");
        Assert.Contains("\"Enabled\": false", desk.SettingsText);
        WaitFor(() => BrowserExtensions.StatusOf(dir) == "Off");

        ClickChip(f, "Test Ext", "Remove");
        // Remove drops the entry, name and all, from the saved settings.
        Assert.DoesNotContain("Test Ext", desk.SettingsText);
        Directory.Delete(dir, true);
    }
}
