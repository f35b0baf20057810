namespace BentoBox.Tests;

/// <summary>The top bar's media icon and strip, the player picker, the media hotkeys and their
/// toggles, on the media-sessions stand-in's file (BENTOBOX_MEDIA_SESSIONS, set by ./test).</summary>
public class MediaTests
{
    const string Wide = """{ "Workstations": [ { "Id": "a", "Name": "Desk", "X": 0, "Y": 0, "Width": 1200, "Height": 500 } ] }""";

    static string SessionsFile => Environment.GetEnvironmentVariable("BENTOBOX_MEDIA_SESSIONS")
        ?? throw new InvalidOperationException("run the tests with ./test");

    /// <summary>Two players: Spotify playing the first of three tracks, Chrome paused.</summary>
    static void TwoPlayers()
    {
        MediaHub.Instance.UserPick = null;
        File.WriteAllLines(SessionsFile, [
            "*spotify.exe | playing | 0:42 | 3:30 | Bohemian Rhapsody | Queen",
            "+ 4:05 | Under Pressure | Queen",
            "+ 3:35 | Heroes | David Bowie",
            "chrome | paused | 12:10 | 48:00 | Lecture 3 | CS Channel",
        ]);
    }

    static string Spotify() => File.ReadAllLines(SessionsFile).First(l => l.Contains("spotify.exe"));

    static void Until(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(8);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
            Desk.Pump(50);
        }
    }

    /// <summary>A desk with two players whose strip is open, on the Spotify session.</summary>
    static Desk OpenStrip()
    {
        TwoPlayers();
        var desk = new Desk(Wide);
        Until(() => MediaHub.Instance.Selected is { Title: "Bohemian Rhapsody", Playing: true }
                    && MediaHub.Instance.Sessions.Count == 2, "the sessions");
        var icon = (Rectangle)Desk.Call(desk.Form(), "MediaIconRect")!;
        Assert.False(icon.IsEmpty);
        Click(desk.Form(), Center(icon));
        return desk;
    }

    static MediaStripLayout Strip(BentoForm f) => (MediaStripLayout)Desk.Call(f, "MediaStrip")!;
    static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>The Leader, then a key typed into the window, as WorkspaceManager's message filter
    /// takes them.</summary>
    static void Chord(Desk desk, int vk)
    {
        Desk.Call(desk.Manager, "ArmChord");
        var m = Message.Create(desk.Form().Handle, 0x100, (IntPtr)vk, IntPtr.Zero);
        Assert.True((bool)Desk.Call(desk.Manager, "PreFilterMessage", m)!);
        Desk.Pump(150);
    }

    static void Click(BentoForm f, Point p, MouseButtons b = MouseButtons.Left)
    {
        Desk.Call(f, "OnMouseDown", new MouseEventArgs(b, 1, p.X, p.Y, 0));
        Desk.Call(f, "OnMouseUp", new MouseEventArgs(b, 1, p.X, p.Y, 0));
        Desk.Pump(50);
    }

    [Fact]
    public void Note_icon_opens_the_strip_on_the_playing_player()
    {
        using var desk = OpenStrip();
        var strip = Strip(desk.Form());
        Assert.True(strip.HasText && strip.HasPicker);
        Assert.Equal("Queen", MediaHub.Instance.Selected!.Artist);
        // The icon again folds it.
        Click(desk.Form(), Center((Rectangle)Desk.Call(desk.Form(), "MediaIconRect")!));
        Assert.Null(Desk.Call(desk.Form(), "MediaStrip"));
    }

    [Fact]
    public void Strip_buttons_pause_skip_and_go_back_in_the_session()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        Click(f, Center(Strip(f).Play));
        Assert.Contains("| paused |", Spotify());
        Until(() => MediaHub.Instance.Selected is { Playing: false }, "the pause");
        Click(f, Center(Strip(f).Next));
        Assert.Contains("Under Pressure", Spotify());
        Until(() => MediaHub.Instance.Selected?.Title == "Under Pressure", "the next track");
        Click(f, Center(Strip(f).Prev));
        Assert.Contains("Bohemian Rhapsody", Spotify());
    }

    [Fact]
    public void Dragging_the_progress_bar_seeks_where_it_is_let_go()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        var bar = Strip(f).Progress;
        int y = bar.Y + bar.Height / 2;
        Desk.Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, bar.X + 2, y, 0));
        Desk.Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, bar.X + bar.Width / 2, y, 0));
        Desk.Call(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, bar.X + bar.Width / 2, y, 0));
        Desk.Pump(50);
        // Half of 3:30, give or take a pixel of the bar.
        var pos = TimeSpan.Parse("0:" + Spotify().Split('|')[2].Trim().Split('.')[0]);
        Assert.InRange(pos.TotalSeconds, 100, 110);
        Until(() => MediaRules.LivePosition(MediaHub.Instance.Selected!, DateTime.UtcNow).TotalSeconds is > 100 and < 115, "the seek");
    }

    [Fact]
    public void Player_picker_switches_the_strip_to_the_other_player()
    {
        using var desk = OpenStrip();
        var f = desk.Form();
        Click(f, Center((Rectangle)Desk.Call(f, "MediaIconRect")!), MouseButtons.Right);
        var menu = Desk.Get<GlassMenu>(f, "_menu");
        var rows = ((System.Collections.IEnumerable)Desk.Get<object>(menu, "_laid")).Cast<object>()
            .Select(l => (MenuRow)l.GetType().GetProperty("Row")!.GetValue(l)!).ToList();
        rows.Single(r => r.Text == "Google Chrome (paused)").Click!();
        Assert.Equal("Lecture 3", MediaHub.Instance.Selected!.Title);
        // The strip's play button now plays the picked one.
        Click(f, Center(Strip(f).Play));
        Assert.Contains("*chrome | playing", File.ReadAllText(SessionsFile));
    }

    [Fact]
    public void Leader_then_P_comma_period_run_the_media_commands_while_media_hotkeys_are_on()
    {
        TwoPlayers();
        using var desk = new Desk(Wide);
        Until(() => MediaHub.Instance.Selected is { Playing: true }, "the sessions");
        Chord(desk, 'P');
        Assert.Contains("| paused |", Spotify());
        Until(() => MediaHub.Instance.Selected is { Playing: false }, "the pause");
        Chord(desk, Vk.OemPeriod);
        Assert.Contains("Under Pressure", Spotify());
        Until(() => MediaHub.Instance.Selected?.Title == "Under Pressure", "the next track");
        Chord(desk, Vk.Oemcomma);
        Assert.Contains("Bohemian Rhapsody", Spotify());
    }

    [Fact]
    public void Title_menu_toggles_hide_the_icon_and_silence_the_media_hotkeys()
    {
        TwoPlayers();
        using var desk = new Desk(Wide);
        var f = desk.Form();
        Until(() => MediaHub.Instance.Selected is { Playing: true }, "the sessions");
        var rows = (List<MenuRow>)Desk.Call(f, "BuildTitleMenu")!;
        rows.Single(r => r.Text == "Show media controls in top bar").Click!();
        rows.Single(r => r.Text == "Media hotkeys").Click!();
        Assert.True(((Rectangle)Desk.Call(f, "MediaIconRect")!).IsEmpty);
        Assert.Contains("\"ShowMediaControls\": false", desk.SettingsText);
        Chord(desk, 'P');
        Assert.Contains("| playing |", Spotify());
    }
}
