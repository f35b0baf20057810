using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace BentoBox;

/// <summary>
/// The extensions every web box runs: the bundled ad blocker (uBlock Origin Lite, in the
/// extensions folder next to BentoBox.exe) while Ad blocking is on, and each enabled unpacked
/// folder of Settings.Extensions. All web boxes share one profile, so the set is kept on it once.
/// </summary>
internal static class BrowserExtensions
{
    private static CoreWebView2Profile? s_profile;
    private static Task s_sync = Task.CompletedTask;
    private static readonly Dictionary<string, string> s_ids = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> s_status = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bundled uBlock Origin Lite folder, or null when it isn't there.</summary>
    public static string? BundledPath { get; } = FindBundled();

    private static string? FindBundled()
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "extensions");
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir, "uBOLite*").FirstOrDefault(d => File.Exists(Path.Combine(d, "manifest.json")))
                : null;
        }
        catch (Exception) { return null; }
    }

    private static string Key(string path) => path.Trim().TrimEnd('\\', '/');

    /// <summary>A short state for the menu: loaded, off, failed, or waiting for a web box.</summary>
    public static string StatusOf(string path) =>
        s_status.TryGetValue(Key(path), out var s) ? s
        : s_profile == null ? "Loads with the first web box" : "Off";

    /// <summary>The extension's own settings page (chrome-extension://id/page), once it is loaded
    /// and when its manifest names one; null otherwise.</summary>
    public static string? OptionsUrl(string path)
    {
        if (!s_ids.TryGetValue(Key(path), out var id)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Key(path), "manifest.json")));
            var root = doc.RootElement;
            string? page = root.TryGetProperty("options_page", out var op) && op.ValueKind == JsonValueKind.String ? op.GetString()
                : root.TryGetProperty("options_ui", out var ou) && ou.ValueKind == JsonValueKind.Object
                  && ou.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            return string.IsNullOrWhiteSpace(page) ? null : $"chrome-extension://{id}/{page!.TrimStart('/')}";
        }
        catch (Exception) { return null; }
    }

    /// <summary>Brings the profile in line with the saved settings (after the extension list or
    /// Ad blocking changed). Pages pick the change up when reloaded.</summary>
    public static void Resync()
    {
        if (s_profile != null) s_sync = Sync(s_sync);
    }

    /// <summary>The first web box's view gives the shared profile; the wanted set is put on it
    /// once. Later views wait for that.</summary>
    internal static Task Attach(CoreWebView2 core)
    {
        if (s_profile == null)
        {
            s_profile = core.Profile;
            s_sync = Sync(s_sync);
        }
        return s_sync;
    }

    private static async Task Sync(Task before)
    {
        try { await before; } catch (Exception) { }
        var profile = s_profile!;
        var s = Settings.Load();
        var wanted = new List<string>();
        var status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (BundledPath != null)
        {
            if (s.AdBlock) wanted.Add(Key(BundledPath));
            else status[Key(BundledPath)] = "Off";
        }
        foreach (var e in s.Extensions)
        {
            if (e.Enabled) wanted.Add(Key(e.Path));
            else status[Key(e.Path)] = "Off";
        }
        var keep = new HashSet<string>();
        foreach (var path in wanted.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var ext = await profile.AddBrowserExtensionAsync(path);
                s_ids[path] = ext.Id;
                keep.Add(ext.Id);
                status[path] = "Loaded";
            }
            catch (Exception ex)
            {
                status[path] = "Failed: " + ex.Message;
                Log.Error(ex);
            }
        }
        try
        {
            // Whatever the profile still holds that isn't wanted any more is removed.
            foreach (var ext in await profile.GetBrowserExtensionsAsync())
                if (!keep.Contains(ext.Id)) await ext.RemoveAsync();
        }
        catch (Exception ex) { Log.Error(ex); }
        foreach (var gone in s_ids.Where(kv => !keep.Contains(kv.Value)).Select(kv => kv.Key).ToList()) s_ids.Remove(gone);
        s_status.Clear();
        foreach (var kv in status) s_status[kv.Key] = kv.Value;
        Trail.Add($"extensions: {keep.Count} loaded ({string.Join(", ", wanted.Select(Path.GetFileName))})");
    }
}

/// <summary>The rules for adding an unpacked extension folder.</summary>
internal static class ExtensionRules
{
    /// <summary>An unpacked extension has a manifest.json at its top.</summary>
    public static bool LooksUnpacked(string dir, Func<string, bool> exists) =>
        !string.IsNullOrWhiteSpace(dir) && exists(Path.Combine(dir, "manifest.json"));

    /// <summary>Adds the folder unless the same one (ignoring case and a trailing separator) is
    /// already listed. False for a duplicate.</summary>
    public static bool Add(List<ExtensionEntry> list, string dir)
    {
        string key = dir.Trim().TrimEnd('\\', '/').ToLowerInvariant();
        if (list.Any(e => e.Path.Trim().TrimEnd('\\', '/').ToLowerInvariant() == key)) return false;
        list.Add(new ExtensionEntry { Path = dir.Trim(), Enabled = true });
        return true;
    }

    /// <summary>The extension's name from its manifest. A localized name ("__MSG_key__") is read
    /// from the folder's _locales for the default locale; the folder name is the fallback.</summary>
    public static string DisplayName(string manifestJson, string dir)
    {
        string fallback = Path.GetFileName(dir.TrimEnd('\\', '/'));
        using var doc = JsonDocument.Parse(manifestJson);
        var root = doc.RootElement;
        string name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()!.Trim() : "";
        if (name.StartsWith("__MSG_", StringComparison.Ordinal) && name.EndsWith("__", StringComparison.Ordinal) && name.Length > 8)
        {
            string key = name[6..^2];
            string locale = root.TryGetProperty("default_locale", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString()! : "en";
            name = "";
            try
            {
                using var msgs = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "_locales", locale, "messages.json")));
                // Message keys are case-insensitive.
                foreach (var m in msgs.RootElement.EnumerateObject())
                    if (string.Equals(m.Name, key, StringComparison.OrdinalIgnoreCase)
                        && m.Value.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String)
                    { name = text.GetString()!.Trim(); break; }
            }
            catch (Exception) { }
        }
        return name.Length > 0 ? name : fallback;
    }
}
