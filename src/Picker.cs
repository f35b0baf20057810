namespace BentoBox;

/// <summary>One pressable pill in a chip row: its text or glyph, an optional swatch, selection and tooltip.</summary>
sealed class Chip
{
    public string Text = "";
    public Action? Click;
    public bool KeepOpen;
    public bool Enabled = true;
    public bool Selected;
    public Color? Swatch;
    public string? Glyph;
    public string? Tip;
    public bool Bold;
    public bool Rose;

    /// <summary>
    /// Swatch, Glyph, Tip and Bold stay at their defaults unless they are set after construction.
    /// </summary>
    public Chip(string text, Action click, bool keepOpen = false, bool enabled = true, bool on = false, bool rose = false)
    {
        Text = text;
        Click = click;
        KeepOpen = keepOpen;
        Enabled = enabled;
        Selected = on;
        Rose = rose;
    }
}

/// <summary>One preset in the picker's token strip.</summary>
sealed class Tile
{
    public string Id = "";
    public string Name = "";
    public string Icon = "";      // glyph name
    /// <summary>
    /// null! only silences the nullability warning. The constructor always assigns the click it is
    /// given.
    /// </summary>
    public Action Click = null!;
    public bool SignedIn;
    public bool Favorite;
    public bool Selected;

    public Tile(string id, string name, string icon, Action click, bool signedIn = false, bool favorite = false, bool selected = false)
    {
        Id = id;
        Name = name;
        Icon = icon;
        Click = click;
        SignedIn = signedIn;
        Favorite = favorite;
        Selected = selected;
    }
}

/// <summary>One row of the menu, precomposed so the hit-region and the draw always agree.</summary>
sealed class MenuRow
{
    public RowKind Kind;
    public string Text = "";
    public string? Sub;
    public string? Key;
    public Color? Dot;
    public bool On;
    public bool Enabled = true;
    public bool Bold;
    public bool KeepOpen;
    public Action? Click;
    public List<Chip>? Chips;
    public List<Tile>? Tiles;
    public string? Icon;
    public string? Group;
    /// <summary>
    /// Only GroupRow sets this. Rows from every other factory keep 0.
    /// </summary>
    public int Count;
    public bool Subtle;
    public int Value;
    public Action<int>? Slide;
    public Action<int>? Commit;
    public Func<int, string>? ValueText;
    public string? Keycap;
    public KeycapStyle KeyStyle;

    /// <summary>
    /// The value is clamped to 0..100, so 140 becomes 100 and -5 becomes 0. Both callbacks are
    /// passed through unchanged.
    /// </summary>
    public static MenuRow Slider(string key, string text, int value, Action<int> slide, Action<int> commit) =>
        new() { Kind = RowKind.Slider, Key = key, Text = text, Value = Math.Clamp(value, 0, 100), Slide = slide, Commit = commit };
    /// <summary>Tag a row as a member of an accordion group (toolbar, colors, notes, …).</summary>
    public MenuRow In(string group) { Group = group; return this; }
    public MenuRow WithIcon(string icon) { Icon = icon; return this; }
    /// <summary>
    /// This is a Label with Subtle set. Label sets Bold instead, and neither factory sets both.
    /// </summary>
    public static MenuRow Caption(string text) => new() { Kind = RowKind.Label, Text = text, Subtle = true };
    /// <summary>The picker's token strip — the presets themselves.</summary>
    public static MenuRow TileRow(IEnumerable<Tile> tiles) => new() { Kind = RowKind.Tiles, Tiles = [.. tiles] };
    /// <summary>The selected preset's detail pane: title, one status line, a colour dot, an icon and the verbs.</summary>
    public static MenuRow Card(string title, string status, Color dot, string icon, IEnumerable<Chip> chips) =>
        new() { Kind = RowKind.Card, Text = title, Sub = status, Dot = dot, Icon = icon, Chips = [.. chips] };
    /// <summary>An accordion header with the count of rows it holds.</summary>
    public static MenuRow GroupRow(string key, string text, int count) => new() { Kind = RowKind.Group, Key = key, Text = text, Count = count };
    public static MenuRow Section(string key, string title) => new() { Kind = RowKind.Section, Key = key, Text = title };
    public static MenuRow Item(string text, Action? click, string? sub = null, bool enabled = true, bool keepOpen = false, bool bold = false) =>
        new() { Kind = RowKind.Item, Text = text, Click = click, Sub = sub, Enabled = enabled, KeepOpen = keepOpen, Bold = bold };
    /// <summary>A toggle row that keeps the menu open.</summary>
    public static MenuRow Toggle(string text, bool on, Action? click, string? sub = null, bool enabled = true) =>
        new() { Kind = RowKind.Toggle, Text = text, On = on, Click = click, Sub = sub, Enabled = enabled, KeepOpen = true };
    public static MenuRow Label(string text, bool bold = false) => new() { Kind = RowKind.Label, Text = text, Bold = bold };
    /// <summary>A row of pressable chips, with an optional colour dot.</summary>
    public static MenuRow ChipRow(string text, IEnumerable<Chip> chips, Color? dot = null) => new() { Kind = RowKind.Chips, Text = text, Chips = [.. chips], Dot = dot };
    public static MenuRow Sep() => new() { Kind = RowKind.Separator };
    /// <summary>
    /// This is built as an ordinary Item row that carries a keycap. Enabled stays true and KeepOpen
    /// false, because this factory takes neither.
    /// </summary>
    public static MenuRow Hotkey(string text, string keycap, KeycapStyle style, Action? click) => new() { Kind = RowKind.Item, Text = text, Keycap = keycap, KeyStyle = style, Click = click };
}
