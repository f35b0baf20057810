using System.Drawing;

namespace BentoBox;

/// <summary>
/// Full screen requested by a page inside its web view. The decision is pure so both
/// frame backends apply exactly the same target and only the window mechanics differ.
/// </summary>
internal static class WebFullScreenRules
{
    /// <summary>
    /// What the content grows over while page full screen is on comes down to one flag:
    /// with <paramref name="fillMonitor"/> it takes up the whole monitor, otherwise it
    /// fills the box with the box's own corner radius. Without full screen the content
    /// keeps its own rectangle and radii.
    /// </summary>
    public static (Rectangle Screen, int TopRadius, int BottomRadius) Target(
        bool fullScreen, bool fillMonitor, Rectangle boxScreen, Rectangle contentScreen, Rectangle monitor,
        (int Top, int Bottom) contentRadii, int boxRadius)
    {
        // Outside full screen the box and monitor rectangles are ignored.
        if (!fullScreen) return (contentScreen, contentRadii.Top, contentRadii.Bottom);
        // The whole monitor gets square corners. The box case uses its one radius for both top and
        // bottom.
        return fillMonitor ? (monitor, 0, 0) : (boxScreen, boxRadius, boxRadius);
    }

    /// <summary>Only full screen over the whole monitor rests above other windows.</summary>
    public static bool Topmost(bool fullScreen, bool fillMonitor) => fullScreen && fillMonitor;
}
