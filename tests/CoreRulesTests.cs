/*
 * Tests the rules the app's jobs depend on. They cover loading and migrating the settings file,
 * building and sizing the box tree, checking hotkeys, and resolving launch arguments and .bento
 * files. Each test gets a fresh temporary folder, and Settings.Load and Save are pointed at it
 * through the static PathOverride. Dispose sets the override back to null and deletes the folder.
 */
using BentoBox;

namespace BentoBox.Tests;

/// <summary>Settings files, the box tree, hotkeys and .bento launch rules: the rules the jobs rest on.</summary>
public class CoreRulesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the GUID gives every test its own folder and
    /// settings file.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "bentobox-tests-" + Guid.NewGuid().ToString("N"));
    readonly string _file;

    public CoreRulesTests()
    {
        Directory.CreateDirectory(_dir);
        _file = Path.Combine(_dir, "settings.json");
        // PathOverride is static, so it must be set before any Settings.Load in the test body.
        // Dispose clears it again.
        Settings.PathOverride = _file;
    }

    public void Dispose()
    {
        Settings.PathOverride = null;
        // A failed delete, such as a file still held open, is ignored so cleanup never fails a
        // test that passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Old_single_box_file_migrates_theme_layout_and_hotkeys()
    {
        // An older settings shape that has a single box. The blank middle URL is there to check
        // that an empty entry still becomes a box, with no tabs.
        File.WriteAllText(_file, """
        {
          "BoxName": "Desk",
          "WebUrls": ["https://a.example", "", "https://c.example"],
          "SplitX": 0.4,
          "X": 10, "Width": 900,
          "Theme": { "Border": { "ColorHex": "#14161A", "Opacity": 18, "Blur": 30 },
                     "Slots": { "ColorHex": "#e6edf5", "Opacity": 50 } },
          "Hotkeys": { "Leader": { "Kind": 1, "Key": 65 }, "Bindings": { "Gone": { "Kind": 1, "Key": 66 } } }
        }
        """);

        // The test expects Load to migrate the file, hand back the current shape and write that
        // shape back to disk.
        var s = Settings.Load();

        // The test expects the old border opacity of 18 to be read as 65, the old blur of 30 to be
        // reset to 0, and the old slot opacity of 50 to be read as 70.
        Assert.Equal(65, s.Theme.Border.Opacity);
        Assert.Equal(0, s.Theme.Border.Blur);
        Assert.Equal(70, s.Theme.Slots.Opacity);
        var ws = Assert.Single(s.Workstations);
        Assert.Equal("Desk", ws.Name);
        // The old SplitX becomes a horizontal root split with ratio 0.4. The first URL goes in the
        // first leaf and the two remaining URLs share the nested second split.
        Assert.Equal("h", ws.Layout!.Split);
        Assert.Equal(0.4, ws.Layout.Ratio);
        Assert.Equal("https://a.example", ws.Layout.First!.Tabs![0].Url);
        Assert.Empty(ws.Layout.Second!.First!.Tabs!);
        Assert.Null(s.WebUrls);
        // Kind 1 in the file loads as HotkeyKind.Direct.
        Assert.Equal(HotkeyKind.Direct, s.Hotkeys.Leader.Kind);
        // An unknown binding name is dropped. Every default binding is then filled in, so the
        // count matches DefaultBindings.
        Assert.False(s.Hotkeys.Bindings.ContainsKey("Gone"));
        Assert.Equal(HotkeySettings.DefaultBindings().Count, s.Hotkeys.Bindings.Count);
        // The migration was written back, so the next load starts from the current shape.
        Assert.DoesNotContain("WebUrls", File.ReadAllText(_file));
    }

    [Fact]
    public void Save_and_load_round_trip_keeps_workstations_tabs_and_choices()
    {
        // With no file present, Load gives one workstation named "BentoBox". AddWorkstation then
        // adds "BentoBox 2".
        var s = Settings.Load();
        var second = s.AddWorkstation();
        // The layout mixes a web tab with its own zoom and an app tab that has a path, arguments
        // and a title. This checks that both kinds survive serialization.
        second.Layout = new LayoutState { BoxId = 1, Tabs = [new TabState { Url = "https://x.example", Zoom = 1.25 }, TabState.App(@"C:\apps\n.exe", "-a", "Notes")] };
        s.GapPx = 7;
        s.SmartLoadingOff = ["example.com"];
        // A first start's own choices, not an old install's to move to the staged defaults.
        s.WebPopups = "auto";
        s.CurvedInnerOverlay = false;
        s.Save();

        var back = Settings.Load();

        Assert.Equal(["BentoBox", "BentoBox 2"], back.Workstations.Select(w => w.Name));
        Assert.Equal(second.Id, back.Workstations[1].Id);
        // TabsOrLegacy is read here rather than Tabs directly.
        var tabs = back.Workstations[1].Layout!.TabsOrLegacy();
        Assert.Equal(1.25, tabs[0].Zoom);
        Assert.True(tabs[1].IsApp);
        Assert.Equal("-a", tabs[1].Args);
        Assert.Equal(7, back.GapPx);
        Assert.Contains("example.com", back.SmartLoadingOff);
        Assert.Equal("auto", back.WebPopups);
        Assert.False(back.CurvedInnerOverlay);
    }

    [Fact]
    public void Unreadable_file_loads_defaults_and_is_left_on_disk()
    {
        // A file that is not valid JSON must not stop the program from starting.
        File.WriteAllText(_file, "{ not json");
        var s = Settings.Load();
        Assert.Single(s.Workstations);
        // The broken text is still on disk after Load, so Load fell back to defaults without
        // saving over it.
        Assert.Equal("{ not json", File.ReadAllText(_file));
    }

    /// <summary>
    /// Builds a tree with one box and returns the slot, so tests can look up its leaf and box id.
    /// </summary>
    static (LayoutTree tree, Slot a) Tree() { var a = new Slot(); return (new LayoutTree(a), a); }

    [Fact]
    public void Split_remove_and_resize_follow_ratios_minimums_and_locks()
    {
        var (tree, a) = Tree();
        var b = new Slot();
        // newFirst: false puts b in the second half. The ratio of 0.3 goes to the first box, a.
        var leafB = tree.Split(tree.LeafOf(a)!, SplitOrientation.Horizontal, 0.3, newFirst: false, b)!;
        // Every box reports a minimum of 100×100.
        Size Min(BoxLeaf _) => new(100, 100);

        // Width 1006 minus the 6 px gap leaves 1000. a gets 0.3 of that (300), and b starts at 300
        // + 6 = 306 with the other 700.
        var rects = tree.ComputeRects(new Rectangle(0, 0, 1006, 500), 6, Min);
        Assert.Equal(300, rects[a.BoxId].Width);
        Assert.Equal(new Rectangle(306, 0, 700, 500), rects[b.BoxId]);

        // A drag to the far edge stops at the largest ratio; on a narrow window, at the other box's minimum.
        var split = tree.Splits().Single();
        // RatioAt turns the drag position of 1000 px into a ratio for the split.
        split.Ratio = LayoutTree.RatioAt(split, 1000, 6);
        // The test expects a to stop at 850 of the 1000 usable pixels, leaving b 150, so a drag to
        // the edge never gives a the whole width.
        Assert.Equal(850, tree.ComputeRects(new Rectangle(0, 0, 1006, 500), 6, Min)[a.BoxId].Width);
        // At width 306 there are 300 usable pixels. b keeps its 100 minimum, so a gets 200 even
        // though the ratio asks for more.
        Assert.Equal(200, tree.ComputeRects(new Rectangle(0, 0, 306, 500), 6, Min)[a.BoxId].Width);

        // A width lock on b holds its width while the window grows.
        LayoutTree.SetSizeLock(leafB, SizeLockMode.Horizontal, new Size(250, 500));
        // Width 1506 leaves 1500 usable pixels, yet b stays at its locked 250.
        rects = tree.ComputeRects(new Rectangle(0, 0, 1506, 500), 6, Min);
        Assert.Equal(250, rects[b.BoxId].Width);
        // With one side locked, the split itself reports as locked.
        Assert.True(LayoutTree.IsSplitLocked(split, 6));

        // Removing the box gives its sibling the whole area; the last box can't go.
        Assert.True(tree.Remove(leafB));
        // Removing a leaf also clears its size lock.
        Assert.Equal(SizeLockMode.None, leafB.LockMode);
        Assert.Equal(new Rectangle(0, 0, 1006, 500), tree.ComputeRects(new Rectangle(0, 0, 1006, 500), 6, Min)[a.BoxId]);
        // Remove returns false for the only box left, so a tree never becomes empty.
        Assert.False(tree.Remove(tree.LeafOf(a)!));
    }

    [Fact]
    public void Splits_stop_at_six_boxes_and_a_lock_without_size_decays()
    {
        var (tree, a) = Tree();
        // Five splits of the last leaf give six boxes in total.
        for (int i = 0; i < 5; i++) Assert.NotNull(tree.Split(tree.Leaves().Last(), SplitOrientation.Vertical, 0.5, false, new Slot()));
        // A sixth split is refused with null, whichever leaf is chosen.
        Assert.Null(tree.Split(tree.LeafOf(a)!, SplitOrientation.Vertical, 0.5, false, new Slot()));
        Assert.Equal(6, tree.Leaves().Select(l => l.BoxId).Distinct().Count());

        var leaf = tree.LeafOf(a)!;
        // An All lock with a height of 0 has nothing to hold in that direction, and the test
        // expects it to fall back to None.
        LayoutTree.SetSizeLock(leaf, SizeLockMode.All, new Size(300, 0));
        Assert.Equal(SizeLockMode.None, leaf.LockMode);
        // A number is not accepted as a lock name. A name with padding and lower case is still
        // parsed.
        Assert.Equal(SizeLockMode.None, LayoutTree.ParseLockMode("3"));
        Assert.Equal(SizeLockMode.Vertical, LayoutTree.ParseLockMode(" vertical "));
    }

    [Fact]
    public void Hotkey_shapes_and_conflicts_are_caught()
    {
        var hk = HotkeySettings.Default();
        // Normalize returns false when it had nothing to change, as with the defaults.
        Assert.False(hk.Normalize());

        // Shift is the only modifier here and the test expects a problem, while Ctrl with the same
        // letter is accepted.
        Assert.NotNull(HotkeySettings.Problem(HotkeyBinding.Direct(HotkeyMods.Shift, Vk.Letter('Q'))));
        // Escape as a chord key is reported as a problem.
        Assert.NotNull(HotkeySettings.Problem(HotkeyBinding.Chord(Vk.Escape)));
        Assert.Null(HotkeySettings.Problem(HotkeyBinding.Direct(HotkeyMods.Ctrl, Vk.Letter('Q'))));

        // FindConflict returns the action that already holds the key, here ZoomBox with the Z
        // chord.
        Assert.Equal(HotkeyAction.ZoomBox, hk.FindConflict(HotkeyAction.Maximize, HotkeyBinding.Chord(Vk.Letter('Z'))));
        // The leader key and the reserved Escape are reported through the ids LeaderId and
        // ReservedId, since neither is an action.
        Assert.Equal(HotkeySettings.LeaderId, hk.FindConflict(HotkeyAction.Maximize, HotkeySettings.DefaultLeader()));
        Assert.Equal(HotkeySettings.ReservedId, hk.FindConflict(HotkeyAction.Maximize, HotkeyBinding.Chord(Vk.Escape)));
        // A direct key never clashes with a chord on the same key.
        Assert.Null(hk.FindConflict(HotkeyAction.Maximize, HotkeyBinding.Direct(HotkeyMods.Ctrl, Vk.Letter('Z'))));

        // MatchChord takes the modifiers into account. Shift with Oemplus gives AddBox, and
        // Shift+Tab gives PrevTab.
        Assert.Equal(HotkeyAction.AddBox, hk.MatchChord(Vk.Oemplus, HotkeyMods.Shift));
        Assert.Equal(HotkeyAction.PrevTab, hk.MatchChord(Vk.Tab, HotkeyMods.Shift));

        // A removed action comes back unbound when its keys were taken meanwhile.
        hk.Bindings.Remove(HotkeyAction.ZoomBox);
        // Maximize takes ZoomBox's Z chord while ZoomBox is missing from Bindings.
        hk.Set(HotkeyAction.Maximize, HotkeyBinding.Chord(Vk.Letter('Z'), alsoNumpad: false));
        // Normalize puts ZoomBox back and returns true because it changed something. ZoomBox comes
        // back unbound, since its keys are taken.
        Assert.True(hk.Normalize());
        Assert.False(hk.Get(HotkeyAction.ZoomBox).IsBound);
    }

    [Fact]
    public void Launch_arguments_pick_new_open_or_plain()
    {
        // The /NEW flag wins even though a .bento path comes first, and its upper case is still
        // recognized.
        Assert.Equal(BentoFile.LaunchKind.New, BentoFile.ParseLaunch(["x.bento", "/NEW"]).Kind);
        // Other flags are skipped and the quotes around the path are removed.
        var open = BentoFile.ParseLaunch(["--verbose", "\"C:\\Boxes\\Desk.bento\""]);
        Assert.Equal(BentoFile.LaunchKind.Open, open.Kind);
        Assert.Equal(@"C:\Boxes\Desk.bento", open.Path);
        // "--new=1" does not count as the new flag and a .txt file is not a .bento file, so this
        // is a plain launch.
        Assert.Equal(BentoFile.LaunchKind.Plain, BentoFile.ParseLaunch(["--new=1", "notes.txt"]).Kind);
        // Encoding a launch and decoding it again gives back an equal value.
        Assert.Equal(open, BentoFile.DecodeLaunch(BentoFile.EncodeLaunch(open)));
    }

    [Fact]
    public void Bento_files_parse_and_resolve_by_id_then_path()
    {
        var id = Guid.NewGuid().ToString("N");
        // The text written by Serialize parses as a file linked to that id.
        var linked = BentoFile.Parse(BentoFile.Serialize(id, "Desk"));
        Assert.Equal(BentoFile.Kind.Linked, linked.Kind);
        // Text that is only whitespace counts as an empty file.
        Assert.Equal(BentoFile.Kind.Empty, BentoFile.Parse("  ").Kind);
        // The test expects this text to parse as Unrecognized, even though it has the "bentobox"
        // and "id" keys.
        Assert.Equal(BentoFile.Kind.Unrecognized, BentoFile.Parse("""{"bentobox":"1","id":"x"}""").Kind);

        var other = Guid.NewGuid().ToString("N");
        // The matching id is stored in upper case, so matching by id must ignore case.
        BentoFile.Known[] known = [new(other, @"C:\b\Desk.bento"), new(id.ToUpperInvariant(), @"C:\elsewhere.bento")];
        // The id wins over the path, wherever the file was moved.
        Assert.Equal(known[1].Id, BentoFile.Resolve(linked, @"C:\b\Desk.bento", known));
        // A blank file at a known path is that workstation; a file claiming another id is not.
        Assert.Equal(other, BentoFile.Resolve(BentoFile.Parse(""), "c:/b/desk.bento", known));
        // The file names an id that no known entry has, so Resolve returns null even though its
        // path is known.
        Assert.Null(BentoFile.Resolve(BentoFile.Parse(BentoFile.Serialize(Guid.NewGuid().ToString(), "X")), @"C:\b\Desk.bento", [known[0]]));

        // ShouldWrite returns true for a blank file or for a changed name, and false when the id
        // and name already match.
        Assert.True(BentoFile.ShouldWrite(BentoFile.Parse(""), id, "Desk"));
        Assert.False(BentoFile.ShouldWrite(linked, id, "Desk"));
        Assert.True(BentoFile.ShouldWrite(linked, id, "Renamed"));
        // The folder and the .bento extension are removed, and the space in the name is kept.
        Assert.Equal("New Note", BentoFile.NameFromPath(@"C:\x\New Note.bento"));
    }
}
