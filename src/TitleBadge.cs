using System.Text.RegularExpressions;

namespace BentoBox;

/// <summary>
/// The unread count a web mail page puts in its title, read for the tab's badge.
/// </summary>
internal static class TitleBadge
{
    // The web mail services whose titles carry an unread count.
    static readonly string[] MailHosts = { "mail.google.com", "outlook.live.com", "outlook.office.com", "outlook.office365.com" };

    static readonly Regex Count = new(@"\((\d+)\)", RegexOptions.CultureInvariant);

    /// <summary>The badge text for a page: its unread count ("99+" above 99), or empty when the
    /// page is not a mail service or shows no count.</summary>
    public static string Text(string? url, string? title)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(title)) return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        if (!MailHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase))) return "";
        var m = Count.Match(title);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int n) || n <= 0) return "";
        return n > 99 ? "99+" : n.ToString();
    }
}
