/*
 * Finds the crossing of an unlocked vertical gap and an unlocked horizontal gap that lies nearest
 * a point. It also gathers every unlocked gap that meets that crossing. Each pair of gaps whose
 * hit rectangles overlap once grown by touch forms a zone, which is then grown by grow. The point
 * must fall inside a zone. The zone whose centre is closest to the point wins.
 */
namespace BentoBox;

internal static class Junctions
{
    public static Hit? At(IReadOnlyList<Gap> gaps, Point p, int touch, int grow)
    {
        Hit? best = null;
        long bestDist = long.MaxValue;
        foreach (var v in gaps.Where(g => g.Vertical && !g.Locked))
        foreach (var h in gaps.Where(g => !g.Vertical && !g.Locked))
        {
            var hv = Rectangle.Inflate(v.Hit, touch, touch);
            var hh = Rectangle.Inflate(h.Hit, touch, touch);
            var inter = Rectangle.Intersect(hv, hh);
            if (inter.IsEmpty) continue;

            var z = Rectangle.Inflate(inter, grow, grow);
            if (!z.Contains(p)) continue;

            // Squared distance, so no square root is needed: a centre at (10,10) and p at (13,14)
            // give 25.
            long dx = z.X + z.Width / 2 - p.X, dy = z.Y + z.Height / 2 - p.Y;
            long d = dx * dx + dy * dy;
            // Ties keep the earlier pair.
            if (d >= bestDist) continue;

            bestDist = d;
            // The shared corner zone belongs to the cross as a whole, so neither edge
            // is favoured over the other.
            var near = Rectangle.Inflate(z, touch, touch);
            var vs = gaps.Where(g => g.Vertical && !g.Locked
                && Rectangle.Inflate(g.Hit, touch, touch).IntersectsWith(near)
                && Contains1D(g.Hit, p, true, touch + grow))
                .Select(g => g.Index).ToList();
            var hs = gaps.Where(g => !g.Vertical && !g.Locked
                && Rectangle.Inflate(g.Hit, touch, touch).IntersectsWith(near)
                && Contains1D(g.Hit, p, false, touch + grow))
                .Select(g => g.Index).ToList();
            // Remove before Insert puts the winning index first without duplicating it.
            vs.Remove(v.Index); vs.Insert(0, v.Index);
            hs.Remove(h.Index); hs.Insert(0, h.Index);
            best = new Hit(vs, hs, z);
        }
        return best;
    }

    /// <summary>
    /// Tests only the axis across the gap's thickness: X for vertical gaps, Y for horizontal ones.
    /// </summary>
    private static bool Contains1D(Rectangle hit, Point p, bool vertical, int slack)
        => vertical ? p.X >= hit.Left - slack && p.X < hit.Right + slack
                    : p.Y >= hit.Top - slack && p.Y < hit.Bottom + slack;

    public readonly record struct Gap(int Index, Rectangle Hit, bool Vertical, bool Locked);

    public sealed record Hit(List<int> Vertical, List<int> Horizontal, Rectangle Zone);
}
