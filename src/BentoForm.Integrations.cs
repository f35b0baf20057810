using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Forms;

namespace BentoBox;

/// <summary>
/// The BentoBox window. Edge-to-edge boxes, each holding one app or web page per
/// tab. A box can hold several tabs; a tab's app stays docked while you're on
/// another tab of the same box, and hides while that box is on a different tab.
/// </summary>
internal sealed partial class BentoForm : Form
{
    /// <summary>Opens a new tab in box `slot`, switches to it and foregrounds the
    /// address box: the per-tab + pill action. Refused on a full box. opener (the tab
    /// the new one was opened from) is recorded on the new tab.</summary>
    private void NewWebTab(int slot, int at, BoxTab? opener)
    {
        // Out-of-range slots are ignored without any message.
        if (slot < 0 || slot >= _slots.Count) return;
        if (_slots[slot].Tabs.Full) { ShowAlert($"That box already has {TabList<BoxTab>.Max} tabs. Close one first (Ctrl+W).", 6000); return; }
        // A null result means no tab was created, so no opener is recorded and no address box is
        // shown.
        var t = CreateWebSlot(slot, SearchEngines.Home(_settings.SearchEngine), false, 1.0, at);
        if (t == null) return;
        t.Opener = opener;
        DoLayout(); Invalidate();
        BeginInvoke(new Action(() => ShowAddressBox(t)));  // after the host is focused so the overlay can take focus back
    }

    /// <summary>Email picker row: opens the chosen mailbox in a new tab of the box.</summary>
    private MenuRow EmailPickerRow(int slot) => MenuRow.ChipRow("Email",
        MailServices.Select(m => new Chip(m.Label, () => OpenEmail(slot, m.Url))).ToArray());

    private void OpenEmail(int slot, string url)
    {
        // The same range guard as in NewWebTab. The tab-count check comes after it.
        if (slot < 0 || slot >= _slots.Count) return;
        if (_slots[slot].Tabs.Full) { ShowAlert($"That box already has {TabList<BoxTab>.Max} tabs.", 6000); return; }
        CreateWebSlot(slot, url, false, 1.0);
        Trail.Add("email box: " + url);
    }

    /// <summary>The unread-mail badge text for a tab, read from its web page's URL and
    /// title. Empty: no badge.</summary>
    private static string MailBadgeText(BoxTab t)
    {
        var w = t.Web;
        // A tab with no web page never gets a badge.
        return w == null ? "" : TitleBadge.Text(w.Url, w.Title);
    }

    /// <summary>The pill's reserved width for a badge text at the small-text size:
    /// the text plus padding, with a circle as the minimum (one and two digits), as
    /// zero when there is no badge.</summary>
    private int MailBadgeWidth(Graphics g, string text)
        => text.Length == 0
            ? 0
            : Math.Max(Sc(18), (int)Math.Ceiling(g.MeasureString(text, _smallFont).Width) + Sc(8));

    /// <summary>Paints a badge pill into its (right-aligned) rect: a red filled pill
    /// with near-white centered text, the glass badge language. No-op for empty text
    /// or a zero-width rect.</summary>
    private void DrawMailBadge(Graphics g, Rectangle r, string text)
    {
        if (text.Length == 0 || r.Width <= 0) return;
        using (var p = RoundedRect(r, r.Height / 2))
        using (var b = new SolidBrush(Color.FromArgb(240, 224, 62, 54)))
            g.FillPath(b, p);
        DrawText(g, text, _smallFont, r, Color.FromArgb(255, 255, 255, 254),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    private void SetSearchEngine(string id)
    {
        // The normalized id is what gets saved and logged, not the raw argument.
        _settings.SearchEngine = SearchEngines.Normalize(id);
        _settings.Save();
        Trail.Add("search engine: " + _settings.SearchEngine);
    }

    /// <summary>The browser extensions rows: ad blocking (the bundled uBlock Origin
    /// Lite), each extra unpacked extension folder with its state and any options
    /// page, and the add-folder row. They apply to every web box; Chrome Web Store
    /// installs (a CRX) aren't supported - unpack it and add the folder.</summary>
    private void AddExtensionRows(List<MenuRow> rows)
    {
        var bundled = BrowserExtensions.BundledPath;
        // The toggle shows as on only when the bundled extension is present, even if the setting
        // itself is true. Without it, the row is disabled and says where the folder belongs.
        rows.Add(MenuRow.Toggle("Ad blocking (uBlock Origin Lite)", _settings.AdBlock && bundled != null,
            () => SetAdBlock(!_settings.AdBlock),
            bundled == null ? "Not found: keep the extensions folder next to BentoBox.exe" : BrowserExtensions.StatusOf(bundled) + " · bundled, GPLv3",
            enabled: bundled != null));
        // The settings row for the bundled extension appears only while ad blocking is on.
        if (bundled != null && _settings.AdBlock)
        {
            var opt = BrowserExtensions.OptionsUrl(bundled);
            if (opt != null)
                rows.Add(MenuRow.Item("uBlock Origin Lite settings…",
                    () => OpenExtensionPage(opt), "Filtering mode, filter lists, per-site off (opens in a web tab)", enabled: true, keepOpen: false));
        }
        // This loops over a copy of the list. The Remove and On/Off chips change the settings
        // later, and each chip's closure keeps its own ext.
        foreach (var ext in _settings.Extensions.ToList())
        {
            // Trimming the trailing separator keeps GetFileName from returning empty for a path
            // like "C:\ext\".
            var name = ext.Name ?? Path.GetFileName(ext.Path.TrimEnd('\\', '/'));
            var chips = new List<Chip> { new(ext.Enabled ? "On" : "Off", () => { ext.Enabled = !ext.Enabled; ExtensionsChanged(); }, true, true, ext.Enabled) };
            var opt = BrowserExtensions.OptionsUrl(ext.Path);
            if (opt != null) chips.Add(new Chip("Options", () => OpenExtensionPage(opt)));
            chips.Add(new Chip("Remove", () => { _settings.Extensions.Remove(ext); ExtensionsChanged(); }));
            rows.Add(MenuRow.ChipRow(Short(name, 26), chips));
            rows.Add(MenuRow.Caption(Short(BrowserExtensions.StatusOf(ext.Path) + " · " + ext.Path, 60)));
        }
        // The dialog is deferred until the menu has closed, so the folder picker does not open
        // underneath or inside the menu.
        rows.Add(MenuRow.Item("Add unpacked extension folder…", () => BeginInvoke(new Action(AddExtensionFolder)),
            "A folder with a manifest.json (Manifest V3)", enabled: true, keepOpen: false));
        rows.Add(MenuRow.Label("Extensions run in every web box. No toolbar buttons or popups: use their settings pages. Chrome Web Store installs aren't supported: unzip the extension and add its folder.", false));
    }

    private void SetAdBlock(bool on)
    {
        _settings.AdBlock = on;
        ExtensionsChanged();
        ShowStatus(on ? "Ad blocking on (reload open pages to apply)." : "Ad blocking off (reload open pages to apply).", 3500);
    }

    private void ExtensionsChanged()
    {
        _settings.Save();
        // Every extension change goes through here, so the saved settings and the running
        // extension set change together.
        BrowserExtensions.Resync();
    }

    /// <summary>Adds an unpacked extension folder (one with a manifest.json at its
    /// top); runs on a marshalled BeginInvoke after the menu closes.</summary>
    private void AddExtensionFolder()
    {
        // This runs from a deferred BeginInvoke, so the form may already be closed by the time it
        // runs.
        if (IsDisposed) return;
        using var owner = DialogTop.Host(this);
        using var d = new FolderBrowserDialog { Description = "Pick an unpacked extension folder (it has a manifest.json)", UseDescriptionForTitle = true, ShowNewFolderButton = false };
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        var dir = d.SelectedPath;
        // File.Exists is passed in as the existence probe for the manifest check.
        if (!ExtensionRules.LooksUnpacked(dir, File.Exists))
        {
            DialogTop.Message(this, "That folder has no manifest.json at its top, so it isn't an unpacked extension.", "BentoBox", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A duplicate folder is refused before anything is saved.
        if (!ExtensionRules.Add(_settings.Extensions, dir)) { ShowAlert("That extension is already added.", 6000); return; }
        // If the manifest is missing or unreadable, the entry stays unnamed and the menu row falls
        // back to the folder name.
        try { _settings.Extensions[^1].Name = ExtensionRules.DisplayName(File.ReadAllText(Path.Combine(dir, "manifest.json")), dir); } catch { /* unnamed is fine */ }
        // Settings are saved after the name is set, so the name is stored too.
        ExtensionsChanged();
        ShowAlert("Added “" + _settings.Extensions[^1].Name + "”. It runs in every web box (reload open pages).", 6000);
    }

    /// <summary>Opens an extension's own settings page in a web tab (the active web
    /// box when it has room, else the first box with a free slot).</summary>
    private void OpenExtensionPage(string url)
    {
        var slot = ActiveBoxIndex();
        // If the active box is out of range or full, the first box with room is used. FindIndex
        // gives -1 when every box is full.
        if (slot < 0 || slot >= _slots.Count || _slots[slot].Tabs.Full) slot = _slots.FindIndex(x => !x.Tabs.Full);
        if (slot < 0) { ShowAlert($"Every box has {TabList<BoxTab>.Max} tabs. Close one first.", 6000); return; }
        // url is the options page that BrowserExtensions.OptionsUrl returned for the extension.
        CreateWebSlot(slot, url);
    }

    /// <summary>Z-order rank of every window on screen (0 = topmost). Cheap, unthrottled:
    /// one cross-process EnumWindows pass, used for occlusion checks.</summary>
    private static Dictionary<IntPtr, int> ZIndex()
    {
        var idx = new Dictionary<IntPtr, int>();
        int i = 0;
        // EnumWindows walks top-level windows from the top of the z-order down, so the captured
        // counter gives 0 to the topmost window and larger numbers to windows further back.
        // Windows that are not enumerated are simply absent from the map.
        Native.EnumWindows((h, _) => { idx[h] = i++; return true; }, IntPtr.Zero);
        return idx;
    }

    /// <summary>Periodic z-order repair. Checks that every docked app window and web
    /// page still sits above BentoBox in the global z-order (and is topmost in
    /// always-on-top mode), and puts the stacking right when not. The check is one
    /// cross-process EnumWindows pass, nothing when nothing moved.</summary>
    private void HealZOrder()
    {
        // Only while the window is shown and not minimized, dormant or already stacking.
        if (!IsHandleCreated || IsDisposed || !Visible || Dormant || WindowState == FormWindowState.Minimized || _stacking) return;
        // A managed drag is live: healing mid-drag would churn it.
        if (_midDrag || _altResize || _splitDrag != null || _cornerDrag != null || _boxSizing) return;
        // One snapshot serves every check in this pass, so all ranks are compared on the same
        // stacking.
        var z = ZIndex();
        // The box itself must be ranked, or there is nothing to compare against.
        if (!z.TryGetValue(Handle, out int boxZ)) return;   // minimized reads as off-desktop
        HealCornerOverlay(z);
        HealDragPreview(z);
        var broken = new List<string>();
        foreach (var s in _slots)
        {
            if (s.Hidden) continue;   // Expand's non-focused boxes are tucked out of view
            var d = s.Docked;
            // Only windows that are alive, visible and not minimized are checked, because the
            // others are not meant to show above the box.
            if (d != null && d.Alive && Native.IsWindowVisible(d.Hwnd) && !Native.IsIconic(d.Hwnd))
            {
                // A larger rank means further back. A docked window ranked after the box is hidden
                // behind it. Windows missing from the snapshot are not flagged.
                if (z.TryGetValue(d.Hwnd, out int az) && az > boxZ) broken.Add($"docked '{Shorten(d.Title)}' under box");
                if (_settings.AlwaysOnTop && !IsTopmost(d.Hwnd)) broken.Add($"docked '{Shorten(d.Title)}' not topmost");
            }
            var h = s.Web?.Host;
            if (h != null && !h.IsDisposed && h.IsHandleCreated && h.Visible)
            {
                if (z.TryGetValue(h.Handle, out int wz) && wz > boxZ) broken.Add($"web slot {s.Index} under box");
                if (_settings.AlwaysOnTop && !IsTopmost(h.Handle)) broken.Add($"web slot {s.Index} not topmost");
            }
        }
        // When nothing is out of place, the counters stay the same and nothing is restacked.
        if (broken.Count == 0) return;
        _heals++;
        // Only the latest repair is kept for the report.
        _lastHeal = $"{DateTime.Now:HH:mm:ss} {string.Join("; ", broken)}";
        // Repairs are counted every time, but the trail gets at most one entry every 5 seconds, so
        // a fight over stacking cannot flood it.
        if ((DateTime.Now - _healLogged).TotalSeconds > 5) { Trail.Add("z-order repaired: " + string.Join("; ", broken)); _healLogged = DateTime.Now; }
        // Always-on-top mode heals by re-asserting the flags; classic heals by
        // re-stacking around the last focused window.
        if (_settings.AlwaysOnTop) SyncTopmost();
        else StackDocked(_lastFocused);
    }

    /// <summary>Counts a BentoBox hit-test that landed on an occupied slot's region: with the
    /// masked overlay those belong to the app below and should never happen.</summary>
    private void NoteOccupiedClick(Point p)
    {
        foreach (var s in _slots)
            if (s.Occupied && !s.Hidden && s.Content.Contains(p))
            {
                // At most one slot is counted per hit-test, even if content rects overlap.
                _occClicks++; _occLast = DateTime.Now;
                Trail.Add($"box got a click over occupied slot {s.Index} content at {p.X},{p.Y} (should pass through)");
                break;
            }
    }

    /// <summary>Z-position of every docked window, this process's overlays and any glass menu relative to
    /// the BentoBox form, for reports, with the other open forms and the click/repair counters.</summary>
    private string ZOrderReport()
    {
        static string Flags(IntPtr t) =>
            (Native.IsWindowVisible(t) ? "visible" : "hidden") +
            (IsTopmost(t) ? ", topmost" : "") +
            (Native.IsIconic(t) ? ", minimized" : "");
        var sb = new StringBuilder();
        try
        {
            var z = ZIndex();
            // -1 means the window was not found in this enumeration.
            int Z(IntPtr h) => z.GetValueOrDefault(h, -1);
            // When the box is missing from the enumeration, ownerZ stays -1 and no row is marked
            // as under the box.
            int ownerZ = z.TryGetValue(Handle, out var zh) ? zh : -1;   // -1 when minimized
            sb.AppendLine($"Z-order (0 = top): box {Z(Handle)} ({Flags(Handle)}); always on top {_settings.AlwaysOnTop}; " +
                $"foreground {Native.GetForegroundWindow():X} ({(Native.GetForegroundWindow() == Handle ? "box" : "other")})");
            // Both the docked window and the web host of a slot are listed when present, whether
            // or not they are visible.
            foreach (var s in _slots)
            {
                var d = s.Docked;
                if (d != null && d.Alive)
                    sb.AppendLine($"  slot {s.Index} docked '{Shorten(d.Title)}': z {Z(d.Hwnd)} ({Flags(d.Hwnd)})" +
                        (z.TryGetValue(d.Hwnd, out var dz) && ownerZ >= 0 && dz > ownerZ && !s.Hidden ? "  <-- UNDER THE BOX" : "") +
                        (s.Hidden ? " (tucked: zoom)" : ""));
                var h = s.Web?.Host;
                if (h != null && !h.IsDisposed && h.IsHandleCreated)
                    sb.AppendLine($"  slot {s.Index} web host: z {Z(h.Handle)} ({Flags(h.Handle)}, enabled {h.Enabled})" +
                        (z.TryGetValue(h.Handle, out var hz) && ownerZ >= 0 && hz > ownerZ && h.Visible ? "  <-- UNDER THE BOX" : ""));
            }
            if (_dragPreview is { IsDisposed: false } dp && dp.IsHandleCreated)
                sb.AppendLine($"  drag preview: z {Z(dp.Handle)} ({Flags(dp.Handle)})");
            if (_corners is { IsDisposed: false } co && co.IsHandleCreated)
                sb.AppendLine($"  corner overlay: z {Z(co.Handle)} ({Flags(co.Handle)})");
            // Glass menus are listed with their bounds and rank. "Tracked" is the menu this form
            // itself considers open.
            var menus = Application.OpenForms.OfType<GlassMenu>().ToList();
            sb.AppendLine($"Glass menus open: {menus.Count}{string.Concat(menus.Select(m => $" [{R(m.Bounds)} z {z.GetValueOrDefault(m.Handle, -1)}]"))}; " +
                $"tracked menu {(MenuOpen ? "open" : "none")}");
            // Our other open forms, besides glass menus and web hosts.
            var other = Application.OpenForms.Cast<Form>().Where(f => f != this && f is not GlassMenu and not WebHost)
                .Select(f => $"{f.GetType().Name} '{f.Text}' {(f.Visible ? "visible" : "hidden")}").ToList();
            sb.AppendLine($"Other BentoBox windows: {(other.Count == 0 ? "none" : string.Join("; ", other))}; {Integrations.ProbeInfo}");
            sb.AppendLine($"Box clicks over occupied slot content: {_occClicks}{(_occClicks > 0 ? $" (last {_occLast:HH:mm:ss})" : "")} (should be 0: that area is click-through); " +
                $"z-order repairs: {_heals}{(_heals > 0 ? $" (last {_lastHeal})" : "")}");
        }
        catch (Exception ex) { sb.AppendLine("Z-order report failed: " + ex.Message); }
        return sb.ToString();
    }

    /// <summary>Snap ratios as width share.</summary>
    private static readonly double[] SnapRatios = { 0.25, 1.0 / 3.0, 0.5, 2.0 / 3.0, 0.75 };

    /// <summary>Window classes of the shell (desktop, taskbar, flyouts, menus, tooltips).</summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "XamlExplorerHostIslandWindow",
        "MultitaskingViewFrame", "ForegroundStaging", "#32768", "tooltips_class32",
    };

    /// <summary>The Chromium browsers (by process name) handled by the Bento profile dock.</summary>
    private static readonly HashSet<string> AppCapableBrowsers = new(StringComparer.OrdinalIgnoreCase)
    { "chrome", "msedge", "brave", "vivaldi", "chromium" };

    /// <summary>BentoBox's closed-tab history (a small static stack). Ctrl+Shift+T
    /// reopens from it.</summary>
    private static readonly ClosedTabStack s_closed = new();

    /// <summary>Live handles already docked or hosted by a slot, so the same window isn't
    /// docked in a second box.</summary>
    private static readonly HashSet<IntPtr> s_claimed = new();

    /// <summary>Bento profile windows and their URL.</summary>
    private static readonly Dictionary<IntPtr, string> s_chromeDock = new();

    /// <summary>Earliest moment another Bento profile launch is allowed.</summary>
    private static DateTime s_nextChromeLaunch = DateTime.MinValue;

    /// <summary>Hosts already asked about missing DRM.</summary>
    private static readonly HashSet<string> s_drmOffered = new();

    /// <summary>Rebindable actions grouped for the Settings editor.</summary>
    private static readonly (string Group, string[] Keys)[] HotkeyGroups =
    {
        ("Boxes", new[] { "Box1", "Box2", "Box3", "Box4", "Box5", "Box6", "AddBox", "RemoveBox", "ResetBoxSizes" }),
        ("Tabs", new[] { "NextTab", "PrevTab", "CloseTab", "UndoCloseTab", "QuickSearch" }),
        ("Media", new[] { "MediaPlayPause", "MediaPrevious", "MediaNext" }),
        ("Window", new[] { "ZoomBox", "Maximize", "ShowHide", "UndockAll" }),
        ("Workstations", new[] { "NewWorkstation", "PrevWorkstation", "NextWorkstation", "Workstation1", "Workstation2", "Workstation3", "Workstation4", "Workstation5", "Workstation6" })
    };

    /// <summary>The web email services offered for a new email tab (label, URL, tip).</summary>
    private static readonly (string Label, string Url, string Tip)[] MailServices =
    {
        ("Gmail", "https://mail.google.com/mail/", "Google account"),
        ("Outlook", "https://outlook.live.com/mail/0/", "Outlook.com / Hotmail"),
        ("Outlook (work)", "https://outlook.office.com/mail/", "Microsoft 365 work or school"),
    };

    /// <summary>
    /// Copies the raw capture into the output buffer, blurs it with two box-blur
    /// passes at radius r, and writes it opaque into a bitmap, reusing `reuse` when
    /// its size still fits.
    /// </summary>
    private Bitmap? BlurCapture(int r, Bitmap? reuse, ref CaptureFrame frame)
    {
        // The buffers only grow and never shrink. Both are replaced together, so _tmpBuf is always
        // at least as long as _capBuf. _rawBuf must already hold at least frame.Pixels pixels.
        if (_capBuf.Length < frame.Pixels) { _capBuf = new int[frame.Pixels]; _tmpBuf = new int[frame.Pixels]; }
        Array.Copy(_rawBuf, _capBuf, frame.Pixels);
        if (r > 0)
        {
            // Two box-blur passes at the same radius give a smoother, tent-shaped falloff than one
            // pass. A radius of 0 or less skips blurring and only copies.
            BoxBlur(_capBuf, _tmpBuf, frame.Width, frame.Height, r);
            BoxBlur(_capBuf, _tmpBuf, frame.Width, frame.Height, r);
        }
        // A bitmap of the wrong size is disposed here. The caller must switch to the returned
        // bitmap and stop using the one it passed in.
        if (reuse is null || reuse.Width != frame.Width || reuse.Height != frame.Height)
        {
            reuse?.Dispose();
            reuse = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppPArgb);
        }
        var bd = reuse.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // The reused output buffer goes out opaque: every pixel gets A=255.
            for (int i = 0; i < frame.Pixels; i++) _capBuf[i] |= unchecked((int)0xFF000000);
            for (int row = 0; row < frame.Height; row++)
                Marshal.Copy(_capBuf, row * frame.Width, bd.Scan0 + row * bd.Stride, frame.Width);
        }
        finally { reuse.UnlockBits(bd); }
        return reuse;
    }

    /// <summary>A corner overlay hit: the box and the corner's x and y sides.</summary>
    private sealed record CornerHit(Slot Box, int Sx, int Sy);

    /// <summary>In-flight corner drag: the hit, where it started, its mode, the split
    /// axis tracking and the resulting orientation, position and new area.</summary>
    private sealed class CornerDrag
    {
        public required CornerHit Hit;
        public Point Start;
        public CornerMode Mode;
        public bool AxisLocked;
        public readonly SplitAxisTracker Axis = new();
        public SplitOrientation Orientation;
        public int Pos;
        public Rectangle NewArea;
    }

    /// <summary>Pending click-or-drag on a tab. Press records the tab under the cursor;
    /// crossing the threshold starts a drag. The drag target tracks the cursor; release
    /// acts on it (reorder, stack, or fresh split).</summary>
    private sealed class TabPress
    {
        public required Slot Box;
        public required BoxTab Tab;
        public Point Start;
        public bool Dragging;
        public bool SingleTitle;
        public Point Cur;
        public Slot? Target;
        public bool TargetFull;
        public bool SwapBoxes;
        public Slot? SplitBox;          // rect-edge split preview target (no tab under cursor)
        public Point SplitAnchor;
        public SplitOrientation SplitOrient;
        public bool SplitNewFirst;
        public Rectangle SplitArea;
        public int Insert = -1;
        public readonly SplitAxisTracker Axis = new();
    }

    /// <summary>Middle-button press on a box's tab: the box, the tab, and where the
    /// press started (client and screen coordinates).</summary>
    private sealed class MidTabPress
    {
        public required Slot Box;
        public required BoxTab Tab;
        public Point Start;
        public Point StartScreen;
        public bool AllowMove;
    }

}
