namespace BentoBox;

internal static class CornerStyle
{
    public static bool Rounded { get; set; } = true;

    /// <summary>
    /// With rounding off every radius becomes 0, so all corners draw square.
    /// </summary>
    public static int R(int radius) => Rounded ? radius : 0;

    /// <summary>Corner preference for one window: Round / Square, or system default.</summary>
    public static int DwmPreference(bool rounded, bool roundRequested)
        => !rounded ? 1 : roundRequested ? 2 : 0;
}
