/*
 * Gives managed code direct access to the Windows API's window, monitor, DPI, GDI, DWM and input
 * functions through P/Invoke. The structures use sequential or explicit layout so that their
 * fields match the native order. Most declarations are public and called directly elsewhere. The
 * private ones are reached only through the helper methods at the end, which fill in size fields,
 * pick the 32- or 64-bit entry point and size text buffers. The helpers also turn failures into
 * empty strings, zeros, false or an empty rectangle. Nothing here keeps state between calls.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace BentoBox;

/// <summary>
/// The Win32 calls, structures and constants the project uses (user32, gdi32, dwmapi, shcore),
/// plus a few small helpers that wrap the awkward ones (placements, monitor info, DPI,
/// DWM frame bounds, window text).
/// </summary>
static class Native
{
    // ------------- structures -------------

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and Bottom are exclusive edges, so Width and Height are plain differences.
        /// </summary>
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
        /// <summary>
        /// Gives the same edges as a Rectangle, through FromLTRB.
        /// </summary>
        public readonly Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    /// <summary>
    /// Two 32-bit ints, in screen or client coordinates as the call defines.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    /// <summary>
    /// A width and height, as UpdateLayeredWindow takes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct's size before GetMonitorInfo; TryGetMonitorInfo sets it.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        /// <summary>
        /// The work area: the monitor less its taskbars and docked bars.
        /// </summary>
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Must be set to the struct's size before either placement call; GetPlacement does this
        /// for reads.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        /// <summary>
        /// The position and size the window has when restored, kept even while it is minimized or
        /// maximized.
        /// </summary>
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        /// <summary>
        /// Set to the struct size before calling TrackMouseEvent.
        /// </summary>
        public uint cbSize;
        /// <summary>
        /// TME_LEAVE asks for one leave message, and TME_NONCLIENT makes it the non-client one.
        /// </summary>
        public uint dwFlags;
        public nint hwndTrack;
        public uint dwHoverTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// biSize must be the header size. A negative biHeight makes a top-down bitmap.
        /// </summary>
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        /// <summary>
        /// With AlphaFormat set to AC_SRC_ALPHA, pixels are taken as premultiplied by their alpha.
        /// SourceConstantAlpha scales the whole image, and 255 leaves it unchanged.
        /// </summary>
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// INPUT_KEYBOARD tells SendInput to read the union as KEYBDINPUT.
        /// </summary>
        public uint type;
        public InputUnion U;
    }

    // The mouse member is the union's largest, so it gives INPUT the size SendInput checks
    // (40 bytes on 64-bit, 28 on 32-bit); only the keyboard member is filled in.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        /// <summary>
        /// Present here so that the union has the right size.
        /// </summary>
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// A virtual-key code, a hardware scan code, or both.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        /// <summary>
        /// KEYEVENTF_KEYUP marks a release; without it, the event is a press.
        /// </summary>
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    // Callback parameters are IntPtr rather than nint so the handles keep IntPtr's members (ToInt64)
    // where nint is not unified with IntPtr (.NET Framework).
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// The native side keeps only a pointer to the delegate, so whoever hooks must hold a reference
    /// to it for as long as the hook lives.
    /// </summary>
    public delegate void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    // ------------- constants -------------

    public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    /// <summary>
    /// Typed long to match the long values GetWindowLong and SetWindowLong return and take here.
    /// </summary>
    public const long WS_CAPTION = 0x00C00000L, WS_THICKFRAME = 0x00040000L;
    /// <summary>
    /// Extended styles, read through GWL_EXSTYLE.
    /// </summary>
    public const long WS_EX_TOPMOST = 0x8L, WS_EX_TOOLWINDOW = 0x80L, WS_EX_LAYERED = 0x80000L;
    /// <summary>The style bits that make a window's frame: caption (title bar and border) and sizing border.</summary>
    public const long FrameStyleMask = WS_CAPTION | WS_THICKFRAME;

    /// <summary>
    /// SetWindowPos flags, combined with bitwise OR.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010,
                      SWP_FRAMECHANGED = 0x0020, SWP_NOCOPYBITS = 0x0100, SWP_NOOWNERZORDER = 0x0200,
                      SWP_ASYNCWINDOWPOS = 0x4000;
    /// <summary>A SetWindowPos that only makes a style change take effect: nothing moves, sizes, restacks or activates.</summary>
    public const uint FrameChangedFlags = SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER;

    /// <summary>
    /// Insert-after values for SetWindowPos. HWND_TOPMOST lifts a window into the top-most band,
    /// and HWND_NOTOPMOST takes it out.
    /// </summary>
    public static readonly nint HWND_TOP = 0, HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;

    /// <summary>
    /// ShowWindow commands. The NOACTIVATE ones leave the foreground where it is.
    /// </summary>
    public const int SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWMAXIMIZED = 3, SW_SHOWNOACTIVATE = 4,
                     SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9;

    /// <summary>
    /// Message ids for PostMessage.
    /// </summary>
    public const uint WM_CLOSE = 0x0010, WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;

    /// <summary>
    /// Edge codes carried in the wParam of a sizing message, telling which border is being dragged.
    /// </summary>
    public const int WMSZ_LEFT = 1, WMSZ_RIGHT = 2, WMSZ_TOP = 3, WMSZ_TOPLEFT = 4, WMSZ_TOPRIGHT = 5,
                     WMSZ_BOTTOM = 6, WMSZ_BOTTOMLEFT = 7, WMSZ_BOTTOMRIGHT = 8;

    /// <summary>
    /// Event ids for SetWinEventHook: a foreground change, the start and end of a move or resize, a
    /// restore from minimized, and a window moving or resizing.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_SYSTEM_MOVESIZESTART = 0x000A,
                      EVENT_SYSTEM_MOVESIZEEND = 0x000B, EVENT_SYSTEM_MINIMIZEEND = 0x0017,
                      EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    /// <summary>
    /// Callbacks run in this process on the hooking thread, which therefore needs a message loop.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    /// <summary>
    /// In a location-change callback, these values mean the event is about the window itself rather
    /// than a part of it.
    /// </summary>
    public const int OBJID_WINDOW = 0, CHILDID_SELF = 0;

    /// <summary>
    /// Falls back to the nearest monitor instead of returning none.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// The Win32 error code for access denied, as GetLastWin32Error reports it.
    /// </summary>
    public const int ERROR_ACCESS_DENIED = 5;

    /// <summary>
    /// What SendInput needs for a key press or release.
    /// </summary>
    public const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// F11 as both a virtual-key code and a scan code.
    /// </summary>
    public const ushort VK_F11 = 0x7A, SCAN_F11 = 0x57;

    public const uint TME_LEAVE = 0x00000002, TME_NONCLIENT = 0x00000010;

    /// <summary>
    /// Per-pixel alpha for the blend function and for UpdateLayeredWindow.
    /// </summary>
    public const byte AC_SRC_ALPHA = 0x01;
    public const uint ULW_ALPHA = 0x00000002;

    /// <summary>
    /// Display affinities: WDA_EXCLUDEFROMCAPTURE keeps a window out of screen captures, and
    /// WDA_NONE lets it show again.
    /// </summary>
    public const uint WDA_NONE = 0x00, WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>
    /// The straight-copy raster operation for StretchBlt, and the halftone mode that gives smoother
    /// scaling.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    public const int STRETCH_HALFTONE = 4;

    /// <summary>
    /// Private ids, used only by the helpers below.
    /// </summary>
    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;
    const int MDT_EFFECTIVE_DPI = 0;
    /// <summary>
    /// Polygon fill mode: with WINDING, self-overlapping parts stay inside the region.
    /// </summary>
    const int WINDING = 2;
    /// <summary>
    /// Values that GetAwarenessFromDpiAwarenessContext returns, mapped to names in AwarenessName.
    /// </summary>
    const int DPI_AWARENESS_INVALID = -1, DPI_AWARENESS_UNAWARE = 0, DPI_AWARENESS_SYSTEM_AWARE = 1, DPI_AWARENESS_PER_MONITOR_AWARE = 2;
    /// <summary>
    /// Pseudo-handles. Contexts must be compared with AreDpiAwarenessContextsEqual, not by value.
    /// </summary>
    static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4, DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED = -5;

    // ------------- user32: windows -------------

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    /// <summary>
    /// Also visits grandchildren, not only direct children.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint hWndParent, EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(nint hWnd);

    /// <summary>
    /// True when the window's thread has stopped answering messages.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool IsHungAppWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// gaFlags picks the parent, the root or the root owner.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint gaFlags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetWindow(nint hWnd, uint uCmd);

    /// <summary>
    /// Returns the thread id; the process id comes out in the second argument.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// X and Y are ignored under SWP_NOMOVE, cx and cy under SWP_NOSIZE, and hWndInsertAfter under
    /// SWP_NOZORDER.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Posts the show command and returns without waiting for the window's thread.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

    /// <summary>
    /// Reached through GetPlacement, which fills in length.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);

    /// <summary>
    /// length must be set before the call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);

    /// <summary>
    /// Queues the message and returns at once; both parameters default to 0.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern bool PostMessage(nint hWnd, uint Msg, nint wParam = 0, nint lParam = 0);

    /// <summary>
    /// The text helpers below wrap these.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    // GetWindowLongPtr/SetWindowLongPtr exist only in 64-bit user32; 32-bit Windows has the plain
    // forms under the same macro names.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    static extern int GetWindowLong32(nint hWnd, int nIndex);

    /// <summary>
    /// Reached through GetWindowLong and SetWindowLong, which choose the entry point by pointer
    /// size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    /// <summary>
    /// Once the call succeeds, the region belongs to the system and the caller must not delete it.
    /// A zero region removes the shape.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);

    /// <summary>
    /// The bounding box of the window's region. The return value is the region type, and 0 means
    /// the window has none.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetWindowRgnBox(nint hWnd, out RECT lprc);

    /// <summary>
    /// Takes one of the WDA values.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

    /// <summary>
    /// Replaces a layered window's content and, through pptDst and psize, its position and size in
    /// one call. With ULW_ALPHA, the source's alpha is used.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UpdateLayeredWindow(nint hWnd, nint hdcDst, ref POINT pptDst, ref SIZE psize, nint hdcSrc,
                                                  ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT lpEventTrack);

    /// <summary>
    /// cbSize must be the managed size of INPUT. Returns how many events were queued, or 0 when
    /// they were blocked or the call failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Reached through CursorPos.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// With WINEVENT_OUTOFCONTEXT, hmod can be zero. An idProcess and idThread of 0 take events
    /// from every process and thread.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc pfnWinEventProc,
                                              uint idProcess, uint idThread, uint dwFlags);

    /// <summary>
    /// Each successful hook needs one unhook.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hWinEventHook);

    /// <summary>
    /// Every GetDC must be paired with a ReleaseDC on the same window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    // ------------- user32: monitors and DPI -------------

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    /// <summary>
    /// The POINT is passed by value.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromRect(ref RECT lprc, uint dwFlags = MONITOR_DEFAULTTONEAREST);

    /// <summary>
    /// Fills lpmi only when its cbSize is set.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// The DPI the window is scaled for, which depends on its awareness.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    public static extern nint GetWindowDpiAwarenessContext(nint hwnd);

    /// <summary>
    /// Private helpers for AwarenessName.
    /// </summary>
    [DllImport("user32.dll")]
    static extern int GetAwarenessFromDpiAwarenessContext(nint value);

    [DllImport("user32.dll")]
    static extern bool AreDpiAwarenessContextsEqual(nint dpiContextA, nint dpiContextB);

    /// <summary>
    /// Returns an HRESULT, where 0 is success.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    // ------------- gdi32 -------------

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// Frees a DC from CreateCompatibleDC.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Returns the object that was selected before. That object must be put back before the DC or
    /// the new object is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);

    /// <summary>
    /// ppvBits receives a pointer to pixel memory owned by the bitmap, valid until the bitmap is
    /// deleted.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    /// <summary>
    /// Right and bottom are exclusive.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateRectRgn(int x1, int y1, int x2, int y2);

    /// <summary>
    /// Reached through PolygonRegion.
    /// </summary>
    [DllImport("gdi32.dll")]
    static extern nint CreatePolygonRgn(POINT[] pptl, int cPoint, int iMode);

    /// <summary>
    /// After selecting HALFTONE, SetBrushOrgEx must be called to align the brush origin.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint lppt);

    /// <summary>
    /// rop is a raster operation such as SRCCOPY; the source and destination sizes may differ.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool StretchBlt(nint hdcDest, int xDest, int yDest, int wDest, int hDest,
                                         nint hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);

    // ------------- dwmapi -------------

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    public static extern int DwmSetWindowAttributeInt(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Two overloads, for a RECT attribute and an int attribute; both return an HRESULT that is 0
    /// on success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    // ------------- helpers -------------

    public static long GetWindowLong(nint hWnd, int nIndex) =>
        IntPtr.Size == 8 ? GetWindowLongPtr(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);

    /// <summary>
    /// On 32-bit the value is cut to 32 bits, which the style masks fit. Returns the previous
    /// value.
    /// </summary>
    public static long SetWindowLong(nint hWnd, int nIndex, long value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr(hWnd, nIndex, (nint)value) : SetWindowLong32(hWnd, nIndex, unchecked((int)value));

    /// <summary>
    /// Sizes the buffer from the text length plus one for the terminator. No title, or a failed
    /// length query, gives an empty string.
    /// </summary>
    public static string GetWindowText(nint hWnd)
    {
        int len = GetWindowTextLength(hWnd);
        if (len <= 0) return "";
        var sb = new StringBuilder(len + 1);
        GetWindowText(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string GetClassName(nint hWnd)
    {
        // Class names are at most 256 characters.
        var sb = new StringBuilder(257);
        // An empty string when the call fails.
        return GetClassName(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>The window's placement; length is filled in, as GetWindowPlacement requires.</summary>
    public static WINDOWPLACEMENT GetPlacement(nint hWnd)
    {
        // The call's result is not checked; on failure, every field except length stays zero.
        var p = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        GetWindowPlacement(hWnd, ref p);
        return p;
    }

    public static Point CursorPos()
    {
        // In screen coordinates.
        GetCursorPos(out var p);
        return new Point(p.X, p.Y);
    }

    /// <summary>Info on the monitor nearest the window; false when there is none.</summary>
    public static bool TryGetMonitorInfo(nint hWnd, out MONITORINFO mi)
    {
        mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // Takes the nearest monitor, so a window off every screen still gets one.
        nint mon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
        // False when no monitor comes back or GetMonitorInfo fails; mi's size is set either way.
        return mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi);
    }

    /// <summary>The monitor's effective DPI, or 0 when it can't be read.</summary>
    public static uint MonitorDpi(nint hMonitor) =>
        hMonitor != IntPtr.Zero && GetDpiForMonitor(hMonitor, MDT_EFFECTIVE_DPI, out uint x, out _) == 0 ? x : 0;

    /// <summary>
    /// The effective DPI of the monitor nearest the window, or 0 when it can't be read.
    /// </summary>
    public static uint MonitorDpiOfWindow(nint hWnd) => MonitorDpi(MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST));

    public static string AwarenessName(nint context)
    {
        // A null context has no awareness to read.
        if (context == IntPtr.Zero) return "unknown";
        // The two special contexts are tested first. Their plain awareness values would read as
        // per-monitor and unaware, losing the V2 and GDI-scaled distinction.
        if (AreDpiAwarenessContextsEqual(context, DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)) return "per-monitor v2";
        if (AreDpiAwarenessContextsEqual(context, DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED)) return "unaware (GDI scaled)";
        // Any other value shows as its number.
        return GetAwarenessFromDpiAwarenessContext(context) switch
        {
            DPI_AWARENESS_UNAWARE => "unaware",
            DPI_AWARENESS_SYSTEM_AWARE => "system",
            DPI_AWARENESS_PER_MONITOR_AWARE => "per-monitor",
            DPI_AWARENESS_INVALID => "invalid",
            var a => $"awareness {a}",
        };
    }

    /// <summary>Whether DWM keeps the window hidden (another virtual desktop, a suspended app).</summary>
    public static bool IsCloaked(nint hWnd) =>
        DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>The window's visible bounds as DWM draws them (without the invisible resize borders);
    /// the window rect when DWM can't tell, empty when neither can be read.</summary>
    public static Rectangle VisibleRect(nint hWnd)
    {
        // DWM bounds come first; the GetWindowRect fallback includes the invisible borders.
        if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT f, Marshal.SizeOf<RECT>()) == 0)
            return f.ToRectangle();
        return GetWindowRect(hWnd, out var r) ? r.ToRectangle() : Rectangle.Empty;
    }

    /// <summary>How far the window rect reaches past the visible frame on each side (the invisible
    /// resize borders, e.g. 8,0,8,8 on Windows 10); zeros when either rect can't be read.</summary>
    public static (int L, int T, int R, int B) GetFrameMargins(nint hWnd)
    {
        // Both rects are needed, and either failing gives zeros. A window rect with left 100 and a
        // visible left of 108 gives L = 8. Each side is floored at 0.
        if (!GetWindowRect(hWnd, out var w) ||
            DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT f, Marshal.SizeOf<RECT>()) != 0)
            return (0, 0, 0, 0);
        return (Math.Max(0, f.Left - w.Left), Math.Max(0, f.Top - w.Top), Math.Max(0, w.Right - f.Right), Math.Max(0, w.Bottom - f.Bottom));
    }

    /// <summary>A polygon region through the points (window-relative), or zero when it can't be made.</summary>
    public static nint PolygonRegion(Point[] points)
    {
        // Fewer than three points enclose nothing.
        if (points.Length < 3) return IntPtr.Zero;
        var pts = new POINT[points.Length];
        // Copies each point into the native layout.
        for (int i = 0; i < points.Length; i++) pts[i] = new POINT { X = points[i].X, Y = points[i].Y };
        // The caller owns the region: it must delete the region or hand it to SetWindowRgn, which
        // takes it over.
        return CreatePolygonRgn(pts, pts.Length, WINDING);
    }
}
