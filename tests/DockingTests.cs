/*
 * Tests docking other programs' windows as tabs by driving a Desk harness. The harness gives a
 * fake window table with one tab-separated row per window, holding the title, class, a number, the
 * rectangle and extra fields such as style and hidden. The helpers click and drag on a BentoForm,
 * then read window rows back to check the style bits, position and visibility that docking and
 * undocking set.
 */
namespace BentoBox.Tests;

/// <summary>Docking other programs' windows (the stand-in's window table) as tabs of a box.</summary>
public class DockingTests
{
    /// <summary>
    /// A window counts as docked when none of these bits are set, and as given back when all of
    /// them are set again.
    /// </summary>
    static readonly long Frame = Native.FrameStyleMask;   // caption and sizing border
    /// <summary>
    /// The fields are title, class, a number, and left, top, right, bottom, with optional extra
    /// fields after them.
    /// </summary>
    static readonly string[] Apps =
    [
        "Notes\tNotepad\t4242\t100,100,700,600",
        "Calc\tCalcFrame\t4343\t200,200,500,700",
        "Term\tXTerm\t4444\t300,300,900,800\texstyle=0x80",   // a tool window: never offered
    ];

    /// <summary>
    /// Single means each title must match exactly one row in the table.
    /// </summary>
    static string Line(string title) => Desk.Windows().Single(l => l.StartsWith(title + "\t"));
    static Rectangle RectOf(string title)
    {
        // The fourth field is read as left, top, right, bottom, which is why FromLTRB is used
        // rather than the width and height constructor.
        var v = Line(title).Split('\t')[3].Split(',').Select(int.Parse).ToArray();
        return Rectangle.FromLTRB(v[0], v[1], v[2], v[3]);
    }
    static long StyleOf(string title) =>
        Convert.ToInt64(Line(title).Split('\t').Single(f => f.StartsWith("style=")).Substring(8), 16);
    static bool Hidden(string title) => Line(title).Contains(",hidden");

    /// <summary>
    /// Calls the private ContentOnScreen through the harness to get the screen area that a docked
    /// window must fill.
    /// </summary>
    static Rectangle Content(BentoForm f, int slot) => (Rectangle)Desk.Call(f, "ContentOnScreen", Slots(f)[slot])!;
    static string[] Titles(BentoForm f, int slot) => Slots(f)[slot].Tabs.Items.Select(t => t.Title).ToArray();

    /// <summary>The rows of the menu open on the form, as built when it opened.</summary>
    static List<MenuRow> MenuRows(BentoForm f) => Desk.Get<Func<List<MenuRow>>>(Desk.Get<GlassMenu>(f, "_menu"), "_build")();

    /// <summary>Opens the box's picker as a click does (the empty box, or "+" on its header) and docks a window.</summary>
    static void DockByPicker(BentoForm f, int slot, string title)
    {
        var s = Slots(f)[slot];
        // An empty box opens the picker from anywhere in it, and a box with tabs opens it from its
        // "+" button.
        Click(f, s.Occupied ? Mid(s.AddBtn) : Mid(s.Bounds));
        ClickMenu(f, title);
    }

    [Fact]
    public void Picker_lists_the_dockable_windows_and_docks_the_picked_one_as_a_titled_tab()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        // Clicking the empty box opens the picker.
        Click(f, Mid(Slots(f)[0].Bounds));
        var rows = MenuRows(f).Select(r => r.Text).ToList();
        Assert.Contains("Notes", rows);
        Assert.Contains("Calc", rows);
        // The row marked as a tool window is left out of the list.
        Assert.DoesNotContain("Term", rows);

        ClickMenu(f, "Notes");
        Assert.Equal(["Notes"], Titles(f, 0));
        // Docking removes the caption and sizing border bits.
        Assert.Equal(0, StyleOf("Notes") & Frame);
        Assert.Equal(Content(f, 0), RectOf("Notes"));
        // A docked window is no longer offered.
        Click(f, Mid(Slots(f)[0].AddBtn));
        Assert.DoesNotContain("Notes", MenuRows(f).Select(r => r.Text));
    }

    [Fact]
    public void A_second_window_is_a_second_tab_and_switching_shows_one_and_hides_the_other()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        DockByPicker(f, 0, "Notes");
        DockByPicker(f, 0, "Calc");
        Assert.Equal(["Notes", "Calc"], Titles(f, 0));
        // Only the active tab's window is visible. The other window is hidden and not closed.
        Assert.True(Hidden("Notes"));
        Assert.False(Hidden("Calc"));
        Assert.Equal(Content(f, 0), RectOf("Calc"));

        // Clicking the first pill makes Notes active again, which shows it and hides Calc.
        Click(f, Mid(Slots(f)[0].TabPills[0]));
        Assert.False(Hidden("Notes"));
        Assert.True(Hidden("Calc"));
        Assert.Equal(Content(f, 0), RectOf("Notes"));
    }

    [Fact]
    public void A_docked_window_moved_away_is_put_back()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        DockByPicker(f, 0, "Notes");
        // Pumping lets the form's timers and window tracking run after docking.
        Desk.Pump(1000);
        // Rewrites only the Notes row's rectangle, as if the user had dragged that window out of
        // the box.
        Desk.SetWindows(Desk.Windows().Select(l => l.StartsWith("Notes\t") ? string.Join("\t", l.Split('\t').Select((x, i) => i == 3 ? "10,10,400,300" : x)) : l).ToArray());
        // Pumps long enough for the form to notice the move and put the window back over the
        // content area.
        Desk.Pump(1500);
        Assert.Equal(Content(f, 0), RectOf("Notes"));
    }

    [Fact]
    public void Closing_a_tab_gives_the_window_back_and_undo_close_docks_it_again()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        DockByPicker(f, 0, "Notes");
        DockByPicker(f, 0, "Calc");
        // Closes the second tab, Calc.
        Click(f, Mid(Slots(f)[0].TabCloses[1]));
        Assert.Equal(["Notes"], Titles(f, 0));
        // The window gets its frame bits back and returns to its rectangle from before docking.
        Assert.Equal(Frame, StyleOf("Calc") & Frame);
        Assert.Equal(Rectangle.FromLTRB(200, 200, 500, 700), RectOf("Calc"));
        Assert.False(Hidden("Calc"));

        // Leader, then T.
        desk.Manager.RunHotkey(HotkeyAction.UndoCloseTab);
        // Pumps so the re-docking that RunHotkey starts can finish before the checks.
        Desk.Pump();
        Assert.Equal(["Notes", "Calc"], Titles(f, 0));
        Assert.Equal(0, StyleOf("Calc") & Frame);
        Assert.Equal(Content(f, 0), RectOf("Calc"));
    }

    [Fact]
    public void Tab_menu_pops_a_tab_out_and_dragging_pills_reorders_and_moves_them()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        DockByPicker(f, 0, "Notes");
        DockByPicker(f, 0, "Calc");
        // Drops the second pill just inside the left edge of the first, so Calc moves in front of
        // Notes.
        Drag(f, Mid(Slots(f)[0].TabPills[1]), new Point(Slots(f)[0].TabPills[0].X + 2, Mid(Slots(f)[0].TabPills[0]).Y));
        Assert.Equal(["Calc", "Notes"], Titles(f, 0));

        // Right-click a pill: the tab menu; "Pop out to a new box" runs ExecuteTabCommand.
        Click(f, Mid(Slots(f)[0].TabPills[0]), MouseButtons.Right);
        Assert.Contains("Undock", MenuRows(f).Select(r => r.Text));
        ClickMenu(f, "Pop out to a new box");
        // Popping out splits off a second box that holds only the popped tab.
        Assert.Equal(2, Slots(f).Count);
        Assert.Equal(["Notes"], Titles(f, 0));
        Assert.Equal(["Calc"], Titles(f, 1));
        Assert.Equal(Content(f, 1), RectOf("Calc"));

        // Dragging the lone tab's title onto the other box's header moves it there.
        Drag(f, Mid(Slots(f)[1].Header), Mid(Slots(f)[0].Header));
        // Both boxes are read in order, so after the drop all tabs are in the first box with Calc
        // added at the end.
        Assert.Equal(["Notes", "Calc"], Slots(f).SelectMany(s => s.Tabs.Items).Select(t => t.Title).ToArray());
        Assert.Equal(Content(f, 0), RectOf("Calc"));
        Assert.True(Hidden("Notes"));
    }

    [Fact]
    public void Undock_all_and_reset_layout_give_every_window_back()
    {
        using var desk = new Desk(null, null, Apps);
        var f = desk.Form();
        DockByPicker(f, 0, "Notes");
        DockByPicker(f, 0, "Calc");
        // Calls the private ClearAllTabs through the harness, the same as the menu command.
        Desk.Call(f, "ClearAllTabs");
        Desk.Pump();
        Assert.Empty(Titles(f, 0));
        // Each window returns to its own rectangle from the table, not to the box's area.
        Assert.Equal(Rectangle.FromLTRB(100, 100, 700, 600), RectOf("Notes"));
        Assert.Equal(Rectangle.FromLTRB(200, 200, 500, 700), RectOf("Calc"));
        Assert.All(new[] { "Notes", "Calc" }, t => Assert.Equal(Frame, StyleOf(t) & Frame));

        DockByPicker(f, 0, "Notes");
        DockByPicker(f, 0, "Calc");
        Click(f, Mid(Slots(f)[0].TabPills[1]), MouseButtons.Right);
        ClickMenu(f, "Pop out to a new box");
        // Starts from two boxes after the pop out, so ResetLayout has to collapse them to one and
        // also give back the windows of both boxes.
        Desk.Call(f, "ResetLayout");
        Desk.Pump();
        Assert.Single(Slots(f));
        Assert.Empty(Titles(f, 0));
        Assert.Equal(Rectangle.FromLTRB(100, 100, 700, 600), RectOf("Notes"));
        Assert.Equal(Rectangle.FromLTRB(200, 200, 500, 700), RectOf("Calc"));
        Assert.False(Hidden("Notes") || Hidden("Calc"));
    }

    [Fact]
    public void A_seventh_tab_is_refused_with_the_alert()
    {
        // Seven apps with rectangles of 10·i, 10·i, 10·i + 300, 10·i + 200, so App7 sits at 70,
        // 70, 370, 270.
        var apps = Enumerable.Range(1, 7).Select(i => $"App{i}\tCls\t{5000 + i}\t{i * 10},{i * 10},{i * 10 + 300},{i * 10 + 200}").ToArray();
        using var desk = new Desk(null, null, apps);
        var f = desk.Form();
        for (int i = 1; i <= 6; i++)
        {
            // Calls the private ShowPicker for box 0, with null as its second argument, then pumps
            // so the menu is open before a row is clicked.
            Desk.Call(f, "ShowPicker", 0, null);
            Desk.Pump();
            ClickMenu(f, "App" + i);
        }
        Assert.Equal(6, Slots(f)[0].Tabs.Count);
        Desk.Call(f, "ShowPicker", 0, null);
        Desk.Pump();
        ClickMenu(f, "App7");
        // The seventh dock is refused. The count stays at 6, and the alert is checked through the
        // Trail log.
        Assert.Equal(6, Slots(f)[0].Tabs.Count);
        Assert.Contains(Trail.Snapshot(), l => l.EndsWith("alert: That box already has 6 tabs. Close one first (× on its tab)."));
        // The refused window keeps its rectangle and its frame, so nothing was changed on it.
        Assert.Equal(Rectangle.FromLTRB(70, 70, 370, 270), RectOf("App7"));
        Assert.Equal(Frame, StyleOf("App7") & Frame);
    }
}
