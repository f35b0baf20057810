using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BentoBox;

// A saved box (.bento): an ordinary JSON file that NAMES a workstation. No box data lives in
// it, so a box is only ever a pointer.
static class BentoFile
{
    public const string Extension = ".bento";
    public const int FormatVersion = 1;

    // A zero-byte .bento created at most this many seconds ago is a fresh New-menu file
    // (see IsStrayNewFile).
    public const int StraySeconds = 15;

    // Single-instance pipe: a second launch with a .bento argument hands its path to the
    // running instance instead of opening a second workstation.
    public const string IpcWindowTitle = "BentoBox.IPC.v1";
    public const string ActivateMessage = "activate";

    // A `new` launch hands this to the running instance, which adds a workstation instead of
    // quitting as "already open".
    public const string NewMessage = "new";

    // The ProgID the .bento extension points at.
    public const string ProgId = "BentoBox.Workstation";

    // The file's type name, and the older name earlier versions wrote.
    public const string TypeName = "BentoBox";
    public const string MenuName = "BentoBox";
    public const string LegacyTypeName = "BentoBox Workstation";
    public const string ClassesRoot = @"Software\Classes";

    // The `.bento` → workstation association.
    //   .bento\@                    = ProgId
    //   .bento\ShellNew\Command     = exe --new            (Explorer ▸ New)
    //   ProgID\@, FriendlyTypeName  = TypeName
    //   ProgID\<ExeMarker>          = exePath
    //   ProgID\DefaultIcon          = exe,0
    //   ProgID\shell\open\command   = exe "%1"
    //   Directory\Background\shell\BentoBox
    //    MUIVerb/Icon/command       = exe --new            (right-click empty space in a folder)
    public sealed record RegValue(string SubKey, string Name, string Value);
    public const string ExeMarker = "BentoBoxExe"; // ProgID marker naming the registering exe
    public const string BackgroundVerbKey = @"Software\Classes\Directory\Background\shell\BentoBox";
    public const string BackgroundVerbText = "Open BentoBox";
    public const string NewSwitch = "--new";
    public const string StaleNestedKey = @"Software\Classes\.bento\BentoBox.Workstation";
    public const string NewMenuCacheKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Discardable\PostSetup\ShellNew";

    // The keys the association owns: key, value name, and the values it may hold there.
    public static readonly (string Key, string ValueName, string[] OurValues)[] OwnedTrees =
    [
        // The extension association.
        ($@"{ClassesRoot}\{Extension}", "", [ProgId]),
        // The type: current and legacy type names.
        ($@"{ClassesRoot}\{ProgId}", "", [TypeName, LegacyTypeName]),
        ($@"{ClassesRoot}\Directory\Background\shell\{MenuName}", "MUIVerb", [BackgroundVerbText]),
    ];

    // Values earlier versions wrote; registration is complete only once all of them are gone.
    public static readonly (string SubKey, string Name)[] StaleValues =
    [
        ($@"{ClassesRoot}\{Extension}\ShellNew", "ItemName"),
        ($@"{ClassesRoot}\{Extension}\ShellNew", "NullFile"),
        ($@"{ClassesRoot}\{Extension}\ShellNew", "FileName"),
        ($@"{ClassesRoot}\{Extension}\ShellNew", "Data"),
        // The same under the older nested ProgID key.
        ($@"{StaleNestedKey}\ShellNew", "ItemName"),
        ($@"{StaleNestedKey}\ShellNew", "NullFile"),
        ($@"{StaleNestedKey}\ShellNew", "Command"),
    ];

    // Smallest window size at 96 DPI.
    public static readonly Size MinWindow96 = new(380, 260);

    /// <summary>
    /// Empty is a blank file, Linked a valid pointer with an id, Unrecognized JSON that is not this
    /// format, and Unreadable content that could not be read (null).
    /// </summary>
    public enum Kind { Empty, Linked, Unrecognized, Unreadable }

    // id is the NORMALIZED linked pointer (null unless Kind == Linked); name is trimmed.
    public sealed record Info(Kind Kind, string? Id, string? Name);

    // A registered workstation as Resolve sees it.
    public sealed record Known(string Id, string FilePath);

    public static Info Parse(string? content)
    {
        if (content is null) return new(Kind.Unreadable, null, null);
        // Trim does not remove a byte-order mark, so it is stripped separately and a file saved
        // with a BOM still parses. Blank or whitespace-only content is Empty, not Unrecognized.
        var t = content.Trim().TrimStart('\uFEFF');
        if (t.Length == 0) return new(Kind.Empty, null, null);
        try
        {
            if (JsonNode.Parse(t) is not JsonObject o) return new(Kind.Unrecognized, null, null);
            // The version must be a JSON integer of 1 or more. A string "1", 0 or a missing key is
            // Unrecognized, while higher versions are still accepted.
            if (o["bentobox"] is not JsonValue v || !v.TryGetValue<int>(out int n) || n < 1)
                return new(Kind.Unrecognized, null, null);
            // Only a GUID string counts as an id. Any other value leaves id null, and the file is
            // then Unrecognized.
            string? id = o["id"] is JsonValue iv && iv.TryGetValue<string>(out string? ids) ? NormalizeId(ids) : null;
            // A whitespace-only name is stored as null, so ShouldWrite sees it as differing from
            // any real name.
            string? name = o["name"] is JsonValue nv && nv.TryGetValue<string>(out string? ns) && !string.IsNullOrWhiteSpace(ns) ? ns.Trim() : null;
            return new(id is null ? Kind.Unrecognized : Kind.Linked, id, name);
        }
        catch (JsonException) { return new(Kind.Unrecognized, null, null); }
    }

    /// <summary>
    /// Braced, hyphenated or padded GUIDs all map to one form, e.g. "
    /// 6F9619FF-8B86-D011-B42D-00C04FC964FF " → "6f9619ff8b86d011b42d00c04fc964ff". Non-GUIDs give
    /// null.
    /// </summary>
    public static string? NormalizeId(string? id) =>
        Guid.TryParse(id?.Trim(), out var g) ? g.ToString("N") : null;

    /// <summary>
    /// A non-GUID id is written as given. Parse reads such a file back as Unrecognized.
    /// </summary>
    public static string Serialize(string id, string name) => JsonSerializer.Serialize(new
    {
        bentobox = FormatVersion,
        id = NormalizeId(id) ?? id,
        name,
    });

    // "New Note.bento" → "New Note". Backslashes are normalized and trailing separators
    // trimmed first; the last segment is re-parsed below regardless, so '/' is never a name
    // character here and the method stays total on any string.
    public static string NameFromPath(string path)
    {
        string raw;
        try
        {
            raw = Path.GetFileNameWithoutExtension((path ?? "")
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar));
        }
        catch (ArgumentException) { raw = ""; } // total on any string: a bogus last chunk just yields an empty name
        int sep = Math.Max(raw.LastIndexOf('\\'), raw.LastIndexOf('/'));
        if (sep >= 0) raw = raw[(sep + 1)..];
        return Settings.CleanBoxName(raw);
    }

    // ── the shell integration ──
    public static bool IsBentoPath(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s.Trim().Trim('"').EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    // Same .bento path? Case-insensitive, quotes stripped, '/' read as '\', trailing
    // separators ignored.
    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null && string.Equals(NormPath(a), NormPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// " \"C:/Boxes/x.bento\" " becomes "C:\Boxes\x.bento".
    /// </summary>
    static string NormPath(string p) => p.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');

    // First argument that is a .bento path (double-click on a .bento). Quotes stripped.
    public static string? ParseArgs(IEnumerable<string> args)
    {
        // A null argument list is treated as empty.
        foreach (var a in args ?? [])
        {
            // Null entries fall through, because IsBentoPath rejects null.
            var t = a?.Trim().Trim('"');
            if (IsBentoPath(t)) return t;
        }
        return null;
    }

    public static bool IsNewSwitch(string? a)
    {
        var t = a?.Trim().Trim('"').ToLowerInvariant();
        // Only whole-argument matches count, case-insensitively. "--NEW" matches, "--new=1" does
        // not.
        return t is NewSwitch or "-new" or "/new";
    }

    public enum LaunchKind { Plain, New, Open }
    public sealed record LaunchRequest(LaunchKind Kind, string? Path = null)
    {
        public static readonly LaunchRequest Plain = new(LaunchKind.Plain);
        public static readonly LaunchRequest New = new(LaunchKind.New);
    }

    // `BentoBox.exe {--new|-new|/new}` → create a new workstation; a .bento argument → open it;
    // anything else is a plain launch.
    public static LaunchRequest ParseLaunch(IEnumerable<string> args)
    {
        // Listed once, because both the switch scan and ParseArgs walk the arguments.
        var list = (args ?? []).ToList();
        // The new switch wins over any .bento path, wherever it appears.
        if (list.Any(IsNewSwitch)) return LaunchRequest.New;
        var path = ParseArgs(list);
        return path is null ? LaunchRequest.Plain : new(LaunchKind.Open, path);
    }

    // A file created moments ago and still 0 bytes is a fresh New-menu file. Small clock
    // skew (up to 2 s in the future) is tolerated.
    public static bool IsStrayNewFile(long length, DateTime createdUtc, DateTime nowUtc)
    {
        // For a 0-byte file, created 10 s ago is true, 20 s ago is false, and 1 s in the future
        // (age -1 s) is true.
        var age = nowUtc - createdUtc;
        return length == 0 && age >= TimeSpan.FromSeconds(-2) && age <= TimeSpan.FromSeconds(StraySeconds);
    }

    // Which registered workstation a .bento pointer resolves to, or null when none.
    // Id is the STABLE identity: it survives the file being moved, and wins over the path.
    public static string? Resolve(Info file, string fullPath, IEnumerable<Known> known)
    {
        // Materialized once because it is searched up to twice.
        var k = known.ToList();
        if (file.Kind == Kind.Linked && file.Id is not null)
        {
            // Registry ids are normalized before comparing, since file.Id is already normalized.
            var byId = k.FirstOrDefault(w => NormalizeId(w.Id) == file.Id);
            if (byId is not null) return byId.Id; // the id is THE identity
        }
        // No id, or no registry entry for it: identity falls back to the PATH.
        var byPath = k.FirstOrDefault(w => SamePath(w.FilePath, fullPath));
        if (byPath is null) return null; // fresh template, hand copy, or hand-emptied
        if (file.Kind == Kind.Linked && file.Id is not null && NormalizeId(byPath.Id) != file.Id)
            return null; // claimed a different identity: a box of its own
        return byPath.Id; // no claim or the same one: the occupant
    }

    // A blank template gets the live workstation's pointer; a linked file is rewritten only
    // when its id or name differs; anything else is left alone.
    public static bool ShouldWrite(Info file, string workstationId, string workstationName) => file.Kind switch
    {
        Kind.Empty => true,
        Kind.Linked => file.Id != NormalizeId(workstationId) || file.Name != workstationName,
        _ => false,
    };

    // ── single-instance pipe: two launches in a row must not open two workstations ──

    public static string EncodeIpc(string? bentoPath) => bentoPath is null ? ActivateMessage : "open\n" + bentoPath;

    // A second launch hands its launch request across the pipe: `--new` becomes `new`, a
    // .bento path becomes an open message, anything else just activates.
    public static string EncodeLaunch(LaunchRequest r) =>
        (r.Kind, r.Path) switch { (LaunchKind.New, _) => NewMessage, (LaunchKind.Open, { } p) => EncodeIpc(p), _ => ActivateMessage };

    /// <summary>
    /// "new" is tested first. Anything that is neither "new" nor a valid open message, "activate"
    /// included, is a plain launch.
    /// </summary>
    public static LaunchRequest DecodeLaunch(string message) =>
        message == NewMessage ? LaunchRequest.New : DecodeIpc(message) is { } p ? new(LaunchKind.Open, p) : LaunchRequest.Plain;

    /// <summary>
    /// "open\n" is 5 characters, hence [5..]. A payload not ending in .bento yields null, e.g.
    /// "open\nC:\x.bento" → "C:\x.bento", "open\nC:\x.txt" → null.
    /// </summary>
    public static string? DecodeIpc(string? message) =>
        message is null || !message.StartsWith("open\n", StringComparison.Ordinal) ? null :
        message[5..].Trim() is { } p && IsBentoPath(p) ? p : null;

    // ── verb registration (computed from exePath, verified value-by-value) ──

    public static string NewCommand(string exePath) => $@"""{exePath}"" {NewSwitch}";

    /// <summary>
    /// RegistrationComplete compares each of these strings exactly, so changing any of them makes
    /// existing registrations read as incomplete.
    /// </summary>
    public static List<RegValue> RegistryValues(string exePath)
    {
        var baseKey = ClassesRoot + @"\" + Extension;
        var typeKey = ClassesRoot + @"\" + ProgId;
        return [
            new(@$"{baseKey}", "", ProgId),
            new(@$"{baseKey}\ShellNew", "Command", NewCommand(exePath)),
            new(@$"{typeKey}", "", "BentoBox"),
            new(@$"{typeKey}", "FriendlyTypeName", "BentoBox"),
            new(@$"{typeKey}", ExeMarker, exePath),
            new(@$"{typeKey}\DefaultIcon", "", @$"""{exePath}"",0"),
            new(@$"{typeKey}\shell", "", "open"),
            new(@$"{typeKey}\shell\open", "", "Open in BentoBox"),
            new(@$"{typeKey}\shell\open\command", "", @$"""{exePath}"" ""%1"""),
            new(BackgroundVerbKey, "MUIVerb", BackgroundVerbText),
            new(BackgroundVerbKey, "Icon", @$"""{exePath}"",0"),
            new(@$"{BackgroundVerbKey}\command", "", NewCommand(exePath)),
        ];
    }

    // Every value present with the expected data, and every stale value gone.
    public static bool RegistrationComplete(string exePath, Func<string, string, string?> read) =>
        RegistryValues(exePath).All(v => read(v.SubKey, v.Name) == v.Value) && StaleValues.All(v => read(v.SubKey, v.Name) is null);

    // Register again when enabled and something is missing or another exe registered.
    public static bool NeedsRegister(bool enabled, string? registeredExe, string? currentExe, bool allPresent) =>
        enabled && (!allPresent || !SamePath(registeredExe, currentExe));

    // ── window sizing ──

    public static Size MinWindowAt(int dpi) =>
        new(Scale(MinWindow96.Width, dpi), Scale(MinWindow96.Height, dpi));

    /// <summary>
    /// DPI below 48 is treated as 48. At 120 DPI 380 → 475 and 260 → 325; at 0 DPI 380 → 190.
    /// </summary>
    static int Scale(int v, int dpi) => (int)Math.Round(v * Math.Max(48, dpi) / 96d);

    // The minimum window size, clamped to the work area and centered in it.
    public static Rectangle NewWindowBounds(Rectangle workArea, int dpi)
    {
        var min = MinWindowAt(dpi);
        // Never larger than the work area and never below 1 pixel. At 96 DPI a 1920×1040 area
        // gives 380×260 at (770, 390).
        int w = Math.Min(min.Width, Math.Max(1, workArea.Width));
        int h = Math.Min(min.Height, Math.Max(1, workArea.Height));
        return new Rectangle(workArea.X + (workArea.Width - w) / 2, workArea.Y + (workArea.Height - h) / 2, w, h);
    }
}
