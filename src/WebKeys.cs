namespace BentoBox;

/// <summary>The browser keys a web tab passes to its box instead of the page: the command each
/// one names (OnWebKey runs them; "address" goes to the address box) and the tab cycling.</summary>
internal static class WebKeys
{
    /// <summary>The command for a key with its modifiers, or null for a key the page keeps.</summary>
    public static string? Command(Keys keyData) => keyData switch
    {
        Keys.Control | Keys.T => "newtab",
        Keys.Control | Keys.W or Keys.Control | Keys.F4 => "close",
        Keys.Control | Keys.Tab or Keys.Control | Keys.PageDown => "next",
        Keys.Control | Keys.Shift | Keys.Tab or Keys.Control | Keys.PageUp => "prev",
        Keys.Control | Keys.Shift | Keys.T => "reopen",
        Keys.Control | Keys.L or Keys.Alt | Keys.D or Keys.F6 => "address",
        _ => null,
    };

    /// <summary>The tab after (or before) <paramref name="index"/>, wrapping round.</summary>
    public static int Cycle(int index, int count, bool forward)
        => count <= 0 ? -1 : ((index + (forward ? 1 : -1)) % count + count) % count;
}
