namespace BentoBox;

/// <summary>Pure logic behind the "Q" unified find + open — URL detection, tab search, and the ordered result
/// list (your own tabs first, then open-URL / web-search entries). No window or WebView APIs in here.</summary>
static class QuickSearchModel
{
    public const string GoogleSearch = "https://www.google.com/search?q=";

    /// <summary>An absolute URL if the typed text is one, else null: explicit http(s):// scheme, a bare
    /// localhost[:port], or "domain.tld[/path]" (a dot mid-string and no spaces). Bare words like "git"
    /// or queries containing spaces are treated as plain search text.</summary>
    public static string? AsUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // Any inner space makes the text a search, even "example.com foo".
        if (t.Contains(' ')) return null;
        if (Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "file")) return u.ToString();
        if (t.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate("http://" + t, UriKind.Absolute, out u)) return u.ToString();
        int dot = t.IndexOf('.');
        if (dot > 0 && dot < t.Length - 2 && !t.EndsWith('.') && Uri.TryCreate("https://" + t, UriKind.Absolute, out u) && u.Host.Contains('.')) return u.ToString();
        return null;
    }

    /// <summary>
    /// The query is escaped as one data value, so spaces and "&amp;" cannot break out of the q
    /// parameter. "c# tips" ends with "q=c%23%20tips".
    /// </summary>
    public static string SearchUrl(string text, string prefix = GoogleSearch) => prefix + Uri.EscapeDataString(text.Trim());

    /// <summary>Tabs matching `query` (every whitespace-separated token must appear in the tab's title
    /// or context, case-insensitive), best-ranked first, then "open this as a new tab" when
    /// the text looks like a URL, then "search the web for …". `tabs` is in display order; the order
    /// is the tie-break.</summary>
    public static List<Entry> Filter(IReadOnlyList<Entry> tabs, string query, string searchPrefix = GoogleSearch, int max = 30)
    {
        var q = (query ?? "").Trim();
        // An empty query yields no tokens, so every tab matches with rank 0 and keeps display
        // order.
        var tokens = q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<(Entry e, int rank, int order)>();
        for (int order = 0; order < tabs.Count; order++)
        {
            var e = tabs[order];
            var t = e.Title.ToLowerInvariant();
            var s = e.Sub.ToLowerInvariant();
            int rank = 0;
            bool ok = true;
            foreach (var tk in tokens)
            {
                int ti = t.IndexOf(tk, StringComparison.Ordinal), si = s.IndexOf(tk, StringComparison.Ordinal);
                if (ti < 0 && si < 0) { ok = false; break; }
                // title hits outrank context hits; earlier in the string ranks better.
                rank += ti == 0 ? 0 : ti > 0 ? 10 + Math.Min(ti, 50) : 100 + Math.Min(si, 50);
            }
            if (ok) hits.Add((e, rank, order));
        }
        // max limits tab hits only. The open and search entries are added after the cut.
        var results = hits.OrderBy(h => h.rank).ThenBy(h => h.order).Select(h => h.e).Take(max).ToList();
        if (q.Length > 0)
        {
            var extra = new List<Entry>();
            var url = AsUrl(q);
            if (url != null) extra.Add(new Entry(Kind.OpenUrl, $"Open {url}", "In a new web tab in the active box", url));
            extra.Add(new Entry(Kind.WebSearch, $"Search the web for “{q}”", "In a new web tab in the active box", SearchUrl(q, searchPrefix)));
            // A non-empty query always gets the search entry. It and any URL entry lead the list
            // when no tab matched, and follow the tabs otherwise.
            if (results.Count == 0) results.InsertRange(0, extra); else results.AddRange(extra);
        }
        return results;
    }

    public enum Kind { Tab, OpenUrl, WebSearch }

    /// <summary>Title/Sub drive matching and display; Key is what gets opened (a tab's id, a URL, or
    /// the search URL); Tag is opaque per caller.</summary>
    public sealed record Entry(Kind Kind, string Title, string Sub, string Key)
    {
        public object? Tag { get; init; }
    }
}
