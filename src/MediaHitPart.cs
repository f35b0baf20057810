namespace BentoBox;

/// <summary>The media strip's parts, as MediaStripLayout.HitTest numbers them (0 is nothing).</summary>
internal static class MediaHitPart
{
    public const int None = 0, Prev = 1, Play = 2, Next = 3, Progress = 4, Volume = 5, Picker = 6, Art = 7;
}
