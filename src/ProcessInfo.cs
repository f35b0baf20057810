/*
 * Turns a window handle into a re-launch recipe: PidOf finds the owning process, ImagePath and
 * CommandLine each open that process with limited-query access and read its executable path or
 * command line, and RelaunchInfo combines them through AppCommand. Every handle opened is closed
 * in a finally block, and failures yield null rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BentoBox;

/// <summary>PID -> full image path + command line (read-only; safe while the target is running).</summary>
static class ProcessInfo
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int ProcessCommandLineInformation = 60;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr h, int cls, IntPtr info, int len, out int retLen);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    public static uint PidOf(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    public static string? ImagePath(uint pid)
    {
        // Limited-query access is enough for both reads; a zero handle (process gone or access
        // denied) means null.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // size goes in as the buffer capacity in characters and comes back as the path length,
            // so ToString trims to exactly the written text; flag 0 asks for a Win32-style path.
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    public static string? CommandLine(uint pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        IntPtr buf = IntPtr.Zero;
        try
        {
            // This first call passes no buffer only to learn the required byte count in needed;
            // zero or anything above 1 MiB (1 << 20) is refused before allocating.
            NtQueryInformationProcess(h, ProcessCommandLineInformation, IntPtr.Zero, 0, out var needed);
            if (needed <= 0 || needed > 1 << 20) return null;
            buf = Marshal.AllocHGlobal(needed);
            if (NtQueryInformationProcess(h, ProcessCommandLineInformation, buf, needed, out _) != 0) return null;
            // The buffer starts with a UNICODE_STRING: a 16-bit byte length, then the character
            // pointer at pointer-size offset; for example a length of 40 bytes yields 20
            // characters.
            int len = Marshal.ReadInt16(buf) & 0xFFFF; // UNICODE_STRING.Length (bytes)
            IntPtr str = Marshal.ReadIntPtr(buf, IntPtr.Size); // .Buffer
            return str == IntPtr.Zero || len == 0 ? null : Marshal.PtrToStringUni(str, len / 2);
        }
        catch { return null; }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            CloseHandle(h);
        }
    }

    /// <summary>Best-effort “open again” recipe for the app owning a window: (exe path, raw args).</summary>
    public static (string exe, string args)? RelaunchInfo(IntPtr hwnd)
    {
        try
        {
            var pid = PidOf(hwnd);
            if (pid == 0) return null;
            var exe = ImagePath(pid);
            if (!AppCommand.CanRelaunch(exe)) return null;
            var args = "";
            var cl = CommandLine(pid);
            // Only the argument part is kept: a command line of "C:\Apps\Tool.exe" --flag gives
            // --flag, while a Chromium --type= helper's arguments become empty.
            if (cl != null) args = AppCommand.CleanArgs(AppCommand.Split(cl).args);
            return (exe!, args);
        }
        catch { return null; }
    }
}
