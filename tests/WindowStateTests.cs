/*
 * Tests one workstation window's own behaviour by driving it the way Windows and the user would,
 * then checking its bounds, window state, saved settings JSON and the docked Notes window's line
 * in Desk.Windows(). Each test builds a Desk from settings JSON holding a single workstation at
 * 300,200 sized 600x400. Where needed it docks the listed Notes window first. It then acts through
 * menu rows, synthetic mouse events, or private members reached by reflection. Native messages for
 * WndProc and the keyboard hook are built in unmanaged memory, and every block is freed in a
 * finally.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BentoBox.Tests;

/// <summary>The workstation window's own state: move, maximize, roll up, minimize, always on top,
/// snap to edges, size limits, the debug log and the screenshot swap.</summary>
public class WindowStateTests
{
    /// <summary>
    /// Fixed 32-character id so every test's saved workstation and its assertions refer to the same
    /// entry.
    /// </summary>
    const string Id = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// One window line in the tab-separated layout that Desk.Windows() reports; its third field is
    /// the process id. Passed to Desk so Dock has a Notes window to take in.
    /// </summary>
    static readonly string[] Apps = ["Notes\tNotepad\t4242\t100,100,700,600"];
    /// <summary>
    /// The raw string uses $$ so single braces stay literal JSON. extra is spliced in before
    /// "Workstations" and must end with a comma, as Json("\"RollUp\": true,") does.
    /// </summary>
    static string Json(string extra = "") =>
        $$"""{ {{extra}} "Workstations": [ { "Id": "{{Id}}", "Name": "W", "OrderIndex": 0, "X": 300, "Y": 200, "Width": 600, "Height": 400 } ] }""";
    /// <summary>
    /// Same bounds as the JSON above, so a restore can be checked against the starting place.
    /// </summary>
    static readonly Rectangle Start = new(300, 200, 600, 400);

    /// <summary>
    /// Throws unless exactly one Notes line exists, so a duplicate or missing window fails the test
    /// here.
    /// </summary>
    static string Notes => Desk.Windows().Single(l => l.StartsWith("Notes\t"));
    /// <summary>
    /// Substring(7) skips "hwnd=" (5 chars) plus "0x" (2). For example, "hwnd=0x20000100" leaves
    /// "20000100", which is parsed as hex.
    /// </summary>
    static nint NotesHwnd => (nint)Convert.ToInt64(Notes.Split('\t').Single(f => f.StartsWith("hwnd=")).Substring(7), 16);
    /// <summary>
    /// Substring(10) skips "exstyle=" (8 chars) plus "0x".
    /// </summary>
    static long NotesExStyle => Convert.ToInt64(Notes.Split('\t').Single(f => f.StartsWith("exstyle=")).Substring(10), 16);

    // The free middle of the top bar, off the title, the buttons and every box.
    static void DoubleClickTopBar(BentoForm f) => Mouse(f, "OnMouseDoubleClick", new Point(f.ClientSize.Width / 2, 10), MouseButtons.Left, 2);
    // The monitor's work area as the program asks the desktop for it.
    static Rectangle Work(BentoForm f)
    {
        // cbSize must hold the struct's size before the call, or GetMonitorInfo rejects it.
        var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        // The 2 passed to MonitorFromWindow is the flag for the nearest monitor, so a window
        // partly off-screen still gets one.
        Assert.True(Native.GetMonitorInfo(Native.MonitorFromWindow(f.Handle, 2), ref mi));
        return Rectangle.FromLTRB(mi.rcWork.Left, mi.rcWork.Top, mi.rcWork.Right, mi.rcWork.Bottom);
    }
    /// <summary>
    /// Reparsed on every call, so each assertion sees the settings text as it stands after the
    /// preceding action.
    /// </summary>
    static JsonElement Saved(Desk d) => JsonDocument.Parse(d.SettingsText).RootElement;
    static JsonElement SavedWs(Desk d) => Saved(d).GetProperty("Workstations")[0];
    /// <summary>
    /// The call's bool result must be true, meaning Notes was taken in. The 300 ms pump lets the
    /// move and restyle settle before the test goes on.
    /// </summary>
    static void Dock(BentoForm f) { Assert.True((bool)Desk.Call(f, "DockWindow", NotesHwnd, 0, true, -1)!); Desk.Pump(300); }

    [Fact]
    public void Middle_drag_moves_the_window_and_the_hit_test_gives_caption_and_edges()
    {
        using var desk = new Desk(Json());
        var f = desk.Form(0);
        // The move follows the cursor's travel from (400,210) to (460,250), which is +60,+40. From
        // 300,200 that gives the 360,240 checked below.
        Cursor.Position = new Point(400, 210);
        Mouse(f, "OnMouseDown", new Point(100, 10), MouseButtons.Middle);
        Cursor.Position = new Point(460, 250);
        Mouse(f, "OnMouseMove", new Point(100, 10), MouseButtons.None);
        Mouse(f, "OnMouseUp", new Point(160, 50), MouseButtons.Middle);
        Desk.Pump();
        Assert.Equal(new Point(360, 240), f.Location);
        // WM_NCHITTEST: free top bar = caption (the OS drags it), corner = sizing edge, a box = client.
        Assert.Equal(2, (int)Desk.Call(f, "HitTest", new Point(f.ClientSize.Width / 2, 10))!);
        // 17 is the bottom-right sizing corner, hit by the last client pixel.
        Assert.Equal(17, (int)Desk.Call(f, "HitTest", new Point(f.ClientSize.Width - 1, f.ClientSize.Height - 1))!);
        Assert.Equal(1, (int)Desk.Call(f, "HitTest", new Point(f.ClientSize.Width / 2, f.ClientSize.Height / 2))!);
    }

    [Fact]
    public void Maximize_fills_the_work_area_and_a_top_bar_double_click_restores()
    {
        using var desk = new Desk(Json());
        var f = desk.Form(0);
        ClickRow(f, "Maximize");
        // WaitFor polls until both hold, because maximizing is asynchronous; the asserts after it
        // report which part failed.
        WaitFor(() => f.Bounds == Work(f) && f.WindowState == FormWindowState.Maximized);
        Assert.Equal(FormWindowState.Maximized, f.WindowState);
        Assert.Equal(Work(f), f.Bounds);
        // The work area must differ from the full screen bounds, which holds only while a taskbar
        // or similar reserves space.
        Assert.NotEqual(Screen.PrimaryScreen.Bounds, f.Bounds);   // the taskbar stays free
        Assert.Contains(TitleMenu(f), r => r.Text == "Restore size");

        DoubleClickTopBar(f);
        WaitFor(() => f.Bounds == Start && f.WindowState == FormWindowState.Normal);
        Assert.Equal(FormWindowState.Normal, f.WindowState);
        Assert.Equal(Start, f.Bounds);
    }

    [Fact]
    public void Roll_up_comes_back_from_settings_unrolls_rolls_again_and_switching_it_off_unrolls()
    {
        // Starts rolled up from settings. Maximized and RolledUp are spliced into the workstation
        // after its Height, and RollUp is set at the top level.
        using var desk = new Desk(Json("\"RollUp\": true,").Replace("\"Height\": 400", "\"Height\": 400, \"Maximized\": true, \"RolledUp\": true"));
        var f = desk.Form(0);
        WaitFor(() => Desk.Get<bool>(f, "_rolledUp") && f.Height == 40);
        // Rolled up means a 40-pixel strip across the work area's width at its top-left. Here the
        // work area is assumed to start at 0,0.
        Assert.Equal(new Rectangle(0, 0, Work(f).Width, 40), f.Bounds);
        Assert.True(SavedWs(desk).GetProperty("RolledUp").GetBoolean());

        // The same double-click does three different things in turn, chosen by the current state:
        // unroll here, roll up from maximized next, and restore size in the previous test.
        DoubleClickTopBar(f);                              // rolled up: unroll
        WaitFor(() => f.Bounds == Work(f));
        Assert.False(Desk.Get<bool>(f, "_rolledUp"));
        Assert.False(SavedWs(desk).GetProperty("RolledUp").GetBoolean());

        DoubleClickTopBar(f);                              // maximized with Roll up on: roll up
        WaitFor(() => f.Height == 40);
        Assert.True(SavedWs(desk).GetProperty("RolledUp").GetBoolean());

        // Turning the option off must also clear _rolledUp, so no later double-click treats the
        // window as rolled up.
        ClickRow(f, "Roll up");                            // switched off: unrolled, nothing left stuck
        WaitFor(() => f.Bounds == Work(f));
        Assert.False(Saved(desk).GetProperty("RollUp").GetBoolean());
        Assert.False(Desk.Get<bool>(f, "_rolledUp"));
    }

    [Fact]
    public void Minimize_takes_the_docked_app_along_and_the_tray_brings_both_back()
    {
        using var desk = new Desk(Json(), null, Apps);
        var f = desk.Form(0);
        Dock(f);
        ClickRow(f, "Minimize");
        // The minimized state of Notes is read back from its window line, so the window itself was
        // minimized and not just hidden behind the form.
        WaitFor(() => Notes.Contains("state=minimized") && f.WindowState == FormWindowState.Minimized);
        Assert.Equal(FormWindowState.Minimized, f.WindowState);
        Assert.Contains("state=minimized", Notes);

        desk.Manager.ShowActiveFromTray();               // tray icon left-click
        WaitFor(() => Notes.Contains("state=normal") && f.WindowState == FormWindowState.Normal);
        Assert.Equal(FormWindowState.Normal, f.WindowState);
        Assert.True(Notes.Contains("state=normal"), Notes);
    }

    [Fact]
    public void Always_on_top_carries_over_to_docked_apps_and_back()
    {
        using var desk = new Desk(Json(), null, Apps);
        var f = desk.Form(0);
        Dock(f);
        ClickRow(f, "Always on top");
        Assert.True(f.TopMost);
        Assert.True(Saved(desk).GetProperty("AlwaysOnTop").GetBoolean());
        // Tests only bit 8 of the docked window's extended style, so other style bits don't affect
        // the check.
        Assert.Equal(8, NotesExStyle & 8);                 // WS_EX_TOPMOST
        ClickRow(f, "Always on top");
        Assert.False(f.TopMost);
        Assert.Equal(0, NotesExStyle & 8);
    }

    // WM_MOVING / WM_SIZING as the OS sends them while the window is dragged, with the rect to adjust.
    static Rectangle Drag(BentoForm f, int msg, Rectangle r, int edge = 0)
    {
        // 16 bytes holds a RECT of four 32-bit ints.
        var p = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.StructureToPtr(new Native.RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom }, p, false);
            // wParam carries the WMSZ_ edge being dragged (0 for a plain move), and lParam points
            // to the rect that WndProc may change in place.
            object m = Message.Create(f.Handle, msg, (IntPtr)edge, p);
            typeof(BentoForm).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(f, [m]);
            // The rect is read back after WndProc runs, so the result is whatever the snapping
            // logic wrote into it.
            return Marshal.PtrToStructure<Native.RECT>(p).ToRectangle();
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    [Fact]
    public void Snap_to_edges_sticks_moved_and_sized_edges_only_while_on()
    {
        using var desk = new Desk(Json());
        var f = desk.Form(0);
        const int WM_MOVING = 0x216, WM_SIZING = 0x214, WMSZ_RIGHT = 2;
        // 6 pixels from the left edge, close enough to snap but not touching.
        var near = new Rectangle(6, 300, 600, 400);
        int right = Work(f).Right;
        // With snapping off, the rect comes back unchanged.
        Assert.Equal(near, Drag(f, WM_MOVING, near));      // off by default
        ClickRow(f, "Snap to screen edges");
        Assert.True(Saved(desk).GetProperty("SnapToEdges").GetBoolean());
        // When on, the left edge snaps from 6 to 0 and the size is kept.
        Assert.Equal(new Rectangle(0, 300, 600, 400), Drag(f, WM_MOVING, near));
        // Sizing the right edge to 8 short of the work area's right pulls it out to the right
        // edge, while the other three edges stay put.
        Assert.Equal(Rectangle.FromLTRB(300, 300, right, 700), Drag(f, WM_SIZING, Rectangle.FromLTRB(300, 300, right - 8, 700), WMSZ_RIGHT));
        Assert.Equal(new Rectangle(500, 300, 600, 400), Drag(f, WM_MOVING, new Rectangle(500, 300, 600, 400)));   // far from any edge
    }

    [Fact]
    public void Reset_size_limits_forgets_a_raised_minimum()
    {
        using var desk = new Desk(Json());
        var f = desk.Form(0);
        // Raises the minimum above the default so the reset has something to undo.
        f.MinimumSize = new Size(900, 700);
        ClickRow(f, "Reset size limits");
        // The expected value is the program's own minimum computed for 96, so the test follows any
        // change to that formula.
        Assert.Equal(BentoFile.MinWindowAt(96), f.MinimumSize);
    }

    [Fact]
    public void Write_debug_log_appends_a_snapshot_in_the_settings_folder()
    {
        using var desk = new Desk(Json());
        string log = Path.Combine(AppPaths.Dir, "debug.log");
        // Cleared first, so the two snapshots counted below come from this test alone.
        File.Delete(log);
        ClickRow(desk.Form(0), "Write debug log");
        ClickRow(desk.Form(0), "Write debug log");
        string text = File.ReadAllText(log);
        // Splitting on the marker gives one more piece than the number of matches. For example,
        // two snapshots give 3 pieces, and 3 - 1 = 2.
        Assert.Equal(2, text.Split(["debug snapshot"], StringSplitOptions.None).Length - 1);
        Assert.Contains("Box bounds 300,200 600x400", text);
        Assert.Contains("snip swap: hook installed", text);
    }

    // The low-level keyboard hook as Windows calls it: a key-down with the key's code first.
    static void HookKey(int vk)
    {
        // 24 bytes covers the hook's key struct. Only its first int, the key code, is written, and
        // the rest is left as allocated.
        var p = Marshal.AllocHGlobal(24);
        try
        {
            Marshal.WriteInt32(p, vk);
            // Invoked as Windows would call it: nCode 0, wParam 0x100 (WM_KEYDOWN), lParam the
            // struct. The method is static, so the target is null.
            typeof(BentoForm).GetMethod("KeyboardHook", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(null, [0, (nint)0x100, (nint)p]);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    [Fact]
    public void Screenshot_swap_follows_its_toggle_through_the_keyboard_hook()
    {
        using var desk = new Desk(Json());
        var f = desk.Form(0);
        // Capture exclusion as on Windows 10 2004+ with blur (here the OS build can't say so).
        typeof(BentoForm).GetField("_affinityOk", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(f, true);
        // A non-PrintScreen key must leave the swap off.
        HookKey(0x41);                                     // 'A': nothing
        Assert.False(Desk.Get<bool>(f, "_snipSwap"));
        HookKey(0x2C);                                     // PrintScreen
        Assert.True(Desk.Get<bool>(f, "_snipSwap"));
        // Ends the swap just started, so the next PrintScreen is judged only by the toggle.
        Desk.Call(f, "EndSnipSwap", "test", false);

        ClickRow(f, "Auto screenshot swap");
        // Clicking the row turns the option off. It is on by default, which the PrintScreen above
        // relied on.
        Assert.False(Saved(desk).GetProperty("SnipSwap").GetBoolean());
        HookKey(0x2C);
        Assert.False(Desk.Get<bool>(f, "_snipSwap"));
    }
}
