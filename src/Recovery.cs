using System.Runtime.InteropServices;
using System.Text.Json;

namespace BentoBox;

/// <summary>
/// Crash safety for docked windows. What is docked is written to a small file each time it
/// changes; a clean exit leaves no file. A file found at the next start means the last run ended
/// with windows still docked, and each one that still exists gets its frame, its visibility and
/// its place back.
/// </summary>
internal static class Recovery
{
    /// <summary>One docked window as it was before docking: its handle and process (both must still
    /// match), its original style bits, whether its frame was stripped, and its normal place.
    /// Owner names the workstation that held it, for the trail.</summary>
    public sealed record Entry(long Hwnd, uint Pid, string Title, long Style, long ExStyle, bool Stripped,
        bool Maximized, int Left, int Top, int Right, int Bottom, string Owner);

    static string FilePath => Path.Combine(AppPaths.Dir, "recovery.json");

    public static Entry EntryFor(DockedWindow d, string owner)
    {
        var r = d.OrigPlacement.rcNormalPosition;
        return new Entry((long)d.Hwnd, d.Pid, d.Title, d.OrigStyle, d.OrigExStyle, d.Stripped,
            d.WasMaximized, r.Left, r.Top, r.Right, r.Bottom, owner);
    }

    /// <summary>Records the docked set; an empty set removes the file. Failures are only logged.</summary>
    public static void Write(IEnumerable<Entry> entries)
    {
        try
        {
            var list = entries.ToList();
            string text = list.Count == 0 ? "" : JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            string path = FilePath;
            if (list.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            else File.WriteAllText(path, text);
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>Gives back the windows a previous run left docked, then removes the file.</summary>
    public static void RestoreLeftovers()
    {
        string path = FilePath;
        if (!File.Exists(path)) return;
        List<Entry>? entries = null;
        try { entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)); }
        catch (Exception ex) { Log.Error(ex); }
        int restored = 0;
        foreach (var e in entries ?? new())
        {
            try { if (e != null && Restore(e)) restored++; }
            catch (Exception ex) { Log.Error(ex); }
        }
        Trail.Add($"recovery: {restored} of {entries?.Count ?? 0} window(s) left docked by the last run given back");
        try { File.Delete(path); } catch (Exception ex) { Log.Error(ex); }
    }

    static bool Restore(Entry e)
    {
        var h = new IntPtr(e.Hwnd);
        // The handle must still be a window of the same process; a reused handle is left alone.
        if (!Native.IsWindow(h)) return false;
        Native.GetWindowThreadProcessId(h, out uint pid);
        if (pid != e.Pid) return false;
        // A window hidden behind another tab would otherwise stay invisible.
        if (!Native.IsWindowVisible(h)) Native.ShowWindow(h, Native.SW_SHOWNOACTIVATE);
        Native.SetWindowRgn(h, IntPtr.Zero, true);
        if (e.Stripped)
        {
            long s = Native.GetWindowLong(h, Native.GWL_STYLE);
            Native.SetWindowLong(h, Native.GWL_STYLE, s | (e.Style & Native.FrameStyleMask));
            Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Native.FrameChangedFlags);
        }
        // Topmost gained while docked goes; topmost the app had of its own stays.
        if ((e.ExStyle & Native.WS_EX_TOPMOST) == 0 && (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0)
            Native.SetWindowPos(h, Native.HWND_NOTOPMOST, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        if (e.Right > e.Left && e.Bottom > e.Top)
        {
            var p = Native.GetPlacement(h);
            p.length = Marshal.SizeOf<Native.WINDOWPLACEMENT>();
            p.flags = 0;
            p.showCmd = e.Maximized ? Native.SW_SHOWMAXIMIZED : Native.SW_SHOWNORMAL;
            p.rcNormalPosition = new Native.RECT { Left = e.Left, Top = e.Top, Right = e.Right, Bottom = e.Bottom };
            Native.SetWindowPlacement(h, ref p);
        }
        Trail.Add($"recovery: gave back '{e.Title}' (was in {e.Owner})");
        return true;
    }
}
