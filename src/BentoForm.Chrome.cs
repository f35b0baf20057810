/*
 * Paints the form's frame in layers and keeps the blurred desktop backdrop and the title sprite
 * that the frame uses. PaintFrame fills the window shape, then adds the blur, gradient tint, sheen
 * and grain. Each visible slot then overwrites that area: occupied slots get a solid fill with a
 * transparent hole over their content, and empty slots get their own tint layers. The blur exists
 * only while SetWindowDisplayAffinity really excludes the window from capture. ApplyAffinity
 * checks this and starts the timers; CaptureBackdrop grabs the screen at half size, skips grabs
 * that did not change, rebuilds the blurred bitmaps and calls RenderLayered. The title is laid out
 * one character at a time as a path, drawn into a single-colour sprite, and shortened with an
 * ellipsis to fit before the minimize button.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static BentoBox.Native;

namespace BentoBox;

internal sealed partial class BentoForm
{
    /// <summary>
    /// The drawing order matters: each layer is painted over the previous one, and the slot pass
    /// last replaces whatever the frame layers left inside each slot. Smoothing and interpolation
    /// are restored at the end and compositing after the slot loop, so the caller's Graphics comes
    /// back unchanged.
    /// </summary>
    private void PaintFrame(Graphics g)
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        bool maximized = WindowState == FormWindowState.Maximized;

        ThemePalette pal = Pal;
        var border = pal.Border;
        // A maximized window has no rounded corners, so it gets an empty path that the next line
        // fills with the full rectangle.
        using var windowPath = maximized ? new GraphicsPath() : RoundedRect(new Rectangle(0, 0, w, h), BoxRadius);
        if (maximized) windowPath.AddRectangle(new Rectangle(0, 0, w, h));
        // Hidden slots, and slots 4 px or less in either dimension, are skipped and keep the frame
        // layers beneath them.
        var live = _slots.Where(s => !s.Hidden && s.Bounds.Width > 4 && s.Bounds.Height > 4).ToList();

        var oldSmooth = g.SmoothingMode;
        var oldInterp = g.InterpolationMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var holeBrush = new SolidBrush(HoleFill))
            g.FillPath(holeBrush, windowPath);

        // An active snip swap forces the blurred backdrop even when BlurOn is false.
        bool blurOn = BlurOn || _snipSwap;
        if (blurOn && border.BlurPx96 > 0 && _blurBmp is { } blurBmp)
            FillBlur(g, blurBmp, windowPath, w, h);

        if (border.FillTop.A > 0 || border.FillBottom.A > 0)
        {
            // Math.Max(1, h) keeps the gradient rectangle from having zero height, which
            // LinearGradientBrush rejects.
            using var fill = new LinearGradientBrush(new Rectangle(0, 0, w, Math.Max(1, h)), border.FillTop, border.FillBottom, LinearGradientMode.Vertical);
            g.FillPath(fill, windowPath);
        }
        Sheen(g, windowPath, new Rectangle(0, 0, w, h), border);

        if (GrainTile(border.GrainMax) is { } gt)
        {
            using var gb = new TextureBrush(gt, WrapMode.Tile);
            g.FillPath(gb, windowPath);
        }

        var slotsPal = pal.Slots;
        var oldComposite = g.CompositingMode;
        foreach (var s in live)
        {
            using var slotPath = RoundedRect(s.Bounds, SlotRadius);

            // 1) overwrite everything below: occupied = solid FrameFill, empty = border-hole color.
            g.CompositingMode = CompositingMode.SourceCopy;
            if (s.Occupied)
            {
                // The content hole is skipped when the content rectangle is empty or the active
                // tab has a Pending value; the slot then stays solid FrameFill.
                using (var fill = new SolidBrush(FrameFill)) g.FillPath(fill, slotPath);
                // Transparent hole over the app canvas, matching its rounded corners.
                if (s.Content.Width > 0 && s.Content.Height > 0 && s.ActiveTab?.Pending == null)
                {
                    var prev = g.Save();
                    // Clipping to the slot path keeps the hole inside the slot's rounded outline;
                    // Restore removes the clip again.
                    g.SetClip(slotPath, CombineMode.Intersect);
                    // Under SourceCopy a fully transparent brush writes alpha 0 into the pixels
                    // rather than drawing nothing, which is what makes the hole.
                    using var canvasFill = new SolidBrush(Color.Transparent);
                    var (cr, ib) = ContentRadii(s);
                    // Match the corner mask to the real WebView2 corner edge.
                    if (cr > 0 || ib > 0)
                    {
                        var smooth0 = g.SmoothingMode;
                        var pixel0 = g.PixelOffsetMode;
                        // With no antialiasing and a half-pixel offset, each edge pixel of the
                        // polygon is either fully written or left alone, so no blended fringe
                        // remains.
                        g.SmoothingMode = SmoothingMode.None;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.FillPolygon(canvasFill, CornerMask.Outline(s.Content, cr, ib));
                        g.SmoothingMode = smooth0;
                        g.PixelOffsetMode = pixel0;
                    }
                    else g.FillRectangle(canvasFill, s.Content);
                    g.Restore(prev);
                }
                // Occupied slots skip step 2; the next iteration sets SourceCopy again before
                // filling.
                continue;
            }
            else
            {
                using (var hole = new SolidBrush(HoleFill)) g.FillPath(hole, slotPath);
            }

            // 2) empty slots: qualities composited over the hole color within the rounded arc.
            g.CompositingMode = CompositingMode.SourceOver;

            // _blurSlots exists only when the slot radius differs from the border radius;
            // otherwise the border blur is reused.
            if (blurOn && slotsPal.BlurPx96 > 0 && (_blurSlots ?? _blurBmp) is { } sb)
                FillBlur(g, sb, slotPath, w, h);

            if (slotsPal.FillTop.A > 0 || slotsPal.FillBottom.A > 0)
            {
                // The gradient rectangle extends one pixel past the slot at the top and bottom, so
                // the slot's edge rows fall inside the gradient span.
                using var fill = new LinearGradientBrush(
                    new Rectangle(s.Bounds.X, s.Bounds.Y - 1, s.Bounds.Width, s.Bounds.Height + 2),
                    slotsPal.FillTop, slotsPal.FillBottom, LinearGradientMode.Vertical);
                g.FillPath(fill, slotPath);
            }
            // The sheen is added only to slots that have opacity or blur.
            if (slotsPal.Opacity > 0 || slotsPal.BlurPx96 > 0) Sheen(g, slotPath, s.Bounds, slotsPal);

            if (GrainTile(slotsPal.GrainMax) is { } sgt)
            {
                using var gb = new TextureBrush(sgt, WrapMode.Tile);
                g.FillPath(gb, slotPath);
            }
        }
        g.CompositingMode = oldComposite;

        // The accent alpha scales HighlightA by 18/58, with a floor of 12: HighlightA 116 gives
        // 36, and 29 gives 9, which is raised to 12.
        using (var accent = new Pen(border.Highlight(Math.Max(12, border.HighlightA * 18 / 58)), 1f))
            g.DrawLine(accent, Pad, TopBar - Sc(6) - 0.5f, w - Pad, TopBar - Sc(6) - 0.5f);

        // The bevel radius follows the window path: 0 when maximized, BoxRadius otherwise.
        DrawBevel(g, new Rectangle(0, 0, w, h), maximized ? 0 : BoxRadius, false, false, border);

        g.InterpolationMode = oldInterp;
        g.SmoothingMode = oldSmooth;
    }

    // Draws the blurred backdrop bitmap stretched to w x h, clipped to the path.
    private static void FillBlur(Graphics g, Bitmap bb, GraphicsPath path, int w, int h)
    {
        var prev = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.Bilinear;
        // TileFlipXY makes bilinear samples past an edge come from a mirror image, not from the
        // opposite edge.
        using var tb = new TextureBrush(bb, WrapMode.TileFlipXY);
        // This stretches the half-size bitmap over the whole window; a 500x300 bitmap in a
        // 1000x600 window is scaled by 2 in each direction.
        tb.ScaleTransform(w / (float)bb.Width, h / (float)bb.Height);
        g.FillPath(tb, path);
        g.InterpolationMode = prev;
    }

    // Highlight wash over the top half of the path, fading from SheenA to transparent.
    private static void Sheen(Graphics g, GraphicsPath path, Rectangle r, SurfacePalette p)
    {
        if (p.SheenA <= 0 || r.Height < 4) return;
        // The gradient starts one row above r and the clip stops before the band ends. For
        // example, height 40 gives band 20, a gradient from Y-1 to Y+19 and a clip over rows Y
        // through Y+18.
        int band = Math.Max(2, r.Height / 2);
        using var sb = new LinearGradientBrush(
            new Rectangle(r.X, r.Y - 1, r.Width, band + 1),
            p.Highlight(p.SheenA), Color.FromArgb(0, p.HighlightRgb), LinearGradientMode.Vertical);
        var prev = g.Save();
        g.SetClip(new Rectangle(r.X, r.Y, r.Width, band - 1), CombineMode.Intersect);
        g.FillPath(sb, path);
        g.Restore(prev);
    }

    // --- Grain ---

    // Tile of grayscale noise with alpha capped at max/255, cached per DPI.
    private Bitmap? GrainTile(int max)
    {
        if (max <= 0) return null;
        // Tiles are cached by alpha cap and DPI, so a DPI change builds a new tile.
        if (_grainTiles.TryGetValue((max, DeviceDpi), out var t)) return t;
        // Past 24 entries the whole cache is disposed and emptied rather than trimmed.
        if (_grainTiles.Count > 24)
        {
            foreach (var old in _grainTiles.Values) old.Dispose();
            _grainTiles.Clear();
        }

        int n = Math.Max(64, Sc(128));
        // The fixed seed makes the same size and cap always produce the same noise.
        var rnd = new Random(179);
        var px = new int[n * n];
        for (int i = 0; i < px.Length; i++)
        {
            int a = rnd.Next(0, max + 1);
            int c = rnd.Next(2) == 0 ? a : 0;
            // Pixels are premultiplied. When the colour channels equal alpha the pixel is white at
            // that alpha; when they are 0 it is black at that alpha. For example, a = 12 gives
            // 0x0C0C0C0C or 0x0C000000.
            px[i] = (a << 24) | (c << 16) | (c << 8) | c;
        }
        var bmp = new Bitmap(n, n, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        // Rows are copied one at a time at Stride offsets, so any row padding in the bitmap is
        // respected.
        for (int y = 0; y < n; y++) Marshal.Copy(px, y * n, data.Scan0 + y * data.Stride, n);
        bmp.UnlockBits(data);
        _grainTiles[(max, DeviceDpi)] = bmp;
        return bmp;
    }

    bool BlurOn => Pal.BlurWanted && _affinityOk;

    void InitBlur()
    {
        // The guard attaches each Tick handler only once. The periodic timer captures without
        // forcing; the kick timer stops itself and forces one rebuild.
        if (_blurInit) return;
        _blurInit = true;
        _blurTimer.Tick += (_, _) => CaptureBackdrop(false);
        _blurKick.Tick += (_, _) => { _blurKick.Stop(); CaptureBackdrop(true); };
    }

    // WDA_EXCLUDEFROMCAPTURE (17, Win10 2004+) or WDA_NONE (0). Re-applied with every palette change.
    void ApplyAffinity()
    {
        if (!IsHandleCreated || IsDisposed) return;
        InitBlur();
        // A palette reload during a Snipping grab must not leave the own-screenshot swap active.
        if (_snipSwap) EndSnipSwap("frame blur setting changed", false);
        // OsBuild 19041 is the minimum build for the exclude value.
        bool want = Pal.BlurWanted, osOk = OsBuild >= 19041;
        uint aff = (want && osOk) ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE;
        bool setOk = SetWindowDisplayAffinity(Handle, aff);
        int err = setOk ? 0 : Marshal.GetLastWin32Error();
        // The same affinity goes to every live web tab host window.
        foreach (var ws in WebTabs())
            if (ws.Host is { IsDisposed: false, IsHandleCreated: true } host)
                SetWindowDisplayAffinity(host.Handle, aff);
        // Success is judged by reading the affinity back, not only by the setter's return value.
        GetWindowDisplayAffinity(Handle, out uint got);
        _affinityOk = want && osOk && setOk && got == WDA_EXCLUDEFROMCAPTURE;
        _affinityInfo = $"blur {(want ? "ON" : "off")} (border {Pal.Border.Blur}%, slots {Pal.Slots.Blur}%); requested {(aff == WDA_NONE ? "WDA_NONE" : "WDA_EXCLUDEFROMCAPTURE")} -> {(setOk ? "ok" : $"FAILED (error {err})")}; current 0x{got:X}"
                        + (want && !osOk ? " (needs Windows 10 2004+)" : "") + (_affinityOk ? "; hidden from screenshots" : "; visible in screenshots");
        Trail.Add("affinity: " + _affinityInfo);
        if (_affinityOk) { _blurTimer.Start(); QueueCapture(); }
        else { _blurTimer.Stop(); _blurKick.Stop(); _blurBmp?.Dispose(); _blurBmp = null; _blurSlots?.Dispose(); _blurSlots = null; _capHash = 0; }
        Invalidate();
    }

    // Host forms are separate windows; apply the same capture setting per host.
    void SetHostAffinity(Form host)
    {
        // This uses BlurOn rather than BlurWanted, so hosts are excluded only after exclusion
        // succeeded on the main window.
        if (host.IsHandleCreated) SetWindowDisplayAffinity(host.Handle, BlurOn ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
    }

    void QueueCapture()
    {
        // If 33 ms have passed since the last capture, the kick fires after 1 ms; otherwise after
        // 33 ms. While the kick is pending, further calls do nothing, so bursts of requests lead
        // to one capture. For example, a capture 10 ms ago means the next one comes in 33 ms.
        if (!BlurOn) return;
        // Initial 1ms priority is intentional and single-shot - do not turn it into a repeating fast timer.
        if (Environment.TickCount64 - _lastCapTicks >= 33 && !_blurKick.Enabled) { _blurKick.Interval = 1; _blurKick.Start(); }
        else if (!_blurKick.Enabled) { _blurKick.Interval = 33; _blurKick.Start(); }
    }

    // Grab the screen under the window at half resolution (the window itself is excluded from capture) and blur it.
    void CaptureBackdrop(bool force)
    {
        // The capture is skipped during a snip swap, while dormant, hidden or minimized, or before
        // the handle exists.
        if (!BlurOn || _snipSwap || !IsHandleCreated || IsDisposed || !Visible || Dormant ||
            WindowState == FormWindowState.Minimized) return;
        if (!GetWindowRect(Handle, out Native.RECT r)) return;
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        if (w < 4 || h < 4) return;
        // The capture size rounds up: a 1001x600 window gives 501x300.
        int cw = (w + 1) / 2, ch = (h + 1) / 2;

        var sw = Stopwatch.StartNew();
        EnsureCap(cw, ch);
        // EnsureCap leaves _capDC at zero when the DIB section could not be created.
        if (_capDC == IntPtr.Zero) return;
        var screen = GetDC(IntPtr.Zero);
        try
        {
            SetStretchBltMode(_capDC, STRETCH_HALFTONE); // averages 2x2.
            SetBrushOrgEx(_capDC, 0, 0, IntPtr.Zero);    // HALFTONE requires resetting the brush origin.
            StretchBlt(_capDC, 0, 0, cw, ch, screen, r.Left, r.Top, w, h, SRCCOPY);
        }
        finally { ReleaseDC(IntPtr.Zero, screen); }
        // The time is stamped before the unchanged check, so skipped captures still count for
        // QueueCapture's throttle.
        _lastCapTicks = Environment.TickCount64;
        int n = cw * ch;
        // The buffers only grow; _tmpBuf always matches _capBuf's length for BoxBlur.
        if (_capBuf.Length < n) { _capBuf = new int[n]; _tmpBuf = new int[n]; }
        // The DIB width is rounded up to a multiple of 64, so each row is read at the DIB's own
        // width but only cw pixels are copied.
        int stride = _capSize.Width;
        for (int y = 0; y < ch; y++)
            Marshal.Copy(_capBits + y * stride * 4, _capBuf, y * cw, cw);

        // Unchanged capture: skip the bitmap rebuild.
        int hash = 17 ^ (w * 7919) ^ (h * 104729) ^ (BlurRadius(Pal.Border) * 31337) ^ (BlurRadius(Pal.Slots) * 7);
        for (int i = 0; i < n; i++) hash = unchecked(hash * 31 + _capBuf[i]);
        if (!force && hash == _capHash && _blurBmp != null) { _capSkips++; return; }
        _capHash = hash;

        if (_rawBuf.Length < n) _rawBuf = new int[n];
        // The raw capture is kept in _rawBuf so BuildBlurs can run again from it.
        Array.Copy(_capBuf, _rawBuf, n); _rawW = cw; _rawH = ch;
        BuildBlurs();
        _blurFor = new Size(w, h);
        _captures++;
        _capMs = sw.Elapsed.TotalMilliseconds;
        RenderLayered();
    }

    // Blur radius in half-res pixels: BlurPx96 scaled to the DPI, halved.
    int BlurRadius(SurfacePalette p) => p.BlurPx96 > 0 ? Math.Max(1, (int)Math.Round(p.BlurPx96 * DeviceDpi / 96.0 / 2)) : 0;

    void BuildBlurs()
    {
        int n = _rawW * _rawH;
        if (n <= 0 || _rawBuf.Length < n) return;
        // The radius is BlurPx96 × DPI/96 ÷ 2, with a minimum of 1. For example, 20 at 144 DPI
        // gives 15, and 1 at 96 DPI rounds 0.5 down to 0, which is raised to 1.
        int r1 = BlurRadius(Pal.Border), r2 = BlurRadius(Pal.Slots);
        _blurR = r1; _blurRS = r2;
        // The main bitmap uses the border radius, or the slot radius when the border radius is 0,
        // and is never below 1.
        _blurBmp = BlurTo(Math.Max(1, r1 > 0 ? r1 : r2), _blurBmp);
        // A separate slot bitmap is built only for a nonzero slot radius that differs from the
        // border radius.
        if (r2 > 0 && r2 != r1)
        {
            _blurSlots = BlurTo(r2, _blurSlots);
        }
        else { _blurSlots?.Dispose(); _blurSlots = null; }
    }

    // Two-pass (horizontal, then vertical) box blur of the RGB channels in place; tmp holds the intermediate pass.
    static void BoxBlur(int[] px, int[] tmp, int w, int h, int r)
    {
        // Each pixel becomes the average of 2r+1 neighbours. Indexes past an edge clamp to the
        // edge pixel, so r = 2 at x = 0 counts px[0] three times plus px[1] and px[2].
        int win = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            int rs = 0, gs = 0, bs = 0;
            // The first window sum is built with clamped indexes; each output then slides the
            // window one pixel by subtracting the pixel leaving it and adding the one entering it.
            for (int i = -r; i <= r; i++) { int p = px[row + Math.Clamp(i, 0, w - 1)]; rs += (p >> 16) & 255; gs += (p >> 8) & 255; bs += p & 255; }
            for (int x = 0; x < w; x++)
            {
                // Integer division truncates each channel, and the top byte of each output pixel
                // is left 0.
                tmp[row + x] = ((rs / win) << 16) | ((gs / win) << 8) | (bs / win);
                int outp = px[row + Math.Max(x - r, 0)], inn = px[row + Math.Min(x + r + 1, w - 1)];
                rs += ((inn >> 16) & 255) - ((outp >> 16) & 255); gs += ((inn >> 8) & 255) - ((outp >> 8) & 255); bs += (inn & 255) - (outp & 255);
            }
        }
        // The vertical pass reads the horizontal results from tmp and writes the final values back
        // into px.
        for (int x = 0; x < w; x++)
        {
            int rs = 0, gs = 0, bs = 0;
            for (int i = -r; i <= r; i++) { int p = tmp[Math.Clamp(i, 0, h - 1) * w + x]; rs += (p >> 16) & 255; gs += (p >> 8) & 255; bs += p & 255; }
            for (int y = 0; y < h; y++)
            {
                px[y * w + x] = ((rs / win) << 16) | ((gs / win) << 8) | (bs / win);
                int outp = tmp[Math.Max(y - r, 0) * w + x], inn = tmp[Math.Min(y + r + 1, h - 1) * w + x];
                rs += ((inn >> 16) & 255) - ((outp >> 16) & 255); gs += ((inn >> 8) & 255) - ((outp >> 8) & 255); bs += (inn & 255) - (outp & 255);
            }
        }
    }

    // Backing for the desktop grab: top-down 32bpp DIB section at _capBits, sized up to multiples of 64 px.
    void EnsureCap(int w, int h)
    {
        // An existing DIB is kept whenever it is at least as large as requested.
        if (_capDC != IntPtr.Zero && _capSize.Width >= w && _capSize.Height >= h) return;
        FreeCap();
        // Each side is rounded up to a multiple of 64; for example, 501 becomes 512.
        int bw = (w + 63) / 64 * 64, bh = (h + 63) / 64 * 64; // slack so a manual shrink does not reallocate each time.
        // A negative height makes a top-down DIB, so row 0 at _capBits is the top of the screen
        // image; 40 is the header's size.
        var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = bw, biHeight = -bh, biPlanes = 1, biBitCount = 32 };
        _capHbm = CreateDIBSection(IntPtr.Zero, ref bi, 0, out _capBits, IntPtr.Zero, 0);
        if (_capHbm == IntPtr.Zero) return;
        _capDC = CreateCompatibleDC(IntPtr.Zero);
        // The DC's original bitmap is saved so FreeCap can select it back before deleting.
        _capOld = SelectObject(_capDC, _capHbm);
        _capSize = new Size(bw, bh);
    }

    void FreeCap()
    {
        // The original bitmap is selected back before the DC and the DIB are deleted, so the DIB
        // is no longer selected when it is freed.
        if (_capDC != IntPtr.Zero) { SelectObject(_capDC, _capOld); DeleteDC(_capDC); _capDC = IntPtr.Zero; }
        if (_capHbm != IntPtr.Zero) { DeleteObject(_capHbm); _capHbm = IntPtr.Zero; }
        _capSize = Size.Empty;
    }

    /// <summary>
    /// Builds a one-line diagnostic of the affinity result, blur sizes and radii, and capture
    /// counters.
    /// </summary>
    string BlurInfo() => $"{_affinityInfo}; blur {(BlurOn ? (_blurBmp != null ? $"{_blurBmp.Width}x{_blurBmp.Height} half-res, radius border {_blurR} / slots {_blurRS} (half-res px)" : "waiting for first capture") : "not used (plain tint)")}; captures {_captures}, unchanged skips {_capSkips}, last {_capMs:0.0} ms";

    /// <summary>Title font family from the embedded <c>Montserrat-ExtraBold.ttf</c>; null if it cannot be loaded.</summary>
    internal static FontFamily? TitleFamily()
    {
        // Loading is tried once; a failure stays cached as null.
        if (_fontTried) return _titleFamily;
        _fontTried = true;
        try
        {
            using var s = typeof(BentoForm).Assembly.GetManifestResourceStream("BentoBox.Montserrat-ExtraBold.ttf");
            if (s == null) return null;
            var data = new byte[s.Length];
            s.ReadExactly(data);
            // The font bytes are copied into unmanaged memory because AddMemoryFont takes a
            // pointer and a length.
            var handle = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, handle, data.Length);
            // The collection is held in a static field so the returned family keeps its
            // collection.
            _pfc = new PrivateFontCollection();
            _pfc.AddMemoryFont(handle, data.Length);
            _titleFamily = _pfc.Families.Length > 0 ? _pfc.Families[0] : null;
        }
        catch (Exception ex) { Log.Error(ex); _titleFamily = null; }
        return _titleFamily;
    }

    /// <summary>Tab labels and title: ExtraBold Montserrat, else Segoe UI Black / Arial Black, else generic sans bold.</summary>
    internal static Font MakeHeadFont(float px)
    {
        var tf = TitleFamily();
        try
        {
            // The embedded face is ExtraBold, so Regular is used when available and Bold
            // otherwise.
            if (tf != null)
                return new Font(tf, px, tf.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold, GraphicsUnit.Pixel);
        }
        catch (Exception ex) { Log.Error(ex); }

        // Faces are tried in order; a face that is not installed throws and the loop moves on.
        foreach (var facename in new[] { "Segoe UI Black", "Arial Black" })
            try { var family = new FontFamily(facename); return new Font(family, px, FontStyle.Regular, GraphicsUnit.Pixel); } // the font goes on using its family
            catch { }

        return new Font(FontFamily.GenericSansSerif, px, FontStyle.Bold, GraphicsUnit.Pixel);
    }

    Font MakeTitleFont()
    {
        // Sprites made with the previous font are dropped before the new font is built.
        _titleSprite?.Dispose(); _titleSprite = null;
        _titleSpriteHot?.Dispose(); _titleSpriteHot = null;
        ClearButtonSprites();
        return MakeHeadFont(Sc(20));
    }

    /// <summary>
    /// At a 40 px font this adds 0.8 px after each character.
    /// </summary>
    float TitleTracking => _titleFont.Size * 0.02f;                    // 0.02 em letter spacing
    // Uses the sprite built from the per-character path, so measuring matches drawing.
    float MeasureTitle(Graphics g, string text) => EnsureTitleSprite(text)?.Width ?? 0;

    void CheckEtchTheme()
    {
        // Only Slots.Base varies in the key, since TitleGlyphColor takes its colour from it; a
        // change drops the title and button sprites.
        var t = Pal;
        (float aa, float ae, float ab, int bs) k = (0f, 0f, 0f, t.Slots.Base.ToArgb());
        if (k == _etchKey) return;
        _etchKey = k;
        _titleSprite?.Dispose(); _titleSprite = null; _titleSpriteText = null;
        _titleSpriteHot?.Dispose(); _titleSpriteHot = null;
        ClearButtonSprites();
    }

    Bitmap? EnsureTitleSprite(string text)
    {
        CheckEtchTheme();
        // The cached sprite is reused only for the same text; otherwise both sprites are rebuilt.
        if (_titleSprite != null && _titleSpriteText == text) return _titleSprite;
        _titleSprite?.Dispose(); _titleSprite = null; _titleSpriteHot?.Dispose(); _titleSpriteHot = null;
        _titleSprite = BuildTitleSprite(text, EtchStyle.Normal);
        _titleSpriteText = _titleSprite != null ? text : null;
        return _titleSprite;
    }

    // Title text as a path, laid out one character at a time with the title tracking added.
    GraphicsPath TitlePath(string text)
    {
        var path = new GraphicsPath();
        using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
        // MeasureTrailingSpaces makes spaces advance x; typographic measuring alone would give
        // them no width.
        sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        float x = 0;
        // A screen Graphics is used only for measuring the advance widths.
        using (var mg = Graphics.FromHwnd(IntPtr.Zero))
        {
            foreach (char ch in text)
            {
                path.AddString(ch.ToString(), _titleFont.FontFamily, (int)_titleFont.Style, _titleFont.Size, new PointF(x, 0), sf);
                // Each character starts at the sum of the previous characters' widths plus one
                // tracking step each; with widths 10 and 12 and tracking 0.4, the third character
                // starts at 22.8.
                x += mg.MeasureString(ch.ToString(), _titleFont, PointF.Empty, sf).Width + TitleTracking;
            }
        }
        return path;
    }

    int TitleWidth(string text)
    {
        if (text.Length == 0) return 0;
        using var path = TitlePath(text);
        // This matches BuildTitleSprite's bitmap width: the ceiling of the path width plus 2 px
        // padding on each side.
        return (int)Math.Ceiling(path.GetBounds().Width) + 4;
    }

    /// <summary>Title as a flat-colored alpha mask at <see cref="_titleFont"/> size. Cap-height band captured for flush placement.</summary>
    Bitmap? BuildTitleSprite(string text, EtchStyle style)
    {
        try
        {
            if (text.Length == 0) return null;
            using var path = TitlePath(text);
            var rc = path.GetBounds();
            RectangleF capRc;
            // The bounds of an "H" give the capital band, so the top edge does not depend on which
            // letters the title has.
            using (var capPath = TitlePath("H")) capRc = capPath.GetBounds();
            float oy = Math.Min(rc.Top, capRc.Top);                  // top of the text or of a capital, whichever is higher
            float bot = Math.Max(rc.Bottom, capRc.Bottom);
            int pad = 2;
            int w = (int)Math.Ceiling(rc.Width) + pad * 2, h = (int)Math.Ceiling(bot - oy) + pad * 2;
            if (w < 2 || h < 2) return null;
            // The cap offset is in bitmap rows; for example, a capital top at 8 and a text top at
            // 6 give 2 + 2 = 4.
            _titleCapOff = (int)Math.Round(capRc.Top - oy) + pad;
            _titleCapH = (int)Math.Round(capRc.Height);
            using var m = new Matrix();
            // The translation moves the path so its bounds start pad pixels in from the bitmap's
            // top-left corner.
            m.Translate(pad - rc.X, pad - oy);
            path.Transform(m);
            return FlatSprite(MaskFromPath(path, w, h), w, h, TitleGlyphColor(style, 0));
        }
        catch (Exception ex) { Log.Error(ex); return null; }
    }

    /// <summary>
    /// Glyph 2 gets a colour mixed toward a fixed colour in Hover and Pressed; otherwise the colour
    /// is the slot base at a style-dependent alpha, 242 for Normal.
    /// </summary>
    static Color TitleGlyphColor(EtchStyle style, int glyph)
    {
        var inner = Pal.Slots.Base;
        bool mark = glyph == 2;
        return style == EtchStyle.Hover
            ? (mark ? Color.FromArgb(255, ThemePalette.Mix(inner, Color.FromArgb(255, 95, 82), 0.8f))
                      : Color.FromArgb(255, ThemePalette.Mix(inner, Color.White, 0.12f)))
            : style == EtchStyle.Pressed
            ? (mark ? Color.FromArgb(240, ThemePalette.Mix(inner, Color.FromArgb(217, 59, 48), 0.85f))
                      : Color.FromArgb(200, inner))
            : Color.FromArgb(242, inner);
    }

    /// <summary>Premultiplied ARGB sprite: the mask's coverage in a single flat color.</summary>
    static Bitmap FlatSprite(float[] mask, int w, int h, Color c)
    {
        var px = new int[w * h];
        float ac = c.A / 255f;
        for (int i = 0; i < px.Length; i++)
        {
            // Pixels whose coverage is zero stay fully transparent.
            float ca = mask[i] * ac;
            if (ca <= 0) continue;
            // Channels are premultiplied and capped at alpha. For example, colour (242, 200, 100,
            // 50) at mask 0.5 gives ca ≈ 0.4745 and a pixel of (121, 95, 47, 24).
            int a = (int)Math.Round(ca * 255), rr = Math.Min(a, (int)Math.Round(c.R * ca)), gg = Math.Min(a, (int)Math.Round(c.G * ca)), bb = Math.Min(a, (int)Math.Round(c.B * ca));
            px[i] = (a << 24) | (rr << 16) | (gg << 8) | bb;
        }
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
        bmp.UnlockBits(data);
        return bmp;
    }

    string TitleDisplayText()
    {
        string name = string.IsNullOrWhiteSpace(_ws.Name) ? "BentoBox" : _ws.Name.Trim();
        // The space left before the minimize button, after the left padding and margins, is never
        // less than Sc(24).
        int avail = Math.Max(Sc(24), _minBtn.X - (Pad + Sc(4)) - Sc(14));
        // The fitted text is recomputed only when the name or the available width changes.
        if (name == _fitName && avail == _fitAvail) return _fitText!;
        string fitted = name;
        // A binary search finds the longest prefix that fits once trailing spaces are trimmed and
        // "…" is added. The midpoint rounds up so the loop ends; if no prefix fits, only "…" is
        // shown.
        if (TitleWidth(name) > avail) { int lo = 0, hi = name.Length; while (lo < hi) { int m = (lo + hi + 1) / 2; if (TitleWidth(name[..m].TrimEnd() + "…") <= avail) lo = m; else hi = m - 1; } fitted = lo > 0 ? name[..lo].TrimEnd() + "…" : "…"; }
        _fitName = name; _fitAvail = avail; _fitText = fitted;
        return fitted;
    }

}
