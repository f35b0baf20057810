using System.Drawing;

namespace BentoBox;

/// <summary>The pure, testable geometry of the open Media strip.
/// Everything is in the same DPI-free logical units as the rest of the card — the caller supplies a
/// unit multiplier — so the strip is re-derived from the window area on size and never depends on
/// the GDI surface's pixel size.</summary>
internal sealed record MediaStripLayout
{
    /// <summary>The whole strip. Empty when the card is too small to hold a useful one.</summary>
    public Rectangle Strip;
    /// <summary>Player thumbnail on the left.</summary>
    public Rectangle Art;
    /// <summary>Title / artist — the flexible middle.</summary>
    public Rectangle Text;
    /// <summary>Live time readout ("3:12 / 4:05").</summary>
    public Rectangle Time;
    /// <summary>The scrubbable progress bar; empty when the strip has no room for it.</summary>
    public Rectangle Progress;
    /// <summary>Transport buttons. The play/pause button is one slot whichever glyph it shows.</summary>
    public Rectangle Prev, Play, Next;
    /// <summary>Player volume bar, when width allows.</summary>
    public Rectangle Volume;
    /// <summary>Player picker chip when more than one player is active.</summary>
    public Rectangle Picker;
    /// <summary>
    /// HitTest consults these flags because an unused part keeps an empty rectangle, and inflating
    /// an empty rectangle makes a live area near the origin.
    /// </summary>
    public bool HasArt, HasText, HasVolume, HasPicker, HasTime;

    /// <summary>Derives the strip for a window <paramref name="area"/> (card-local logical units).
    /// Progressively sheds the time readout, player volume, title text and player art as width drops;
    /// nothing ever overlaps, and transport buttons are the last thing to go before the strip refuses
    /// to open.</summary>
    public static MediaStripLayout For(Rectangle area, double unit, bool picker)
    {
        int U(double v) => (int)Math.Round(v * unit);
        var l = new MediaStripLayout();
        // Height is capped at 30 units and the strip is centred vertically in a taller area.
        int h = Math.Min(area.Height, U(30));
        int width = Math.Min(area.Width, U(620)); // cap the strip width
        // The default layout has an empty Strip, so HitTest returns 0 everywhere.
        if (width < U(96) || h < U(16)) return l; // too small to be useful — caller draws nothing
        var strip = new Rectangle(area.X, area.Y + (area.Height - h) / 2, width, h);
        l.Strip = strip;
        int pad = U(6);
        // Buttons are square, at most 24 units, and always 4 units shorter than the strip.
        int btn = Math.Min(h - U(4), U(24));
        int cy = strip.Y + (h - btn) / 2;
        int x = strip.X + pad;
        l.HasPicker = picker;
        // The thresholds set the shedding order as width falls: time (460), volume (380), text
        // (240), art (200).
        l.HasVolume = width >= U(380);
        l.HasArt = width >= U(200);
        l.HasText = width >= U(240);
        l.HasTime = width >= U(460);
        if (l.HasArt)
        {
            int artSize = h - U(6);
            l.Art = new Rectangle(x, strip.Y + (h - artSize) / 2, artSize, artSize);
            x = l.Art.Right + U(8);
        }
        l.Prev = new Rectangle(x, cy, btn, btn); x += btn + U(2);
        l.Play = new Rectangle(x, cy, btn, btn); x += btn + U(2);
        // With unit 1 and h 30, x is 6 + 24 art + 8, which is 38, and after the three buttons it
        // is 122 from the strip's left.
        l.Next = new Rectangle(x, cy, btn, btn); x += btn + U(8);
        // Right block, laid out right-to-left. The picker is shed when it would overlap Next.
        int rx = strip.Right - pad;
        l.HasPicker &= rx - U(20) >= l.Next.Right;
        if (l.HasPicker) { l.Picker = new Rectangle(rx - U(20), cy, U(20), btn); rx = l.Picker.X - U(4); }
        if (l.HasVolume) { l.Volume = new Rectangle(rx - U(70), strip.Y + h / 2 - U(6), U(70), U(12)); rx = l.Volume.X - U(10); }
        if (l.HasTime) { l.Time = new Rectangle(rx - U(78), strip.Y, U(78), h); rx = l.Time.X - U(4); }
        // This can be negative when the right block has eaten the middle; the checks below then
        // drop text and progress.
        int textWidth = rx - x;
        // Text needs at least 40 units, or it gives way to a centred progress bar.
        if (l.HasText && textWidth >= U(40))
        {
            l.Text = new Rectangle(x, strip.Y + U(1), textWidth, h - U(8));
            // The progress bar runs as a thin line under the text, 7 units above the strip's
            // bottom.
            l.Progress = new Rectangle(x, strip.Bottom - U(7), textWidth, U(4));
        }
        else
        {
            l.HasText = false;
            // Below 24 units the bar is dropped entirely, and SeekTarget clicks cannot land
            // anywhere.
            l.Progress = textWidth >= U(24)
                ? new Rectangle(x, strip.Y + h / 2 - U(2), textWidth, U(4))
                : Rectangle.Empty;
        }
        return l;
    }

    /// <summary>Which surface part a pointer position hits: 0 nothing, otherwise the part. The
    /// progress bar's hit area is padded by <paramref name="slop"/> so a thin scrub track is grabbable
    /// without taking a precision mouse.</summary>
    public int HitTest(Point p, int slop)
    {
        // Buttons are tested first, so they win over any padded bar that overlaps them.
        if (Strip.IsEmpty) return MediaHitPart.None;
        if (Prev.Contains(p)) return MediaHitPart.Prev;
        if (Play.Contains(p)) return MediaHitPart.Play;
        if (Next.Contains(p)) return MediaHitPart.Next;
        // The bar is padded only vertically, so the slop never reaches into the buttons to its
        // left.
        if (!Progress.IsEmpty && Rectangle.Inflate(Progress, 0, slop).Contains(p)) return MediaHitPart.Progress;
        // The volume bar is padded sideways as well, by half the slop and never negatively.
        if (HasVolume && Rectangle.Inflate(Volume, HalfSlop(slop), slop).Contains(p)) return MediaHitPart.Volume;
        if (HasPicker && Picker.Contains(p)) return MediaHitPart.Picker;
        if (HasArt && Art.Contains(p)) return MediaHitPart.Art;
        return MediaHitPart.None;
    }

    private static int HalfSlop(int slop) => Math.Max(0, slop / 2); // the volume bar is narrow; pad it half as much

    /// <summary>Progress bar → seek fraction for a pointer x, clamped into the bar.</summary>
    public static double Fraction(Rectangle bar, int x)
        => bar.Width > 0 ? Math.Clamp((double)(x - bar.X) / bar.Width, 0, 1) : 0;
}
