global using static BentoBox.Tests.Harness;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BentoBox.Tests;

/// <summary>
/// A workspace started as Program.Main starts it, on a settings file in a scratch folder. Other
/// programs' windows are the lines of the desktop stand-in's table (BENTOBOX_WINDOWS, set by ./test).
/// </summary>
sealed class Desk : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "bentobox-desk-" + Guid.NewGuid().ToString("N"));
    public readonly WorkspaceManager Manager;

    public Desk(string? settingsJson = null, BentoFile.LaunchRequest? launch = null, params string[] windows)
    {
        Directory.CreateDirectory(Dir);
        Settings.PathOverride = Path.Combine(Dir, "settings.json");
        if (settingsJson != null) File.WriteAllText(Settings.PathOverride, settingsJson);
        SetWindows(windows);
        Manager = new WorkspaceManager(Settings.Load(), launch ?? BentoFile.LaunchRequest.Plain);
        Pump();
    }

    public BentoForm Form(int i = 0) => WorkspaceManager.Forms[i];

    public string SettingsText => File.ReadAllText(Settings.PathOverride!);

    /// <summary>The stand-in's window table: a line a window, "title TAB class TAB pid TAB l,t,r,b".</summary>
    public static string WindowsFile => Environment.GetEnvironmentVariable("BENTOBOX_WINDOWS")
        ?? throw new InvalidOperationException("run the tests with ./test");
    public static void SetWindows(params string[] lines) => File.WriteAllLines(WindowsFile, lines);
    public static string[] Windows() => File.ReadAllLines(WindowsFile);

    /// <summary>Runs the message loop for a while, so timers and posted work run.</summary>
    public static void Pump(int ms = 100)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < end);
    }

    /// <summary>Calls a member of the program by name, as the window's own input handlers do.</summary>
    public static object? Call(object target, string method, params object?[] args)
    {
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    public void Dispose()
    {
        try { Manager.QuitAll(); Pump(); } catch { }
        foreach (var f in WorkspaceManager.Forms.ToList()) f.Dispose();
        WorkspaceManager.Forms.Clear();
        // Menus and popups a test left open don't carry over into the next one.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Settings.PathOverride = null;
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The user's input as the program's own handlers take it, and the rows it is given to,
/// for every test class.</summary>
static class Harness
{
    public static List<Slot> Slots(BentoForm f) => Desk.Get<List<Slot>>(f, "_slots");
    public static Point Mid(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>A mouse event on the window: OnMouseDown, OnMouseMove, OnMouseUp or OnMouseDoubleClick.</summary>
    public static void Mouse(BentoForm f, string what, Point p, MouseButtons b = MouseButtons.Left, int clicks = 1)
    {
        Desk.Call(f, what, new MouseEventArgs(b, clicks, p.X, p.Y, 0));
        Desk.Pump(30);
    }

    public static void Click(BentoForm f, Point p, MouseButtons b = MouseButtons.Left)
    {
        Mouse(f, "OnMouseDown", p, b);
        Mouse(f, "OnMouseUp", p, b);
        Desk.Pump();
    }

    /// <summary>Presses at <paramref name="from"/>, moves along <paramref name="path"/> and lets go at its end.</summary>
    public static void Drag(BentoForm f, Point from, params Point[] path)
    {
        Mouse(f, "OnMouseDown", from);
        foreach (var p in path) Mouse(f, "OnMouseMove", p);
        Mouse(f, "OnMouseUp", path[^1]);
        Desk.Pump();
    }

    public static void WaitFor(Func<bool> done, int ms = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) Desk.Pump(20);
        Assert.True(done(), "timed out");
    }

    /// <summary>The title menu's rows and chips, as BuildTitleMenu gives them to the glass menu.</summary>
    public static List<MenuRow> TitleMenu(BentoForm f) => (List<MenuRow>)Desk.Call(f, "BuildTitleMenu")!;
    public static MenuRow Row(BentoForm f, string text) => TitleMenu(f).First(r => r.Text == text);
    public static void ClickRow(BentoForm f, string text) { Row(f, text).Click!(); Desk.Pump(); }
    public static void ClickChip(BentoForm f, string row, string chip) =>
        TitleMenu(f).Where(r => r.Text == row && r.Chips != null).SelectMany(r => r.Chips!).First(c => c.Text == chip).Click!();

    /// <summary>Presses a row or chip of the open menu (title menu, box menu or picker) where the
    /// user would click it.</summary>
    public static void ClickMenu(BentoForm f, string text)
    {
        var menu = Desk.Get<GlassMenu>(f, "_menu");
        foreach (var h in Desk.Get<System.Collections.IList>(menu, "_hits"))
        {
            var t = h.GetType();
            var row = (MenuRow)t.GetProperty("Row")!.GetValue(h)!;
            var chip = (Chip?)t.GetProperty("Chip")!.GetValue(h);
            if (!string.Equals(chip?.Text ?? row.Text, text, StringComparison.OrdinalIgnoreCase)) continue;
            var r = (Rectangle)t.GetProperty("R")!.GetValue(h)!;
            var e = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2 - menu.ScrollY, 0);
            Desk.Call(menu, "OnMouseDown", e);
            Desk.Call(menu, "OnMouseUp", e);
            Desk.Pump(300);   // the refit 200 ms after docking
            return;
        }
        throw new InvalidOperationException("no menu row " + text);
    }

    /// <summary>The Leader as its registered hotkey reports it, then a key typed into BentoBox.</summary>
    public static void Leader(Desk desk, int vk)
    {
        Desk.Call(desk.Manager, "OnHotkey", HotkeySettings.LeaderId);
        var m = Message.Create(desk.Form().Handle, 0x100, (IntPtr)vk, IntPtr.Zero);
        Assert.True(desk.Manager.PreFilterMessage(ref m));
        Desk.Pump(300);
    }

    /// <summary>Answers the next modal prompt (the URL dialog) with text, as a user typing it and pressing Open.</summary>
    public static void Answer(string text)
    {
        var t = new System.Windows.Forms.Timer { Interval = 30 };
        t.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x is not BentoForm && x.Modal);
            if (dlg == null) return;
            t.Dispose();
            dlg.Controls.OfType<TextBox>().Single().Text = text;
            dlg.DialogResult = DialogResult.OK;
        };
        t.Start();
    }
}
