/*
 * Tests the title menu's Integrations cards, adding an unpacked extension folder, and the
 * program's handler for unhandled exceptions. Card tests open a card tile, click its chips and
 * then wait for the card's text and chips to change, checking settings text and cookies as they
 * go. The fault test runs the real Program.Main with a timer: its first tick throws on the UI
 * thread, and its second checks that the form is still alive and then quits. It reads the log and
 * the Trail afterwards.
 */
using System.Reflection;

namespace BentoBox.Tests;

/// <summary>Sign-in cards under Integrations, adding an unpacked extension folder, and the
/// program's fault handler, through the title menu's rows and Program.Main.</summary>
public class IntegrationsTests
{
    /// <summary>
    /// Looks up a card row by its visible text, so the card must already have been opened with
    /// OpenCard.
    /// </summary>
    static MenuRow Card(BentoForm f, string name) => TitleMenu(f).First(r => r.Kind == RowKind.Card && r.Text == name);
    /// <summary>
    /// Clicks the tile whose id matches, which adds that card's rows to the title menu.
    /// </summary>
    static void OpenCard(BentoForm f, string id) => TitleMenu(f).SelectMany(r => r.Tiles ?? []).Single(t => t.Id == id).Click();

    [Fact]
    public void Sign_in_window_cookie_shows_signed_in_sign_out_deletes_it_and_favorite_is_saved()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        OpenCard(f, "gdrive");

        ClickChip(f, "Google Drive", "Sign in");
        var win = Application.OpenForms.OfType<SignInWindow>().Single();
        // The sign-in window sets up its browser core asynchronously, so the test waits before
        // reading Core.
        WaitFor(() => win.Core != null);
        Assert.Equal("https://accounts.google.com/ServiceLogin?continue=https://drive.google.com/", win.Core!.Source);
        // The service's page sets its session cookie on the shared store, then the window closes.
        var cm = win.Core.CookieManager;
        // Sets a SID cookie on the window's cookie manager, as a completed sign-in would.
        cm.AddOrUpdateCookie(cm.CreateCookie("SID", "signed-in", ".google.com", "/"));
        win.Close();
        // The card's status only updates once the window is closed, so the test waits for the
        // "Signed in" text.
        WaitFor(() => Card(f, "Google Drive").Sub!.StartsWith("Signed in"));
        Assert.DoesNotContain(Card(f, "Google Drive").Chips!, c => c.Text == "Sign in");

        ClickChip(f, "Google Drive", "Sign out");
        WaitFor(() => Card(f, "Google Drive").Sub!.StartsWith("Not signed in"));
        // Sign out must remove the cookie itself, not only the card's label.
        Assert.Empty(cm.GetCookiesAsync("https://drive.google.com/").Result);

        ClickChip(f, "Google Drive", "Favorite");
        // Clicking Favorite saves the card's id to the settings file straight away.
        Assert.Contains("\"gdrive\"", desk.SettingsText);
        Assert.Contains(Card(f, "Google Drive").Chips!, c => c.Text == "Favorited ★");
    }

    [Fact]
    public void A_video_sites_card_offers_the_browser_and_turns_smart_loading_off_for_its_host()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        OpenCard(f, "netflix");
        Assert.Contains(Card(f, "Netflix").Chips!, c => c.Text == "Open in browser");
        Assert.EndsWith("protected video (PlayReady)", Card(f, "Netflix").Sub);

        // The id "netflix" is saved as the host "netflix.com" in the smart loading exceptions.
        ClickChip(f, "Netflix", "Disable smart loading for this site");
        Assert.Contains("\"netflix.com\"", desk.SettingsText);
        Assert.Contains(Card(f, "Netflix").Chips!, c => c.Text == "Smart loading off ✓");
    }

    /// <summary>Picks <paramref name="dir"/> in the next folder dialog and presses OK, as a user would.</summary>
    static void PickFolder(string dir)
    {
        // ShowDialog blocks the test thread, so a timer polls every 30 ms for the dialog to appear
        // while the modal loop runs.
        var t = new System.Windows.Forms.Timer { Interval = 30 };
        t.Tick += (_, _) =>
        {
            // Finds the dialog's modal form by its type name and leaves the timer running until
            // that form exists.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.GetType().Name == "DialogForm");
            if (dlg == null) return;
            // Disposes the timer before acting so the dialog is answered only once.
            t.Dispose();
            // The FolderBrowserDialog is reached through the form's non-public "owner" field,
            // because only the dialog object has SelectedPath.
            var owner = (FolderBrowserDialog)dlg.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dlg)!;
            owner.SelectedPath = dir;
            dlg.DialogResult = DialogResult.OK;
        };
        t.Start();
    }

    [Fact]
    public void Add_unpacked_extension_folder_saves_it_once()
    {
        using var desk = new Desk();
        var f = desk.Form(0);
        var dir = Path.Combine(desk.Dir, "myext");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), """{ "manifest_version": 3, "name": "Folder Ext", "version": "1" }""");

        // Adds the same folder twice, to check that the second add does not create a second entry.
        foreach (var _ in new[] { "add", "again" })
        {
            // PickFolder must be set up before the click, because the click opens the dialog and
            // blocks.
            PickFolder(dir);
            var add = TitleMenu(f).Single(r => r.Text == "Add unpacked extension folder…");
            Assert.True(add.Enabled);
            add.Click!();
            // Pumps so the folder is read and the setting is saved before the next pass or the
            // check.
            Desk.Pump(400);
        }
        var s = Settings.Load();
        // Single proves the second add of the same folder did not create a second entry. The name
        // comes from the manifest.
        Assert.Equal(dir, s.Extensions.Single().Path);
        Assert.Equal("Folder Ext", s.Extensions.Single().Name);
    }

    [Fact]
    public void Exception_on_the_ui_thread_goes_to_error_log_and_the_program_runs_on()
    {
        // This test has no Desk, so it sets up its own settings folder and override and removes
        // them in finally.
        var dir = Path.Combine(Path.GetTempPath(), "bentobox-fault-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Settings.PathOverride = Path.Combine(dir, "settings.json");
        var log = Path.Combine(AppPaths.Dir, "error.log");
        // Saves Application's non-public static ThreadException handler so the finally block can
        // restore it after Main has installed its own.
        var field = typeof(Application).GetField("ThreadException", BindingFlags.Static | BindingFlags.NonPublic)!;
        var before = field.GetValue(null);
        string probe = "probe " + Guid.NewGuid().ToString("N");
        bool thrown = false, aliveAfter = false;
        // Main blocks until it quits, so this 200 ms timer drives the test from inside its message
        // loop: the first tick throws and the second checks and quits.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            var f = WorkspaceManager.Forms[0];
            if (!thrown)
            {
                // A form whose Load throws: Load runs from the message loop, as the program's own handlers do.
                thrown = true;
                using var bad = new Form { ShowInTaskbar = false };
                bad.Load += (_, _) => throw new InvalidOperationException(probe);
                bad.Show();
                return;
            }
            t.Dispose();
            // The main form must still exist and be visible after the exception.
            aliveAfter = !f.IsDisposed && f.Visible;
            // QuitAll ends the message loop, so Main returns and the checks after the Invoke can
            // run.
            WorkspaceManager.Current!.QuitAll();
        };
        t.Start();
        try
        {
            // Main is non-public and runs the real program loop on this thread.
            typeof(BentoForm).Assembly.GetType("BentoBox.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { Array.Empty<string>() });
            Assert.True(aliveAfter);
            Assert.Contains(probe, File.ReadAllText(log));
            Assert.Contains(Trail.Snapshot(), l => l.EndsWith("status: Something went wrong (logged). Docked windows are still safe."));
        }
        finally
        {
            field.SetValue(null, before);
            // Forms is shared static state, so it is emptied here to keep it from carrying over to
            // other tests.
            foreach (var f in WorkspaceManager.Forms.ToList()) f.Dispose();
            WorkspaceManager.Forms.Clear();
            Settings.PathOverride = null;
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
