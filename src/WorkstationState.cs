namespace BentoBox;

/// <summary>
/// One workstation (one BentoBox window) as saved in settings.json: its identity, name, order,
/// window place and box layout.
/// </summary>
internal sealed class WorkstationState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = Settings.DefaultBoxName;
    public int OrderIndex { get; set; }
    /// <summary>The .bento file this workstation is linked to; null when it has none.</summary>
    public string? FilePath { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }
    public bool RolledUp { get; set; }
    public int PreGrowWidth { get; set; }
    public int PreGrowHeight { get; set; }
    public LayoutState? Layout { get; set; }
}

/// <summary>
/// One saved tab: a web page (Kind "web"), a page shown in a docked Chrome window (Kind "chrome"),
/// or an app to relaunch (Kind "app").
/// </summary>
internal sealed class TabState
{
    public string Kind { get; set; } = "web";
    public string? Url { get; set; }
    public string? Title { get; set; }
    public double Zoom { get; set; } = 1.0;
    public string? Exe { get; set; }
    public string? Args { get; set; }

    [System.Text.Json.Serialization.JsonIgnore] public bool IsApp => Kind == "app" && !string.IsNullOrWhiteSpace(Exe);
    [System.Text.Json.Serialization.JsonIgnore] public bool IsWeb => Kind != "app" && !string.IsNullOrWhiteSpace(Url);

    public static TabState App(string exe, string? args, string? title) =>
        new() { Kind = "app", Exe = exe, Args = args, Title = title };
}

/// <summary>An unpacked browser extension folder added by the user.</summary>
internal sealed class ExtensionEntry
{
    public string Path { get; set; } = "";
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
}
