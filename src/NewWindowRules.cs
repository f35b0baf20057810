namespace BentoBox;

/// <summary>
/// What a popup asks for (<c>window.open</c> with features, <c>target=_blank</c>
/// links) becomes one of these targets.
/// </summary>
internal static class NewWindowRules
{
    /// <summary>
    /// These strings must match the mode cases in Decide.
    /// </summary>
    public const string Tab = "tab", Auto = "auto", SameView = "same", Browser = "browser";

    public enum Target
    {
        /// <summary>Opens in the current view.</summary>
        SameView,

        /// <summary>A new tab brought to the front.</summary>
        NewTab,

        /// <summary>A new tab kept behind.</summary>
        BackgroundTab,

        /// <summary>A separately hosted browser window.</summary>
        Browser,

        /// <summary>A popup window paired with its opener.</summary>
        Popup,

        /// <summary>Left to the default handling.</summary>
        Default
    }

    /// <summary>Decides one open request; inputs stay simple values so tests stay headless.</summary>
    public static Target Decide(string? mode, bool web, bool sameSite, bool signIn, bool background,
        bool hasFeatures)
    {
        // Requests that are not web requests always get default handling, whatever the mode.
        if (!web) return Target.Default;
        switch (mode)
        {
            case SameView: return Target.SameView;
            case Browser: return Target.Browser;
            case Auto:
                // In auto mode a same-site request stays in the view even when it is a sign-in.
                if (sameSite) return Target.SameView;
                return signIn ? Target.Popup : Target.Browser;
            // Also catches null and any unrecognised mode.
            default: // "tab" (new)
                // A sign-in always pairs as a popup. A window.open with features becomes a popup
                // only in the foreground. In the background it becomes a background tab.
                return signIn || (hasFeatures && !background)
                    ? Target.Popup
                    : background ? Target.BackgroundTab : Target.NewTab;
        }
    }
}
