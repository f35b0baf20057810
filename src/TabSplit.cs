namespace BentoBox;

/// <summary>A tab dragged over a box's body splits that box in half: which half the new box takes,
/// where it lands, and whether both halves keep their minimum size.</summary>
internal static class TabSplit
{
    /// <summary>Whether halving <paramref name="box"/> leaves each half at least the new box's
    /// minimum and the old box's own minimum.</summary>
    public static bool Fits(Rectangle box, SplitOrientation o, int gap, Size minBox, Size oldMin)
    {
        bool horiz = o == SplitOrientation.Horizontal;
        int half = ((horiz ? box.Width : box.Height) - gap) / 2;
        return half >= (horiz ? minBox.Width : minBox.Height) && half >= (horiz ? oldMin.Width : oldMin.Height);
    }

    /// <summary>The new box goes on the half the pointer is in: left or top is first.</summary>
    public static bool NewFirst(Rectangle box, SplitOrientation o, Point p)
        => o == SplitOrientation.Horizontal ? p.X < box.X + box.Width / 2 : p.Y < box.Y + box.Height / 2;

    /// <summary>The new box's half, as the layout places an even split.</summary>
    public static Rectangle NewArea(Rectangle box, SplitOrientation o, bool newFirst, int gap)
    {
        if (o == SplitOrientation.Horizontal)
        {
            int w = (int)Math.Round(Math.Max(0, box.Width - gap) * 0.5);
            return newFirst ? new Rectangle(box.X, box.Y, w, box.Height)
                            : new Rectangle(box.X + w + gap, box.Y, Math.Max(0, box.Width - w - gap), box.Height);
        }
        int h = (int)Math.Round(Math.Max(0, box.Height - gap) * 0.5);
        return newFirst ? new Rectangle(box.X, box.Y, box.Width, h)
                        : new Rectangle(box.X, box.Y + h + gap, box.Width, Math.Max(0, box.Height - h - gap));
    }
}
