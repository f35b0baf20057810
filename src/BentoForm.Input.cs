namespace BentoBox;

// The state of BentoForm's menus, media strip and snip-swap keyboard hook.
internal sealed partial class BentoForm
{
    // ---- menus ----
    /// <summary>The glass menu this window has open, if any (OpenGlassMenu keeps only one).</summary>
    private GlassMenu? _menu;
    /// <summary>When the last menu closed, so the click that dismissed it doesn't reopen it.</summary>
    private long _menuClosedTicks;
    /// <summary>The title menu's expanded sections and groups, kept across openings.</summary>
    private readonly HashSet<string> _menuExpanded = new();
    /// <summary>The title menu's scroll position when it last closed.</summary>
    private int _titleMenuScroll;
    /// <summary>The integration whose detail card is open in the title menu.</summary>
    private string? _intOpen;

    // ---- media strip ----
    /// <summary>The note glyph's hit part, beyond the strip's own parts (MediaHitPart).</summary>
    private const int MediaIconPart = 8;
    private bool _mediaOpen;
    private int _mediaHover, _mediaPress, _mediaDrag;
    private double _mediaDragFrac;
    /// <summary>The selected player's volume (0..1), null when unknown, and whose it is.</summary>
    private float? _mediaVol;
    private string? _mediaVolFor;
    private System.Windows.Forms.Timer? _mediaTimer;
    private readonly ToolTip _mediaTip = new();
    private string? _mediaTipText;

    // ---- snip swap ----
    /// <summary>The one low-level keyboard hook every window shares, and its delegate.</summary>
    private static nint _kbHook;
    private static LowLevelKeyboardProc? _kbProc;
    /// <summary>Process names by id, for telling the screen-clipping overlay apart.</summary>
    private readonly Dictionary<uint, string> _procNames = new();
    private readonly System.Windows.Forms.Timer _snipTimer = new() { Interval = 100 };
    private bool _snipTimerHooked, _snipSwap, _snipOverlaySeen;
    private string? _snipKind;
    private string _snipLast = "none";
    private long _snipStart, _snipGoneAt;
}
