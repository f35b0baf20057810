/*
 * Pure rectangle math for the drag preview: whether it shows, and where the split guide, grip,
 * divider guide, dragged tab ghost and insert bar go.
 */
using System.Drawing;

namespace BentoBox;

static class DragPreviewGeometry
{
    /// <summary>
    /// Shows only on a visible, non-minimized form during a corner drag, a tab drag, or a split
    /// drag that holds mouse capture.
    /// </summary>
    public static bool Visible(bool cornerDrag, bool splitDrag, bool hasCapture, bool tabDragging, bool formVisible, bool minimized)
        => formVisible && !minimized &&
           (cornerDrag || (splitDrag && hasCapture) || tabDragging);

    public static Rectangle WindowBounds(Rectangle ownerScreen)
        => ownerScreen.Width > 0 && ownerScreen.Height > 0 ? ownerScreen : Rectangle.Empty;

    public static (Rectangle line, Rectangle pill) SplitGuide(Rectangle box, bool horizontal, int pos, int thickness, int length, int inset)
    {
        // A horizontal split gives a 2 px vertical line from pos-1 to pos+1, inset at both ends,
        // with its length never below zero.
        var line = horizontal
            ? new Rectangle(pos - 1, box.Y + inset, 2, Math.Max(0, box.Height - 2 * inset))
            : new Rectangle(box.X + inset, pos - 1, Math.Max(0, box.Width - 2 * inset), 2);
        // The pill is centered on pos and on the box middle: pos 400, thickness 6, length 40 and a
        // box at Y 0 of height 300 give (397,130,6,40).
        var pill = horizontal
            ? new Rectangle(pos - thickness / 2, box.Y + box.Height / 2 - length / 2, thickness, length)
            : new Rectangle(box.X + box.Width / 2 - length / 2, pos - thickness / 2, length, thickness);
        return (line, pill);
    }

    public static Rectangle Grip(Rectangle gap, bool horizontal, int thickness, int length)
    {
        int cx = gap.X + gap.Width / 2;
        int cy = gap.Y + gap.Height / 2;
        return horizontal
            ? new Rectangle(cx - thickness / 2, cy - length / 2, thickness, length)
            : new Rectangle(cx - length / 2, cy - thickness / 2, length, thickness);
    }

    public static Rectangle DividerGuide(Rectangle gap, bool horizontal, int width, int inset)
        => horizontal
            ? new Rectangle(gap.X + gap.Width / 2 - width / 2, gap.Y + inset, width, Math.Max(0, gap.Height - 2 * inset))
            : new Rectangle(gap.X + inset, gap.Y + gap.Height / 2 - width / 2, Math.Max(0, gap.Width - 2 * inset), width);

    /// <summary>
    /// The ghost moves by the pointer delta, and its width is capped at maxWidth but never below 1.
    /// </summary>
    public static Rectangle GhostPill(Rectangle source, Point start, Point current, int maxWidth)
        => new(
            source.X + current.X - start.X,
            source.Y + current.Y - start.Y,
            Math.Min(source.Width, Math.Max(1, maxWidth)),
            source.Height);

    /// <summary>
    /// The bar is centered on x and reaches pad pixels above and below the first pill.
    /// </summary>
    public static Rectangle InsertBar(int x, Rectangle firstPill, int width, int pad)
        => new(x - width / 2, firstPill.Y - pad, width, firstPill.Height + 2 * pad);
}
