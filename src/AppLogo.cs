using System.Drawing;

namespace BentoBox;

/// <summary>
/// The application logo embedded from bentobox.ico. Provides a ready-made Icon
/// (title bar / taskbar) and a generated square Bitmap (the tray icon).
/// </summary>
internal static class AppLogo {
    private const string Resource = "BentoBox.bentobox.ico";

    /// <summary>Bitmap cache per pixel size — bitmaps are rendered once, not per draw.</summary>
    private static readonly Dictionary<int, Bitmap> _bitmaps = new();

    private static byte[]? _bytes;

    private static byte[]? Bytes() {
        // The bytes are read once and kept. If the resource is missing or the read fails, _bytes
        // stays null and each later call tries again.
        if (_bytes != null) return _bytes;
        try {
            using var s = typeof(AppLogo).Assembly.GetManifestResourceStream(Resource);
            if (s == null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            _bytes = ms.ToArray();
        } catch (Exception ex) { Log.Error(ex); }
        return _bytes;
    }

    /// <summary>The logo itself, as an Icon.</summary>
    public static Icon? Icon() {
        var b = Bytes();
        if (b == null) return null;
        try {
            using var ms = new MemoryStream(b);
            return new Icon(ms);
        } catch (Exception ex) { Log.Error(ex); return null; }
    }

    /// <summary>The logo icon at <paramref name="size"/>, using the Icon (Stream, Size)
    /// constructor to pick the matching embedded frame.</summary>
    public static Icon? IconAt(Size size) {
        var b = Bytes();
        if (b == null) return null;
        try {
            using var ms = new MemoryStream(b);
            return new Icon(ms, size);
        } catch (Exception ex) { Log.Error(ex); return null; }
    }

    /// <summary>A square Bitmap of the logo at <paramref name="px"/> (tray uses 16).</summary>
    public static Bitmap? Bitmap(int px) {
        // Clamping keeps the cache keys within 8..256, so a request for 300 is served and cached
        // as 256.
        px = Math.Clamp(px, 8, 256);
        if (_bitmaps.TryGetValue(px, out var cached)) return cached;
        var b = Bytes();
        if (b == null) return null;
        // Pick the smallest embedded frame that is at least px (or the largest one).
        int frame = AppLogoRules.PickFrame(AppLogoRules.FrameSizes(b), px);
        // PickFrame returns -1 when the ICO header is not recognized or no frame is square.
        if (frame <= 0) return null;
        try {
            using var ms = new MemoryStream(b);
            using var ico = new Icon(ms, frame, frame);
            var raw = ico.ToBitmap();
            // Hold the exact requested size: rescale once here (high quality, held in
            // the cache) so the result is not redone on each draw.
            if (raw.Width != px) {
                var sized = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(sized)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.DrawImage(raw, new Rectangle(0, 0, px, px));
                }
                raw.Dispose();
                raw = sized;
            }
            // Every caller gets this same cached Bitmap, so disposing it would break later calls
            // for this size.
            _bitmaps[px] = raw;
            return raw;
        } catch (Exception ex) { Log.Error(ex); return null; }
    }
}
