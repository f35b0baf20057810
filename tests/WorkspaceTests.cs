/*
 * Tests how WorkspaceManager opens, adds, switches, renames, hides, saves and closes workstation
 * windows. Each test builds a Desk from settings JSON, optionally with launch arguments, and acts
 * through title-bar rows, tray menu items, the Leader-key chord path or direct manager calls.
 * Results are checked against WorkspaceManager.Forms and the saved settings text. Other tests
 * cover files the program touches outside its windows: .bento files in a temp folder,
 * recovery.json in AppPaths.Dir, and the current user's registry keys. A later Desk built from an
 * earlier one's SettingsText shows what carries over between runs.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace BentoBox.Tests;

/// <summary>Starting, adding and closing workstations through WorkspaceManager.</summary>
public class WorkspaceTests
{
    /// <summary>
    /// Two distinct 32-character ids, so tests can tell which saved workstation a window came from.
    /// </summary>
    const string IdA = "0123456789abcdef0123456789abcdef", IdB = "fedcba9876543210fedcba9876543210";
    /// <summary>
    /// Two workstations at the same height side by side, with OrderIndex 0 and 1. Neither has a
    /// Layout, so both count as blank for --new.
    /// </summary>
    static readonly string Two = $$"""
        { "Workstations": [ { "Id": "{{IdA}}", "Name": "First", "OrderIndex": 0, "X": 100, "Y": 100, "Width": 600, "Height": 400 },
                            { "Id": "{{IdB}}", "Name": "Second", "OrderIndex": 1, "X": 800, "Y": 100, "Width": 600, "Height": 400 } ] }
        """;

    [Fact]
    public void Plain_start_opens_every_saved_workstation_in_order()
    {
        // Listed out of order on purpose: Forms must follow OrderIndex, not the order in the file.
        using var desk = new Desk("""
        { "Workstations": [ { "Id": "b", "Name": "Second", "OrderIndex": 1 }, { "Id": "a", "Name": "First", "OrderIndex": 0 } ] }
        """);
        Assert.Equal(["First", "Second"], WorkspaceManager.Forms.Select(f => f.Workstation.Name));
        Assert.Equal("First — BentoBox", desk.Form(0).Text);
        Assert.True(desk.Form(1).Visible);
    }

    // The tray menu's rows, rebuilt as on opening.
    static void ClickTray(WorkspaceManager m, string text)
    {
        var tray = Desk.Get<TrayIcon>(m, "_tray");
        // Rebuild first, so the rows match the current set of windows, as when the menu opens.
        Desk.Call(tray, "Rebuild");
        // Matches by prefix and takes the first hit, so "First" would also match a row that merely
        // begins with that word.
        Desk.Get<ContextMenuStrip>(tray, "_menu").Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text)).PerformClick();
        Desk.Pump();
    }

    static string[] SavedNames(Desk desk) =>
        System.Text.Json.JsonDocument.Parse(desk.SettingsText).RootElement.GetProperty("Workstations")
            .EnumerateArray().Select(w => w.GetProperty("Name").GetString()!).ToArray();

    [Fact]
    public void New_BentoBox_from_title_chip_and_tray_is_saved_and_quit_reopens_all()
    {
        string saved;
        using (var desk = new Desk())
        {
            // An empty first argument to ClickChip; the row is found by its text.
            ClickChip(desk.Form(0), "", "New BentoBox");
            ClickTray(desk.Manager, "New BentoBox");
            Assert.Equal(3, WorkspaceManager.Forms.Count);
            // New workstations take the base name with a counter from 2 upward.
            Assert.Equal(["BentoBox", "BentoBox 2", "BentoBox 3"], SavedNames(desk));
            // Quit BentoBox closes every window but forgets none of them.
            ClickRow(desk.Form(0), "Quit BentoBox");
            Desk.Pump();
            Assert.Empty(WorkspaceManager.Forms);
            // Copied before the Desk is disposed, so the next Desk can start from exactly what was
            // saved.
            saved = desk.SettingsText;
            Assert.Equal(3, SavedNames(desk).Length);
        }
        // Passing the text back in shows that a quit forgot none of the three.
        using var next = new Desk(saved);
        Assert.Equal(["BentoBox", "BentoBox 2", "BentoBox 3"], WorkspaceManager.Forms.Select(f => f.Workstation.Name));
        // The tray's Quit all does the same; a single × close forgets that one workstation.
        next.Form(2).Close();
        Desk.Pump();
        Assert.Equal(2, SavedNames(next).Length);
        ClickTray(next.Manager, "Quit all");
        Assert.Empty(WorkspaceManager.Forms);
        Assert.Equal(2, SavedNames(next).Length);
    }

    [Fact]
    public void Leader_then_bracket_or_F_key_switches_and_N_adds_a_workstation()
    {
        using var desk = new Desk(Two);
        var m = desk.Manager;
        // The Leader arrives as its registered hotkey; the next key typed into a BentoBox is the chord's.
        void Chord(int vk)
        {
            // Arms the chord, as the registered hotkey would. Only the next key-down is taken as
            // the chord's key.
            Desk.Call(m, "OnHotkey", HotkeySettings.LeaderId);
            // 0x0100 is WM_KEYDOWN, with the virtual-key code in wParam.
            var msg = Message.Create(desk.Form().Handle, 0x0100, (IntPtr)vk, IntPtr.Zero);
            // A true result means the manager took the key, so the window never sees it.
            Assert.True(m.PreFilterMessage(ref msg));
            Desk.Pump();
        }
        desk.Form(0).BringForward();
        // From Form 0, ] goes to Form 1, a second ] wraps past the end back to 0, and [ wraps
        // backward from 0 to 1.
        Chord(0xDD);   // ]
        Assert.Same(desk.Form(1), m.ActiveForm());
        Chord(0xDD);   // ] wraps round
        Assert.Same(desk.Form(0), m.ActiveForm());
        Chord(0xDB);   // [
        Assert.Same(desk.Form(1), m.ActiveForm());
        Chord(0x70);   // F1
        Assert.Same(desk.Form(0), m.ActiveForm());
        // F1 is the first workstation, so F6 would be the sixth. Only two exist, so the active
        // window stays.
        Chord(0x75);   // F6: no such BentoBox, nothing changes
        Assert.Same(desk.Form(0), m.ActiveForm());
        // N adds a workstation and makes it the active one.
        Chord('N');
        Assert.Equal(3, WorkspaceManager.Forms.Count);
        Assert.Same(desk.Form(2), m.ActiveForm());
        // Without the Leader the same key is the window's own.
        var plain = Message.Create(desk.Form().Handle, 0x0100, (IntPtr)'N', IntPtr.Zero);
        // The chord was used up by N, so a lone key-down passes through.
        Assert.False(m.PreFilterMessage(ref plain));
    }

    [Fact]
    public void Rename_caps_the_name_and_sets_the_caption()
    {
        using var desk = new Desk(Two);
        var f = desk.Form(1);
        // Padded to 74 characters: trimming leaves 70 x's, and the cap cuts that to 60.
        Desk.Call(f, "ApplyBoxName", "  " + new string('x', 70) + "  ");
        Assert.Equal(new string('x', 60), f.Workstation.Name);
        Assert.Equal(new string('x', 60) + " — BentoBox", f.Text);
        Assert.Contains(new string('x', 60), SavedNames(desk));
        // A name that already starts with BentoBox gets no suffix.
        Desk.Call(f, "ApplyBoxName", "BentoBox main");
        Assert.Equal("BentoBox main", f.Text);
    }

    [Fact]
    public void Hide_and_show_by_Leader_H_and_the_tray()
    {
        using var desk = new Desk(Two);
        var f = desk.Form(1);
        // The window with the keyboard hides (no note); another one is shown and given the focus.
        f.BringForward();
        Assert.Null(f.RunHotkeyAction(HotkeyAction.ShowHide));
        desk.Form(0).BringForward();
        // Hiding returns null. Showing returns the window's name in curly quotes and makes it
        // active.
        Assert.Equal("“Second”", f.RunHotkeyAction(HotkeyAction.ShowHide));
        Assert.Same(f, desk.Manager.ActiveForm());
        // Hiding everything and showing it again keeps the same window active.
        ClickTray(desk.Manager, "Hide all");
        ClickTray(desk.Manager, "Show all");
        Assert.Same(f, desk.Manager.ActiveForm());
        // A window's own row brings that one forward.
        ClickTray(desk.Manager, "First");
        Assert.Same(desk.Form(0), desk.Manager.ActiveForm());
    }

    [Fact]
    public void Start_with_new_adds_one_and_a_bento_path_opens_its_workstation()
    {
        string saved;
        // A blank saved workstation is reused rather than adding another.
        using (var desk = new Desk(Two, BentoFile.ParseLaunch(["--new"])))
            Assert.Equal(2, WorkspaceManager.Forms.Count);
        // Both entries end with "Height": 400 }, so both get a web tab. None is blank any more,
        // and --new has to add a third.
        var withTabs = Two.Replace("\"Height\": 400 }", "\"Height\": 400, \"Layout\": { \"BoxId\": 1, \"NextId\": 2, \"Tabs\": [ { \"Kind\": \"web\", \"Url\": \"about:blank\" } ] } }");
        using (var desk = new Desk(withTabs, BentoFile.ParseLaunch(["--new"])))
        {
            Assert.Equal(3, WorkspaceManager.Forms.Count);
            Assert.Equal(3, SavedNames(desk).Length);
            saved = desk.SettingsText;
        }
        var dir = Path.Combine(Path.GetTempPath(), "bento-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // A file naming a saved workstation opens that one, and nothing new.
            var known = Path.Combine(dir, "known.bento");
            // The file carries IdB, which is already in settings, so launching with it activates
            // that window.
            File.WriteAllText(known, BentoFile.Serialize(IdB, "Second"));
            using (var desk = new Desk(saved, BentoFile.ParseLaunch([known])))
            {
                Assert.Equal(3, WorkspaceManager.Forms.Count);
                Assert.Equal(IdB, desk.Manager.ActiveForm()!.Workstation.Id);
                // The opened workstation remembers which file it came from.
                Assert.Equal(known, desk.Manager.ActiveForm()!.Workstation.FilePath);
            }
            // An empty file becomes a new workstation named after it, and then holds its id.
            var fresh = Path.Combine(dir, "Taxes 2026.bento");
            // An empty file has no id, so launching with it creates a workstation.
            File.WriteAllText(fresh, "");
            using (var desk = new Desk(saved, BentoFile.ParseLaunch([fresh])))
            {
                var ws = desk.Manager.ActiveForm()!.Workstation;
                // The name is the file name without its .bento extension.
                Assert.Equal("Taxes 2026", ws.Name);
                Assert.Equal(4, SavedNames(desk).Length);
                var file = System.Text.Json.JsonDocument.Parse(File.ReadAllText(fresh)).RootElement;
                // After opening, the file is written with format 1, the new id and the name, so a
                // later launch finds this workstation again.
                Assert.Equal(1, file.GetProperty("bentobox").GetInt32());
                Assert.Equal(ws.Id, file.GetProperty("id").GetString());
                Assert.Equal("Taxes 2026", file.GetProperty("name").GetString());
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Recovery_file_of_a_killed_run_gives_windows_their_frame_and_place_back()
    {
        // The window was docked: frame stripped, moved over a box. The last run died with it so.
        Desk.SetWindows("Notes\tNotepad\t4242\t20,60,300,260\thwnd=0x20000100\tstyle=0x10000000");
        // The entry records the window's handle, pid and style from before it was docked, plus the
        // rect 100,100,700,500 to return it to. Handle and pid match the line above, so restore
        // can find it.
        var entry = new Recovery.Entry(0x20000100, 4242, "Notes", 0x16CF0000, 0, true, false, 100, 100, 700, 500, "First");
        var path = Path.Combine(AppPaths.Dir, "recovery.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new[] { entry }));
        Recovery.RestoreLeftovers();   // as Program.Main does before the workspace starts
        var line = Desk.Windows().Single(l => l.StartsWith("Notes\tNotepad"));
        Assert.Contains("\t100,100,700,500", line);
        // The style is rewritten on the window, replacing the docked 0x10000000.
        Assert.Contains("style=0x10C40000", line);
        // The file is deleted once it has been used, so the next start doesn't restore again.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Saved_app_tab_is_relaunched_and_docked_and_the_recovery_file_follows()
    {
        // The "app" is a shell under an .exe name: it adds its window to the stand-in's table and waits.
        var dir = Path.Combine(Path.GetTempPath(), "bento-app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "notes.exe");
        // A copy of /bin/sh named notes.exe. The relaunch runs it, and chmod makes the copy
        // executable.
        File.Copy("/bin/sh", exe);
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        // The shell adds its own line to the windows file, with its pid from $$, then sleeps so
        // the window stays alive long enough to be docked.
        var args = $"-c \"printf 'Notes\\tNotes\\t%s\\t50,50,450,350\\n' $$ >> '{Desk.WindowsFile}'; sleep 30; true\"";
        var tab = System.Text.Json.JsonSerializer.Serialize(TabState.App(exe, args, "Notes"));
        var json = $$"""
            { "RelaunchApps": true, "Workstations": [ { "Id": "{{IdA}}", "Name": "First", "OrderIndex": 0, "X": 100, "Y": 100, "Width": 800, "Height": 600,
              "Layout": { "BoxId": 1, "NextId": 2, "Tabs": [ {{tab}} ] } } ] }
            """;
        int pid = 0;
        try
        {
            using var desk = new Desk(json);
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to 10 seconds until the Notes line has a style field not starting
            // 0x16CF, the sign that docking restyled it.
            while (DateTime.UtcNow < until && !Desk.Windows().Any(l => l.Contains("style=") && l.StartsWith("Notes") && !l.Contains("style=0x16CF")))
                Desk.Pump(200);
            var line = Desk.Windows().Single(l => l.StartsWith("Notes"));
            // Field 2 is the pid, kept so the finally block can kill the sleeping shell even if an
            // assert fails.
            pid = int.Parse(line.Split('\t')[2]);
            var h = (IntPtr)Convert.ToInt64(line.Split('\t').First(x => x.StartsWith("hwnd=")).Substring(7), 16);
            Assert.Same(desk.Form(), WorkspaceManager.OwnerOf(h));
            // Docked: frame stripped, and on the recovery file for a crash.
            Assert.DoesNotContain("style=0x16CF", line);
            Assert.Contains("\"Notes\"", File.ReadAllText(Path.Combine(AppPaths.Dir, "recovery.json")));
            // Quitting must undock: the 0x16CF style comes back and recovery.json is removed.
            desk.Manager.QuitAll();
            Desk.Pump();
            // A clean quit gives the window back and leaves no recovery file.
            Assert.False(File.Exists(Path.Combine(AppPaths.Dir, "recovery.json")));
            Assert.Contains("style=0x16CF", Desk.Windows().Single(l => l.StartsWith("Notes")));
        }
        finally
        {
            // Kill may throw if the process has already exited, so its failure is ignored.
            if (pid > 0) try { Process.GetProcessById(pid).Kill(); } catch { }
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Explorer_toggle_writes_and_removes_the_registry_keys()
    {
        using var desk = new Desk();
        const string progId = @"Software\Classes\BentoBox.Workstation";
        const string row = "“New › BentoBox” & right-click Open BentoBox";
        // Written at start, so the key exists before any click.
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(progId));   // on by default, written at start
        ClickRow(desk.Form(), row);
        // Turning the row off removes both the ProgId key and the ShellNew key under .bento.
        Assert.Null(Registry.CurrentUser.OpenSubKey(progId));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.bento\ShellNew"));
        Assert.Contains("\"ExplorerNewEntry\": false", desk.SettingsText);
        ClickRow(desk.Form(), row);
        // Turning it on again rewrites the key with BentoBoxExe set to the program's path.
        using var k = Registry.CurrentUser.OpenSubKey(progId);
        Assert.Equal(ExplorerRegistry.ExePath, k!.GetValue("BentoBoxExe"));
    }

    [Fact]
    public void Reset_to_defaults_keeps_a_backup_and_starts_over_with_one_BentoBox()
    {
        using var desk = new Desk(Two);
        var before = desk.SettingsText;
        desk.Manager.ResetToDefaults();
        Desk.Pump();
        // The backup holds the settings text exactly as it was before the reset.
        Assert.Equal(before, File.ReadAllText(Path.Combine(desk.Dir, Settings.ResetBackupName)));
        // Forms may still hold the disposed windows from before the reset, so only live forms are
        // counted.
        Assert.Equal(["BentoBox"], WorkspaceManager.Forms.Where(f => !f.IsDisposed).Select(f => f.Workstation.Name));
        Assert.Equal(["BentoBox"], SavedNames(desk));
    }
}
