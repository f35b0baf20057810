namespace BentoBox;

/// <summary>
/// Roll up: the whole window folds into its title bar and back.
/// </summary>
internal static class RollUpRules
{
    /// <summary>
    /// A rolled-up window always unrolls, from either a title double click or the max button. Roll
    /// up only starts from a maximized window with the feature on. A rolled-up state is saved and
    /// restored as maximized. Resize hit codes 10 to 17 are reported as caption while rolled up, so
    /// the strip drags but never resizes.
    /// </summary>
    public enum TitleAction { ToggleMaximize, RollUp, Unroll }

    /// <summary>What a double click on the title bar does. A rolled-up BentoBox restores.</summary>
    public static TitleAction OnTitleDoubleClick(bool enabled, bool maximized, bool rolledUp)
        => rolledUp ? TitleAction.Unroll
                    : enabled && maximized ? TitleAction.RollUp
                                           : TitleAction.ToggleMaximize;

    /// <summary>While rolled up the maximize button unrolls.</summary>
    public static TitleAction OnMaxButton(bool rolledUp)
        => rolledUp ? TitleAction.Unroll : TitleAction.ToggleMaximize;

    /// <summary>The roll-up bar occupies the top of the maximized window's bounds.</summary>
    public static Rectangle BarBounds(Rectangle maximized, int barHeight)
        => new(maximized.X, maximized.Y, maximized.Width, Math.Max(1, Math.Min(barHeight, maximized.Height)));

    /// <summary>Content shows only while the window is neither rolled up nor minimized.</summary>
    public static bool ContentVisible(bool rolledUp, bool minimized) => !rolledUp && !minimized;

    /// <summary>
    /// Which state BentoBox resumes on. Launch restores the same kind of window as
    /// before: maximised versus windowed. Rolled up is remembered too, but only while
    /// the feature is on.
    /// </summary>
    public static (bool Maximized, bool RolledUp) OnLaunch(bool savedMaximized, bool savedRolledUp, bool enabled)
        => (savedMaximized || (savedRolledUp && enabled), savedRolledUp && enabled);

    /// <summary>
    /// What gets saved. A rolled-up window is also maximised.
    /// </summary>
    public static (bool Maximized, bool RolledUp) ToSave(bool maximized, bool rolledUp) => (maximized || rolledUp, rolledUp);

    /// <summary>Resize borders have no place on a strip; the whole bar is the title bar.</summary>
    public static int HitTest(bool rolledUp, int code)
        => rolledUp && code is >= 10 and <= 17 ? 2 /* HTCAPTION */ : code;

    /// <summary>Disabling the feature lets the window come back.</summary>
    public static bool UnrollOnDisable(bool enabled, bool rolledUp) => rolledUp && !enabled;
}
