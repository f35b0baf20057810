namespace BentoBox;

/// <summary>A site a browsing session can be signed in to, with what tells a signed-in
/// session: its <see cref="Cookies"/> (name prefixes) on <see cref="StatusUrls"/>. Sign-out
/// deletes the cookies of <see cref="SignOut"/> and <see cref="StatusUrls"/>. Not
/// <see cref="Confident"/>: a missing cookie means "unknown" rather than "signed out".</summary>
internal sealed record MediaSite(string Id, string Name, string Home, string Login,
    string[] StatusUrls, string[] Cookies, bool Confident, string[] SignOut,
    string? Note = null, string? Account = null);

/// <summary>The video sites the picker and the Integrations menu know about.</summary>
internal static class MediaSites
{
    /// <summary>Integration categories the box picker lists in full; the others show only
    /// their favorites.</summary>
    public static readonly IReadOnlyCollection<string> PickerCategories = new[] { "File stores" };

    public static readonly MediaSite[] All =
    {
        new("netflix", "Netflix", "https://www.netflix.com/browse", "https://www.netflix.com/login",
            new[] { "https://www.netflix.com/" }, new[] { "NetflixId" }, false,
            new[] { "https://www.netflix.com/" }),
    };

    // Sites whose video is DRM-protected.
    private static readonly HashSet<string> Protected = new() { "netflix" };

    public static MediaSite? ById(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>Whether the site's video needs a protected-media key system.</summary>
    public static bool ProtectedVideo(MediaSite site) => Protected.Contains(site.Id);
}

/// <summary>The file stores and shared-document sites offered under Integrations.</summary>
internal static class Collab
{
    public static readonly IReadOnlyList<MediaSite> Sites = new MediaSite[]
    {
        new("gdrive", "Google Drive", "https://drive.google.com/", "https://accounts.google.com/ServiceLogin?continue=https://drive.google.com/",
            new[] { "https://drive.google.com/", "https://www.google.com/" }, new[] { "SID", "SAPISID", "__Secure-1PSID" }, true,
            new[] { "https://accounts.google.com/Logout" }, null, "google"),
        new("onedrive", "OneDrive", "https://onedrive.live.com/", "https://login.live.com/",
            new[] { "https://login.live.com/" }, new[] { "MSPAuth" }, false,
            new[] { "https://login.live.com/" }, "Microsoft account"),
        new("dropbox", "Dropbox", "https://www.dropbox.com/home", "https://www.dropbox.com/login",
            new[] { "https://www.dropbox.com/" }, new[] { "jar" }, false,
            new[] { "https://www.dropbox.com/" }),
    };
}
