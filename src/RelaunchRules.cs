namespace BentoBox;

/// <summary>
/// Which window of a relaunched app goes into its saved tab. Pure rules over a snapshot of the
/// app's dockable windows, so they stay headless.
/// </summary>
internal static class RelaunchRules
{
    /// <summary>One dockable window of the app: its handle, its title, and whether it appeared
    /// after the launch.</summary>
    public sealed record Candidate(long Id, string Title, bool IsNew);

    /// <summary>
    /// A running window to adopt instead of starting the app again: the one whose title is the
    /// saved title, or, when nothing more than the app itself was remembered, its only window.
    /// Null when none fits, and the app is started.
    /// </summary>
    public static long? PickExisting(IReadOnlyList<Candidate> c, string? savedTitle, string exe)
    {
        var titled = c.Where(x => !string.IsNullOrWhiteSpace(x.Title)).ToList();
        if (titled.Count == 0) return null;
        if (SameTitle(titled, savedTitle) is { } same) return same;
        // A blank saved title, or one that is only the exe's name, says nothing about which
        // window it was; a lone window of that exe is then the one.
        bool generic = string.IsNullOrWhiteSpace(savedTitle) ||
                       string.Equals(savedTitle!.Trim(), ExeName(exe), StringComparison.OrdinalIgnoreCase);
        return generic && titled.Count == 1 ? titled[0].Id : null;
    }

    /// <summary>
    /// The window the started app opened: a new window with a title, the one carrying the saved
    /// title first, else the first new one. On the last chance an app that handed over to an
    /// instance already running (no new window) gets that instance's window: the saved title,
    /// else the only one. Null keeps waiting.
    /// </summary>
    public static long? PickAfterLaunch(IReadOnlyList<Candidate> c, string? savedTitle, bool lastChance)
    {
        var titled = c.Where(x => !string.IsNullOrWhiteSpace(x.Title)).ToList();
        var fresh = titled.Where(x => x.IsNew).ToList();
        if (fresh.Count > 0) return SameTitle(fresh, savedTitle) ?? fresh[0].Id;
        if (!lastChance) return null;
        return SameTitle(titled, savedTitle) ?? (titled.Count == 1 ? titled[0].Id : null);
    }

    /// <summary>Titles compare trimmed and ignoring case; null when none matches or nothing was
    /// saved.</summary>
    static long? SameTitle(List<Candidate> c, string? savedTitle)
    {
        if (string.IsNullOrWhiteSpace(savedTitle)) return null;
        var want = savedTitle!.Trim();
        return c.FirstOrDefault(x => string.Equals(x.Title.Trim(), want, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>"C:/Tools/foo.exe" gives "foo", as PendingApp names it.</summary>
    static string ExeName(string exe) =>
        Path.GetFileNameWithoutExtension((exe ?? "").Replace('/', '\\').Split('\\').Last());
}
