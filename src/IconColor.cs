namespace BentoBox;

/// <summary>
/// Window frame colouring through DWM: the border a Windows 11 frame draws around a window.
/// </summary>
internal static class IconColor
{
    const int DWMWA_BORDER_COLOR = 34;
    const int DWMWA_COLOR_DEFAULT = unchecked((int)0xFFFFFFFF);

    /// <summary>Sets the window's frame border to the colour, or back to the system default for null.
    /// Windows before 11 ignore the attribute.</summary>
    public static void ColorizeFrame(nint hwnd, Color? color)
    {
        // COLORREF is 0x00BBGGRR.
        int v = color is { } c ? c.R | (c.G << 8) | (c.B << 16) : DWMWA_COLOR_DEFAULT;
        Native.DwmSetWindowAttributeInt(hwnd, DWMWA_BORDER_COLOR, ref v, sizeof(int));
    }
}
