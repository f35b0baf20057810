/*
 * Turns the user's theme settings into concrete colours and alphas for painting. Apply builds a
 * new ThemePalette, swaps it into Current, bumps Version and raises Changed, and readers take
 * their colours from Current. The constructor resolves the border and slot surfaces through
 * Surface, derives frame ink from the border, and derives menu, header, tooltip and accent colours
 * from the slots. Static helpers do the colour math: hex parsing, opaque linear mixing, HSV
 * conversion, a square-rooted relative luminance and a three-point gloss curve.
 */
using System.Drawing;
using System.Globalization;

namespace BentoBox;

/// <summary>One surface's resolved paint: base tint, fills, bevel/sheen alphas, grain and blur.</summary>
internal sealed class SurfacePalette
{
    public Color Base;
    public Color Deep;
    public Color FillTop;
    public Color FillBottom;
    public int Opacity;
    public int Gloss;
    public int Grain;
    public int Blur;
    /// <summary>
    /// Opacity as a 0..1 fraction; G below is Gloss the same way, and the alpha fields that follow
    /// are derived from G through Curve.
    /// </summary>
    public float O;
    public float G;
    public int SheenA;
    public int HighlightA;
    public int HighlightHotA;
    public int GlowA;
    public int GlowHotA;
    public int ShadowA;
    public Color HighlightRgb;
    /// <summary>
    /// Grain mapped to a maximum noise amplitude, and BlurPx96 is Blur mapped to a pixel radius at
    /// 96 DPI; both are 0 when their setting is 0 or less.
    /// </summary>
    public int GrainMax;
    public int BlurPx96;

    /// <summary>
    /// The alpha is clamped because Color.FromArgb throws on values outside 0..255 and callers pass
    /// computed alphas.
    /// </summary>
    public Color Highlight(int a) => Color.FromArgb(Math.Clamp(a, 0, 255), HighlightRgb);
    /// <summary>The surface's top fill made opaque: the frame colour where a solid line is drawn.</summary>
    public Color FrameBase => Color.FromArgb(255, FillTop);
}

/// <summary>
/// The user's paint, resolved: two surfaces (border, slots) plus small-ink colors derived deterministically from
/// them. Callers ask it "what color is this" with alpha via the `...A(a)` helpers.
/// </summary>
internal sealed class ThemePalette
{
    public const string GlassHex = "#14161A";
    public const string WhiteHex = "#E6EDF5";
    public static readonly (string Name, string Hex)[] Swatches =
        { ("Blue", "#0A84FF"), ("Orange", "#FF7A14"), ("Glass", GlassHex), ("White", WhiteHex) };

    /// <summary>
    /// Increments on each Apply, so a caller that stored the number can tell whether the palette
    /// has been replaced since.
    /// </summary>
    public static int Version { get; private set; }               // bumped per Apply
    public static ThemePalette Current { get; private set; } = new(ThemeSettings.Default());
    public static event Action? Changed;

    /// <summary>
    /// Current is replaced before Changed fires, so handlers read the new palette.
    /// </summary>
    public static void Apply(ThemeSettings t)
    {
        Current = new ThemePalette(t);
        Version++;
        Changed?.Invoke();
    }

    public readonly SurfacePalette Border;
    public readonly SurfacePalette Slots;
    public readonly Color Accent;
    public readonly Color FrameAccent;
    public readonly Color HeaderAccent;
    public readonly bool BrightFrame;
    public readonly Color FrameInkRgb;
    public readonly Color HeaderFill;
    public readonly Color HeaderFillHover;
    public readonly Color HeaderHair;
    public readonly Color OccupiedFill;
    public readonly Color ZoomFill;
    public readonly Color MenuIcon;
    public readonly Color MenuBg;
    public readonly Color MenuText;
    public readonly Color MenuSub;
    public readonly Color MenuDim;
    public readonly Color MenuHead;
    public readonly Color MenuHoverRgb;
    public readonly Color MenuBevelLight;
    public readonly Color MenuBevelDark;
    public readonly Color TooltipBg;
    public readonly bool MenuLight;
    public readonly int MenuSheenA;
    public readonly int MenuGrainMax;

    /// <summary>A dark outline for bright frames, which would otherwise fade into a light desktop; null on dark frames.</summary>
    public Color? Outline => BrightFrame ? Color.FromArgb(255, FrameInkRgb) : null;
    public Color TextA(int a) => Color.FromArgb(Math.Clamp(a, 0, 255), MenuText);

    /// <summary>
    /// True when either surface resolves to a blur radius above zero.
    /// </summary>
    public bool BlurWanted => Border.BlurPx96 > 0 || Slots.BlurPx96 > 0;

    // ---------------- resolution ----------------

    public ThemePalette(ThemeSettings t)
    {
        t.Normalize();
        // The tintBevel argument sets how far each surface's bevel highlight is pulled from white
        // toward its accent.
        Border = Surface(t.Border, tintBevel: 0.28f);
        Slots = Surface(t.Slots, tintBevel: 0.5f);

        // --- frame small-ink (totals title, help toggle, stage buttons, toolbars): derived off the border ---
        FrameAccent = AccentOf(Border.Base);
        // Composites the border's top fill over a mid-dark gray at the fill's own alpha,
        // approximating the frame over a typical backdrop. A fully transparent fill leaves gray
        // (64,64,68), Lum about 0.23, so the frame is dark.
        var frameFloor = Mix(Color.FromArgb(64, 64, 68), Border.FillTop, (Border.FillTop.A) / 255f);
        BrightFrame = Lum(frameFloor) > 0.55;
        // ink that works on a dark frame vs ink that works ON a light surface
        FrameInkRgb = BrightFrame ? Color.FromArgb(36, 39, 44) : Color.FromArgb(230, 230, 234);

        // --- slot small-ink: derived off the slots surface ---
        var cc = Slots.Base;
        // Light tints count as paper cards and lean harder toward the tint in the mixes below.
        bool paperCard = Lum(cc) > 0.62;
        // With opacity 0.5, O^1.6 is about 0.33, so a dark card mixes Deep toward the tint by 0.35
        // + 0.65 × 0.33 ≈ 0.56.
        var sf = Mix(Slots.Deep, cc, (paperCard ? 0.7f : 0.35f) + (paperCard ? 0.3f : 0.65f) * (float)Math.Pow(Slots.O, 1.6));
        // Dark cards are pulled further toward a near-black with the same opacity weighting; paper
        // cards keep sf.
        var menuCard = paperCard ? sf : Mix(Color.FromArgb(24, 24, 26), sf, 0.35f + 0.65f * (float)Math.Pow(Slots.O, 1.6));
        // Alpha rises from 148 at Lum 0.45 or below to 230 at 0.80 or above, never below the
        // slots' own opacity; Lum 0.625 gives 148 + 82 × 0.5 = 189.
        int cardA = Math.Max((int)Math.Round(148 + 82 * Math.Clamp((Lum(cc) - 0.45) / 0.35, 0, 1)), (int)Math.Round(Slots.O * 255));
        MenuBg = Color.FromArgb(cardA, menuCard);
        // Same gray-backdrop test as BrightFrame, applied to the menu card at its alpha.
        MenuLight = Lum(Mix(Color.FromArgb(64, 64, 68), menuCard, cardA / 255f)) > 0.55;
        var a = AccentOf(cc);
        // Near-gray tints get a fixed graphite or pale-gray accent by menu lightness; a bright
        // accent on a light menu is scaled to 72%.
        if (Sat(cc) < 0.15f) a = MenuLight ? Color.FromArgb(42, 48, 59) : Color.FromArgb(216, 222, 232);
        else if (MenuLight && Lum(a) > 0.62) a = Scale(a, 0.72f);
        Accent = a;
        // Header ink replaces dark accents (Lum below 0.45) with pale gray.
        HeaderAccent = Lum(a) < 0.45 ? Color.FromArgb(216, 222, 232) : a;

        var header = Mix(Color.Black, Slots.Deep, 0.3f);
        HeaderFill = Color.FromArgb(72, header);
        HeaderFillHover = Color.FromArgb(48, header);
        HeaderHair = Color.FromArgb(38, Mix(Color.White, HeaderAccent, 0.55f));
        // Alpha is held at 26 or more even when the slot fill is transparent.
        OccupiedFill = Color.FromArgb(Math.Max(26, (int)Slots.FillBottom.A), Slots.Deep);
        // Takes the border's bottom fill when the slots are fully transparent.
        ZoomFill = Color.FromArgb(244, Mix(Color.FromArgb(28, 28, 30), Slots.Opacity > 0 ? Slots.Deep : Border.FillBottom, 0.35f));

        if (MenuLight)
        {
            MenuText = Color.FromArgb(248, 18, 22, 29);
            MenuSub = Color.FromArgb(240, 62, 70, 84);
            MenuDim = Color.FromArgb(144, 62, 70, 84);
            MenuHead = Color.FromArgb(248, Mix(Color.FromArgb(18, 22, 29), Accent, .2f));
            MenuHoverRgb = Color.FromArgb(18, 22, 29);
            MenuIcon = Color.FromArgb(244, 18, 22, 29);
        }
        else
        {
            MenuText = Color.FromArgb(240, 232, 232, 236);
            MenuSub = Color.FromArgb(176, 190, 190, 196);
            MenuDim = Color.FromArgb(112, 200, 200, 204);
            MenuHead = Color.FromArgb(242, Mix(Color.FromArgb(228, 226, 220), Accent, .22f));
            MenuHoverRgb = Mix(Color.White, Accent, .2f);
            MenuIcon = Color.FromArgb(244, 246, 247, 250);
        }
        var g = Slots.G;
        // Menu bevel and sheen alphas follow the slots' gloss through the same breakpoints as the
        // surface alphas.
        MenuSheenA = Curve(g, 0, MenuLight ? 24 : 12, 64);
        MenuBevelLight = MenuLight ? Color.FromArgb(Curve(g, 80, 160, 240), 255, 255, 255) : Slots.Highlight(Curve(g, 20, 58, 160));
        MenuBevelDark = MenuLight ? Color.FromArgb(56, 18, 22, 29) : Color.FromArgb(89, 0, 0, 0);
        MenuGrainMax = Slots.GrainMax;
        TooltipBg = MenuLight ? Color.FromArgb(240, menuCard) : Color.FromArgb(230, Mix(Color.FromArgb(28, 28, 32), menuCard, .6f));
    }

    private static SurfacePalette Surface(SurfaceTheme st, float tintBevel)
    {
        // The parse result is ignored: on failure cc keeps the dark default that TryParseHex
        // assigns first.
        TryParseHex(st.ColorHex, out var cc);
        var s = new SurfacePalette { Base = cc, Opacity = st.Opacity, Gloss = st.Gloss, Grain = st.Grain, Blur = st.Blur };
        s.O = st.Opacity / 100f;
        s.G = st.Gloss / 100f;
        // deep rests just under the tint (backdrop showing at a low opacity reads as a darker tint); near-white
        // tints pull it down less so a white glass stays light
        var hot = Math.Max(cc.R, Math.Max(cc.G, cc.B)) / 255f;
        // For #0A84FF, hot is 1, so the scale is 0.6, giving (6,79,153), then 30% toward
        // (28,28,30) gives (13,64,116).
        var deep = Mix(Scale(cc, 0.6f + 0.4f * (1 - hot)), Color.FromArgb(28, 28, 30), 0.3f);
        // Near-white grays skip the value scaling and move only 25% toward the dark.
        if (Sat(cc) < 0.15f && hot > 0.6f) deep = Mix(cc, Color.FromArgb(28, 28, 30), 0.25f);
        s.Deep = deep;
        // Easing opacity by the power 1.6 keeps low opacities nearer Deep.
        var u = (float)Math.Pow(s.O, 1.6);
        var floorFill = Mix(deep, cc, u);
        // Lift toward white is 8% to 14% by gloss, halved at full opacity; gloss 0 at opacity 100
        // gives 0.04.
        var headroom = (0.08f + 0.06f * s.G) * (1 - 0.5f * u);     // opaque color panel: small lift
        var under = Mix(floorFill, Color.White, headroom);
        s.FillTop = Color.FromArgb((int)Math.Round(s.O * 255), under);
        // Bottom alpha is 89% to 100% of the top's; opacity 0.5 gives a top of 128 and a bottom of
        // 127.5 × 0.926 ≈ 118.
        s.FillBottom = Color.FromArgb((int)Math.Round(s.O * 255 * (0.89f + 0.11f * u)), floorFill);
        // Curve breakpoints are at gloss 0, 35% and 100%.
        s.SheenA = Curve(s.G, 0, 8, 56);
        s.HighlightA = Curve(s.G, 20, 58, 208);
        s.HighlightHotA = Curve(s.G, 34, 96, 240);
        s.GlowA = Curve(s.G, 0, 13, 64);
        s.GlowHotA = Curve(s.G, 6, 22, 85);
        s.ShadowA = Curve(s.G, 80, 89, 112);
        var ac = AccentOf(cc);
        // Gray tints keep a white bevel, since their accent would be graphite or pale gray.
        s.HighlightRgb = Sat(cc) < 0.15f ? Color.White : Mix(Color.White, ac, tintBevel);
        // Grain 1..15 maps to 1..5 with a floor of 1, and 16..100 maps to about 5..48; grain 50
        // gives 5 + 43 × 35 / 85 ≈ 23.
        s.GrainMax = st.Grain <= 0 ? 0 : st.Grain <= 15 ? Math.Max(1, (int)Math.Round(5.0 * st.Grain / 15)) : (int)Math.Round(5 + 43.0 * (st.Grain - 15) / 85);
        // Blur 1..30 maps to 1..4 px and 31..100 to about 4..18 px; blur 65 gives 4 + 14 × 35 / 70
        // = 11.
        s.BlurPx96 = st.Blur <= 0 ? 0 : st.Blur <= 30 ? (int)Math.Round(1 + 3.0 * st.Blur / 30) : (int)Math.Round(4 + 14.0 * (st.Blur - 30) / 70);
        return s;
    }

    /// <summary>The tint's accent: saturation clamped to 60–95%, value at least 95%; achromatic tints get graphite (bright) or pale gray (dark).</summary>
    public static Color AccentOf(Color c)
    {
        RgbToHsv(c, out var h, out var s, out var v);
        if (s < 0.15f) return v > 0.6f ? Color.FromArgb(42, 48, 59) : Color.FromArgb(216, 222, 232);
        // #0A84FF has saturation 0.96 and value 1, so it resolves to saturation 0.95 at full
        // value.
        return HsvToRgb(h, Math.Clamp(s, 0.6f, 0.95f), Math.Max(v, 0.95f));
    }

    /// <summary>
    /// Light menus use two thirds of the requested alpha.
    /// </summary>
    public Color MenuHover(int a) => Color.FromArgb(Math.Clamp(MenuLight ? a * 2 / 3 : a, 0, 255), MenuHoverRgb);
    public Color FrameAccentA(int a) => Color.FromArgb(Math.Clamp(a, 0, 255), FrameAccent);
    public Color HeaderAccentA(int a) => Color.FromArgb(Math.Clamp(a, 0, 255), HeaderAccent);
    /// <summary>
    /// The requested alpha is scaled by 0.75 on bright frames and 0.62 on dark ones before
    /// clamping.
    /// </summary>
    public Color FrameInk(int a) => Color.FromArgb(Math.Clamp((int)(a * (BrightFrame ? 0.75 : 0.62)), 0, 255), FrameInkRgb);
    public Color AccentA(int a) => Color.FromArgb(Math.Clamp(a, 0, 255), Accent);
    /// <summary>Ink on accent fills: white on dark accents, dark ink on light accents.</summary>
    public Color OnAccent => Lum(Accent) > 0.62 ? Color.FromArgb(240, 22, 24, 28) : Color.White;

    // ---------------- color math ----------------

    public static int Curve(float g, int a0, int a35, int a100) => (int)Math.Round(Curve(g, (float)a0, a35, a100));
    /// <summary>
    /// Piecewise linear through (0, a0), (0.35, a35) and (1, a100); g 0.675 on (0, 8, 56) gives 8 +
    /// 48 × 0.5 = 32.
    /// </summary>
    public static float Curve(float g, float a0, float a35, float a100) => g <= 0.35f ? a0 + (a35 - a0) * (g / 0.35f) : a35 + (a100 - a35) * ((g - 0.35f) / 0.65f);

    /// <summary>
    /// Only exactly six hex digits are accepted, after trimming whitespace and any leading '#'
    /// characters; on failure c is the dark default.
    /// </summary>
    public static bool TryParseHex(string? hex, out Color c)
    {
        c = Color.FromArgb(20, 22, 26);
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var s = hex.Trim().TrimStart('#');
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        c = Color.FromArgb(v >> 16 & 255, v >> 8 & 255, v & 255);
        return true;
    }
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// t is clamped to 0..1, and the result is always opaque because the alpha of both inputs is
    /// dropped.
    /// </summary>
    public static Color Mix(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
    }
    private static Color Scale(Color c, float k) => Color.FromArgb((int)Math.Round(c.R * k), (int)Math.Round(c.G * k), (int)Math.Round(c.B * k));

    public static double Lum(Color c)
    {
        static double L(int v) { var x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        // Square root of the sRGB relative luminance, so the 0.55 and 0.62 thresholds apply on
        // that scale.
        return Math.Sqrt(0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B));
    }
    private static float Sat(Color c) { RgbToHsv(c, out _, out var s, out _); return s; }
    private static void RgbToHsv(Color c, out float h, out float s, out float v)
    {
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), d = mx - mn;
        // Black gets saturation 0 instead of dividing by zero; grays have d = 0 and keep hue 0.
        v = mx; s = mx <= 0 ? 0 : d / mx; h = 0;
        if (d > 0)
        {
            // C# float % keeps the sign of the dividend, so this can go negative and is wrapped
            // into 0..360 below.
            if (mx == r) h = 60 * ((g - b) / d % 6);
            else if (mx == g) h = 60 * ((b - r) / d + 2);
            else h = 60 * ((r - g) / d + 4);
            if (h < 0) h += 360;
        }
    }
    private static Color HsvToRgb(float h, float s, float v)
    {
        // Standard chroma, secondary component and offset, with the hue sector choosing which
        // channel gets each.
        float cx = v * s, x = cx * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - cx;
        float r, g, b;
        if (h < 60) { r = cx; g = x; b = 0; }
        else if (h < 120) { r = x; g = cx; b = 0; }
        else if (h < 180) { r = 0; g = cx; b = x; }
        else if (h < 240) { r = 0; g = x; b = cx; }
        else if (h < 300) { r = x; g = 0; b = cx; }
        else { r = cx; g = 0; b = x; }
        return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// Human-readable summary of a surface's inputs and resolved values, fills printed as ARGB hex.
    /// </summary>
    public string Describe(SurfacePalette p) =>
        $"tint {ToHex(p.Base)} opacity {p.Opacity}% (fill #{p.FillTop.ToArgb():X8}->#{p.FillBottom.ToArgb():X8}) gloss {p.Gloss}% (bevel {p.HighlightA}, sheen {p.SheenA}) grain {p.Grain}% (max {p.GrainMax}) blur {p.Blur}% ({p.BlurPx96} px @96)";
}
