using System.Drawing;

namespace BentoBox;

// Screen-edge snapping for floating windows: within `threshold` pixels, a window's
// edges latch onto the monitor work area (for size-snaps only the dragged edges move).
// Shift held while dragging/sizing bypasses. Pure geometry — no Win32 here.
static class EdgeSnap
{
    public const int Threshold96 = 14;

    // Move-snap: the window translates so its closest edge in each axis meets the work area.
    public static Rectangle Move(Rectangle r, Rectangle workArea, int threshold, bool enabled, bool shift)
    {
        if (!enabled || shift) return r;
        int x = r.X, y = r.Y;
        // Left wins over right when both are within threshold, and top wins over bottom.
        if (Math.Abs(r.Left - workArea.Left) <= threshold)
            x = workArea.Left;
        else if (Math.Abs(r.Right - workArea.Right) <= threshold)
            x = workArea.Right - r.Width;
        if (Math.Abs(r.Top - workArea.Top) <= threshold)
            y = workArea.Top;
        else if (Math.Abs(r.Bottom - workArea.Bottom) <= threshold)
            y = workArea.Bottom - r.Height;
        return new Rectangle(x, y, r.Width, r.Height);
    }

    // Size-snap: only the edges being dragged move, and a snap never pushes a window below `min`.
    public static Rectangle Size(Rectangle r, Rectangle workArea, int threshold,
        bool left, bool top, bool right, bool bottom, Size min, bool enabled, bool shift)
    {
        if (!enabled || shift) return r;
        int l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
        // Each check measures the size after the snap against the opposite edge. With l=-10,
        // rt=300 and min width 320, snapping to 0 would leave 300, so no snap happens.
        if (left && Math.Abs(l - workArea.Left) <= threshold && rt - workArea.Left >= min.Width) l = workArea.Left;
        // This uses l after any left snap, so two snaps together still respect min.
        if (right && Math.Abs(rt - workArea.Right) <= threshold && workArea.Right - l >= min.Width) rt = workArea.Right;
        if (top && Math.Abs(t - workArea.Top) <= threshold && b - workArea.Top >= min.Height) t = workArea.Top;
        if (bottom && Math.Abs(b - workArea.Bottom) <= threshold && workArea.Bottom - t >= min.Height) b = workArea.Bottom;
        return Rectangle.FromLTRB(l, t, rt, b);
    }
}
