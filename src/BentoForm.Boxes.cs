/*
 * Handles the layout gestures, painting and menus for individual boxes. After boxes are emptied, a
 * coalesced deferred reset relaxes the minimum size and can shrink a window that was grown
 * earlier. Dragging from a box corner splits that box, or drops an empty box onto another one to
 * remove it: CornerAt finds the hit, BeginCornerDrag arms _cornerDrag, UpdateCornerDrag recomputes
 * its Mode, Pos, Orientation and NewArea on each move, DrawCornerDragPreview paints that state,
 * and EndCornerDrag commits it through SplitBox or RemoveEmptyBox. Escape is caught in
 * ProcessCmdKey and cancels the drag. The right-click box menu acts on _slots and _tree to lock,
 * zoom, split, clear or remove a box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace BentoBox
{
    sealed partial class BentoForm : Form
    {
        /// <summary>
        /// One-shot: posts a single deferred reset once boxes have been emptied and
        /// <see cref="_emptied"/> isn't empty. Posted once so a multi-remove drag fires a
        /// single reset; cleared once handled, non-reentrant.
        /// Skipped when the form is closing / disposed / handleless.
        /// </summary>
        void ScheduleEmptiedReset()
        {
            // Nothing is posted when there is nothing to reset, when a post is already queued, or
            // when the form can't or shouldn't run queued work.
            if (_emptied.Count == 0
                || _emptiedPending
                || IsDisposed
                || !IsHandleCreated
                || _closing) return;

            // The flag is set before posting, so every later call returns early until the queued
            // callback runs; that is how several removals in one drag become one reset.
            _emptiedPending = true;
            // BeginInvoke queues the work behind the current message, so all boxes emptied during
            // the current handling are already in _emptied when it runs.
            BeginInvoke(new Action(() =>
            {
                // The flag is cleared before the work, so emptying recorded from here on can
                // schedule a fresh post.
                _emptiedPending = false;
                if (IsDisposed)
                    return;
                // Boxes that were refilled or taken out of _slots since they were recorded are
                // dropped here.
                var boxes = _emptied.Where(s => !s.Occupied && _slots.Contains(s)).ToList();
                // The set is cleared even when no box survives the filter, so stale entries never
                // carry over to the next reset.
                _emptied.Clear();
                if (boxes.Count > 0)
                    AutoResetSizeLimits(boxes);
            }));
        }

        /// <summary>
        /// After an emptying drag, relax the minimum toward the original floor and — if the
        /// window was grown to seat a restored app at 4:3 and the box shrank back — shrink
        /// the window with it so it doesn't keep its empty space. Every other direction keeps
        /// the bounds it has. The shrink runs only while a pre-grow size is held, so a plain
        /// empty box never resizes the window.
        /// </summary>
        void AutoResetSizeLimits(List<Slot> boxes)
        {
            // Maximized / minimized: leave the window alone.
            if (!IsHandleCreated || WindowState != FormWindowState.Normal)
                return;

            // The minimum is recalculated before the shrink math, and the trail line below reports
            // MinimumSize as it stands after this call.
            UpdateMinimumAndGrow();

            // Pre-grow size: in memory (live grow) or the persisted PreGrowWidth/Height.
            var preGrow = _preGrowBounds?.Size
                          ?? (_ws.PreGrowWidth > 0
                              ? new Size(_ws.PreGrowWidth, _ws.PreGrowHeight)
                              : (Size?)null);
            // Stays empty unless the window actually shrinks; it is only a suffix for the trail
            // entry.
            var shrunk = "";
            // Shrinking is considered only when a pre-grow size is known and the window is larger
            // than it in at least one direction.
            if (preGrow is { } pg && (Width > pg.Width || Height > pg.Height))
            {
                // Shrink to what the boxes need at their ratios, but never below the
                // pre-grow size nor above the current window.
                var req = RequiredBoxSizeAtRatios();
                // Example: pre-grow 800x600, window 1200x900, boxes need 1000x500. Width is
                // min(1200, max(800,1000)) = 1000, height is min(900, max(600,500)) = 600, giving
                // 1000x600. It can never exceed the current window.
                var shrinkTo = new Size(
                    Math.Min(Width, Math.Max(pg.Width, req.Width)),
                    Math.Min(Height, Math.Max(pg.Height, req.Height)));
                // Bounds change only if some dimension gets smaller; Left and Top are kept, so the
                // window shrinks toward its top-left corner.
                if (shrinkTo.Width < Width || shrinkTo.Height < Height)
                {
                    Bounds = new Rectangle(Left, Top, shrinkTo.Width, shrinkTo.Height);
                    shrunk = $", box -> {shrinkTo.Width}x{shrinkTo.Height}";
                }
                // The pre-grow size is forgotten only once the window fits within it in both
                // directions. In the 1000x600 example the width is still over 800, so it is kept
                // and a later emptying can shrink further.
                if (shrinkTo.Width <= pg.Width && shrinkTo.Height <= pg.Height)
                    ClearPreGrow();
            }

            // Layout, repaint and refit run even when nothing shrank, because the minimum may have
            // changed.
            DoLayout();
            Invalidate();
            RefitAll();
            Trail.Add($"auto reset size limits (box {string.Join(",", boxes.Select(b => b.Index))} emptied): min {MinimumSize.Width}x{MinimumSize.Height}{shrunk}");
        }

        // ── Corner split gesture ─────────────────────────────────────────

        CornerHit CornerAt(Point p)
        {
            // No corner gestures while a box is zoomed or while the window is minimized.
            if (_zoomSlot >= 0 || WindowState == FormWindowState.Minimized)
                return null;
            int cz = CornerZone;
            foreach (var s in _slots)
            {
                if (s.Hidden)
                    continue;
                // Removal is possible only for an empty box and only while another box remains to
                // take its space.
                bool canRemove = !s.Occupied && _slots.Count > 1;
                // A box offers no corner when the tree forbids more splits and the box can't be
                // removed either.
                if (!_tree.CanSplit && !canRemove)
                    continue;
                var b = s.Bounds;
                // The box must be at least two corner zones wide and tall, so its corner squares
                // never overlap.
                if (b.Width < 2 * cz || b.Height < 2 * cz || !b.Contains(p))
                    continue;
                foreach (int sy in new[] { -1, 1 })
                {
                    // Occupied boxes skip the bottom corners (sy > 0), so only their top corners
                    // react.
                    if (sy > 0 && s.Occupied)
                        continue;
                    foreach (int sx in new[] { -1, 1 })
                    {
                        // A cz×cz square at the chosen corner; sx or sy of -1 means the left or
                        // top edge, +1 the right or bottom edge.
                        var zone = new Rectangle(
                            sx < 0 ? b.X : b.Right - cz,
                            sy < 0 ? b.Y : b.Bottom - cz,
                            cz, cz);
                        // The close button is excluded, so a press on ✕ is never taken as a corner
                        // gesture.
                        if (!zone.Contains(p) || s.CloseBtn.Contains(p))
                            continue;
                        // The first match wins, checked in _slots order and then top-left,
                        // top-right, bottom-left, bottom-right.
                        return new CornerHit(s, sx, sy);
                    }
                }
            }
            return null;
        }

        bool UpdateCornerHover(Point p)
        {
            var hit = CornerAt(p);
            // Repaints only when the hovered corner changes, not on every mouse move.
            if (hit != _hoverCorner)
            {
                _hoverCorner = hit;
                Invalidate();
            }
            // False tells the caller the pointer isn't on a corner, so normal hover handling goes
            // on.
            if (hit == null)
                return false;
            Cursor = Cursors.Cross;
            UpdateWebTip(-1, -1);   // hide any page tooltip while the split cue shows
            return true;
        }

        bool BeginCornerDrag(Point p)
        {
            var hit = CornerAt(p);
            if (hit == null)
                return false;
            // Start is the press point; every later delta in UpdateCornerDrag is measured from it.
            _cornerDrag = new CornerDrag { Hit = hit, Start = p };
            _hoverCorner = hit;
            // Capture keeps mouse moves and the release arriving while the pointer leaves the box
            // or the form.
            Capture = true;
            Cursor = Cursors.Cross;
            Invalidate();
            return true;
        }

        void UpdateCornerDrag(Point p)
        {
            var d = _cornerDrag;
            // The 0x8000 bit of the returned key state marks Escape as held; the drag then ends
            // without committing.
            if ((AsyncKey((int)Keys.Escape) & 0x8000) != 0)
            {
                EndCornerDrag(false);
                return;
            }
            var s = d.Hit.Box;
            var b = s.Bounds;
            int dx = p.X - d.Start.X, dy = p.Y - d.Start.Y;
            // Snapshot of the visible drag state, so the form repaints only when one of these
            // three changes.
            var prev = (d.Mode, d.Pos, d.Orientation);

            // Axis is settled once the pointer claims it (past CornerThreshold) and stays
            // settled until the pointer falls back within the threshold.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < CornerThreshold)
            {
                // Inside the threshold nothing is chosen yet, and a release here commits nothing
                // because EndCornerDrag acts only on Split or Remove.
                d.Mode = CornerMode.Pending;
                d.AxisLocked = false;
                d.Axis.Reset();   // fresh lock next time the pointer crosses the threshold
            }
            else
            {
                // Without a settled axis, the larger delta decides; ties resolve to side-by-side.
                var prevAxis = d.Axis.Axis;
                d.Orientation = d.Axis.Update(dx, dy, CornerThreshold, SplitDeadZone)
                    ?? (Math.Abs(dx) >= Math.Abs(dy)
                        ? SplitOrientation.Horizontal
                        : SplitOrientation.Vertical);

                // Log only actual switches; the first settle is just normal progress.
                if (prevAxis != null && prevAxis != d.Axis.Axis)
                    Trail.Add("corner drag: switched to " + (d.Orientation == SplitOrientation.Horizontal ? "side by side" : "stacked"));

                d.AxisLocked = true;

                bool horiz = d.Orientation == SplitOrientation.Horizontal;
                // along is the pointer coordinate on the split axis; start and end are the box's
                // edges on that axis.
                int along = horiz ? p.X : p.Y, start = horiz ? b.Left : b.Top,
                    end = horiz ? b.Right : b.Bottom;
                // side is -1 for a left or top corner and +1 for a right or bottom corner, so the
                // test below catches the pointer leaving past the corner's own edge, that is,
                // dragged outward.
                int side = horiz ? d.Hit.Sx : d.Hit.Sy;

                // Past the box's edge: an empty box dragged onto another box is removed;
                // anything else is invalid.
                if (side < 0 ? along < start : along >= end)
                {
                    // Remove needs an empty box, at least one other box, and a pointer over a
                    // different box; SlotAt returns a negative index when no box is there.
                    int t = SlotAt(p);
                    d.Mode = !s.Occupied && _slots.Count > 1 && t >= 0 && t != s.Index
                        ? CornerMode.Remove
                        : CornerMode.Invalid;
                }
                else if (!_tree.CanSplit)
                {
                    d.Mode = CornerMode.Invalid;
                }
                else
                {
                    int gap = Gap;
                    int dim = horiz ? MinBoxSize.Width : MinBoxSize.Height;
                    // need is the existing box's own minimum on this axis, while dim is the
                    // minimum for the new box.
                    int need = horiz ? SlotMinBounds(s).Width : SlotMinBounds(s).Height;
                    int avail = end - start;
                    // The box can't hold both minimums plus the gap, so no split fits.
                    if (avail - gap < dim + need)
                    {
                        d.Mode = CornerMode.Invalid;
                    }
                    else
                    {
                        // minBefore is the minimum for the part before the divider, minAfter for the
                        // part after it. The new box, sized MinBoxSize, goes on the corner's side;
                        // the old box keeps its own minimum.
                        int minBefore = side > 0 ? need : dim, minAfter = side > 0 ? dim : need;
                        double usable = avail - gap;
                        // The divider is also held within 15%–85% of the usable length. Example:
                        // start 0, avail 608, gap 8: usable 600, lo at least 4+90 = 94, hi at most
                        // 4+510 = 514.
                        int lo = Math.Max(start + minBefore + gap / 2, start + gap / 2 + (int)Math.Ceiling(usable * 0.15));
                        // The gap is split as gap/2 before the divider and the rest after it, so
                        // an odd gap still adds up. With gap 9 that is 4 before and 5 after.
                        int hi = Math.Min(end - minAfter - (gap - gap / 2), start + gap / 2 + (int)Math.Floor(usable * 0.85));
                        // The minimums and the 15%–85% band leave no common range, so there is no
                        // legal divider position.
                        if (lo > hi)
                        {
                            d.Mode = CornerMode.Invalid;
                        }
                        else
                        {
                            // The divider follows the pointer but is clamped into [lo, hi].
                            d.Pos = Math.Clamp(along, lo, hi);
                            d.Mode = CornerMode.Split;
                            // The gap straddles the divider and NewArea is the corner's side
                            // without the gap. Example: box X 0..608, gap 8, Pos 300, right
                            // corner: gap 296..304, NewArea 304..608.
                            int gapStart = d.Pos - gap / 2, gapEnd = gapStart + gap;
                            d.NewArea = horiz
                                ? (side > 0
                                    ? Rectangle.FromLTRB(gapEnd, b.Top, b.Right, b.Bottom)
                                    : Rectangle.FromLTRB(b.Left, b.Top, gapStart, b.Bottom))
                                : (side > 0
                                    ? Rectangle.FromLTRB(b.Left, gapEnd, b.Right, b.Bottom)
                                    : Rectangle.FromLTRB(b.Left, b.Top, b.Right, gapStart));
                        }
                    }
                }
            }

            // The No cursor warns that releasing now would do nothing.
            Cursor = d.Mode == CornerMode.Invalid ? Cursors.No : Cursors.Cross;
            if (prev != (d.Mode, d.Pos, d.Orientation))
                Invalidate();
        }

        void EndCornerDrag(bool commit)
        {
            var d = _cornerDrag;
            if (d == null)
                return;
            // State is cleared first, so a second end (Escape, then the mouse release) finds null
            // and returns.
            _cornerDrag = null;
            _hoverCorner = null;
            // The flag is set so the release that ends this drag can be told apart from an
            // ordinary click.
            _suppressClickUp = true;
            Capture = false;
            Cursor = Cursors.Default;
            Invalidate();
            // Called after _cornerDrag is cleared, so it sees that no drag is running.
            SyncDragPreview();

            if (!commit)
            {
                Trail.Add("corner drag cancelled");
                return;
            }
            var s = d.Hit.Box;
            switch (d.Mode)
            {
                case CornerMode.Split:
                {
                    bool horiz = d.Orientation == SplitOrientation.Horizontal;
                    var b = s.Bounds;
                    // The usable length excludes the gap; a box no longer than the gap can't be
                    // split.
                    double avail = (horiz ? b.Width : b.Height) - Gap;
                    if (avail <= 0)
                        return;
                    // frac is the share of the usable length before the divider. Example: b.X 0,
                    // width 608, Gap 8: avail 600; Pos 300 gives (300 - 0 - 4) / 600 ≈ 0.493.
                    double frac = (d.Pos - (horiz ? b.X : b.Y) - Gap / 2.0) / avail;
                    // The new box goes first when the drag began at a left or top corner.
                    bool newFirst = (horiz ? d.Hit.Sx : d.Hit.Sy) < 0;
                    SplitBox(s, d.Orientation, frac, newFirst);
                    break;
                }
                // Pending and Invalid match no case, so releasing in those modes changes nothing.
                case CornerMode.Remove:
                    RemoveEmptyBox(s.Index);
                    break;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey runs during preprocessing, before focused controls
            // and the form's KeyDown: this is the one place Escape is certain
            // to reach, even over an armed web tab holding focus.
            if (keyData == Keys.Escape)
            {
                // Only the first active case handles Escape, in this order: corner drag, media
                // strip, armed tab drag. Returning true consumes the key.
                if (_cornerDrag != null)
                {
                    EndCornerDrag(commit: false);
                    return true;
                }
                // The media strip is closed only when no corner drag took the key first.
                if (_mediaOpen)
                {
                    CloseMediaStrip();
                    return true;
                }
                if (_tabPress != null)   // cancel an armed tab drag/peel
                {
                    CancelTabDrag();
                    return true;
                }
            }
            // Any other key, or Escape with none of these states active, goes through normal
            // processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The boxes count as light when the slot base color's luminance is above 0.5.
        /// </summary>
        static bool BoxesLight => ThemePalette.Lum(Pal.Slots.Base) > 0.5;
        /// <summary>Neutral-ink helper: near-white in the dark theme, near-black in the
        /// light theme, so icons/glyphs keep contrast on box fills and menus.</summary>
        static Color BoxInk(int a) => BoxesLight
            ? Color.FromArgb(a, 14, 17, 22)
            : Color.FromArgb(a, 245, 247, 250);

        void DrawEmptyBox(Graphics g, Slot s, bool hover)
        {
            // The empty box's ✕, hidden while a corner drag runs (the cue owns the corner).
            if (!s.CloseBtn.IsEmpty && _cornerDrag == null)
            {
                var cr = s.CloseBtn;
                // The red halo needs both the box hover and the pointer on the close button
                // itself.
                bool hovered = hover && _hoverClose;
                if (hovered)
                    using (var halo = new SolidBrush(Color.FromArgb(72, 232, 74, 63)))
                        g.FillEllipse(halo, cr);
                // Ink alpha is 240 over the button, 184 when only the box is hovered, and 120
                // otherwise; the stroke is never thinner than 1.5 px.
                using var pen = new Pen(hovered ? BoxInk(240) : BoxInk(hover ? 184 : 120),
                    Math.Max(1.5f, Sc(1.5f))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                // Each arm of the ✕ reaches 22% of the button width from its centre in both
                // directions.
                float d = cr.Width * 0.22f, cx = cr.X + cr.Width / 2f, cy = cr.Y + cr.Height / 2f;
                g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d);
                g.DrawLine(pen, cx + d, cy - d, cx - d, cy + d);
            }

            // The guide appears only for a single box, with no corner drag running and the setting
            // on.
            if (_slots.Count == 1 && _cornerDrag == null && _settings.ShowWelcomeGuide)
                DrawWelcome(g, s.Bounds);
        }

        void DrawWelcome(Graphics g, Rectangle b)
        {
            string[] tips =
            {
                "Click anywhere in a box to add an app or web page",
                "Drag inward from any inner corner to split into more boxes",
                "Click “" + _ws.Name + "” at the top left for settings",
            };
            int maxW = b.Width - Sc(40);
            // Nothing is drawn in a box too small to hold the text after the 20-px side margins.
            if (maxW < Sc(120) || b.Height < Sc(120))
                return;
            // Narrow boxes (under 420 scaled px) get a 20-px heading instead of 26.
            using var head = MakeHeadFont(Sc(b.Width < Sc(420) ? 20 : 26));
            using var body = GuideFont(Sc(14f));
            using var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisWord,
                HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None,
            };
            // The caller's text hint is saved here and restored at the end, so later painting is
            // unaffected.
            var hint = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var headSz = g.MeasureString("Welcome to BentoBox!", head, maxW, sf);
            var tipSz = tips.Select(t => g.MeasureString(t, body, maxW, sf)).ToArray();
            int gap = Sc(14), line = Sc(6);
            // Total height of the heading, the tips and their spacing, used to centre the block
            // vertically.
            float total = headSz.Height + gap + tipSz.Sum(x => x.Height) + line * (tips.Length - 1);
            // Centred in the box, but never closer than 8 scaled px to its top when the text is
            // taller than the box.
            float y = b.Y + Math.Max(Sc(8), (b.Height - total) / 2f);
            bool light = BoxesLight;
            Place("Welcome to BentoBox!", head, headSz, 250, ref y);
            y += gap;
            for (int i = 0; i < tips.Length; i++)
            {
                Place(tips[i], body, tipSz[i], 235, ref y);
                y += line;
            }
            g.TextRenderingHint = hint;

            void Place(string text, Font f, SizeF sz, int a, ref float top)
            {
                // The draw rectangle is taller than the measured text by half its height plus 4
                // scaled px, while its width is maxW.
                var rect = new RectangleF(b.X + Sc(20), top, maxW, sz.Height + sz.Height * 0.5f + Sc(4));
                using var sh = new SolidBrush(Pal.TextA(light ? 8 : 32));
                // A faint copy is drawn first, 2 scaled px lower, as a shadow; it is fainter on
                // light boxes (alpha 8) than on dark ones (alpha 32).
                g.DrawString(text, f, sh, new RectangleF(rect.X, rect.Y + Sc(2), rect.Width, rect.Height), sf);
                using var br = new SolidBrush(Pal.TextA(a));
                g.DrawString(text, f, br, rect, sf);
                // The top advances by the measured height, not the padded rectangle height.
                top += sz.Height;
            }
        }

        /// Regular-weight UI font for the welcome guide (lighter, easier to read).
        static Font GuideFont(float px)
        {
            // When a requested family isn't installed, GDI+ substitutes another one and Font.Name
            // reports the substitute, so the name check detects that and the code falls back to
            // plain Segoe UI.
            var f = new Font("Segoe UI Semibold", px, FontStyle.Regular, GraphicsUnit.Pixel);
            if (string.Equals(f.Name, "Segoe UI Semibold", StringComparison.OrdinalIgnoreCase))
                return f;
            f.Dispose();
            return new Font("Segoe UI", px, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        void DrawLayoutOverlays(Graphics g)
        {
            // The weak hover cue shows only while no drag runs; during a drag,
            // DrawCornerDragPreview draws the strong cue itself.
            if (_cornerDrag == null && _hoverCorner is { } hc)
                DrawCornerCue(g, hc, strong: false);
        }

        void DrawCornerDragPreview(Graphics g)
        {
            var d = _cornerDrag;
            if (d == null)
                return;
            var s = d.Hit.Box;
            var b = s.Bounds;
            // Split preview: a translucent accent fill and outline over the future box, then the
            // divider guide.
            if (d.Mode == CornerMode.Split)
            {
                using (var path = RoundedRect(d.NewArea, SlotRadius))
                {
                    using var fill = new SolidBrush(Pal.FrameAccentA(34));
                    g.FillPath(fill, path);
                }
                using (var pen = new Pen(Pal.FrameAccentA(160), Math.Max(1.5f, Sc(1.5f))))
                using (var path = RoundedRect(d.NewArea, SlotRadius))
                    g.DrawPath(pen, path);
                bool horiz = d.Orientation == SplitOrientation.Horizontal;
                int thick = Math.Max(3, Sc(4f));
                // The band and bar rectangles around the divider at d.Pos come from
                // DragPreviewGeometry.SplitGuide, given the box, the axis and the scaled sizes.
                var (invert, bar) = DragPreviewGeometry.SplitGuide(b, horiz, d.Pos, thick, Sc(44f), Sc(10f));
                using (var inv = new SolidBrush(Pal.FrameAccentA(144)))
                    g.FillRectangle(inv, invert);
                // A corner radius of half the thickness gives the bar rounded ends.
                using (var path = RoundedRect(bar, thick / 2))
                using (var fill = new SolidBrush(Pal.FrameAccentA(224)))
                    g.FillPath(fill, path);
            }
            else if (d.Mode == CornerMode.Remove)
            {
                // Remove preview: the whole box is tinted and outlined in red.
                using (var path = RoundedRect(b, SlotRadius))
                {
                    using var fill = new SolidBrush(Color.FromArgb(56, 232, 74, 63));
                    g.FillPath(fill, path);
                }
                using var pen = new Pen(Color.FromArgb(192, 232, 74, 63), Math.Max(2f, Sc(2f)));
                using var path2 = RoundedRect(b, SlotRadius);
                g.DrawPath(pen, path2);
            }
            // The cue is drawn last, so it sits above the preview fills.
            DrawCornerCue(g, d.Hit, strong: true);
        }

        void DrawCornerCue(Graphics g, CornerHit c, bool strong)
        {
            var b = c.Box.Bounds;
            int r = SlotRadius, off = Sc(4);
            // The arc sits inside the slot's rounded corner, inset by off on every side. Example:
            // SlotRadius 12, off 4 gives a diameter of 16; under 4 nothing is drawn.
            int diam = 2 * (r - off);
            if (diam < 4)
                return;
            var arc = new Rectangle(
                c.Sx < 0 ? b.X + off : b.Right - off - diam,
                c.Sy < 0 ? b.Y + off : b.Bottom - off - diam,
                diam, diam);
            // GDI+ angles run clockwise from the positive x-axis: 180° starts the top-left
            // quarter, 270° the top-right, 0° the bottom-right, and the default 90° the
            // bottom-left, each swept 90°.
            float start = (c.Sx, c.Sy) switch
            {
                (-1, -1) => 180f,
                (1, -1) => 270f,
                (1, 1) => 0f,
                _ => 90f,
            };
            // Occupied boxes use the header accent, empty ones the frame accent; the strong cue is
            // more opaque.
            using var pen = new Pen(
                c.Box.Occupied ? Pal.HeaderAccentA(strong ? 240 : 176) : Pal.FrameAccentA(strong ? 240 : 176),
                Math.Max(2f, Sc(2.5f))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(pen, arc, start, 90f);
        }

        // ── Tab menu (right-click) ──────────────────────────────────────

        /// <summary>
        /// Right-click: the box's tab menu, or the box menu (lock, zoom, split, remove).
        /// The menu opens on a deferred Begin rather than synchronously, so releasing
        /// the button inside it can't select the row under the new pointer.
        /// </summary>
        bool TryShowBoxMenu(Point p)
        {
            int idx = SlotAt(p);
            // Presses above the top bar or outside every box are left to the caller.
            if (idx < 0 || p.Y < TopBar)
                return false;
            var s = _slots[idx];
            // On an occupied box only the header opens a menu; its content area is left alone.
            if (s.Occupied && !s.Header.Contains(p))
                return false;
            // The active box is set before the tab menu is tried, so either menu acts on this box.
            _activeBoxIndex = idx;
            if (TryShowTabMenu(p))
                return true;
            // Capture is released before the menu opens, so the menu receives the pointer.
            Capture = false;
            // The screen point is taken now, because the deferred call runs after the pointer may
            // have moved.
            var at = PointToScreen(p);
            BeginInvoke(new Action(() =>
            {
                // The box may have been removed before the queued call runs, so it is checked
                // again.
                if (!IsDisposed && _slots.Contains(s))
                    ShowBoxMenu(s, at);
            }));
            return true;
        }

        void ShowBoxMenu(Slot box, Point screen)
        {
            // A builder delegate is passed rather than a finished list, so the rows come from the
            // box state at the time it is called.
            OpenGlassMenu(() => BuildBoxMenu(box), null, screen, 320, 0);
            Trail.Add($"box menu: box {box.Index}");
        }

        List<MenuRow> BuildBoxMenu(Slot s)
        {
            var rows = new List<MenuRow>();
            // Builder for a box that was removed in the meantime: a single label instead of
            // actions.
            if (!_slots.Contains(s))
            {
                rows.Add(MenuRow.Label("That box is gone"));
                return rows;
            }
            var leaf = _tree.LeafOf(s);
            var mode = leaf?.LockMode ?? SizeLockMode.None;
            // Example: three boxes, index 1 holding one tab, gives "Box 2 of 3 · 1 tab"; a lone
            // empty box reads "Empty box".
            rows.Add(MenuRow.Caption(_slots.Count > 1
                ? $"Box {s.Index + 1} of {_slots.Count}" + (s.Occupied ? $" · {s.Tabs.Count} tab{(s.Tabs.Count == 1 ? "" : "s")}" : " · empty")
                : (s.Occupied ? $"{s.Tabs.Count} tab{(s.Tabs.Count == 1 ? "" : "s")}" : "Empty box")));
            rows.Add(MenuRow.Label("Lock size", true));
            rows.Add(MenuRow.ChipRow("", new[]
            {
                LockChip("Off", SizeLockMode.None),
                LockChip("All", SizeLockMode.All),
                LockChip("Horizontal", SizeLockMode.Horizontal),
                LockChip("Vertical", SizeLockMode.Vertical),
            }));
            // leaf is non-null in every non-None case here, because mode falls back to None
            // whenever leaf is null.
            rows.Add(MenuRow.Label(mode switch
            {
                SizeLockMode.All => $"Held at {leaf.LockedWidth}×{leaf.LockedHeight} px while you resize other boxes or the window.",
                SizeLockMode.Horizontal => $"Width held at {leaf.LockedWidth} px; its height still flexes.",
                SizeLockMode.Vertical => $"Height held at {leaf.LockedHeight} px; its width still flexes.",
                _ => _slots.Count > 1
                    ? "Keeps this box's current size while you resize the others."
                    : "Split the BentoBox first: a lone box always fills it.",
            }));
            rows.Add(MenuRow.Sep());

            // Web tabs can be added only while the box's tab strip isn't full.
            if (!s.Tabs.Full)
                rows.Add(MenuRow.Item("Add web tab…", AddWebTab,
                    s.Occupied ? $"A new web tab here ({s.Tabs.Count} of 6)" : "Built in, no browser UI"));
            if (s.Occupied && !s.Tabs.Full)
                rows.Add(MenuRow.Item("Dock a window or open a site…", AddTabFromCtx, "The picker (Shift+click + does the same)"));
            if (s.Occupied)
                rows.Add(MenuRow.Item(_zoomSlot == s.Index ? "Exit zoom" : "Zoom box",
                    () => SetZoom(_zoomSlot == s.Index ? -1 : s.Index),
                    _zoomSlot == s.Index ? "Back to all the boxes" : "Fill the BentoBox (double-click the header too)"));
            if (_tree.CanSplit)
            {
                rows.Add(MenuRow.Item("Split left / right", () => SplitFromMenu(s, SplitOrientation.Horizontal), "A new empty box on the right"));
                rows.Add(MenuRow.Item("Split top / bottom", () => SplitFromMenu(s, SplitOrientation.Vertical), "A new empty box below"));
            }
            if (s.Occupied)
                rows.Add(MenuRow.Item("Undock all in box", () => ClearTabsFromMenu(s), "Gives back its apps, closes its pages"));
            // The removal hint depends on whether the box still has tabs to give back first.
            if (_slots.Count > 1)   // the lone box can't be removed
                rows.Add(MenuRow.Item("Remove box", () => RemoveBox(s),
                    s.Occupied ? "Gives back its apps and closes its pages first" : "Its neighbor takes the space"));
            return rows;

            // Each chip shows as on when it matches the box's current lock mode.
            Chip LockChip(string text, SizeLockMode m) => new Chip(text, () => SetBoxLock(s, m), on: m == mode);
        }

        /// <summary>
        /// Split from the box menu: a fresh empty box is split off and becomes the active
        /// box. This box keeps its tabs.
        /// </summary>
        void SplitFromMenu(Slot s, SplitOrientation o)
        {
            if (!_slots.Contains(s))
                return;
            // Slots before the split, so the new box is found by set difference afterwards.
            var before = new HashSet<Slot>(_slots);
            if (!SplitBox(s, o))
            {
                ShowStatus("No room to split that box.", 3000);
                return;
            }
            // If no new slot turns up, the active box stays as it was.
            var fresh = _slots.FirstOrDefault(x => !before.Contains(x));
            if (fresh != null)
                _activeBoxIndex = fresh.Index;
        }

        void SetBoxLock(Slot s, SizeLockMode mode)
        {
            if (!_slots.Contains(s) || _tree.LeafOf(s) is not { } leaf)
                return;
            // Unlocking is always allowed; only setting a lock needs more than one box.
            if (mode != SizeLockMode.None && _slots.Count <= 1)
            {
                ShowStatus("A lone box always fills the BentoBox: split it first.", 4000);
                return;
            }
            // The locked size is the leaf's bounds, or the slot's bounds when the leaf has none
            // yet.
            LayoutTree.SetSizeLock(leaf, mode, leaf.Bounds.Size.IsEmpty ? s.Bounds.Size : leaf.Bounds.Size);
            // The layout is saved before relayout and refit, so the saved tree already holds the
            // new lock.
            SaveLayout(true);
            DoLayout();
            Invalidate();
            RefitAll();
            Trail.Add($"box {s.Index}: lock {leaf.LockMode} ({leaf.LockedWidth}x{leaf.LockedHeight}) -> {_tree}");
            ShowStatus(leaf.LockMode switch
            {
                SizeLockMode.All => $"Box {s.Index + 1} locked at {leaf.LockedWidth}×{leaf.LockedHeight}.",
                SizeLockMode.Horizontal => $"Box {s.Index + 1} width locked at {leaf.LockedWidth} px.",
                SizeLockMode.Vertical => $"Box {s.Index + 1} height locked at {leaf.LockedHeight} px.",
                _ => $"Box {s.Index + 1} unlocked.",
            }, 3000);
        }

        /// <summary>Empty <paramref name="s"/>: docked apps are undocked, web pages close and
        /// any other tab is dropped. Returns how many apps and pages were handled.</summary>
        (int apps, int pages) ClearBoxTabs(Slot s)
        {
            int idx = s.Index;
            int apps = 0, pages = 0;
            // Zoom is exited first when this box is the zoomed one.
            if (_zoomSlot == idx)
                SetZoom(-1);
            // A copied list is iterated, so tabs removed by the calls below don't disturb the
            // loop.
            foreach (var t in s.Tabs.Items.ToList())
            {
                if (t.Docked != null)
                {
                    UndockTab(idx, t, true);
                    apps++;
                }
                else if (t.Web != null)
                {
                    // forget: false here, with one save for all tabs after the loop.
                    CloseWebTab(idx, t, forget: false);   // one save below
                    pages++;
                }
                else
                {
                    // Tabs that are neither docked apps nor web pages are closed but not counted.
                    ClosePendingTab(s, t);
                }
            }
            SaveLayout(true);
            DockStateChanged();
            return (apps, pages);
        }

        /// <summary>The shared post-clear status line appended to "X removed" confirmations.</summary>
        static string ClearNote(int apps, int pages, string head)
        {
            var parts = new List<string>();
            if (apps > 0) parts.Add($"{apps} app{(apps == 1 ? "" : "s")} given back");
            if (pages > 0) parts.Add($"{pages} page{(pages == 1 ? "" : "s")} closed");
            // Example: apps 2, pages 1, head "Removed Box 3" gives "Removed Box 3 · 2 apps given
            // back, 1 page closed"; with no counts the head stands alone.
            return head + (parts.Count > 0 ? " · " + string.Join(", ", parts) : "");
        }

        string RemoveBoxSafely(int idx)
        {
            // Failures come back as message strings instead of exceptions; the lone box is never
            // removed.
            if (_slots.Count <= 1)
                return "Only one box";
            if (idx < 0 || idx >= _slots.Count)
                return "No such box";
            SetZoom(-1);
            var s = _slots[idx];
            int apps = 0, pages = 0;
            if (s.Occupied)
                (apps, pages) = ClearBoxTabs(s);
            // Occupied is checked again after clearing: if any tab remained, the box is kept and a
            // message is returned.
            if (s.Occupied)
                return $"Box {idx + 1} still has a tab";
            RemoveEmptyBox(s.Index);
            // The slot count just dropped, so the active index is clamped back into range.
            _activeBoxIndex = Math.Clamp(_activeBoxIndex, 0, _slots.Count - 1);
            return ClearNote(apps, pages, $"Removed Box {idx + 1}");
        }
        Rectangle LockBadgeRect(Slot s)
        {
            var leaf = _tree.LeafOf(s);
            // No lock means no badge: an empty rectangle.
            if (leaf == null || leaf.LockMode == SizeLockMode.None)
                return Rectangle.Empty;
            int h = Sc(14);
            int w = leaf.LockMode == SizeLockMode.All ? Sc(12) : Sc(22);
            // Occupied boxes use their LockIcon rectangle; the width and height above apply only
            // to empty boxes.
            if (s.Occupied)
                return s.LockIcon;
            // For an empty box the badge sits past the top-left corner zone, 4 scaled px further
            // in and 10 px down.
            return new Rectangle(s.Bounds.X + CornerZone + Sc(4), s.Bounds.Y + Sc(10), w, h);
        }
    }
}
