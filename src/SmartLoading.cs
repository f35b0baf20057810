namespace BentoBox;

/// <summary>
/// Which sites detour to a separately hosted browser, and the pure parts of doing it.
///
/// Decision rules only. The actual window handling and process launching live
/// elsewhere so this file needs no Win32 and is unit-testable.
/// </summary>
internal static class SmartLoading
{
    /// <summary>
    /// Only windows of this class count as a new browser window in PickNewWindow.
    /// </summary>
    public const string ChromeClass = "Chrome_WidgetWin_1";
    public const int TimeoutMs = 15000;
    public const string TabKind = "chrome";

    /// <summary>Normalized host key a tile pick uses (subdomains included).</summary>
    public static string? HostOf(string? url) => SiteZoom.HostKey(url);

    /// <summary>Accepts a user-typed host or URL; null if it is not a usable host.</summary>
    public static string? NormalizeEntry(string s)
    {
        // Blank input yields null.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        string host = (s.Contains("://") ? HostOf(s) : HostOf("https://" + s)) ?? "";
        // A host with no dot, such as "localhost", is rejected. So is anything over 253
        // characters.
        return host.Contains('.') && host.Length <= 253 ? host : null;
    }

    /// <summary>Suffix match: a listed host covers its own subdomains.</summary>
    public static bool IsDisabled(IEnumerable<string> list, string? url)
    {
        string host = HostOf(url) ?? "";
        // The leading "." lets "a.example.com" match the entry "example.com" while
        // "notexample.com" does not.
        return host.Length > 0 && list != null &&
               list.Any(e => !string.IsNullOrEmpty(e) && (host == e || host.EndsWith("." + e, StringComparison.Ordinal)));
    }

    /// <summary>The most specific entry covering the host, or null.</summary>
    public static string? EntryFor(IEnumerable<string> list, string? url)
    {
        string host = HostOf(url) ?? "";
        if (host.Length == 0 || list == null) return null;
        // The longest covering entry wins. With "example.com" and "mail.example.com" both listed,
        // host "mail.example.com" maps to the second.
        return list.Where(e => !string.IsNullOrEmpty(e) && (host == e || host.EndsWith("." + e, StringComparison.Ordinal)))
                   .OrderByDescending(e => e.Length).FirstOrDefault();
    }

    /// <summary>Adds a normalized entry unless it is already listed.</summary>
    public static List<string> Add(IEnumerable<string> list, string urlOrHost)
    {
        // The existing list is normalized first, so the result is deduplicated even when nothing
        // is added.
        var r = Normalize(list);
        string? e = NormalizeEntry(urlOrHost);
        if (e != null && !r.Contains(e)) r.Add(e);
        return r;
    }

    /// <summary>Removes the entry that covers a host (exact or suffix).</summary>
    public static List<string> Remove(IEnumerable<string> list, string urlOrHost)
    {
        var r = Normalize(list);
        string? host = NormalizeEntry(urlOrHost);
        if (host == null) return r;
        // Drops the entry equal to the host and every parent entry covering it. Removing
        // "a.example.com" also drops "example.com", but never "b.a.example.com".
        r.RemoveAll(e => e == host || host.EndsWith("." + e, StringComparison.Ordinal));
        return r;
    }

    /// <summary>Keeps valid host-shaped entries, dedupes, caps at 200.</summary>
    public static List<string> Normalize(IEnumerable<string> list)
        => (list ?? Enumerable.Empty<string>())
           .Select(NormalizeEntry).Where(e => e != null).Select(e => e!)
           .Distinct().Take(200).ToList();

    /// <summary>Command line for the tile's browser: a new window on the URL.</summary>
    public static string? BrowserArgs(string? url)
    {
        // Only absolute http or https URLs get a command line; anything else yields null.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        // Quotes become %22 so the URL stays a single quoted argument.
        return "--new-window \"" + uri.AbsoluteUri.Replace("\"", "%22") + "\"";
    }

    /// <summary>One observed window: its handle, class and title.</summary>
    public sealed record Candidate(long Id, string ClassName, string Title, bool IsNew);

    /// <summary>
    /// The window of a new-window command. Must be a new browser window with a
    /// title. With <paramref name="expectHost"/> the window whose title mentions
    /// the host wins. Null until a candidate qualifies.
    /// </summary>
    public static long? PickNewWindow(IReadOnlyList<Candidate> c, string? expectHost = null)
    {
        var cs = c.Where(x => x.IsNew && x.ClassName == ChromeClass && !string.IsNullOrWhiteSpace(x.Title)).ToList();
        if (cs.Count == 0) return null;
        if (!string.IsNullOrEmpty(expectHost))
        {
            var part = expectHost.Split('.').FirstOrDefault(p => p.Length > 2 && p != "www") ?? expectHost;
            var hit = cs.FirstOrDefault(x => x.Title.Contains(part, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Id;
        }
        // With no title match, the first qualifying candidate in list order wins.
        return cs[0].Id;
    }

    public enum Browser { Chrome, Edge, None }

    /// <summary>First candidate path that exists per the callback; Chrome before Edge.</summary>
    public static (Browser Kind, string? Exe) Choose(
        IEnumerable<string> chromePaths, IEnumerable<string> edgePaths, Func<string, bool> exists)
    {
        // Every Chrome path is tried before any Edge path. Blank paths are skipped without calling
        // exists.
        string? c = chromePaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && exists(p));
        if (c != null) return (Browser.Chrome, c);
        string? e = edgePaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && exists(p));
        return e != null ? (Browser.Edge, e) : (Browser.None, null);
    }

    public static string BrowserName(Browser b)
        => b == Browser.Chrome ? "Google Chrome" : b == Browser.Edge ? "Microsoft Edge" : "no browser";

    /// <summary>Menu text and checked state for the tile's site.</summary>
    public static (string Text, bool Checked) MenuToggle(bool chromeTab)
        => chromeTab ? ("Enable smart loading", false) : ("Disable smart loading", false);

    /// <summary>
    /// Key systems the embedded WebView2 cannot deliver: any Widevine route.
    /// ClearKey stays available.
    /// </summary>
    public static bool UnsupportedKeySystem(string? keySystem)
        => keySystem != null && keySystem.Contains("widevine", StringComparison.OrdinalIgnoreCase);

    /// <summary>DRM refusal text, or null when the message is not one.</summary>
    public static string? DrmMessage(string? m)
        => m != null && m.StartsWith("bentobox:drm:", StringComparison.Ordinal) && m.Length > 13 ? m[13..] : null;
}
