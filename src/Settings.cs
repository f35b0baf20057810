/*
 * Loads, migrates, normalizes and saves the app's JSON settings, and hands launch requests from a
 * second process to the running one. Settings.Load reads the file and fills in a missing Theme
 * object. It then runs one-time theme migrations keyed on the version number found in the raw
 * JSON. Next, EnsureWorkstations folds the old single-box fields into workstation 0 and repairs
 * ids, order and names, and NormalizeQol clamps and dedups the rest; the file is rewritten only
 * when a migration, workstation repair or hotkey repair changed something. SingleInstance.Forward
 * finds the IpcWindow by caption among message-only windows and sends the encoded request with
 * WM_COPYDATA; the receiver acknowledges it and posts the request to its synchronization context.
 * Trail keeps a bounded in-memory list of timestamped notes, and Log appends exceptions to
 * error.log.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BentoBox;

/// <summary>
/// Thread-safe breadcrumb list of timestamped notes that holds at most 400 entries, dropping the
/// oldest first.
/// </summary>
static class Trail
{
    static readonly Queue<string> Items = new();
    public static void Add(string s)
    {
        // The queue itself is the lock, so Add and Snapshot from different threads do not
        // interleave; adding a 401st entry dequeues the first.
        lock (Items)
        {
            Items.Enqueue($"{DateTime.Now:HH:mm:ss.fff}  {s}");
            while (Items.Count > 400) Items.Dequeue();
        }
    }
    public static string[] Snapshot()
    {
        // Returns a copy in oldest-first order, so later Adds do not change what the caller holds.
        lock (Items) return Items.ToArray();
    }
}

static class Log
{
    /// <summary>
    /// A null exception is ignored, and any failure to write the log is swallowed, so reporting an
    /// error cannot throw back into the caller.
    /// </summary>
    public static void Error(Exception ex)
    {
        if (ex == null) return;
        try
        {
            // Each entry is a local timestamp, the exception's full ToString text, and a blank
            // line.
            File.AppendAllText(Path.Combine(AppPaths.Dir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\r\n\r\n");
        }
        catch { }
    }
}

/// <summary>
/// Colour and four effect levels for one drawn surface; Normalize keeps each level within 0..100.
/// </summary>
sealed class SurfaceTheme
{
    public string ColorHex { get; set; } = "#14161A";
    public int Opacity { get; set; }
    public int Gloss { get; set; }
    public int Grain { get; set; }
    public int Blur { get; set; }

    /// <summary>
    /// A shallow copy is enough here because every member is an int or a string.
    /// </summary>
    public SurfaceTheme Clone() => (SurfaceTheme)MemberwiseClone();
    public void Normalize()
    {
        Opacity = Math.Clamp(Opacity, 0, 100);
        Gloss = Math.Clamp(Gloss, 0, 100);
        Grain = Math.Clamp(Grain, 0, 100);
        Blur = Math.Clamp(Blur, 0, 100);
        // An unparseable colour falls back to the default dark hex, and uppercasing keeps stored
        // values uniform, e.g. "#e6edf5" is stored as "#E6EDF5".
        if (!ThemePalette.TryParseHex(ColorHex, out _)) ColorHex = "#14161A";
        ColorHex = ColorHex.ToUpperInvariant();
    }
}

sealed class ThemeSettings
{
    public SurfaceTheme Border { get; set; } = new();
    public SurfaceTheme Slots { get; set; } = new();

    /// <summary>
    /// Builds new objects on each call, so callers such as Normalize and Load can take parts of the
    /// result and change them.
    /// </summary>
    public static ThemeSettings Default() => new()
    {
        Border = new SurfaceTheme { ColorHex = "#14161A", Opacity = 65, Gloss = 35, Grain = 15, Blur = 0 },
        Slots = new SurfaceTheme { ColorHex = "#E6EDF5", Opacity = 70, Gloss = 35, Grain = 0, Blur = 0 },
    };

    public void Normalize()
    {
        // A file with "Border": null deserializes to null; the surface is refilled from the
        // defaults before Normalize dereferences it.
        Border ??= Default().Border;
        Slots ??= Default().Slots;
        Border.Normalize();
        Slots.Normalize();
    }
}

/// <summary>
/// Root of everything persisted in settings.json; property names are the JSON keys, and the
/// JsonIgnore conditions keep legacy keys out of newly written files once they are cleared.
/// </summary>
sealed class Settings
{
    public const string DefaultBoxName = "BentoBox";
    public const int MaxBoxName = 60;

    // Migration level, recorded in the file. Bumped when run-one-time cleanup
    // of settings written by earlier builds is added; untouched older defaults
    // are moved to the current ones once.
    public const int CurrentThemeDefaults = 4;

    // Earlier default Slots opacity, moved to the current default once.
    const int PreviousSlotsOpacity = 50;

    /// <summary>
    /// Open workstations; EnsureWorkstations keeps their OrderIndex values dense from 0 and in list
    /// order.
    /// </summary>
    public List<WorkstationState> Workstations { get; set; } = new();
    // Kept so settings files from the single-box layout still load.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int X { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Y { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Width { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Height { get; set; }
    public bool AlwaysOnTop { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? BoxName { get; set; }

    /// <summary>
    /// Line breaks and tabs become spaces, the result is trimmed, then it is cut to 60 characters
    /// and trimmed again; an empty result becomes the default. Example: "  My\nBox " gives "My
    /// Box", and "   " gives "BentoBox".
    /// </summary>
    public static string CleanBoxName(string? name)
    {
        string n = (name ?? "")
            .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        if (n.Length > MaxBoxName) n = n[..MaxBoxName].TrimEnd();
        return n.Length == 0 ? DefaultBoxName : n;
    }
    public bool HideTitleBars { get; set; } = true;
    // Not user-set: records which one-time default migrations have run.
    public int CornerDefaultsVersion { get; set; }
    public bool RollUp { get; set; }
    public bool WebFullScreenMonitor { get; set; }
    public bool SnapToEdges { get; set; }
    public bool FrameBlur { get; set; } = true;
    public int WebDefaultsVersion { get; set; }
    public string? LastWebUrl { get; set; }
    /// <summary>
    /// Not persisted; a blank LastWebUrl falls back to DefaultWebUrl, otherwise the trimmed URL is
    /// used.
    /// </summary>
    [JsonIgnore] public string WebPagePrefill =>
        string.IsNullOrWhiteSpace(LastWebUrl) ? DefaultWebUrl : LastWebUrl.Trim();
    public bool SnipSwap { get; set; } = true;
    public ThemeSettings Theme { get; set; } = ThemeSettings.Default();
    /// <summary>
    /// A new Settings object starts at the current level, so fresh installs skip theme migration;
    /// Load reads this key from the raw JSON, so a file without it counts as level 0.
    /// </summary>
    public int ThemeDefaultsVersion { get; set; } = CurrentThemeDefaults;
    // Legacy single-box layout: read from old files, never written again.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LayoutState? Layout { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? SplitX { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? SplitY { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int PreGrowWidth { get; set; }
    public bool ShowWelcomeGuide { get; set; } = true;
    public bool CurvedInnerOverlay { get; set; } = true;
    public bool RoundedCorners { get; set; } = true;
    public List<string> SmartLoadingOff { get; set; } = new();
    public bool ShowMediaControls { get; set; } = true;
    public bool MediaHotkeys { get; set; } = true;
    public bool ExplorerNewEntry { get; set; } = true;
    public bool RelaunchApps { get; set; } = true;
    public bool FocusHighlight { get; set; } = true;
    // Grid layouts are gone; kept readable so old files still load.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? WebUrls { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double[]? WebZoom { get; set; }
    /// <summary>
    /// An index past either array, or a blank URL, gives a null URL; a zoom is used only when it is
    /// positive. Example: WebZoom [0, 1.25] gives 1.0 for page 0 and 1.25 for page 1.
    /// </summary>
    public (string? Url, double Zoom) LegacyWeb(int i)
    {
        string? u = WebUrls != null && i < WebUrls.Length ? WebUrls[i] : null;
        double z = WebZoom != null && i < WebZoom.Length && WebZoom[i] > 0 ? WebZoom[i] : 1.0;
        return (string.IsNullOrWhiteSpace(u) ? null : u, z);
    }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int PreGrowHeight { get; set; }
    // Gap between windows, and remembered per-site content zoom
    // (lowercased host -> multiplier).
    public int GapPx { get; set; } = 12;
    public Dictionary<string, double> SiteZoom { get; set; } = new();
    public string SearchEngine { get; set; } = "google";
    public bool AdBlock { get; set; } = true;
    public List<ExtensionEntry> Extensions { get; set; } = new();
    public List<WorkstationState> SavedFileWorkstations { get; set; } = new();
    public HotkeySettings Hotkeys { get; set; } = HotkeySettings.Default();
    public List<string> FavoriteIntegrations { get; set; } = new();
    public bool ContentOnlyForBrowsers { get; set; } = true;
    /// <summary>
    /// NormalizeQol accepts "tab", "auto", "same" or "browser" and resets anything else to "tab".
    /// </summary>
    public string WebPopups { get; set; } = "tab";
    public string BrowserDock { get; set; } = "convert";
    public Dictionary<string, bool> AppContentOnly { get; set; } = new();
    public Dictionary<string, int> AppCropTop { get; set; } = new();

    // PathOverride redirects the settings file; null means the real settings.json.
    internal static string? PathOverride { get; set; }
    /// <summary>
    /// Tests or alternate runs can point this elsewhere; otherwise the file sits in the app
    /// directory.
    /// </summary>
    static string FilePath =>
        PathOverride ?? Path.Combine(AppPaths.Dir, "settings.json");

    /// <summary>
    /// Returns true when anything was altered, so Load knows to rewrite the file. It drops null
    /// entries, creates workstation 0 from the legacy fields when the list is empty, clears those
    /// fields, fixes names, and then renumbers and re-ids the list in order.
    /// </summary>
    public bool EnsureWorkstations()
    {
        bool changed = false;
        Workstations ??= new List<WorkstationState>();
        // A JSON array such as [null] deserializes to null entries, and later steps dereference
        // every item.
        Workstations.RemoveAll(w => w == null);
        if (Workstations.Count == 0)
        {
            // Built from BoxName, the saved Layout or one rebuilt from WebUrls, and the pre-grow
            // size; with none of these it is an empty workstation named "BentoBox".
            var first = new WorkstationState
            {
                OrderIndex = 0,
                Name = CleanBoxName(BoxName),
                Layout = Layout ?? LegacyLayout(),
                PreGrowWidth = PreGrowWidth,
                PreGrowHeight = PreGrowHeight,
            };
            Workstations.Add(first);
            Trail.Add($"settings: single box \"{first.Name}\" became workstation 0 ({first.Id})");
            changed = true;
        }
        // Clearing the legacy fields makes them drop out of the next save through their
        // WhenWriting conditions, so this block fires only once per file. When workstations
        // already exist, these values are discarded rather than folded in.
        if (BoxName != null || Layout != null || WebUrls != null || WebZoom != null ||
            SplitX != null || SplitY != null || PreGrowWidth != 0 || PreGrowHeight != 0 ||
            X != 0 || Y != 0 || Width != 0 || Height != 0)
        {
            BoxName = null;
            Layout = null;
            WebUrls = null;
            WebZoom = null;
            SplitX = null;
            SplitY = null;
            PreGrowWidth = PreGrowHeight = X = Y = Width = Height = 0;
            changed = true;
        }
        foreach (var workstation in Workstations)
        {
            string migrated = LaunchRules.FixAutoName(workstation.Name);
            if (migrated != workstation.Name) { workstation.Name = migrated; changed = true; }
        }
        var seen = new HashSet<string>();
        // OrderBy is stable, so ties keep their list order before renumbering; OrderIndex values
        // 3, 3, 7 become 0, 1, 2.
        var ordered = Workstations.OrderBy(w => w.OrderIndex).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            WorkstationState w = ordered[i];
            // A blank id, or one already seen earlier in the order, is replaced with a new
            // 32-digit GUID; the first holder of a duplicated id keeps it.
            if (string.IsNullOrWhiteSpace(w.Id) || !seen.Add(w.Id))
            {
                w.Id = Guid.NewGuid().ToString("N");
                seen.Add(w.Id);
                changed = true;
            }
            if (w.OrderIndex != i) { w.OrderIndex = i; changed = true; }
            string name = CleanBoxName(w.Name);
            if (name != w.Name) { w.Name = name; changed = true; }
        }
        // The list is replaced, and counted as a change, only when sorting actually moved
        // something.
        if (!ordered.SequenceEqual(Workstations)) { Workstations = ordered; changed = true; }
        return changed;
    }

    LayoutState? LegacyLayout()
    {
        // With no non-blank page URL there is nothing to rebuild, and the workstation starts
        // without a layout.
        if (WebUrls == null || !WebUrls.Any(u => !string.IsNullOrWhiteSpace(u))) return null;

        // Old pages 0..2 map onto the original three-pane layout: page 0 beside
        // a vertical split of pages 1 and 2 (ratios default to 0.6 and 0.5).
        LayoutState Leaf(int i)
        {
            // A page with no URL still becomes a leaf, just one with no tabs; BoxId i+1 numbers
            // the leaves 1..3, which is why NextId is 4.
            var (url, zoom) = LegacyWeb(i);
            return new LayoutState
            {
                BoxId = i + 1,
                Tabs = url == null ? new() : new() { new TabState { Url = url, Zoom = zoom } },
            };
        }
        return new LayoutState
        {
            Split = "h", Ratio = SplitX ?? 0.6,
            First = Leaf(0),
            Second = new LayoutState
            {
                Split = "v", Ratio = SplitY ?? 0.5,
                First = Leaf(1), Second = Leaf(2),
            },
            NextId = 4,
        };
    }

    /// <summary>
    /// The check ignores case. If "BentoBox" is free it is returned; otherwise numbering starts at
    /// the larger of 2 and Count+1. Example: names {"BentoBox", "bentobox 3"} with Count 2 start at
    /// 3, which is taken, so the result is "BentoBox 4".
    /// </summary>
    public string NextWorkstationName()
    {
        var names = new HashSet<string>(Workstations.Select(w => w.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(DefaultBoxName)) return DefaultBoxName;
        int n = Math.Max(2, Workstations.Count + 1);
        while (names.Contains($"{DefaultBoxName} {n}")) n++;
        return $"{DefaultBoxName} {n}";
    }

    /// <summary>
    /// Appends at the end with OrderIndex equal to the old Count, which keeps the numbering dense.
    /// </summary>
    public WorkstationState AddWorkstation()
    {
        var w = new WorkstationState
        {
            OrderIndex = Workstations.Count,
            Name = NextWorkstationName(),
        };
        Workstations.Add(w);
        return w;
    }

    /// <summary>
    /// Removes an open workstation. If it is backed by a file, it is remembered in
    /// SavedFileWorkstations so Reopen can restore it; any earlier entry with the same id is
    /// replaced. The list is capped at 50 by dropping from the front, which holds the oldest.
    /// Workstations without a file are simply gone. Returns false for an unknown id.
    /// </summary>
    public bool ForgetWorkstation(string id)
    {
        var workstation = Workstations.FirstOrDefault(w => w.Id == id);
        if (workstation == null) return false;
        RemoveWorkstation(id);
        if (!string.IsNullOrWhiteSpace(workstation.FilePath))
        {
            SavedFileWorkstations ??= new();
            SavedFileWorkstations.RemoveAll(w => w == null || w.Id == id);
            SavedFileWorkstations.Add(workstation);
            while (SavedFileWorkstations.Count > MaxSavedFileWorkstations)
                SavedFileWorkstations.RemoveAt(0);
        }
        return true;
    }

    /// <summary>
    /// Open workstations come first, then saved ones; null entries are skipped.
    /// </summary>
    public IEnumerable<BentoFile.Known> KnownWorkstations()
    {
        foreach (var w in Workstations.Concat(SavedFileWorkstations ?? new()))
        {
            if (w != null) yield return new BentoFile.Known(w.Id, w.FilePath);
        }
    }

    /// <summary>
    /// An already-open id is returned unchanged. A saved one is moved back to the end of the open
    /// list; an unknown id gives null.
    /// </summary>
    public WorkstationState? Reopen(string id)
    {
        var open = Workstations.FirstOrDefault(w => w.Id == id);
        if (open != null) return open;
        var saved = SavedFileWorkstations?.FirstOrDefault(w => w?.Id == id);
        if (saved == null) return null;
        SavedFileWorkstations!.Remove(saved);
        saved.OrderIndex = Workstations.Count;
        Workstations.Add(saved);
        return saved;
    }

    /// <summary>
    /// EnsureWorkstations creates workstation 0 named "BentoBox" with no layout. Stamping both
    /// versions current keeps NormalizeQol's one-time moves from running on a fresh install.
    /// </summary>
    public static Settings CreateDefault()
    {
        var settings = new Settings();
        settings.EnsureWorkstations();
        settings.WebDefaultsVersion = CurrentWebDefaults;
        settings.CornerDefaultsVersion = CurrentCornerDefaults;
        return settings;
    }

    // Clamp everything a tampered file could push to extremes. Every ingress
    // (load, future import) should funnel through this.
    public void NormalizeQol()
    {
        // GapPx, SiteZoom, SearchEngine and SmartLoadingOff are passed through their own rules'
        // clamp and normalize helpers.
        GapPx = GapRules.Clamp(GapPx);
        var dict = new Dictionary<string, double>();
        foreach (var (k, v) in SiteZoom ?? new())
        {
            // Drops blank keys, keys longer than 253 characters, and non-finite or non-positive
            // zooms. Checking the 500-entry cap against the kept entries means values dropped as
            // 1.0 do not count toward it.
            if (string.IsNullOrWhiteSpace(k) || k.Length > 253 || !double.IsFinite(v) || v <= 0)
                continue;
            if (dict.Count >= 500) break;                    // one-off sites pile up otherwise
            // A zoom within 0.001 of 1.0 is the default and is not stored. Keys are trimmed and
            // lowercased, so "Example.com" and "example.com" collapse into one entry and the later
            // one wins.
            if (Math.Abs(v - 1.0) > 0.001)
                dict[k.Trim().ToLowerInvariant()] = BentoBox.SiteZoom.Clamp(v);
        }
        SiteZoom = dict;
        SearchEngine = SearchEngines.Normalize(SearchEngine);
        SmartLoadingOff = SmartLoading.Normalize(SmartLoadingOff);
        // Dedup on the normalised path (case-insensitive): a hand-edited file
        // with the same folder twice would otherwise load twice.
        Extensions = (Extensions ?? new()).Where(e => e != null && !string.IsNullOrWhiteSpace(e.Path))
            .GroupBy(e => e.Path.Trim().TrimEnd('\\', '/').ToLowerInvariant())
            .Select(g => g.First()).ToList();

        // Staged defaults: existing installs are one-time moved to the values below.
        if (WebDefaultsVersion < CurrentWebDefaults)
        {
            // Moves a stored "auto" to "tab" only once; after the version is stamped, a user who
            // picks "auto" again keeps it.
            if (WebPopups == "auto") WebPopups = "tab";
            WebDefaultsVersion = CurrentWebDefaults;
        }
        if (CornerDefaultsVersion < CurrentCornerDefaults)
        {
            // Forces the curved overlay back on once for existing installs, then leaves the user's
            // choice alone.
            CurvedInnerOverlay = true;
            CornerDefaultsVersion = CurrentCornerDefaults;
        }
        // Runs on every call, unlike the staged moves above, so any unknown value from a
        // hand-edited file ends up as "tab".
        if (WebPopups is not ("tab" or "auto" or "same" or "browser")) WebPopups = "tab";
    }

    /// <summary>
    /// Copies the current file beside itself as the single reset backup, overwriting any earlier
    /// backup. A failed copy is logged and the reset still goes ahead, writing and returning fresh
    /// defaults.
    /// </summary>
    public static Settings ResetFile()
    {
        string path = FilePath;
        try
        {
            if (File.Exists(path))
                File.Copy(path, Path.Combine(Path.GetDirectoryName(path)!, ResetBackupName), true);
        }
        catch (Exception ex) { Log.Error(ex); }
        Settings fresh = CreateDefault();
        fresh.Save();
        return fresh;
    }
    /// <summary>
    /// Copies every public readable and writable instance property by reflection; computed
    /// WebPagePrefill and static PathOverride are skipped. Lists, dictionaries and Theme are shared
    /// with src, not duplicated.
    /// </summary>
    public void CopyFrom(Settings src)
    {
        foreach (var p in typeof(Settings).GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                p.SetValue(this, p.GetValue(src));
        }
    }
    // One-step safety backup for reset.
    public const string ResetBackupName = "settings.reset-backup.json";
    public const string DefaultWebUrl = "https://www.google.com";
    public const int CurrentWebDefaults = 1;
    public const int CurrentCornerDefaults = 1;
    public const int MaxSavedFileWorkstations = 50;

    /// <summary>
    /// Remaining workstations are renumbered in list order, so OrderIndex stays dense after a
    /// removal.
    /// </summary>
    public bool RemoveWorkstation(string id)
    {
        int removed = Workstations.RemoveAll(w => w.Id == id);
        for (int i = 0; i < Workstations.Count; i++) Workstations[i].OrderIndex = i;
        return removed > 0;
    }

    /// <summary>
    /// A missing file, or any exception while reading or migrating, leads to defaults; the error is
    /// logged and the defaults are not saved here.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string raw = File.ReadAllText(FilePath);
                // A file holding just the JSON literal null deserializes to null and is treated as
                // empty settings.
                var s = JsonSerializer.Deserialize<Settings>(raw) ?? new Settings();
                // A file without a Theme object gets the defaults, carrying over
                // the frame-blur switch.
                bool hasTheme = false;
                // The raw JSON is parsed again because the property initializer fills Theme with
                // the defaults, so the deserialized object cannot tell whether the file had a
                // Theme object.
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(raw);
                    JsonElement root = doc.RootElement;
                    hasTheme = root.TryGetProperty("Theme", out var themeValue) &&
                        themeValue.ValueKind == JsonValueKind.Object;
                }
                catch { }
                if (!hasTheme || s.Theme == null)
                {
                    s.Theme = ThemeSettings.Default();
                    if (!s.FrameBlur) s.Theme.Border.Blur = 0;
                }

                // One-time value migration. Only a value still equal to an
                // earlier default is known to be untouched. v2: the 18% border
                // shipped before Border opacity existed. v3: border blur was
                // added at 30. v4: Slots went from 50% to 70%.
                int themeVersion = 0;
                // The version is read from the raw JSON for the same reason: the initializer would
                // report the current level for a file that lacks the key. A missing key, or a
                // number that does not fit an Int32, leaves it at 0.
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(raw);
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("ThemeDefaultsVersion", out JsonElement tv) &&
                        tv.ValueKind == JsonValueKind.Number) themeVersion = tv.GetInt32();
                }
                catch { }
                bool themeMigrated = false;
                // Each step changes a value only if it still equals an old default exactly, so
                // values the user chose survive. A v1 file with the border at #14161A/18 gets
                // opacity 65, and slots at #14161A/0 become #E6EDF5/70.
                if (themeVersion < CurrentThemeDefaults)
                {
                    if (hasTheme && themeVersion < 2)
                    {
                        SurfaceTheme border = s.Theme.Border;
                        SurfaceTheme slots = s.Theme.Slots;
                        if (border != null && SameHex(border.ColorHex, "#14161A") && border.Opacity == 18)
                        {
                            border.Opacity = ThemeSettings.Default().Border.Opacity;
                            themeMigrated = true;
                        }
                        if (slots != null && SameHex(slots.ColorHex, "#14161A") && slots.Opacity == 0)
                        {
                            SurfaceTheme def = ThemeSettings.Default().Slots;
                            slots.ColorHex = def.ColorHex;
                            slots.Opacity = def.Opacity;
                            themeMigrated = true;
                        }
                    }
                    // Level 3 turns a border blur of exactly 30 back to 0.
                    if (hasTheme && themeVersion < 3)
                    {
                        SurfaceTheme border = s.Theme.Border;
                        if (border != null && border.Blur == 30)
                        {
                            border.Blur = 0;
                            themeMigrated = true;
                        }
                    }
                    // Level 4 raises slots still at #E6EDF5 and 50% to the current 70%.
                    if (hasTheme && themeVersion < CurrentThemeDefaults)
                    {
                        SurfaceTheme slots = s.Theme.Slots;
                        if (slots != null && SameHex(slots.ColorHex, "#E6EDF5") &&
                            slots.Opacity == PreviousSlotsOpacity)
                        {
                            slots.Opacity = ThemeSettings.Default().Slots.Opacity;
                            themeMigrated = true;
                        }
                    }
                    Trail.Add($"settings: theme defaults v{themeVersion} -> v{CurrentThemeDefaults}" +
                        (themeMigrated ? " (moved untouched older defaults to the current ones)" : ""));
                    // The level is stamped even when nothing matched, and the save below persists
                    // it, so these checks run once per file.
                    s.ThemeDefaultsVersion = CurrentThemeDefaults;
                }
                // Normalizing after migration means clamping cannot disturb the exact-match checks
                // above.
                s.Theme.Normalize();
                bool workstationsChanged = s.EnsureWorkstations();
                // Saved workstations without an id are dropped, because Reopen and
                // ForgetWorkstation find entries by id.
                s.SavedFileWorkstations = (s.SavedFileWorkstations ?? new())
                    .Where(w => w != null && !string.IsNullOrWhiteSpace(w.Id)).ToList();
                s.Hotkeys ??= HotkeySettings.Default();
                bool hotkeysChanged = s.Hotkeys.Normalize();
                // A remembered URL over 2048 characters is discarded, and WebPagePrefill then
                // offers the default page.
                if (!string.IsNullOrWhiteSpace(s.LastWebUrl) && s.LastWebUrl.Length > 2048)
                    s.LastWebUrl = null;
                s.NormalizeQol();
                // Changes made only by NormalizeQol, or by the favourites cleanup below, reach the
                // file at the next save.
                if (themeVersion < CurrentThemeDefaults || workstationsChanged || hotkeysChanged) s.Save();
                s.FavoriteIntegrations = (s.FavoriteIntegrations ?? new()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                return s;
            }
        }
        catch (Exception ex) { Log.Error(ex); }
        return CreateDefault();
    }
    /// <summary>
    /// Trims, strips leading '#' and ignores case, so "14161a" matches "#14161A"; a null value
    /// compares as empty.
    /// </summary>
    static bool SameHex(string a, string b) =>
        string.Equals((a ?? "").Trim().TrimStart('#'), b.TrimStart('#'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes indented JSON to a .tmp file and then moves it over the target, so a crash mid-write
    /// leaves the old file intact. On failure the error is logged and the temp file is removed.
    /// </summary>
    public void Save()
    {
        string path = FilePath;
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Log.Error(ex); try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}

// Hands a launch request from a second instance to the running one: a
// message-only window with a well-known caption receives it via WM_COPYDATA.
sealed class IpcWindow : System.Windows.Forms.NativeWindow, IDisposable
{
    /// <summary>
    /// A parent of -3 is HWND_MESSAGE, which makes this a message-only window; Forward searches
    /// that same parent by caption.
    /// </summary>
    private static readonly IntPtr HWND_MESSAGE = new(-3);
    private const int WM_COPYDATA = 0x4A;
    private readonly Action<BentoFile.LaunchRequest> _received;

    public IpcWindow(Action<BentoFile.LaunchRequest> received)
    {
        _received = received;
        // The handle is created in the constructor, so the window can be found as soon as the
        // object exists; its messages arrive on the creating thread.
        CreateHandle(new System.Windows.Forms.CreateParams
        {
            Caption = BentoFile.IpcWindowTitle,
            Parent = HWND_MESSAGE,
        });
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        if (m.Msg == WM_COPYDATA)
        {
            string? payload = null;
            try
            {
                var cds = Marshal.PtrToStructure<SingleInstance.COPYDATASTRUCT>(m.LParam);
                // Accepts only a matching tag, a non-zero length under 64 KB and a non-null
                // pointer. cbData counts bytes and the text is UTF-16, hence /2. Otherwise the
                // payload stays null and is passed to DecodeLaunch as null.
                if (cds.dwData == SingleInstance.Magic && cds.cbData > 0 && cds.cbData < 64 * 1024 && cds.lpData != IntPtr.Zero)
                    payload = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
            }
            catch (Exception ex) { Log.Error(ex); }
            // A non-zero result is what Forward checks to report success.
            m.Result = new IntPtr(1);
            // Acknowledge first, then act later on the message loop, so the
            // sender is never kept waiting on our handling.
            var req = BentoFile.DecodeLaunch(payload);
            var sync = SynchronizationContext.Current;
            // Without a synchronization context, the callback runs inline while the message is
            // still being handled.
            if (sync != null) sync.Post(_ => _received(req), null); else _received(req);
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Once the handle is destroyed, later Forward calls from other processes cannot find this
        // window.
        DestroyHandle();
    }
}

/// <summary>
/// Sending side of the launch handoff, run by a second process.
/// </summary>
static class SingleInstance
{
    /// <summary>
    /// Tag placed in dwData; IpcWindow ignores WM_COPYDATA carrying any other value.
    /// </summary>
    public static readonly IntPtr Magic = new(0x42454E54);

    /// <summary>
    /// Sequential layout matching the Win32 COPYDATASTRUCT: a pointer-sized tag, a byte count and a
    /// data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string? cls, string title);
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr h, int msg, IntPtr w, ref COPYDATASTRUCT l, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    // The window we're about to focus is owned by a process that didn't just
    // get foreground rights. The sender does this on the receiver's behalf.
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint pid);

    /// <summary>
    /// Returns true only when the receiver answered with a non-zero result; gives up with false
    /// after 200 attempts spaced 100 ms apart.
    /// </summary>
    public static bool Forward(BentoFile.LaunchRequest request)
    {
        string payload = BentoFile.EncodeLaunch(request);
        // Retry while the first instance is still coming up.
        for (int attempt = 0; attempt < 200; attempt++) // ~20s
        {
            // Looks only among message-only windows, matched by the shared caption.
            IntPtr h = FindWindowEx(new IntPtr(-3), IntPtr.Zero, null, BentoFile.IpcWindowTitle);
            if (h != IntPtr.Zero)
            {
                // Without this, SetForegroundWindow on the receiving side is
                // silently denied (foreground locking).
                if (GetWindowThreadProcessId(h, out uint pid) != 0) AllowSetForegroundWindow(pid);
                // The string is copied to unmanaged memory that stays valid for the synchronous
                // send and is freed afterwards. cbData is characters times two, without the
                // terminating null, which matches the receiver's /2.
                IntPtr buf = Marshal.StringToHGlobalUni(payload);
                try
                {
                    var cds = new COPYDATASTRUCT { dwData = Magic, cbData = payload.Length * 2, lpData = buf };
                    // SMTO_ABORTIFHUNG with a 5 s timeout: a busy but responsive
                    // receiver still gets the request.
                    if (SendMessageTimeout(h, 0x4A, IntPtr.Zero, ref cds, 0x2, 5000u, out IntPtr res) != IntPtr.Zero &&
                        res != IntPtr.Zero) return true;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            // The wait also follows a failed or timed-out send, so that case is retried too.
            Thread.Sleep(100);
        }
        return false;
    }
}

/// <summary>
/// State of one tab in a box: a docked window, a web page, an asleep URL or a pending launch.
/// </summary>
sealed class BoxTab
{
    public DockedWindow? Docked;     // null for web pages
    public WebSlot? Web;             // null for docked apps
    public string? SavedUrl;         // only for a web tab that's still asleep
    // An app waiting on its launch and window recovery, before a Docked
    // exists. Gives the tab a placeholder, its name, and a "Relaunch".
    public PendingApp? Pending;

    // Launch target of a docked app, kept so it can be saved and relaunched.
    public string? AppExe;
    public string? AppArgs;
    public bool AppInfoRead;
    // A URL adopted from Chrome, kept so the same Chrome tab never converts twice.
    public string? ChromeUrl;
    // The tab that spawned this one (target=_blank / window.open).
    public BoxTab? Opener;

    /// <summary>
    /// Checks Web first, then Docked, then Pending. A muted page with a blank title shows "🔇 " plus
    /// its URL, a failed launch shows "Relaunch: " plus its name, and a tab with none of these
    /// shows "".
    /// </summary>
    public string Title => Web != null
        ? (Web.Muted ? "🔇 " : "") + (string.IsNullOrWhiteSpace(Web.Title) ? Web.Url : Web.Title)
        : Docked != null ? (string.IsNullOrWhiteSpace(Docked.Title) ? "(untitled window)" : Docked.Title)
        : Pending != null ? (Pending.Failed ? "Relaunch: " : "Starting: ") + Pending.Name
        : "";
    /// <summary>
    /// Starts at 1.0, meaning no zoom.
    /// </summary>
    public double WebZoom = 1.0;              // separate-browser content zoom
}
