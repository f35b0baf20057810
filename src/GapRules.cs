namespace BentoBox;

/// <summary>Pure clamping/quantizing rules for the Gap size control (kept separate from the WinForms slider UI).</summary>
static class GapRules
{
    public const int Min = 0, Max = 24, Default = 12;

    public static int Clamp(int px) => Math.Clamp(px, Min, Max);

    /// <summary>Maps the visible 0–100 slider ticks onto the internal 0–24 range (nearest value wins).</summary>
    public static int FromSlider(int v) => (int)Math.Round(Math.Clamp(v, 0, 100) * (double)Max / 100);
    /// <summary>
    /// Inverse of FromSlider, and every px value round-trips. For example, 7 px maps to 29 and back
    /// to 7, and 12 px maps to 50.
    /// </summary>
    public static int ToSlider(int px) => (int)Math.Round(Clamp(px) * 100.0 / Max);
}
