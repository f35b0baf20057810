namespace BentoBox;

/// <summary>Tab cycling for the in-page next/previous keys a web tab passes to its box.</summary>
internal static class WebKeys
{
    /// <summary>The tab after (or before) <paramref name="index"/>, wrapping round.</summary>
    public static int Cycle(int index, int count, bool forward)
        => count <= 0 ? -1 : ((index + (forward ? 1 : -1)) % count + count) % count;
}
