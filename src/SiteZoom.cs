namespace BentoBox;

/// <summary>Zoom is remembered per site, not per individual tab (so every Gmail tab in a Browse Bento opens the same way).</summary>
static class SiteZoom
{
    // 25%..500%, same steps Chrome uses between its presets.
    public static readonly double[] Levels = { 0.25, 0.33, 0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0 };

    /// <summary>Forget the oldest site once this many are remembered.</summary>
    public const int MaxSites = 500;

    /// <summary>The site key a zoom level is remembered under: the URL's host, lower-cased with a
    /// leading "www." dropped (so "www.gmail.com" and "gmail.com" share one entry). Null when the
    /// URL has no usable host (about:blank, data:, file:, an empty string).</summary>
    public static string? HostKey(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return null;
        if ((u.Scheme != "http" && u.Scheme != "https") || u.Host.Length == 0) return null;
        var host = u.Host.ToLowerInvariant();
        return host.StartsWith("www.") ? host[4..] : host;
    }

    public static double Clamp(double z)
    {
        // NaN, infinity, zero and negative values all reset to 100%.
        if (!double.IsFinite(z) || z <= 0) return 1;
        // Rounded to two decimals, so 1.2549 becomes 1.25. Values between presets, such as 1.3,
        // are kept.
        return Math.Round(Math.Clamp(z, Levels[0], Levels[^1]), 2);
    }

    public static double Step(double current, int dir)
    {
        // A direction of 0 means reset to 100%.
        if (dir == 0) return 1;
        current = Clamp(current);
        if (dir > 0)
        {
            foreach (var l in Levels)
                if (l > current + 0.001) return l;
            return Levels[^1];
        }
        for (var i = Levels.Length - 1; i >= 0; i--)
            if (Levels[i] < current - 0.001) return Levels[i];
        return Levels[0];
    }

    /// <summary>Zoom remembered for the URL's site, or <paramref name="fallback"/> when none is.</summary>
    public static double For(IReadOnlyDictionary<string, double>? map, string? url, double fallback)
    {
        var key = HostKey(url);
        // Stored values are clamped again on read, so an out-of-range saved entry cannot leak out.
        return key != null && map != null && map.TryGetValue(key, out var z) ? Clamp(z) : fallback;
    }

    /// <summary>Remember `zoom` for the URL's site. Returns whether the map actually changed (callers only save settings then).
    /// 100% means "unremembered": the entry is removed rather than stored.</summary>
    public static bool Remember(IDictionary<string, double> map, string? url, double zoom)
    {
        var key = HostKey(url);
        if (key == null) return false;
        zoom = Clamp(zoom);
        // Returns true only when an entry for the site actually existed.
        if (Math.Abs(zoom - 1) < 0.001) return map.Remove(key);
        if (map.TryGetValue(key, out var cur) && Math.Abs(cur - zoom) < 0.001) return false;
        // Eviction happens only when a new site would exceed the limit. Updating an existing site
        // never evicts anything.
        if (!map.ContainsKey(key) && map.Count >= MaxSites)
            map.Remove(map.Keys.First()); // enumeration order = insertion order: drop the oldest site
        map[key] = zoom;
        return true;
    }
}
