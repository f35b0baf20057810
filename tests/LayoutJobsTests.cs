/*
 * Runs box layout jobs end to end and checks both the boxes on screen and the layout saved in
 * settings. Each test builds a Desk from a settings JSON string and takes its BentoForm. It drives
 * the form through private mouse handlers, box and title menus, hotkey methods or Leader chords.
 * The saved layout is a tree: a node has "Split" ("h" or "v"), "Ratio", "First" and "Second", and
 * a leaf has a BoxId and Tabs. Saved reads the root of that tree again from the settings text on
 * every call, so a check always sees the last write.
 */
using System.Text.Json.Nodes;

namespace BentoBox.Tests;

/// <summary>Box layout jobs (split, resize, remove, reset, lock, zoom, swap, Leader keys), driven
/// through BentoForm's own mouse handlers and menus as WorkspaceManager creates it.</summary>
public class LayoutJobsTests
{
    /// <summary>
    /// One workstation with no Layout, so the form opens with a single box filling the window.
    /// </summary>
    const string Big = """{ "Workstations": [ { "Id": "a", "Name": "Desk", "X": 100, "Y": 100, "Width": 1200, "Height": 800 } ] }""";

    /// <summary>
    /// A horizontal split at 0.5 with boxes 1 and 2. NextId 3 gives the next new box id 3. lockMode
    /// is pasted raw after the second box's Tabs array, so a caller must include its own leading
    /// comma. The default empty string leaves box 2 unlocked. In this $$ raw string, {{lockMode}}
    /// is the hole and single braces stay literal JSON.
    /// </summary>
    static string TwoBoxes(string lockMode = "") => $$"""
    { "Workstations": [ { "Id": "a", "Name": "Desk", "X": 100, "Y": 100, "Width": 1200, "Height": 800,
      "Layout": { "Split": "h", "Ratio": 0.5, "NextId": 3,
        "First": { "BoxId": 1, "Tabs": [] }, "Second": { "BoxId": 2, "Tabs": [] {{lockMode}} } } } ] }
    """;

    /// <summary>The saved layout of the first workstation, read back from settings.json.</summary>
    static JsonNode Saved(Desk d) => JsonNode.Parse(d.SettingsText)!["Workstations"]![0]!["Layout"]!;

    /// <summary>Clicks the window's title, opens its Layout section if it is closed, and clicks
    /// the row.</summary>
    static void TitleMenuRow(BentoForm f, string text)
    {
        Desk.Pump(550);   // a title click within 500 ms of a menu closing is taken as dismissing it
        // TitleHitRect is private. The click lands 5 px in from its left edge, at half its height.
        var title = (Rectangle)Desk.Call(f, "TitleHitRect")!;
        Click(f, new(title.X + 5, title.Y + title.Height / 2));
        Assert.True(Desk.Get<GlassMenu>(f, "_menu").Visible);
        // ClickMenu throws InvalidOperationException when no row has that text, which here means
        // the Layout section is folded. The row is clicked again after "Layout" expands it. If it
        // is still missing, the second call throws and the test fails.
        try { ClickMenu(f, text); }
        catch (InvalidOperationException) { ClickMenu(f, "Layout"); ClickMenu(f, text); }
    }

    /// <summary>
    /// A node with no "Split" counts as one leaf; otherwise the two children are added. Example: an
    /// "h" node whose First is a "v" node over two leaves gives 2 + 1 = 3.
    /// </summary>
    static int Leaves(JsonNode n) => n["Split"] == null ? 1 : Leaves(n["First"]!) + Leaves(n["Second"]!);

    [Fact]
    public void Dragging_inward_from_a_corner_splits_the_box_and_saves_it()
    {
        using var desk = new Desk(Big);
        var f = desk.Form();
        var b = Slots(f)[0].Bounds;
        var corner = new Point(b.Right - 3, b.Top + 3);
        // The drag starts 3 px inside the top-right corner, moves inward in steps, and ends at the
        // box's mid-width. The resulting split is therefore "h", and its saved ratio rounds to
        // 0.5.
        Drag(f, corner, new Point(b.Right - 30, b.Top + 5), new Point(b.Right - 200, b.Top + 10), new Point(b.Left + b.Width / 2, b.Top + 10));

        Assert.Equal(2, Slots(f).Count);
        var saved = Saved(desk);
        Assert.Equal("h", (string?)saved["Split"]);
        Assert.Equal(0.5, (double)saved["Ratio"]!, 2);
    }

    [Fact]
    public void Escape_cancels_a_corner_drag()
    {
        using var desk = new Desk(Big);
        var f = desk.Form();
        var b = Slots(f)[0].Bounds;
        // The drag starts 3 px inside the bottom-right corner and is left open before the key is
        // sent.
        Mouse(f, "OnMouseDown", new(b.Right - 3, b.Bottom - 3));
        Mouse(f, "OnMouseMove", new(b.Right - 300, b.Bottom - 10));
        var msg = Message.Create(f.Handle, 0x0100, (IntPtr)Keys.Escape, IntPtr.Zero);
        // ProcessCmdKey must report Escape as handled while the drag is open. The mouse-up that
        // follows at the same point must then not split the box.
        Assert.True((bool)Desk.Call(f, "ProcessCmdKey", msg, Keys.Escape)!);
        Mouse(f, "OnMouseUp", new(b.Right - 300, b.Bottom - 10));

        Assert.Single(Slots(f));
        Assert.Null((string?)Saved(desk)["Split"]);
    }

    [Fact]
    public void Dragging_the_gap_moves_it_and_a_double_click_evens_it()
    {
        using var desk = new Desk(TwoBoxes());
        var f = desk.Form();
        var s = Slots(f);
        // gapX is halfway between the facing edges of the two boxes, so the press lands in the gap
        // itself.
        int gapX = (s[0].Bounds.Right + s[1].Bounds.Left) / 2, y = s[0].Bounds.Top + 200;
        // A 200 px leftward drag in a window about 1200 px wide moves the ratio from 0.5 to about
        // 0.5 - 200/1200 ≈ 0.33. The 0.2–0.4 range allows for borders and the gap.
        Drag(f, new Point(gapX, y), new Point(gapX - 100, y), new Point(gapX - 200, y));

        double moved = (double)Saved(desk)["Ratio"]!;
        Assert.InRange(moved, 0.2, 0.4);
        Assert.True(Slots(f)[0].Bounds.Width < Slots(f)[1].Bounds.Width);

        gapX = (s[0].Bounds.Right + s[1].Bounds.Left) / 2;
        // A double-click on the gap's new midpoint evens the two sides, so Ratio is exactly 0.5
        // again.
        Mouse(f, "OnMouseDoubleClick", new(gapX, y), clicks: 2);
        Assert.Equal(0.5, (double)Saved(desk)["Ratio"]!);
    }

    [Fact]
    public void A_box_locked_from_its_menu_holds_the_gap_until_unlocked()
    {
        using var desk = new Desk(TwoBoxes());
        var f = desk.Form();
        var s = Slots(f);
        // A right-button mouse-up inside box 2 opens its box menu. The pump lets the menu show
        // before "All" is clicked.
        Mouse(f, "OnMouseUp", new(s[1].Bounds.X + 100, s[1].Bounds.Y + 200), MouseButtons.Right);
        Desk.Pump(200);
        ClickMenu(f, "All");
        var saved = Saved(desk)["Second"]!;
        Assert.Equal("All", (string?)saved["LockMode"]);
        // Locking stores the box's width at that moment as LockedWidth, next to the mode.
        Assert.Equal(s[1].Bounds.Width, (int)saved["LockedWidth"]!);

        int gapX = (s[0].Bounds.Right + s[1].Bounds.Left) / 2, y = s[0].Bounds.Top + 200;
        // While box 2 is locked, neither this drag nor the double-click below changes Ratio from
        // 0.5.
        Drag(f, new Point(gapX, y), new Point(gapX - 200, y));
        Mouse(f, "OnMouseDoubleClick", new(gapX, y), clicks: 2);
        Assert.Equal(0.5, (double)Saved(desk)["Ratio"]!);

        Mouse(f, "OnMouseUp", new(s[1].Bounds.X + 100, s[1].Bounds.Y + 200), MouseButtons.Right);
        Desk.Pump(200);
        ClickMenu(f, "Off");
        // After "Off" the same 200 px drag takes effect, and the ratio falls below 0.45. gapX is
        // still valid because the locked gap never moved.
        Drag(f, new Point(gapX, y), new Point(gapX - 200, y));
        Assert.True((double)Saved(desk)["Ratio"]! < 0.45);
    }

    [Fact]
    public void An_empty_box_is_removed_by_its_x_by_a_corner_drag_onto_another_and_by_its_menu()
    {
        using var desk = new Desk(Big);
        var f = desk.Form();
        Desk.Call(f, "HotkeyAddBox");
        // Two adds from one box give three boxes. The pump lets the form lay them out before their
        // bounds are read.
        Desk.Call(f, "HotkeyAddBox");
        Desk.Pump();
        Assert.Equal(3, Slots(f).Count);

        var x = Slots(f)[2].CloseBtn;
        // A click in the middle of the third box's close button removes it, since the box is
        // empty.
        Click(f, Mid(x));
        Assert.Equal(2, Slots(f).Count);

        var b = Slots(f)[1].Bounds;
        var other = Slots(f)[0].Bounds;
        // This drag starts at the bottom-left corner of box 2, first moves out past its left edge,
        // then ends over box 1's middle. That removes box 2 instead of splitting it.
        Drag(f, new Point(b.Left + 3, b.Bottom - 3), new Point(b.Left - 20, b.Bottom - 5), new Point(other.Left + other.Width / 2, b.Bottom - 5));
        Assert.Single(Slots(f));

        Desk.Call(f, "HotkeyAddBox");
        Desk.Pump();
        b = Slots(f)[1].Bounds;
        Mouse(f, "OnMouseUp", new(b.X + 100, b.Y + 200), MouseButtons.Right);
        Desk.Pump(200);
        // Removing from the box menu collapses the tree back to a single leaf, so the saved root
        // has no Split.
        ClickMenu(f, "Remove box");
        Assert.Single(Slots(f));
        Assert.Null((string?)Saved(desk)["Split"]);
    }

    [Fact]
    public void The_layout_comes_back_after_a_restart()
    {
        string saved;
        using (var desk = new Desk(Big))
        {
            var f = desk.Form();
            var b = Slots(f)[0].Bounds;
            // Dragging up from the bottom-left corner to a third of the height makes a "v" split,
            // with a top box about one third high.
            Drag(f, new Point(b.Left + 3, b.Bottom - 3), new Point(b.Left + 5, b.Bottom - 40), new Point(b.Left + 10, b.Top + b.Height / 3));
            // QuitAll plus a pump let the closing save finish before the settings text is copied.
            desk.Manager.QuitAll();
            Desk.Pump();
            saved = desk.SettingsText;
        }
        using var again = new Desk(saved);
        var s = Slots(again.Form());
        Assert.Equal(2, s.Count);
        // A shared left edge means the boxes are stacked. At a ratio near 1/3 the lower box is
        // about twice as tall as the upper, so the 1.5× check holds with room to spare.
        Assert.Equal(s[0].Bounds.Left, s[1].Bounds.Left);
        Assert.True(s[1].Bounds.Height > s[0].Bounds.Height * 1.5);
        Assert.Equal("v", (string?)Saved(again)["Split"]);
    }

    [Fact]
    public void The_title_menu_opens_and_its_layout_rows_reset_sizes_and_the_layout()
    {
        // Starting at 0.3 gives "Reset box sizes" something to change.
        using var desk = new Desk(TwoBoxes().Replace("\"Ratio\": 0.5", "\"Ratio\": 0.3"));
        var f = desk.Form();
        TitleMenuRow(f, "Reset box sizes");
        Assert.Equal(0.5, (double)Saved(desk)["Ratio"]!);
        Assert.Equal(2, Slots(f).Count);

        // This row collapses the layout to one leaf, whatever the tree held before.
        TitleMenuRow(f, "Reset layout (1 box)");
        Assert.Single(Slots(f));
        Assert.Null((string?)Saved(desk)["Split"]);
    }

    [Fact]
    public void Clicking_an_empty_box_opens_the_picker_and_its_row_docks_the_window()
    {
        // The third argument is a tab-separated window line. Field 0 is matched by title, and the
        // test later reads field 3 as the window's rectangle.
        using var desk = new Desk(Big, null, "Notes\tNotepad\t4242\t100,100,700,500");
        var f = desk.Form();
        var b = Slots(f)[0].Bounds;
        // A click inside an empty box opens its window picker. Rows in the picker are named by
        // window title.
        Click(f, new(b.X + 300, b.Y + 300));

        ClickMenu(f, "Notes");
        Desk.Pump(500);
        Assert.Equal("Notes", Slots(f)[0].ActiveTab?.Title);
        var rect = Desk.Windows().Single(l => l.StartsWith("Notes")).Split('\t')[3];
        // A changed rectangle shows the window was moved into the box.
        Assert.NotEqual("100,100,700,500", rect);
    }

    /// <summary>Docks the table's Notes window into box 1 through the box picker.</summary>
    static void DockNotesInFirstBox(BentoForm f)
    {
        // ShowPicker takes the 0-based box index, so 0 opens the picker for box 1 without a click.
        Desk.Call(f, "ShowPicker", 0, null);
        Desk.Pump(300);
        ClickMenu(f, "Notes");
    }

    [Fact]
    public void Double_clicking_a_header_zooms_the_box_and_the_title_menu_exits_zoom()
    {
        using var desk = new Desk(TwoBoxes(), null, "Notes\tNotepad\t4242\t100,100,700,500");
        var f = desk.Form();
        DockNotesInFirstBox(f);
        // A web tab is created in slot 1, the second box. Its host control is kept so the test can
        // watch its visibility through zoom.
        var page = ((BoxTab)Desk.Call(f, "CreateWebSlot", 1, "https://example.com/", false, 1.0, -1, true, true)!).Web!.Host;
        WaitFor(() => page.Visible);
        var h = Slots(f)[0].Header;
        var free = new Point(h.X + h.Width / 2, h.Y + h.Height / 2);
        // A double-click on the middle of box 1's header zooms that box. _zoomSlot holds the
        // zoomed index and is -1 when nothing is zoomed.
        Mouse(f, "OnMouseDoubleClick", new(free.X, free.Y), clicks: 2);
        Assert.Equal(0, Desk.Get<int>(f, "_zoomSlot"));
        Assert.True(Slots(f)[0].Bounds.Width > f.ClientSize.Width * 0.9);
        // In zoom, box 1 takes more than 90% of the client width.
        Assert.False(page.Visible);   // the hidden box's page goes with it

        TitleMenuRow(f, "Exit zoom");
        Assert.Equal(-1, Desk.Get<int>(f, "_zoomSlot"));
        // After "Exit zoom", box 1 is narrower than half the window again, and the second box's
        // page shows once more.
        Assert.True(Slots(f)[0].Bounds.Width < f.ClientSize.Width / 2);
        Assert.True(page.Visible);
    }

    [Fact]
    public void Dragging_a_header_onto_another_box_swaps_the_boxes()
    {
        using var desk = new Desk(TwoBoxes(), null, "Notes\tNotepad\t4242\t100,100,700,500");
        var f = desk.Form();
        DockNotesInFirstBox(f);
        var h = Slots(f)[0].Header;
        var other = Slots(f)[1].Bounds;
        // The drag runs from the middle of box 1's header, through a point 40 px right and down,
        // to the centre of box 2.
        Drag(f, new Point(h.X + h.Width / 2, h.Y + h.Height / 2), new Point(h.X + h.Width / 2 + 40, h.Y + 40),
            new Point(other.X + other.Width / 2, other.Y + other.Height / 2));

        Assert.False(Slots(f)[0].Occupied);
        Assert.Equal("Notes", Slots(f)[1].ActiveTab?.Title);
        var left = int.Parse(Desk.Windows().Single(l => l.StartsWith("Notes")).Split('\t')[3].Split(',')[0]);
        // The window's reported left edge must sit at or to the right of box 2's screen position,
        // with 2 px of slack.
        Assert.True(left >= f.PointToScreen(other.Location).X - 2);
    }

    [Fact]
    public void The_leader_then_a_digit_focuses_that_box_and_an_empty_one_opens_the_picker()
    {
        using var desk = new Desk(TwoBoxes());
        var f = desk.Form();
        // Digits count boxes from 1, while _activeBoxIndex counts from 0, so digit 2 selects index
        // 1. Box 2 is empty, so its picker menu opens as well.
        Leader(desk, Vk.Digit(2));
        Assert.Equal(1, Desk.Get<int>(f, "_activeBoxIndex"));
        Assert.True(Desk.Get<GlassMenu>(f, "_menu").Visible);

        // Only two boxes exist, so digit 5 changes nothing and focus stays on index 1.
        Leader(desk, Vk.Digit(5));
        Assert.Equal(1, Desk.Get<int>(f, "_activeBoxIndex"));
    }

    [Fact]
    public void The_box_menu_splits_left_right_and_top_bottom()
    {
        using var desk = new Desk(Big);
        var f = desk.Form();
        var b = Slots(f)[0].Bounds;
        Mouse(f, "OnMouseUp", new(b.X + 100, b.Y + 200), MouseButtons.Right);
        Desk.Pump(200);
        ClickMenu(f, "Split left / right");
        b = Slots(f)[0].Bounds;
        Mouse(f, "OnMouseUp", new(b.X + 100, b.Y + 200), MouseButtons.Right);
        Desk.Pump(200);
        // The second split acts on box 1 after the first split. It nests a "v" node in First under
        // the root "h", leaving three boxes.
        ClickMenu(f, "Split top / bottom");

        Assert.Equal(3, Slots(f).Count);
        var saved = Saved(desk);
        Assert.Equal("h", (string?)saved["Split"]);
        Assert.Equal("v", (string?)saved["First"]!["Split"]);
        Assert.Equal(1, Desk.Get<int>(f, "_activeBoxIndex"));
    }

    [Fact]
    public void The_leader_chords_add_and_remove_boxes_up_to_six_and_down_to_one()
    {
        using var desk = new Desk(Big);
        var f = desk.Form();
        // Five adds take one box to six. The sixth press checks the cap: the count and the saved
        // leaves both stay at 6.
        for (int i = 0; i < 6; i++) Leader(desk, Vk.Oemplus);
        Assert.Equal(6, Slots(f).Count);
        Assert.Equal(6, Leaves(Saved(desk)));

        // In the same way, five removals reach one box. The sixth must leave one box, with a root
        // that has no Split.
        for (int i = 0; i < 6; i++) Leader(desk, Vk.OemMinus);
        Assert.Single(Slots(f));
        Assert.Null((string?)Saved(desk)["Split"]);
    }
}
