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
