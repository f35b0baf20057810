namespace BentoBox;

/// <summary>Picks an icon frame from its embedded sizes. Pure so it's testable
/// without a file on disk.</summary>
public static class AppLogoRules {

    /// <summary>The frame sizes the bundled icon is expected to carry.</summary>
    public static readonly int[] RequiredSizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };

    /// <summary>Square frame sizes (width == height) listed in an ICO directory.
    /// ICO directory entry: byte0 = width, byte1 = height (0 means 256).</summary>
    public static List<int> FrameSizes(byte[] ico) {
        var sizes = new List<int>();
        // Reserved word 0 and type 1 mark an icon file; anything else yields no sizes.
        if (ico.Length < 6 || ico[0] != 0 || ico[1] != 0 || ico[2] != 1 || ico[3] != 0) return sizes;
        int count = ico[4] | (ico[5] << 8);
        // The directory takes 6 header bytes plus 16 per entry, so 9 entries need 150 bytes.
        if (ico.Length < 6 + 16 * count) return sizes;
        for (int i = 0; i < count; i++) {
            int off = 6 + 16 * i;
            int w = ico[off] == 0 ? 256 : ico[off];
            int h = ico[off + 1] == 0 ? 256 : ico[off + 1];
            if (w == h) sizes.Add(w);
        }
        return sizes;
    }

    /// <summary>Smallest frame ≥ px; else the largest available; -1 when there are none.</summary>
    public static int PickFrame(IEnumerable<int> sizes, int px) {
        var sorted = sizes.Distinct().OrderBy(x => x).ToList();
        if (sorted.Count == 0) return -1;
        // Because the list is sorted ascending, the first match is the smallest fit. With 16, 32
        // and 48, px 20 gives 32 and px 64 gives 48.
        foreach (var s in sorted) if (s >= px) return s;
        return sorted[^1];
    }
}
