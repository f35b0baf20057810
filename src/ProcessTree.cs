using System.Runtime.InteropServices;

namespace BentoBox;

/// <summary>Parent links of the running processes, to tell whether a process descends from
/// another (this app's WebView2 children, for their audio sessions).</summary>
internal static class ProcessTree
{
    private const uint TH32CS_SNAPPROCESS = 0x2;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>Process id → parent process id, for every process running now. Empty when the
    /// snapshot can't be taken.</summary>
    public static Dictionary<uint, uint> Parents()
    {
        var map = new Dictionary<uint, uint>();
        try
        {
            var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snap == IntPtr.Zero || snap == INVALID_HANDLE_VALUE) return map;
            try
            {
                var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
                for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                    map[e.th32ProcessID] = e.th32ParentProcessID;
            }
            finally { CloseHandle(snap); }
        }
        catch (Exception ex) { Trail.Add("process tree: " + ex.Message); }
        return map;
    }

    /// <summary>Whether <paramref name="pid"/> is <paramref name="ancestor"/> or one of its
    /// descendants. Parent ids can be reused by later processes, so the walk stops at a loop.</summary>
    public static bool IsDescendant(uint pid, uint ancestor, IReadOnlyDictionary<uint, uint> parents)
    {
        var seen = new HashSet<uint>();
        for (var p = pid; seen.Add(p); )
        {
            if (p == ancestor) return true;
            if (!parents.TryGetValue(p, out var up) || up == 0) return false;
            p = up;
        }
        return false;
    }
}
