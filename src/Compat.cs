using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BentoBox;

/// <summary>The DPI modes of newer WinForms, for <see cref="Compat"/>'s Application.SetHighDpiMode.</summary>
internal enum HighDpiMode { PerMonitorV2 }

/// <summary>
/// Newer .NET members the sources call that .NET Framework 4.8 lacks and Polyfill doesn't supply.
/// </summary>
internal static class Compat
{
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(nint value);

    extension(Environment)
    {
        /// <summary>Milliseconds on a clock that doesn't wrap; only differences are meaningful.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Application)
    {
        /// <summary>Sets the process's DPI awareness before any window exists: PerMonitorV2 is
        /// DPI_AWARENESS_CONTEXT -4.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => SetProcessDpiAwarenessContext(-4);
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The .NET Framework dialog always shows the description inside the dialog.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
