namespace BentoBox;

/// <summary>
/// Geometry of the rounded inner corners: which boxes get the corner overlay, the content
/// cell's corner radii, and the rounded outline used for window regions and canvas holes.
/// </summary>
internal static class CornerMask
{
    /// <summary>A box as the mask painter reads it.</summary>
    public readonly record struct BoxView(int Index, bool Occupied, bool Hidden, Rectangle Content);

    /// <summary>The boxes whose content corners are masked: none while the overlay is off, the
    /// window is hidden or shielded (dormant, minimized); otherwise every visible occupied box
    /// with content, and only the zoomed one while a box is zoomed.</summary>
    public static List<int> MaskedBoxes(bool enabled, bool visible, bool shield, int zoomSlot, List<BoxView> boxes)
    {
        var list = new List<int>();
        if (!enabled || !visible || shield) return list;
        foreach (var b in boxes)
        {
            if (!b.Occupied || b.Hidden || b.Content.Width <= 0 || b.Content.Height <= 0) continue;
            if (zoomSlot >= 0 && b.Index != zoomSlot) continue;
            list.Add(b.Index);
        }
        return list;
    }

    /// <summary>Content corner radii (top, bottom): concentric with the box's own corner, so the
    /// box radius less the content inset, at most half the content's shorter side.</summary>
    public static (int Top, int Bottom) Radii(int boxRadius, int inset, Size content)
    {
        int r = Math.Max(0, boxRadius - Math.Max(0, inset));
        r = Math.Min(r, Math.Min(content.Width, content.Height) / 2);
        return (r, r);
    }

    /// <summary>Radii scaled for a window whose region coordinates run at another DPI.</summary>
    public static (int Top, int Bottom) Scale((int Top, int Bottom) radii, double s)
        => s == 1.0 ? radii : ((int)Math.Round(radii.Top * s), (int)Math.Round(radii.Bottom * s));

    /// <summary>The rectangle with its top corners rounded by <paramref name="top"/> and its
    /// bottom corners by <paramref name="bottom"/>, as a polygon on whole pixels.</summary>
    public static Point[] Outline(Rectangle r, int top, int bottom)
    {
        var pts = new List<Point>();
        void Arc(double cx, double cy, int rad, double from)
        {
            if (rad <= 0) { pts.Add(new Point((int)Math.Round(cx), (int)Math.Round(cy))); return; }
            int steps = Math.Max(4, rad);
            for (int k = 0; k <= steps; k++)
            {
                double a = (from + 90.0 * k / steps) * Math.PI / 180.0;
                pts.Add(new Point((int)Math.Round(cx + rad * Math.Cos(a)), (int)Math.Round(cy + rad * Math.Sin(a))));
            }
        }
        // Clockwise from the top-left corner, in screen pixels (y down).
        Arc(r.Left + top, r.Top + top, top, 180);
        Arc(r.Right - top, r.Top + top, top, 270);
        Arc(r.Right - bottom, r.Bottom - bottom, bottom, 0);
        Arc(r.Left + bottom, r.Bottom - bottom, bottom, 90);
        return pts.ToArray();
    }

    /// <summary>The colour a translucent <paramref name="top"/> shows over the opaque
    /// <paramref name="under"/>, opaque, so the mask covers what lies beneath it.</summary>
    public static Color Over(Color top, Color under) => ThemePalette.Mix(under, top, top.A / 255f);

    /// <summary>Width of the rim arc drawn around a content corner: 2 px at 96 dpi.</summary>
    public static float RimWidth(int dpi) => Math.Max(2f, 2f * dpi / 96f);

    /// <summary>How far the corner wedges reach past the content edge: 1 px at 96 dpi.</summary>
    public static int Bleed(int dpi) => Math.Max(1, (int)Math.Round(dpi / 96.0));
}
