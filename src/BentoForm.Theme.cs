/*
 * Draws the form's custom chrome and runs its appearance settings: shadowed text, title-bar button
 * glyphs rasterized into alpha masks and cached, the title sprite with a hover variant, beveled
 * rounded panels with optional glow rings, and a reusable 32-bit DIB section. Theme edits from the
 * menu go through ThemeChanged, which normalizes the settings, applies the palette and asks each
 * open workspace form to RefreshTheme. RefreshTheme rebuilds blur state only when the blur switch
 * or a blur radius differs from the snapshot taken at the last refresh, then repaints. The title
 * menu is a GlassMenu anchored under the title hit area, and its close handler records the close
 * time and scroll position.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Automation;
using System.Drawing.Imaging;

namespace BentoBox;

sealed partial class BentoForm : Form
    {
        private void DrawText(Graphics g, string text, Font font, Rectangle r, Color color, TextFormatFlags flags)
        {
            // Opaque pure white acts as a marker for the theme's TextColor, so a caller cannot
            // draw literal opaque white through this method.
            if (color.R == 255 && color.G == 255 && color.B == 255 && color.A == 255) color = TextColor;
            // TextFormatFlags are translated into a StringFormat because drawing goes through GDI+
            // DrawString; NoWrap keeps one line and HotkeyPrefix.None draws '&' as-is.
            var sf = new StringFormat(StringFormatFlags.NoWrap) {
                Alignment = flags.HasFlag(TextFormatFlags.HorizontalCenter) ? StringAlignment.Center
                           : flags.HasFlag(TextFormatFlags.Right) ? StringAlignment.Far : StringAlignment.Near,
                LineAlignment = flags.HasFlag(TextFormatFlags.VerticalCenter) ? StringAlignment.Center
                           : flags.HasFlag(TextFormatFlags.Bottom) ? StringAlignment.Far : StringAlignment.Near,
                Trimming = flags.HasFlag(TextFormatFlags.EndEllipsis) ? StringTrimming.EllipsisCharacter : StringTrimming.None,
                HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None
            };
            try
            {
                // The caller's rendering hint is saved so the ClearType setting applies only to
                // these two draws.
                var qual = g.TextRenderingHint;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The shadow pass goes first, offset by one pixel right and down in black at alpha
                // 112, so the real text lands on top of it.
                using (var s = new SolidBrush(Color.FromArgb(112, 0, 0, 0)))
                    g.DrawString(text, font, s, new RectangleF(r.X + 1, r.Y + 1, r.Width, r.Height), sf);
                using (var b = new SolidBrush(color))
                    g.DrawString(text, font, b, new RectangleF(r.X, r.Y, r.Width, r.Height), sf);
                g.TextRenderingHint = qual;
            }
            finally { sf.Dispose(); }
        }
        /// <summary>
        /// Returns a row-major coverage array of w*h values from 0 to 1, taken from the alpha of an
        /// antialiased white fill of the path; a pixel about half covered yields about 0.5.
        /// </summary>
        private static float[] MaskFromPath(System.Drawing.Drawing2D.GraphicsPath path, int w, int h)
        {
            var mask = new float[w * h];
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Half offset puts pixel centers at .5 coordinates, so fractional pad values
                    // line up with the grid the same way each time.
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    // Winding fill keeps areas where widened strokes overlap, such as the centre
                    // of the close X, solid instead of leaving holes.
                    path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
                    g.FillPath(Brushes.White, path);
                }

                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                var row = new int[w];
                for (int y = 0; y < h; y++)
                {
                    // Stride can be larger than w*4, so each row is copied from its own offset and
                    // only the first w pixels are read.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, w);
                    // Read as a little-endian int, the alpha byte is the top 8 bits; the & 0xff
                    // drops the sign bits that the shift brings in when alpha is 128 or more.
                    for (int x = 0; x < w; x++) mask[y * w + x] = ((row[x] >> 24) & 0xff) / 255f;
                }
                bmp.UnlockBits(data);
            }
            return mask;
        }
        /// <summary>
        /// Null entries in the cache are skipped when disposing.
        /// </summary>
        private void ClearButtonSprites()
        {
            foreach (var b in _btnSprites.Values) b?.Dispose();
            _btnSprites.Clear();
        }
        /// <summary>
        /// Glyph 2 is the close X, 3 maximize, 4 restore and any other value minimize; state 2 is
        /// pressed, 1 hover, otherwise normal. Results are cached per glyph, state, size and DPI,
        /// but a null from a too-small size or a logged failure is not cached and is retried on the
        /// next call.
        /// </summary>
        private Bitmap? EnsureButtonSprite(int glyph, int state, Size size)
        {
            bool close = glyph == 2;
            CheckEtchTheme();
            var key = (glyph, state, size, DeviceDpi);
            if (_btnSprites.TryGetValue(key, out var cached)) return cached;
            if (size.Width < 4 || size.Height < 4) return null;
            try
            {
                int w = size.Width, h = size.Height;
                // For w=28 the pad is 10.5, so the X runs from 10.5 to 17.5; the stroke is 2.25 px
                // at 96 DPI and 4.5 px at 192 DPI.
                float pad = w * 10f / 28f + 0.5f;
                float strokePx = (float)(DeviceDpi / 96.0 * 2.25);
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    if (close)
                    {
                        path.AddLine(pad, pad, w - pad, h - pad);
                        path.StartFigure();
                        path.AddLine(w - pad, pad, pad, h - pad);
                    }
                    else if (glyph == 3)                                  // Maximize: square
                    {
                        // For w=28, cp=9.5 gives a 9×9 square from 9.5 to 18.5.
                        float cp = w * 9f / 28f + 0.5f;
                        path.AddRectangle(new RectangleF(cp, cp, w - 2 * cp, h - 2 * cp));
                    }
                    else if (glyph == 4)                                  // Restore: offset pair
                    {
                        // For w=28: cp=10.5, inner=7, d=3. The front square covers x 9–16 and y
                        // 12–19, and the open back outline runs (12,9)→(19,9)→(19,16), showing
                        // only the top and right edges of a second square shifted up and right by
                        // d.
                        float cp = w * 10f / 28f + 0.5f;
                        float inner = w - 2 * cp;
                        float d = Math.Max(2f, w * 3f / 28f);
                        path.AddRectangle(new RectangleF(cp - d / 2, cp + d / 2, inner, inner));
                        path.StartFigure();
                        path.AddLines(new[] {
                            new PointF(cp + d / 2, cp + d / 2 - d),
                            new PointF(cp + d / 2 + inner, cp + d / 2 - d),
                            new PointF(cp + d / 2 + inner, cp + d / 2 - d + inner),
                        });
                    }
                    else                                                   // Minimize: baseline
                    {
                        float my = h / 2f;
                        // The minimize bar sits on the vertical centre and reaches one pixel
                        // beyond the pad on each side.
                        path.AddLine(pad - 1, my, w - pad + 1, my);
                    }
                    // Widen turns the centre lines into the outline of a round-capped stroke, so
                    // filling that outline in MaskFromPath reproduces the stroke.
                    using (var pen = new Pen(Color.White, strokePx)
                    { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                        path.Widen(pen);
                    path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
                    var mask = MaskFromPath(path, w, h);
                    var style = state == 2 ? EtchStyle.Pressed : state == 1 ? EtchStyle.Hover : EtchStyle.Normal;
                    var bmp = FlatSprite(mask, w, h, TitleGlyphColor(style, glyph));
                    _btnSprites[key] = bmp;
                    return bmp;
                }
            }
            catch (Exception ex) { Log.Error(ex); return null; }
        }
        /// <summary>
        /// The hover sprite is used while the title is hovered or the menu is open. It is rebuilt
        /// when it is missing or its size differs from the normal sprite.
        /// </summary>
        private void DrawTitle(Graphics g, string text, Rectangle r)
        {
            var sprite = EnsureTitleSprite(text);
            if (sprite is not null && (_hoverTitle || MenuOpen)
                && (_titleSpriteHot is null || _titleSpriteHot.Size != sprite.Size))
            {
                _titleSpriteHot?.Dispose();
                _titleSpriteHot = BuildTitleSprite(text, EtchStyle.Hover);
            }
            if (sprite is not null && (_hoverTitle || MenuOpen)) sprite = _titleSpriteHot ?? sprite;
            if (sprite is null) return;
            // Centres the cap height in r, then shifts it up by _titleCapOff and down one scaled
            // pixel; with r.Y=0, height 40, cap 12, offset 3 and Sc(1)=1, the top is 12.
            int capTop = r.Y + (r.Height - _titleCapH) / 2 - _titleCapOff + Sc(1);
            var prevInterp = g.InterpolationMode;
            // The sprite is drawn at its own size with nearest-neighbour sampling, so pixels are
            // copied 1:1 without resampling.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImage(sprite, new Rectangle(r.X, capTop, sprite.Width, sprite.Height),
                        0, 0, sprite.Width, sprite.Height, GraphicsUnit.Pixel);
            g.InterpolationMode = prevInterp;
        }
        /// <summary>
        /// The DIB only grows: it is kept while at least as large as requested. Otherwise both
        /// sides are rounded up to multiples of 128, so 1000×130 allocates 1024×256.
        /// </summary>
        private void EnsureDib(int w, int h)
        {
            if (_dibBmp is not null && _dibSize.Width >= w && _dibSize.Height >= h) return;
            FreeDib();
            int dw = (w + 127) / 128 * 128, dh = (h + 127) / 128 * 128;
            // A negative height makes a top-down DIB, so row 0 of the wrapping Bitmap is the top
            // row.
            var bi = new Native.BITMAPINFOHEADER { biSize = 40, biWidth = dw, biHeight = -dh, biPlanes = 1, biBitCount = 32 };
            _dibHbm = Native.CreateDIBSection(IntPtr.Zero, ref bi, 0, out var bits, IntPtr.Zero, 0);
            // On failure FreeDib has already cleared _dibBmp, so callers must treat a null _dibBmp
            // as no surface.
            if (_dibHbm == IntPtr.Zero) return;
            _dibDC = Native.CreateCompatibleDC(IntPtr.Zero);
            _dibOld = Native.SelectObject(_dibDC, _dibHbm);
            // The Bitmap wraps the DIB memory directly with a stride of dw*4 and does not own it,
            // which is why FreeDib disposes it before the section is deleted.
            _dibBmp = new Bitmap(dw, dh, dw * 4, PixelFormat.Format32bppPArgb, bits);
            _dibSize = new Size(dw, dh);
        }
        private void FreeDib()
        {
            _dibBmp?.Dispose(); _dibBmp = null;
            // The original object is selected back before DeleteDC, and the DIB is deleted only
            // after it is no longer selected into the DC.
            if (_dibDC != IntPtr.Zero) { Native.SelectObject(_dibDC, _dibOld); Native.DeleteDC(_dibDC); _dibDC = IntPtr.Zero; }
            if (_dibHbm != IntPtr.Zero) { Native.DeleteObject(_dibHbm); _dibHbm = IntPtr.Zero; }
            _dibSize = Size.Empty;
        }
        /// <summary>
        /// Paints optional glow rings inside r, then a 1 px outline split on the diagonal from the
        /// top-right corner to the bottom-left corner. The top and left edges get the highlight
        /// colour and the bottom and right edges a black shadow.
        /// </summary>
        private void DrawBevel(Graphics g, Rectangle r, int radius, bool hot, bool glow,
                               SurfacePalette? sp = null)
        {
            sp ??= Pal.Slots;
            if (r.Width < 4 || r.Height < 4) return;
            var oldSmooth = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (glow) {
                // Ring alpha fades linearly. With a peak of 120 and 6 rings, alphas are 120, 100,
                // 80, 60, 40, 20, each ring inset one more pixel with a corner radius one smaller,
                // down to a minimum of 1.
                int rings = Math.Max(3, Sc(6));
                int peak = hot ? sp.GlowHotA : sp.GlowA;
                for (int k = 1; k <= rings; k++) {
                    int alpha = (int)(peak * (1f - (k - 1f) / rings));
                    if (alpha <= 0) break;
                    var outer = new Rectangle(r.X + k, r.Y + k, r.Width - 1 - 2 * k, r.Height - 1 - 2 * k);
                    if (outer.Width < 2 || outer.Height < 2) break;
                    using var gp = RoundedRect(outer, Math.Max(1, radius - k));
                    using var ringPen = new Pen(sp.Highlight(alpha), 1f);
                    g.DrawPath(ringPen, gp);
                }
            }
            using var inset = RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), radius);
            // Each clip is set inside Save/Restore so the triangle clip does not leak into the
            // other pass or into later drawing. The triangles reach 2 px past r so antialiased
            // edge pixels are not cut off.
            var savedHi = g.Save();
            using (var upperRight = new System.Drawing.Drawing2D.GraphicsPath())
            {
                upperRight.AddPolygon(new[] {
                    new Point(r.X - 2, r.Y - 2), new Point(r.Right + 2, r.Y - 2), new Point(r.X - 2, r.Bottom + 2) });
                g.SetClip(upperRight, System.Drawing.Drawing2D.CombineMode.Intersect);
                using var penHi = new Pen(sp.Highlight(hot ? sp.HighlightHotA : sp.HighlightA), 1f);
                g.DrawPath(penHi, inset);
            }
            g.Restore(savedHi);
            var savedShadow = g.Save();
            using (var lowerLeft = new System.Drawing.Drawing2D.GraphicsPath())
            {
                lowerLeft.AddPolygon(new[] {
                    new Point(r.Right + 2, r.Y - 2), new Point(r.Right + 2, r.Bottom + 2), new Point(r.X - 2, r.Bottom + 2) });
                g.SetClip(lowerLeft, System.Drawing.Drawing2D.CombineMode.Intersect);
                using var penShadow = new Pen(Color.FromArgb(sp.ShadowA, 0, 0, 0), 1f);
                g.DrawPath(penShadow, inset);
            }
            g.Restore(savedShadow);
            g.SmoothingMode = oldSmooth;
        }
        /// <summary>
        /// Uses 900×550 scaled by the effective DPI of the monitor at the work-area centre, capped
        /// at 90% of the work area and centred. At 144 DPI on a 1366×728 area this gives 1229×655
        /// at (68, 36).
        /// </summary>
        private Rectangle DefaultBounds()
        {
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            uint dpm = 96;
            try {
                // MONITOR_DEFAULTTONEAREST picks the nearest monitor; DPI type 0 is the effective
                // DPI, and 0 is success. On any failure dpm stays 96.
                var hm = Native.MonitorFromPoint(new Native.POINT { X = wa.X + wa.Width / 2, Y = wa.Y + wa.Height / 2 }, Native.MONITOR_DEFAULTTONEAREST);
                if (hm != IntPtr.Zero && Native.GetDpiForMonitor(hm, 0, out uint mdx, out _) == 0 && mdx > 0) dpm = mdx;
            } catch { }
            int dw = Math.Min((int)(900 * dpm / 96), (int)(wa.Width * 0.9));
            int dh = Math.Min((int)(550 * dpm / 96), (int)(wa.Height * 0.9));
            return new Rectangle(wa.X + (wa.Width - dw) / 2, wa.Y + (wa.Height - dh) / 2, dw, dh);
        }
        /// <summary>
        /// Selects which surface the menu edits: the boxes (slots) when _themeSlots is set,
        /// otherwise the border.
        /// </summary>
        private SurfaceTheme ActiveSurface => _themeSlots ? _settings.Theme.Slots : _settings.Theme.Border;
        /// <summary>
        /// save is false during live slider drags and true on commit. When no workspace form is
        /// registered, only this form is refreshed.
        /// </summary>
        private void ThemeChanged(bool save)
        {
            _settings.Theme.Normalize();
            ThemePalette.Apply(_settings.Theme);
            foreach (var f in WorkspaceManager.Forms.Count > 0 ? WorkspaceManager.Forms.ToList() : new List<BentoForm> { this })
                if (!f.IsDisposed) f.RefreshTheme();
            if (save) { _settings.Save(); Trail.Add($"theme: border [{Pal.Describe(Pal.Border)}] slots [{Pal.Describe(Pal.Slots)}]"); }
        }
        /// <summary>
        /// These snapshots are what RefreshTheme compares against to decide whether blur needs
        /// rebuilding.
        /// </summary>
        private void NoteThemeApplied() { _themeBlurWanted = Pal.BlurWanted; _themeRb = BlurRadius(Pal.Border); _themeRs = BlurRadius(Pal.Slots); }
        internal void RefreshTheme()
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (Pal.BlurWanted != _themeBlurWanted) ApplyAffinity();
            else if (BlurOn && (BlurRadius(Pal.Border) != _themeRb || BlurRadius(Pal.Slots) != _themeRs))
            { BuildBlurs(); _capHash = 0; }
            NoteThemeApplied();
            CheckEtchTheme();
            Invalidate();
            RenderLayered();
            _menu?.Redraw();
        }
        private void SetTint(string hex) { ActiveSurface.ColorHex = hex; ThemeChanged(true); }
        private void ResetDefaults() { _settings.Theme = ThemeSettings.Default(); ThemeChanged(true); }
        /// <summary>
        /// Opens the colour dialog at the current tint. Exceptions from the dialog are logged, and
        /// afterwards the title menu is reopened with the "look" section expanded.
        /// </summary>
        private void PickCustomTint()
        {
            var s = ActiveSurface;
            ThemePalette.TryParseHex(s.ColorHex, out var cur);
            try
            {
                using (var dlg = new ColorDialog { Color = cur, FullOpen = true, AnyColor = true, SolidColorOnly = true })
                using (var host = DialogTop.Host(this))
                    if (dlg.ShowDialog(host) == DialogResult.OK) { s.ColorHex = ThemePalette.ToHex(dlg.Color); ThemeChanged(true); }
            }
            catch (Exception ex) { Log.Error(ex); }
            if (IsDisposed) return;
            _menuExpanded.Add("look");
            // BeginInvoke defers the reopen to a later message, and it is skipped if the form was
            // disposed or a menu is already open.
            BeginInvoke(new Action(() => { if (!IsDisposed && !MenuOpen) { var tb = TitleHitRect(); OpenGlassMenu(BuildTitleMenu, _menuExpanded, PointToScreen(new Point(tb.X, TopBar - Sc(6)))); } }));
        }
        /// <summary>
        /// ActiveSurface is read when the slider moves, so it edits whichever surface is selected
        /// then. Moving it applies without saving; committing saves.
        /// </summary>
        private MenuRow ThemeSlider(string key, string text, Func<SurfaceTheme, int> get, Action<SurfaceTheme, int> set) =>
            MenuRow.Slider("theme:" + key, text, get(ActiveSurface), v => { set(ActiveSurface, v); ThemeChanged(false); }, v => { set(ActiveSurface, v); ThemeChanged(true); });
        private void AddAppearanceRows(List<MenuRow> rows)
        {
            var s = ActiveSurface;
            rows.Add(MenuRow.ChipRow("", new[] {
                new Chip("Border", () => _themeSlots = false, on: !_themeSlots),
                new Chip("Boxes", () => _themeSlots = true, on: _themeSlots),
                new Chip("Reset", ResetDefaults) }));
            // The current hex is upper-cased and compared exactly with each swatch's hex. When
            // nothing matches, only the Custom chip is on and it shows the current colour.
            string curHex = s.ColorHex.ToUpperInvariant();
            bool onPreset = ThemePalette.Swatches.Any(sw => sw.Hex == curHex);
            var chips = new List<Chip>();
            foreach (var (name, hex) in ThemePalette.Swatches)
            {
                ThemePalette.TryParseHex(hex, out var c);
                chips.Add(new Chip(name, () => SetTint(hex), on: curHex == hex) { Swatch = c });
            }
            ThemePalette.TryParseHex(curHex, out var custom);
            chips.Add(new Chip("Custom…", PickCustomTint, false, on: !onPreset) { Swatch = onPreset ? (Color?)null : custom });
            rows.Add(MenuRow.ChipRow("Tint", chips));
            rows.Add(ThemeSlider("opacity", "Opacity", x => x.Opacity, (x, v) => x.Opacity = v));
            rows.Add(ThemeSlider("gloss", "Gloss", x => x.Gloss, (x, v) => x.Gloss = v));
            rows.Add(ThemeSlider("grain", "Grain", x => x.Grain, (x, v) => x.Grain = v));
            rows.Add(ThemeSlider("blur", "Blur", x => x.Blur, (x, v) => x.Blur = v));
            if (Pal.BlurWanted) rows.Add(MenuRow.Label("Blur hides BentoBox from screenshots and screen sharing, except while you snip."));
            rows.Add(MenuRow.Sep());
        }
        /// <summary>
        /// The width comes from the title sprite, or 120 scaled pixels without one. It is capped to
        /// end 6 scaled pixels before the minimize button and is never narrower than 24 scaled
        /// pixels.
        /// </summary>
        private Rectangle TitleHitRect()
        {
            int textW = EnsureTitleSprite(TitleDisplayText())?.Width
                        ?? Sc(120);
            int right = Math.Min(Pad + textW + Sc(10), _minBtn.X - Sc(6));
            return new Rectangle(Pad, Sc(4), Math.Max(Sc(24), right - Pad), TopBar - Sc(12));
        }
        private bool MenuOpen => _menu is { IsDisposed: false };
        private void ToggleTitleMenu()
        {
            if (MenuOpen) { _menu!.CloseMenu(); return; }
            // Toggles within 500 ms of the menu closing are ignored, so a click that already
            // closed the menu does not reopen it at once.
            if (Environment.TickCount64 - _menuClosedTicks < 500) return;
            var tb = TitleHitRect();
            OpenGlassMenu(BuildTitleMenu, _menuExpanded, PointToScreen(new Point(tb.X, TopBar - Sc(6))));
        }
        /// <summary>
        /// Any open menu is closed first. While the new menu is open it rebuilds on
        /// Integrations.Changed and unsubscribes when it closes. The title menu is recognised by
        /// receiving _menuExpanded, and only its scroll position is saved.
        /// </summary>
        private void OpenGlassMenu(Func<List<MenuRow>> build, HashSet<string> expanded, Point at, int width = 360, int scroll = 0)
        {
            if (MenuOpen) _menu!.CloseMenu();
            var menu = new GlassMenu(this, build, expanded, DeviceDpi, width) { ScrollY = scroll };
            _menu = menu;
            bool title = ReferenceEquals(expanded, _menuExpanded);
            Action onStatus = () => { if (!menu.IsDisposed) menu.Rebuild(true); };
            Integrations.Changed += onStatus;
            // _menu is cleared only if it still refers to this menu, since a newer menu may
            // already have replaced it. Invalidate repaints the title, whose hover look depends on
            // MenuOpen.
            menu.FormClosed += (_, _) => { Integrations.Changed -= onStatus; _menuClosedTicks = Environment.TickCount64; if (title) _titleMenuScroll = menu.ScrollY; if (ReferenceEquals(_menu, menu)) _menu = null; Invalidate(); };
            menu.ShowAt(at);
            Invalidate();
        }
    }
