/*
 * Tests the title menu's jobs by invoking the rows TitleMenu returns and the chips ClickChip
 * presses. Each result is checked by parsing the settings text with JsonDocument. Dispose runs
 * after every test and closes any form other than a BentoForm. WhenOpen deals with modal dialogs:
 * it arms a WinForms timer before the row click that opens the dialog. The dialog's own message
 * loop then runs the action, and the blocking click returns once the dialog closes. Key builds a
 * keyboard message and passes it, with the full key data, to a form's private ProcessCmdKey.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BentoBox.Tests;

/// <summary>The title menu's jobs (layout, appearance, hotkeys, advanced), quick search and the
/// docked-browser policy, through the rows BuildTitleMenu makes and the keys the program reads.</summary>
public class MenuJobsTests : IDisposable
{
    /// <summary>Menus and popups a test left open go, so they don't hold the next test's input.</summary>
    public void Dispose()
    {
        // ToList takes a copy first, because disposing a form removes it from OpenForms during the
        // loop.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is not BentoForm).ToList()) f.Dispose();
        Desk.Pump();
    }

    /// <summary>
    /// Hotkey rows are the ones with a Keycap. They are matched by the display name
    /// HotkeyAction.NameOf gives the action id.
    /// </summary>
    static MenuRow HotkeyRow(BentoForm f, string id) => TitleMenu(f).First(r => r.Keycap != null && r.Text == HotkeyAction.NameOf(id));
    /// <summary>
    /// A tab with a live web view reports its current URL. Otherwise its SavedUrl is used.
    /// </summary>
    static string? Url(Slot s) => s.ActiveTab!.Web?.Url ?? s.ActiveTab.SavedUrl;

    static JsonElement Saved(Desk desk) => JsonDocument.Parse(desk.SettingsText).RootElement;

    /// <summary>Acts on the first open form of type T once it shows (a modal dialog blocks the caller).</summary>
    static void WhenOpen<T>(Action<T> act, Func<T, bool>? which = null) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            // Until a visible form of type T, matching which if given, exists, the tick returns
            // and tries again 50 ms later.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (which == null || which(x))) is not { } f) return;
            // The timer is disposed before act runs. A tick cannot fire again while act pumps
            // messages, so act runs once.
            t.Dispose();
            act(f);
        };
        t.Start();
    }

    static void Key(object target, Keys keys) =>
        Desk.Call(target, "ProcessCmdKey", Message.Create(IntPtr.Zero, 0x100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero), keys);

    [Fact]
    public void Title_menu_has_every_group_and_reset_box_sizes_waits_for_a_second_box()
    {
        using var desk = new Desk();
        var rows = TitleMenu(desk.Form());
        // The section rows must appear in exactly this order, matched by Key.
        Assert.Equal(["layout", "look", "integrations", "hotkeys", "extensions", "advanced"],
            rows.Where(r => r.Kind == RowKind.Section).Select(r => r.Key));
        // With a single box there is nothing to even out, so the row is disabled.
        Assert.False(rows.First(r => r.Text == "Reset box sizes").Enabled);
    }

    [Fact]
    public void Appearance_rows_save_the_theme_and_toggles()
    {
        using var desk = new Desk();
        var f = desk.Form();
        ClickChip(f, "", "Boxes");
        ClickChip(f, "Tint", "Orange");
        Assert.Equal("#FF7A14", Saved(desk).GetProperty("Theme").GetProperty("Slots").GetProperty("ColorHex").GetString());
        var opacity = Row(f, "Opacity");
        // Slide only previews the value; the settings do not get 20 until Commit.
        opacity.Slide!(20);
        Assert.NotEqual(20, Saved(desk).GetProperty("Theme").GetProperty("Slots").GetProperty("Opacity").GetInt32());
        opacity.Commit!(20);
        Assert.Equal(20, Saved(desk).GetProperty("Theme").GetProperty("Slots").GetProperty("Opacity").GetInt32());
        Row(f, "Rounded corners").Click!();
        // Turning rounded corners off disables the curved inner corners row that depends on it.
        Assert.False(Row(f, "Curved inner corners").Enabled);
        Row(f, "Focus highlight").Click!();
        Row(f, "Show welcome guide").Click!();
        var gap = Row(f, "Gap size");
        gap.Slide!(GapRules.ToSlider(24));
        // Waiting 1500 ms lets earlier fits finish their checks, so the timer found running after
        // Commit was started by this commit.
        Desk.Pump(1500);   // the checks after earlier fits are done
        gap.Commit!(GapRules.ToSlider(24));
        Assert.True(Desk.Get<System.Windows.Forms.Timer>(f, "_verifyTimer").Enabled);   // the saved gap's fit is not a live one
        var s = Saved(desk);
        // The three toggles were each clicked once and are saved as false. The gap slider maps
        // back to 24 px.
        Assert.Equal((false, false, false, 24), (s.GetProperty("RoundedCorners").GetBoolean(), s.GetProperty("FocusHighlight").GetBoolean(),
            s.GetProperty("ShowWelcomeGuide").GetBoolean(), s.GetProperty("GapPx").GetInt32()));
        ClickChip(f, "", "Reset");
        // The Reset chip returns the box tint to the default theme's colour.
        Assert.Equal(ThemeSettings.Default().Slots.ColorHex, Saved(desk).GetProperty("Theme").GetProperty("Slots").GetProperty("ColorHex").GetString());
    }

    [Fact]
    public void Hotkey_rows_record_refuse_and_reset()
    {
        using var desk = new Desk();
        var f = desk.Form();
        // Settings.Load reads the saved bindings, and each row's keycap must match them.
        var hk = Settings.Load().Hotkeys;
        foreach (var id in new[] { HotkeyAction.ZoomBox, HotkeyAction.ResetBoxSizes, HotkeyAction.Box(3) })
            Assert.Equal(hk.Keycap(id), HotkeyRow(f, id).Keycap);

        // A new Direct key is recorded and saved.
        WhenOpen<HotkeyRecorder>(r => { Key(r, Keys.Control | Keys.K); Desk.Get<Button>(r, "_save").PerformClick(); });
        HotkeyRow(f, HotkeyAction.ResetBoxSizes).Click!();
        var b = Saved(desk).GetProperty("Hotkeys").GetProperty("Bindings").GetProperty(HotkeyAction.ResetBoxSizes);
        Assert.Equal((2, 75), (b.GetProperty("Modifiers").GetInt32(), b.GetProperty("Key").GetInt32()));

        // Keys typed into the recorder are its own, even with the Leader's chord armed; the
        // Leader's own combo is refused: Save stays off and the note says why.
        string? note = null; bool canSave = true, taken = true;
        WhenOpen<HotkeyRecorder>(r =>
        {
            // Arming the Leader inside the recorder must not steal its keys. PreFilterMessage
            // returns false for the Z aimed at the recorder.
            Desk.Call(desk.Manager, "OnHotkey", HotkeySettings.LeaderId);
            var z = Message.Create(r.Handle, 0x100, (IntPtr)Vk.Letter('Z'), IntPtr.Zero);
            taken = desk.Manager.PreFilterMessage(ref z);
            // Alt+Shift+B is refused here, and the note names the Leader key as the reason.
            Key(r, Keys.Alt | Keys.Shift | Keys.B);
            (note, canSave) = (Desk.Get<Label>(r, "_note").Text, Desk.Get<Button>(r, "_save").Enabled);
            // Closing the recorder ends its modal loop, so the row's Click call below returns.
            r.Close();
        });
        HotkeyRow(f, HotkeyAction.ZoomBox).Click!();
        Assert.False(taken);
        Assert.False(canSave);
        Assert.StartsWith("That's the Leader key", note);

        Row(f, "Reset defaults").Click!();
        b = Saved(desk).GetProperty("Hotkeys").GetProperty("Bindings").GetProperty(HotkeyAction.ResetBoxSizes);
        // Reset defaults puts ResetBoxSizes back to R with no modifiers.
        Assert.Equal((0, Vk.Letter('R')), (b.GetProperty("Modifiers").GetInt32(), b.GetProperty("Key").GetInt32()));
    }

    [Fact]
    public void Quick_search_opens_a_search_and_jumps_to_another_workstations_tab()
    {
        using var desk = new Desk("""
        { "SearchEngine": "duckduckgo", "Workstations": [
          { "Id": "a", "Name": "One", "OrderIndex": 0 },
          { "Id": "b", "Name": "Two", "OrderIndex": 1, "Layout": { "Split": "h", "Ratio": 0.5, "NextId": 3,
              "First": { "BoxId": 1, "Tabs": [] },
              "Second": { "BoxId": 2, "Tabs": [ { "Kind": "web", "Url": "https://docs.example.net/" } ] } } } ] }
        """);
        var (one, two) = (desk.Form(0), desk.Form(1));
        // Workstation Two's active box is set to 0 through reflection. The jump below then has to
        // move it to 1.
        typeof(BentoForm).GetField("_activeBoxIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(two, 0);

        Leader(desk, Vk.Space);
        var pop = Application.OpenForms.OfType<SearchPopup>().Single(p => p.Visible);
        Desk.Get<TextBox>(pop, "_box").Text = "kittens";
        // Plain words with Enter run a search with the configured engine. It opens in workstation
        // One's first box.
        Key(pop, Keys.Enter);
        Desk.Pump(300);
        Assert.Equal("https://duckduckgo.com/?q=kittens", Url(Slots(one)[0]));

        Desk.Call(one, "ShowQuickSearch");
        pop = Application.OpenForms.OfType<SearchPopup>().Single(p => p.Visible);
        Desk.Get<TextBox>(pop, "_box").Text = "docs.example";
        // Text matching the docked page's address jumps to that tab instead. Workstation Two's
        // active box becomes index 1, where the tab lives.
        Key(pop, Keys.Enter);
        Desk.Pump(300);
        Assert.Equal(1, Desk.Get<int>(two, "_activeBoxIndex"));
    }

    [Fact]
    public void Docked_browser_policy_keeps_the_window_or_turns_it_into_a_web_tab()
    {
        using var desk = new Desk("""{ "BrowserDock": "keep" }""");
        // A process named chrome owns the window line, with a render child below a 90 px tab strip.
        string exe = Path.Combine(desk.Dir, "chrome");
        File.Copy("/bin/sleep", exe);
        // A copy of /bin/sleep named chrome gives the window line a live owner process of that
        // name. It runs for 60 s and is killed in finally.
        using var chrome = Process.Start(exe, "60");
        try
        {
            Desk.SetWindows($"Google - Chrome\tChrome_WidgetWin_1\t{chrome.Id}\t200,200,1000,800\thwnd=0x20000010\tchild=Chrome_RenderWidgetHostHWND:8,90,8,8");
            var f = desk.Form();
            var slots = Slots(f);
            Assert.True((bool)Desk.Call(f, "DockWindow", (IntPtr)0x20000010, 0, true, -1)!);
            Desk.Pump(600);
            // Under the "keep" policy, docking by window handle into box 0 leaves the tab holding
            // the docked window.
            Assert.NotNull(slots[0].ActiveTab!.Docked);

            Desk.Call(f, "ClearAllTabs");
            ClickChip(f, "Docked browser tab", "Web tab");
            // The "Web tab" chip is saved as "convert".
            Assert.Equal("convert", Saved(desk).GetProperty("BrowserDock").GetString());
            Answer("example.com");
            Assert.True((bool)Desk.Call(f, "DockWindow", (IntPtr)0x20000010, 0, true, -1)!);
            Desk.Pump(3000);
            // Under "convert", docking the same window gives a web tab instead. The tab ends up at
            // the text given to Answer, as an https address with a trailing slash.
            Assert.Equal("https://example.com/", Url(slots[0]));
        }
        finally { chrome.Kill(); }
    }
}
