namespace BentoBox;

/// <summary>
/// The web view's search tile offers four engines. The list and its query prefixes
/// live here so every caller resolves an id the same way, and unknown saved values
/// fall back to Google.
/// </summary>
internal static class SearchEngines
{
    public const string Google = "google";
    public const string Bing = "bing";
    public const string DuckDuckGo = "duckduckgo";
    public const string Brave = "brave";
    public static readonly string[] All = { Google, Bing, DuckDuckGo, Brave };

    /// <summary>
    /// Null or unknown ids fall back to Google. The match is exact and case-sensitive, so "Bing"
    /// with a capital also becomes Google.
    /// </summary>
    public static string Normalize(string? id) => All.Contains(id ?? "") ? id! : Google;

    public static string Name(string? id) => Normalize(id) switch
    {
        Bing => "Bing", DuckDuckGo => "DuckDuckGo", Brave => "Brave", _ => "Google",
    };

    /// <summary>
    /// The switch runs on the normalized id, so the fallback arm only ever serves Google.
    /// </summary>
    public static string Prefix(string? id) => Normalize(id) switch
    {
        Bing => "https://www.bing.com/search?q=",
        DuckDuckGo => "https://duckduckgo.com/?q=",
        Brave => "https://search.brave.com/search?q=",
        _ => "https://www.google.com/search?q=",
    };

    public static string Home(string? id) => Normalize(id) switch
    {
        Bing => "https://www.bing.com/",
        DuckDuckGo => "https://duckduckgo.com/",
        Brave => "https://search.brave.com/",
        _ => "https://www.google.com/",
    };

    /// <summary>Search tile text into a navigable URL via the user's engine; a valid extension URL wins.</summary>
    public static string? Resolve(string? text, string? engine)
    {
        // Blank text gives no URL.
        if (string.IsNullOrWhiteSpace(text)) return null;
        string t = text.Trim();

        // Extension URLs pass through so users can open extension pages.
        if (t.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(t, UriKind.Absolute, out var sys))
            return sys.ToString();

        // Text that AsUrl accepts as an address is opened directly. Only when it returns null is
        // the text searched with the engine's prefix.
        return QuickSearchModel.AsUrl(t) ?? QuickSearchModel.SearchUrl(t, Prefix(engine));
    }
}
