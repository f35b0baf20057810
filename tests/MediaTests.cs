/*
 * Tests the top bar's media controls against a sessions file whose path comes from
 * BENTOBOX_MEDIA_SESSIONS. Each test writes player sessions into that file and waits until
 * MediaHub.Instance has read them. It then acts through the form's note icon, strip buttons,
 * player picker, Leader chords or title menu toggles. It reads the file back to see which command
 * reached the player. MediaHub.Instance is one shared object across tests, so setup clears
 * UserPick to stop an earlier manual choice from steering the hub.
 */
namespace BentoBox.Tests;

/// <summary>The top bar's media icon and strip, the player picker, the media hotkeys and their
/// toggles, on the media-sessions stand-in's file (BENTOBOX_MEDIA_SESSIONS, set by ./test).</summary>
public class MediaTests
{
    const string Wide = """{ "Workstations": [ { "Id": "a", "Name": "Desk", "X": 0, "Y": 0, "Width": 1200, "Height": 500 } ] }""";

    /// <summary>
    /// Without the variable, the getter throws on first use, so a test run without it fails at
    /// once.
    /// </summary>
    static string SessionsFile => Environment.GetEnvironmentVariable("BENTOBOX_MEDIA_SESSIONS")
        ?? throw new InvalidOperationException("run the tests with ./test");

    /// <summary>Two players: Spotify playing the first of three tracks, Chrome paused.</summary>
    static void TwoPlayers()
    {
        MediaHub.Instance.UserPick = null;
        // The third |-separated field of a session line is its position, which the seek test reads
        // back. Lines starting with "+" are further tracks of the player above them.
        File.WriteAllLines(SessionsFile, [
            "*spotify.exe | playing | 0:42 | 3:30 | Bohemian Rhapsody | Queen",
            "+ 4:05 | Under Pressure | Queen",
            "+ 3:35 | Heroes | David Bowie",
            "chrome | paused | 12:10 | 48:00 | Lecture 3 | CS Channel",
        ]);
    }

    /// <summary>
    /// Commands are checked on the first player's line, found by process name.
    /// </summary>
    static string Spotify() => File.ReadAllLines(SessionsFile).First(l => l.Contains("spotify.exe"));

    /// <summary>A desk with two players whose strip is open, on the Spotify session.</summary>
    static Desk OpenStrip()
    {
        TwoPlayers();
        var desk = new Desk(Wide);
        // The icon is clicked only after both sessions are read and the playing first track is
        // selected. Otherwise the strip could open on nothing or on the wrong player.
        WaitFor(() => MediaHub.Instance.Selected is { Title: "Bohemian Rhapsody", Playing: true }
                    && MediaHub.Instance.Sessions.Count == 2);
        var icon = (Rectangle)Desk.Call(desk.Form(), "MediaIconRect")!;
        // An empty MediaIconRect means no icon is drawn, so a non-empty one is required before
        // clicking it.
        Assert.False(icon.IsEmpty);
        Click(desk.Form(), Mid(icon));
        return desk;
    }

    static MediaStripLayout Strip(BentoForm f) => (MediaStripLayout)Desk.Call(f, "MediaStrip")!;

    [Fact]
    public void Note_icon_opens_the_strip_on_the_playing_player()
    {
        using var desk = OpenStrip();
        var strip = Strip(desk.Form());
        Assert.True(strip.HasText && strip.HasPicker);
        Assert.Equal("Queen", MediaHub.Instance.Selected!.Artist);
        // The icon again folds it.
        Click(desk.Form(), Mid((Rectangle)Desk.Call(desk.Form(), "MediaIconRect")!));
        // MediaStrip returns null while the strip is folded.
        Assert.Null(Desk.Call(desk.Form(), "MediaStrip"));
    }

    [Fact]
    public void Strip_buttons_pause_skip_and_go_back_in_the_session()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        Click(f, Mid(Strip(f).Play));
        // Each button writes through to the file at once. The test then waits for the hub to read
        // the new state back, so the next button acts on it.
        Assert.Contains("| paused |", Spotify());
        WaitFor(() => MediaHub.Instance.Selected is { Playing: false });
        Click(f, Mid(Strip(f).Next));
        // Next moves to the second track, and Prev then returns to the first.
        Assert.Contains("Under Pressure", Spotify());
        WaitFor(() => MediaHub.Instance.Selected?.Title == "Under Pressure");
        Click(f, Mid(Strip(f).Prev));
        Assert.Contains("Bohemian Rhapsody", Spotify());
    }

    [Fact]
    public void Dragging_the_progress_bar_seeks_where_it_is_let_go()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        var bar = Strip(f).Progress;
        int y = bar.Y + bar.Height / 2;
        // The drag starts 2 px into the bar and is released at its middle. The seek happens on
        // release.
        Drag(f, new Point(bar.X + 2, y), new Point(bar.X + bar.Width / 2, y));
        // Half of 3:30, give or take a pixel of the bar.
        var pos = TimeSpan.Parse("0:" + Spotify().Split('|')[2].Trim().Split('.')[0]);
        // Half of 3:30 is 105 s, so 100–110 allows a few pixels either way.
        Assert.InRange(pos.TotalSeconds, 100, 110);
        // LivePosition runs the position on from the hub's last read to now. The upper bound of
        // 115 therefore allows for playing time that has passed.
        WaitFor(() => MediaRules.LivePosition(MediaHub.Instance.Selected!, DateTime.UtcNow).TotalSeconds is > 100 and < 115);
    }

    [Fact]
    public void Player_picker_switches_the_strip_to_the_other_player()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        Click(f, Mid((Rectangle)Desk.Call(f, "MediaIconRect")!), MouseButtons.Right);
        var menu = Desk.Get<GlassMenu>(f, "_menu");
        // The picker's rows are read from the menu's private _laid list, through each item's Row
        // property. The row's Click is then invoked directly.
        var rows = ((System.Collections.IEnumerable)Desk.Get<object>(menu, "_laid")).Cast<object>()
            .Select(l => (MenuRow)l.GetType().GetProperty("Row")!.GetValue(l)!).ToList();
        rows.Single(r => r.Text == "Google Chrome (paused)").Click!();
        Assert.Equal("Lecture 3", MediaHub.Instance.Selected!.Title);
        // The strip's play button now plays the picked one.
        Click(f, Mid(Strip(f).Play));
        // After the pick, Play acts on the second player, and its line turns to playing.
        Assert.Contains("*chrome | playing", File.ReadAllText(SessionsFile));
    }

    [Fact]
    public void The_cover_stays_drawable_while_the_next_track_s_cover_loads()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bentobox-art-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string one = Path.Combine(dir, "one.png"), two = Path.Combine(dir, "two.png");
        using (var b = new Bitmap(8, 8)) b.Save(one, System.Drawing.Imaging.ImageFormat.Png);
        // two.png is made a named pipe with mkfifo, so loading the second track's cover blocks
        // inside the hub.
        System.Diagnostics.Process.Start("mkfifo", two)!.WaitForExit();   // reading it waits until it is written below
        MediaHub.Instance.UserPick = null;
        // An extra field on each track line gives its cover file.
        File.WriteAllLines(SessionsFile, [$"*spotify.exe | playing | 0:42 | 3:30 | One | Queen | Album | {one}", $"+ 4:05 | Two | Queen | Album | {two}"]);
        using var desk = new Desk(Wide);
        // The first cover has to be loaded before Next, so a current image exists to keep.
        WaitFor(() => MediaHub.Instance.Selected?.Title == "One" && MediaHub.Instance.ArtFor("spotify.exe") != null);
        MediaHub.Instance.Run(MediaCommand.Next);
        try
        {
            Desk.Pump(500);
            // ArtFor gives a 96 px wide image even though the file is 8×8. The hub hands out its
            // own image, and it must still be the first one while the second blocks.
            Assert.Equal(96, MediaHub.Instance.ArtFor("spotify.exe")!.Width);   // the old cover; a disposed one throws
        }
        finally { new Thread(() => File.WriteAllBytes(two, File.ReadAllBytes(one))) { IsBackground = true }.Start(); }
        WaitFor(() => MediaHub.Instance.Selected?.Title == "Two");
    }

    [Fact]
    public void Leader_then_P_comma_period_run_the_media_commands_while_media_hotkeys_are_on()
    {
        TwoPlayers();
        using var desk = new Desk(Wide);
        WaitFor(() => MediaHub.Instance.Selected is { Playing: true });
        // With media hotkeys on, Leader then P pauses, period skips ahead and comma goes back.
        // Each result is checked in the file.
        Leader(desk, 'P');
        Assert.Contains("| paused |", Spotify());
        WaitFor(() => MediaHub.Instance.Selected is { Playing: false });
        Leader(desk, Vk.OemPeriod);
        Assert.Contains("Under Pressure", Spotify());
        WaitFor(() => MediaHub.Instance.Selected?.Title == "Under Pressure");
        Leader(desk, Vk.Oemcomma);
        Assert.Contains("Bohemian Rhapsody", Spotify());
    }

    [Fact]
    public void Title_menu_toggles_hide_the_icon_and_silence_the_media_hotkeys()
    {
        TwoPlayers();
        using var desk = new Desk(Wide);
        var f = desk.Form();
        WaitFor(() => MediaHub.Instance.Selected is { Playing: true });
        // Both rows are on by default. Invoking each row's Click once turns it off.
        var rows = TitleMenu(f);
        rows.Single(r => r.Text == "Show media controls in top bar").Click!();
        rows.Single(r => r.Text == "Media hotkeys").Click!();
        Assert.True(((Rectangle)Desk.Call(f, "MediaIconRect")!).IsEmpty);
        Assert.Contains("\"ShowMediaControls\": false", desk.SettingsText);
        Leader(desk, 'P');
        // With media hotkeys off, Leader then P no longer reaches the player, so the line still
        // says playing.
        Assert.Contains("| playing |", Spotify());
    }
}
