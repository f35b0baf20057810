/*
 * Starts the app as a single instance: a later launch hands its parsed request to the running copy
 * and exits, while the first one sets up WinForms, builds the workspace and runs it until it
 * closes.
 */
using System.Runtime.InteropServices;

namespace BentoBox;

static class Program
{
    static Mutex? _single;

    [STAThread]
    static void Main(string[] args)
    {
        var launch = BentoFile.ParseLaunch(args);
        if (launch.Kind == BentoFile.LaunchKind.Open && launch.Path != null)
        {
            // The path can arrive relative to the working directory; resolve it to an absolute path.
            try { launch = launch with { Path = System.IO.Path.GetFullPath(launch.Path) }; }
            catch { /* keep the original path */ }
        }

        // Owning the named mutex marks the first instance; first is false when another process
        // already holds it.
        _single = new Mutex(true, @"Local\BentoBox.SingleInstance.v1", out var first);
        if (!first)
        {
            SingleInstance.Forward(launch);
            return;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Recovery.RestoreLeftovers();
        var workspace = new WorkspaceManager(Settings.Load(), launch);

        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception);
            WorkspaceManager.Forms.FirstOrDefault()?.ShowStatus("Something went wrong (logged). Docked windows are still safe.", 4500);
        };
        // Exceptions off the UI thread are logged, then every docked window is released before the
        // process ends, ignoring any failure of that attempt.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error(e.ExceptionObject as Exception);
            try { workspace.UndockEverything(); } catch { }
        };

        Application.Run(workspace);
        GC.KeepAlive(_single);
    }
}
