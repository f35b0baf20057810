using System.Drawing.Drawing2D;

namespace BentoBox;

// One Workstation window. A ribbon across the top with the workspace name and the window
// buttons. Below it the tiled Boxes, recursively divisible (see LayoutTree), each holding
// its tabs.
internal sealed partial class BentoForm : Form
{
    /// <summary>Run a bound key's action, for WorkspaceManager's fallback. Returns the message
    /// the keyboard hook shows above this window; null stays silent.</summary>
    internal string? RunHotkeyAction(string id)
    {
        if (IsDisposed) return null;
        int boxNumber = HotkeyAction.BoxNumber(id);
        if (boxNumber > 0) return HotkeyBox(boxNumber - 1);
        switch (id)
        {
            case "AddBox": return HotkeyAddBox();
            case "RemoveBox": return HotkeyRemoveBox();

            case "NextTab":
            case "PrevTab":
            {
                int box = ActiveBoxIndex();
                Slot slot = _slots[box];
                if (slot.Tabs.Count < 2)
                {
                    BringForward();
                    FocusBox(box);
                    return slot.Occupied ? BoxLabel(box) + " has 1 tab" : BoxLabel(box) + " is empty";
                }
                int count = slot.Tabs.Count;
                // Adding count - 1 steps back one tab and keeps the sum non-negative, so % wraps
                // correctly. With 3 tabs, Prev from index 0 gives (0 + 2) % 3 = 2, and Next from 2
                // gives (2 + 1) % 3 = 0.
                int to = (slot.Tabs.ActiveIndex + (id == "NextTab" ? 1 : count - 1)) % count;
                BringForward();
                ActivateTab(box, to);
                FocusBox(box);
                return TabNote(box);
            }

            case "CloseTab":
            {
                int box = ActiveBoxIndex();
                Slot slot = _slots[box];
                // Empty Box, nothing to close.
                // The name we show is the tab being closed, not whichever one comes forward.
                if (!slot.Occupied) return BoxLabel(box) + " is empty";
                // The tab and its verb are captured before the close, because afterwards ActiveTab
                // is whichever tab came forward.
                BoxTab gone = slot.ActiveTab;
                string verb = gone.Docked != null ? "Undocked" : "Closed";
                // Long titles are cut to 29 characters plus an ellipsis, 30 in all. A 40-character
                // title keeps its first 29 characters.
                string name = gone.Title.Length > 30 ? gone.Title[..29] + "…" : gone.Title;
                CloseOrUndockTab(box, slot.Tabs.ActiveIndex);
                return verb + ": " + name;
            }

            case "ZoomBox":
                // Toggle off if already zoomed, else zoom the active box.
                if (_zoomSlot >= 0) { SetZoom(-1); return "Zoom off"; }
                int zBox = ActiveBoxIndex();
                // If the active box is empty, the first occupied box is zoomed instead. With none
                // occupied this gives -1.
                if (!_slots[zBox].Occupied) zBox = _slots.FirstOrDefault(x => x.Occupied)?.Index ?? -1;
                if (zBox < 0) return "Nothing to zoom";
                BringForward();
                SetZoom(zBox);
                FocusBox(zBox);
                return "Zoomed " + BoxLabel(zBox);

            // Restores if already maximized.
            case "Maximize":
                if (WindowState == FormWindowState.Minimized) BringForward();
                ToggleMaximize();
                return WindowState == FormWindowState.Maximized ? "Maximized" : "Restored";

            case "ShowHide":
                // Toggle off if this window has the keyboard, else show it and give it the focus.
                // We test the foreground window, not IsActive.
                if (!_isMinimized && WindowState != FormWindowState.Minimized
                    && OwnsForeground(Native.GetForegroundWindow()))
                {
                    WindowState = FormWindowState.Minimized;
                    // Null keeps the hook silent, so hiding shows no message.
                    return null;
                }
                BringForward();
                return "“" + _ws.Name + "”";

            // Snap the split ratios back to equal.
            case "ResetBoxSizes":
                // Split ratios exist only with two or more boxes.
                if (_slots.Count < 2) return "Only one box";
                ResetBoxSizes();
                return "Box sizes reset";

            // Empties every box of tabs.
            case "UndockAll":
                if (!_slots.Any(x => x.Occupied)) return "Nothing docked";
                ClearAllTabs();
                return "Undocked everything";
        }
        return null;
    }

    /// <summary>Gives the window the focus and goes to Box slot (0-indexed). The first press
    /// just focuses it; later presses cycle its tabs one at a time.</summary>
    private string HotkeyBox(int slot)
    {
        // The message shows the 1-based number. Pressing Box 4 with 2 boxes gives "No Box 4 (2
        // boxes; …)".
        if (slot >= _slots.Count)
            return "No Box " + (slot + 1) + " (" + _slots.Count + " box" + (_slots.Count == 1 ? "" : "es")
                + "; Leader, = adds one)";

        // Taken before BringForward below, so it reflects the state at the moment of the key
        // press. Measured afterwards, every press would look like a repeat, and the first press
        // would already cycle tabs.
        bool alreadyBack = OwnsForeground(Native.GetForegroundWindow())
            && !_isMinimized && ActiveBoxIndex() == slot;
        BringForward();
        // Leaving zoom for another box.
        if (_zoomSlot >= 0 && _zoomSlot != slot) SetZoom(-1);

        Slot box = _slots[slot];
        // Set even for an empty box, so the picker's box is also the active one afterwards.
        _activeBoxIndex = slot;
        if (!box.Occupied)
        {
            // An empty box opens the app picker over its middle.
            var r = box.Bounds;
            var at = PointToScreen(new Point(
                r.X + r.Width / 2 - Sc(170), r.Y + r.Height / 2 - Sc(60)));
            // Deferred so the picker opens after this hotkey call returns. By the time the
            // callback runs, the window may be gone or the box count may have dropped, so both are
            // checked again.
            BeginInvoke(() => { if (!IsDisposed && slot < _slots.Count) ShowPicker(slot, at); });
            return BoxLabel(slot) + " · empty";
        }
        // Only while the window already had the focus: the first tap just brings it forward.
        if (alreadyBack && box.Tabs.Count > 1)
            ActivateTab(slot, (box.Tabs.ActiveIndex + 1) % box.Tabs.Count);
        FocusBox(slot);
        return TabNote(slot);
    }

    // Splits the active Box in half along its longer side, else the largest one.
    private string? HotkeyAddBox()
    {
        // The layout tree holds at most 6 boxes.
        if (!_tree.CanSplit) return "Already 6 boxes";
        int focus = ActiveBoxIndex();
        // An out-of-range focus falls back to the box with the largest area.
        Slot target = focus >= 0 && focus < _slots.Count
            ? _slots[focus]
            : _slots.OrderByDescending(x => x.Bounds.Width * x.Bounds.Height).First();
        // A snapshot of the slots before the split. Afterwards, the new Box is the slot that is
        // not in this set.
        var before = _slots.ToHashSet();
        var orientation = LayoutTree.LongerSide(target.Bounds);
        BringForward();
        if (!SplitBox(target, orientation, 0.5)) return "Can't split that box";
        var added = _slots.FirstOrDefault(x => !before.Contains(x));
        // If no new slot is found, the active box stays where it was.
        if (added != null) _activeBoxIndex = added.Index;
        return "Added box (" + _slots.Count + "/6)";
    }

    // Drops the last empty Box. Removing one holding Tabs would need sorting out
    // where they go first.
    private string? HotkeyRemoveBox()
    {
        if (_slots.Count <= 1) return "Only one box";
        // Zoom is cleared before removing. The zoom holds a box index, and that index could refer
        // to the removed box.
        SetZoom(-1);
        var empty = _slots.LastOrDefault(x => !x.Occupied);
        if (empty != null)
        {
            // Taken before removal, so the message names the box that went.
            int oneBased = empty.Index + 1;
            RemoveEmptyBox(empty.Index);
            // The count has just dropped by one. With 4 boxes and box 3 (0-indexed) active,
            // removing one leaves 3 boxes, so the index is clamped to 2.
            _activeBoxIndex = Math.Clamp(_activeBoxIndex, 0, _slots.Count - 1);
            return "Removed empty Box " + oneBased + " (" + _slots.Count + "/6)";
        }
        // No empty boxes: remove the last one the safe way rather than refuse.
        return RemoveBoxSafely(_slots[^1].Index);
    }

    // The hint under each rebindable row on the Hotkeys page: the bound key, or why there
    // is none.
    private string HotkeyHint(string id)
    {
        var hk = _settings.Hotkeys;
        if (!hk.Enabled) return "hotkeys off";
        var b = hk.Get(id);
        return b.IsBound ? b.Format(hk.Leader) : "no hotkey";
    }

    // ---- Media controls ---------------------------------------------------
    //
    // A note glyph next to the title opens the media strip for whichever player is
    // selected: its cover, previous / play-pause / next, what it is playing, the elapsed
    // time, a seek bar, a volume slider and, when there is a choice, a chip that picks the
    // player. Right-click the glyph for the same picker. Off behind the media controls
    // setting. The chosen player is app-wide: shared across windows.

    private void AttachMedia()
    {
        // The subscription is made even when both settings are off. Turning one on later reaches
        // this window through OnMediaChanged without attaching again.
        if (_settings.ShowMediaControls || _settings.MediaHotkeys) Hub.Start();
        Hub.Changed += OnMediaChanged;
        // Hub is an app-wide singleton that outlives this window. Without unsubscribing, it would
        // keep calling OnMediaChanged on a closed form.
        FormClosed += (_, _) =>
        {
            Hub.Changed -= OnMediaChanged;
            _mediaTimer?.Dispose();
            _mediaTip.Dispose();
        };
    }

    private static MediaHub Hub => MediaHub.Instance;

    /// <summary>Whether the note glyph is up: opted in, and a media player has something going
    /// on (or just stopped). MediaRules.ShowIcon is the whole rule.</summary>
    private bool MediaIconShown => MediaRules.ShowIcon(
        _settings.ShowMediaControls, Hub.Available, Hub.Sessions, DateTime.UtcNow);

    private void OnMediaChanged()
    {
        if (IsDisposed || _closing) return;
        // The icon went away (its toggle flipped off, or the player's media session went
        // away). Either way nothing left to control, so fold the strip.
        if (_mediaOpen && !MediaIconShown)
            CloseMediaStrip();
        else if (_mediaOpen && Hub.Selected?.Id != _mediaVolFor)
            RefreshMediaVolume();
        UpdateMediaTimer();
        // What the player shows may have changed while the pointer rests on the icon.
        if (_mediaTipText != null && Hub.Selected != null && _mediaHover == MediaIconPart)
            ShowMediaTip(Hub.Selected);
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
    }

    /// <summary>Runs only while the strip is open and the selected player is actually playing, to
    /// move the elapsed text and the progress bar. Nothing ticks for a frame with nothing animating.</summary>
    private void UpdateMediaTimer()
    {
        // A minimized window has nothing visible to animate, so the timer stops.
        bool want = _mediaOpen && Hub.Selected is { Playing: true }
                    && WindowState != FormWindowState.Minimized;
        if (want && _mediaTimer is null)
        {
            // Created once and kept. Later calls only start or stop it. At 500 ms the elapsed time
            // updates twice a second.
            _mediaTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _mediaTimer.Tick += (_, _) =>
            {
                if (!IsDisposed) Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
            };
        }
        if (_mediaTimer is null) return;
        if (want && !_mediaTimer.Enabled) _mediaTimer.Start();
        else if (!want && _mediaTimer.Enabled) _mediaTimer.Stop();
    }

    // ----- geometry -------------------------------------------------------
    //
    // The note glyph sits just right of the title, vertically centred in the ribbon. The
    // strip runs from the glyph to the window's buttons.

    /// <summary>The icon's tile, or empty while hidden / with no room left for it.</summary>
    private Rectangle MediaIconRect()
    {
        if (!MediaIconShown) return Rectangle.Empty;
        int barH = TopBar - Sc(6);
        int s = Sc(24);
        var titleR = TitleHitRect();
        // Vertically centred in the ribbon's bar height, then nudged down by Sc(1).
        var r = new Rectangle(titleR.Right + Sc(2), (barH - s) / 2 + Sc(1), s, s);
        // On a narrow window the icon gives way to the window's buttons.
        return r.Right <= _minBtn.X - Sc(48) ? r : Rectangle.Empty;
    }

    /// <summary>The strip's zones for the current window, or null while it is closed or does
    /// not fit between the icon and the window's buttons.</summary>
    private MediaStripLayout? MediaStrip()
    {
        if (!_mediaOpen) return null;
        var iconR = MediaIconRect();
        if (iconR.IsEmpty) return null;
        int barH = TopBar - Sc(6);
        int left = iconR.Right + Sc(6);
        int right = _minBtn.X - Sc(40);            // leave the window's buttons room
        var layout = MediaStripLayout.For(
            new Rectangle(left, Sc(4), Math.Max(0, right - left), barH - Sc(6)),
            DeviceDpi / 96.0,
            MediaRules.ShowPicker(MediaRules.Active(Hub.Sessions, DateTime.UtcNow)));
        // An empty strip means it did not fit, and callers treat null as closed.
        return layout.Strip.IsEmpty ? null : layout;
    }

    private int MediaHitAt(Point p)
    {
        if (p.Y < 0 || p.Y >= TopBar) return MediaHitPart.None;
        var iconR = MediaIconRect();
        if (iconR.IsEmpty) return MediaHitPart.None;
        if (iconR.Contains(p)) return MediaIconPart;
        return MediaStrip()?.HitTest(p, Sc(5)) ?? MediaHitPart.None;
    }

    /// <summary>The note glyph toggles the strip.</summary>
    private void ToggleMediaStrip()
    {
        if (_mediaOpen) { CloseMediaStrip(); return; }
        _mediaOpen = true;
        RefreshMediaVolume();
        UpdateMediaTimer();
        // The tooltip is shown only while the strip is closed, so opening the strip hides it.
        _mediaTip.Hide(this);
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
    }

    private void CloseMediaStrip()
    {
        _mediaOpen = false;
        // Clearing these means a mouse-up arriving after the strip folded triggers nothing.
        _mediaDrag = _mediaPress = MediaHitPart.None;
        UpdateMediaTimer();
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
    }

    private void RefreshMediaVolume()
    {
        var s = Hub.Selected;
        _mediaVolFor = s?.Id;
        _mediaVol = s is null ? null : Hub.GetVolume(s.Id);
    }

    private void SetMediaControls(bool on)
    {
        _settings.ShowMediaControls = on;
        _settings.Save();
        if (on) Hub.Start();
        // The setting is app-wide, so every live window refreshes. If the list holds no live
        // window, this one still does.
        foreach (var form in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
            form.OnMediaChanged();
    }

    private void SetMediaHotkeys(bool on)
    {
        _settings.MediaHotkeys = on;
        _settings.Save();
        if (on) Hub.Start();
    }

    /// <summary>"Automatic" (null) plus every active player, each with what it is playing
    /// and marked when paused.</summary>
    private void ShowMediaPicker(Point screen)
    {
        OpenGlassMenu(() =>
        {
            var rows = new List<MenuRow> { MenuRow.Caption("Control which player") };
            var sessions = MediaRules.Active(Hub.Sessions, DateTime.UtcNow);
            rows.Add(MenuRow.Toggle("Automatic", Hub.UserPick is null, () =>
            {
                Hub.UserPick = null;
                MediaPicked();
            }, "What Windows says is playing", true));
            foreach (var s in sessions)
            {
                string id = s.Id;
                string nowState = s.Title.Length > 0
                    ? (s.Artist.Length > 0 ? s.Title + " – " + s.Artist : s.Title)
                    : (s.Playing ? "Playing" : "Paused");
                rows.Add(MenuRow.Toggle(s.AppName + (s.Playing ? "" : " (paused)"), Hub.UserPick == id, () =>
                {
                    Hub.UserPick = id;
                    MediaPicked();
                }, Short(nowState, 44), true));
            }
            return rows;
        }, null, screen, 320, 0);
    }

    private void MediaPicked()
    {
        foreach (var form in WorkspaceManager.Forms.Where(f => !f.IsDisposed).DefaultIfEmpty(this))
            form.OnMediaChanged();
        RefreshMediaVolume();
    }

    private void ShowMediaTip(MediaSession s)
    {
        var r = MediaIconRect();
        if (r.IsEmpty) return;
        // Only re-show when the text changed.
        string text = MediaRules.Tooltip(s);
        // Re-showing identical text would restart the tooltip's 6-second timer and flicker it.
        if (text == _mediaTipText) return;
        _mediaTipText = text;
        _mediaTip.Show(text, this, r.X, r.Bottom + Sc(6), 6000);
    }

    // ----- input ------------------------------------------------------------

    private bool MediaMouseDown(MouseEventArgs e)
    {
        int part = MediaHitAt(e.Location);
        if (part == MediaHitPart.None) return false;
        _mediaTip.Hide(this);
        _mediaTipText = null;
        if (e.Button == MouseButtons.Right)
        {
            // The icon and the picker chip both open the picker. Other strip
            // hits swallow the right-click so the Boxes menu doesn't pop over the strip.
            if (part == MediaIconPart || part == MediaHitPart.Picker)
                ShowMediaPicker(PointToScreen(new Point(e.X, TopBar - Sc(6))));
            // Every right-click on a media part is consumed, even where nothing opens.
            return true;
        }
        // Middle and side buttons are also consumed, without any action.
        if (e.Button != MouseButtons.Left) return true;
        // Remembered for the mouse-up, which acts only if the release lands on this same part.
        _mediaPress = part;
        var strip = MediaStrip();
        var s = Hub.Selected;
        // A seek drag starts only for a seekable player with a known length. Otherwise the press
        // is just a click.
        if (strip is not null && s is not null && part == MediaHitPart.Progress
            && s.CanSeek && s.Duration > TimeSpan.Zero)
        {
            _mediaDrag = MediaHitPart.Progress;
            _mediaDragFrac = MediaStripLayout.Fraction(strip.Progress, e.X);
            // Capture keeps moves and the release coming here when the pointer leaves the strip
            // mid-drag.
            Capture = true;
        }
        else if (strip is not null && s is not null && part == MediaHitPart.Volume && _mediaVol.HasValue)
        {
            _mediaDrag = MediaHitPart.Volume;
            _mediaDragFrac = MediaStripLayout.Fraction(strip.Volume, e.X);
            Capture = true;
            // Volume changes at the press itself. A seek waits for the release.
            _mediaVol = MediaRules.Volume(_mediaDragFrac);
            Hub.SetVolume(s.Id, _mediaVol.Value);
        }
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
        return true;
    }

    private bool MediaMouseMove(MouseEventArgs e)
    {
        if (_mediaDrag != MediaHitPart.None)
        {
            var strip = MediaStrip();
            // If the strip disappeared mid-drag (it was closed, or the window became too narrow),
            // the drag is dropped.
            if (strip is null) { _mediaDrag = MediaHitPart.None; return false; }
            _mediaDragFrac = MediaStripLayout.Fraction(_mediaDrag == MediaHitPart.Progress ? strip.Progress : strip.Volume, e.X);
            // The volume follows the drag; a seek waits for the button to lift.
            if (_mediaDrag == MediaHitPart.Volume && Hub.Selected is { } s)
            {
                _mediaVol = MediaRules.Volume(_mediaDragFrac);
                Hub.SetVolume(s.Id, _mediaVol.Value);
            }
            Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
            return true;
        }
        int part = MediaHitAt(e.Location);
        if (part != _mediaHover)
        {
            _mediaHover = part;
            if (part == MediaIconPart && !_mediaOpen && Hub.Selected is { } s) ShowMediaTip(s);
            else if (part != MediaIconPart && _mediaTipText != null)
            {
                _mediaTip.Hide(this);
                _mediaTipText = null;
            }
            if (part is MediaHitPart.Progress or MediaHitPart.Volume) Cursor = Cursors.Hand;
            Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
        }
        // Hover handling returns false, so the window's own mouse-move handling still runs.
        return false;
    }

    private bool MediaMouseUp(MouseEventArgs e)
    {
        // A release whose press did not start on the media controls is left to the rest of the
        // window.
        if (_mediaPress == MediaHitPart.None) return false;
        int press = _mediaPress;
        _mediaPress = MediaHitPart.None;
        var s = Hub.Selected;
        if (_mediaDrag != MediaHitPart.None)
        {
            // The drag ends here: a progress drag seeks to where the button lifts.
            int was = _mediaDrag;
            _mediaDrag = MediaHitPart.None;
            Capture = false;
            // SeekTarget can give null, and then no seek is sent.
            if (was == MediaHitPart.Progress && s != null
                && MediaRules.SeekTarget(s, _mediaDragFrac) is { } to)
                Hub.Seek(s.Id, to);
            Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
            return true;
        }
        // A click fires only when the button lifts over the part it went down on. Sliding off
        // before release cancels it.
        if (e.Button == MouseButtons.Left && MediaHitAt(e.Location) == press)
            switch (press)
            {
                case MediaIconPart:
                    ToggleMediaStrip();
                    break;
                case MediaHitPart.Prev:
                    Hub.Run(MediaCommand.Previous);
                    break;
                case MediaHitPart.Play:
                    Hub.Run(MediaCommand.PlayPause);
                    break;
                case MediaHitPart.Next:
                    Hub.Run(MediaCommand.Next);
                    break;
                case MediaHitPart.Picker:
                    ShowMediaPicker(PointToScreen(new Point(e.X, TopBar - Sc(6))));
                    break;
            }
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TopBar));
        return true;
    }

    private void MediaMouseLeave()
    {
        _mediaHover = MediaHitPart.None;
        if (_mediaTipText != null) { _mediaTip.Hide(this); _mediaTipText = null; }
    }

    // ----- drawing ----------------------------------------------------------

    private void DrawMedia(Graphics g)
    {
        var iconR = MediaIconRect();
        if (iconR.IsEmpty) return;
        var s = Hub.Selected;
        var now = DateTime.UtcNow;
        var bc = Pal.Slots.Base;
        // A luminance above 0.35 counts as a pale frame.
        bool lightFrame = ThemePalette.Lum(bc) > 0.35;
        // On a pale frame the pills take the frame colour itself; on a dark frame they are
        // a faint white.
        Color Pill(int a) => lightFrame
            ? Color.FromArgb(a, bc)
            : Color.FromArgb(Math.Max(0, a * 3 / 4), 255, 255, 255);

        // The icon sits on its own pill while hovered or open.
        if (_mediaHover == MediaIconPart || _mediaOpen)
            using (var pill = RoundedRect(Rectangle.Inflate(iconR, -1, -1), Math.Max(3, iconR.Height / 3)))
            using (var brush = new SolidBrush(Pill(_mediaOpen ? 48 : 36)))
                g.FillPath(brush, pill);

        // The source app's icon (our own logo when the player is this app), else a note glyph.
        int size = Sc(18);
        var glyph = new Rectangle(
            iconR.X + (iconR.Width - size) / 2, iconR.Y + (iconR.Height - size) / 2, size, size);
        var icon = s is null ? null
                 : MediaHub.IsSelf(s.Id) ? AppLogo.Bitmap(size) : Hub.IconFor(s.Id);
        if (icon is not null)
        {
            var was = g.InterpolationMode;
            // An icon already at the target size is copied pixel for pixel so it stays sharp. Any
            // other size is scaled with bicubic filtering.
            bool native = icon.Width == size && icon.Height == size;
            g.InterpolationMode = native ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            if (native) g.DrawImage(icon, glyph, 0, 0, size, size, GraphicsUnit.Pixel); else g.DrawImage(icon, glyph);
            // The Graphics is shared with the rest of the painting, so its mode is put back.
            g.InterpolationMode = was;
        }
        else DrawNoteGlyph(g, glyph, Ink(230));

        // A little dot, bottom right, while the selected player is playing.
        if (s is { Playing: true })
        {
            // At least 4 px, so the dot stays visible at low DPI.
            int dot = Math.Max(4, Sc(5));
            using var dotBrush = new SolidBrush(Pal.FrameAccentA(240));
            g.FillEllipse(dotBrush, iconR.Right - dot - Sc(1), iconR.Bottom - dot - Sc(1), dot, dot);
        }

        var strip = MediaStrip();
        if (strip is null || s is null) return;
        var body = strip.Strip;
        using (var face = RoundedRect(body, Math.Max(4, body.Height / 2)))
        using (var brush = new SolidBrush(Pal.HeaderFill))
        {
            g.FillPath(brush, face);
            using var pen = new Pen(Pal.HeaderHair);
            g.DrawPath(pen, face);
        }

        // Cover: the player's own album art when it gives us any, else a frosted panel
        // with a note glyph.
        if (strip.HasArt)
        {
            var cover = Hub.ArtFor(s.Id);
            using var square = RoundedRect(strip.Art, Math.Max(2, Sc(4)));
            if (cover is not null)
            {
                // Clipping to the rounded square rounds the art's corners. The previous clip is
                // restored afterwards.
                using var oldClip = g.Clip;
                g.SetClip(square, CombineMode.Intersect);
                var was = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(cover, strip.Art);
                g.InterpolationMode = was;
                g.Clip = oldClip;
            }
            else
            {
                using var frost = new SolidBrush(Pill(48));
                g.FillPath(frost, square);
                DrawNoteGlyph(g, Rectangle.Inflate(strip.Art, -strip.Art.Width / 5, -strip.Art.Height / 5),
                    Ink(160));
            }
        }

        DrawMediaButton(g, strip.Prev, MediaHitPart.Prev, MediaRules.Enabled(s, MediaCommand.Previous), lightFrame);
        DrawMediaButton(g, strip.Play, s.Playing ? 5 : MediaHitPart.Play,
            MediaRules.Enabled(s, MediaCommand.PlayPause), lightFrame);
        DrawMediaButton(g, strip.Next, MediaHitPart.Next, MediaRules.Enabled(s, MediaCommand.Next), lightFrame);

        // Title and artist ("Title  ·  Artist"), then the timestamp at the far right.
        var oldHint = g.TextRenderingHint;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var text = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        try
        {
            if (strip.HasText)
            {
                string head = s.Title.Length > 0 ? s.Title : s.AppName;
                string line = s.Artist.Length > 0 ? head + "  ·  " + s.Artist : head;
                using var ink = new SolidBrush(Ink(255));
                g.DrawString(line, _smallFont, ink,
                    new RectangleF(strip.Text.X, strip.Text.Y, strip.Text.Width, strip.Text.Height), text);
            }
            if (strip.HasTime)
                using (var ink = new SolidBrush(Ink(170)))
                using (var right = new StringFormat(text) { Alignment = StringAlignment.Far })
                    g.DrawString(MediaRules.TimeText(s, now), _smallFont, ink,
                        new RectangleF(strip.Time.X, strip.Time.Y, strip.Time.Width, strip.Time.Height), right);
            // Restored once the text is drawn, so the bars below paint with the caller's hint.
            g.TextRenderingHint = oldHint;

            if (!strip.Progress.IsEmpty)
            {
                // During a seek drag the bar follows the pointer, not playback.
                double frac = _mediaDrag == MediaHitPart.Progress ? _mediaDragFrac : MediaRules.Progress(s, now);
                DrawMediaBar(g, strip.Progress, frac, s.Duration > TimeSpan.Zero,
                    s.CanSeek && (_mediaHover == MediaHitPart.Progress || _mediaDrag == MediaHitPart.Progress), lightFrame);
            }
            if (strip.HasVolume)
            {
                // While dragging, show the dragged value.
                double shown = _mediaDrag == MediaHitPart.Volume ? _mediaDragFrac : (_mediaVol ?? 0);
                var bar = new Rectangle(strip.Volume.X, strip.Volume.Y + strip.Volume.Height / 2 - Sc(2),
                    strip.Volume.Width, Sc(4));
                // An unknown volume draws the bar disabled and without a knob.
                DrawMediaBar(g, bar, shown, _mediaVol is not null, _mediaVol is not null, lightFrame);
            }
            if (strip.HasPicker) DrawMediaButton(g, strip.Picker, MediaHitPart.Picker, true, lightFrame);
        }
        finally
        {
            text.Dispose();
        }
    }

    private void DrawMediaBar(Graphics g, Rectangle r, double frac, bool enabled, bool knob, bool lightFrame)
    {
        using (var track = RoundedRect(r, Math.Max(1, r.Height / 2)))
        using (var brush = new SolidBrush(Ink(enabled ? 60 : 30)))
            g.FillPath(brush, track);
        if (!enabled) return;
        // frac is clamped to 0..1. A 100 px bar at 0.456 fills 46 px.
        int filled = (int)Math.Round(r.Width * Math.Clamp(frac, 0, 1));
        // The fill is at least as wide as the bar is tall, so its rounded ends never collapse. 2
        // px filled on a 4 px bar draws 4 px.
        if (filled > 0)
        using (var fill = RoundedRect(new Rectangle(r.X, r.Y, Math.Max(filled, r.Height), r.Height), Math.Max(1, r.Height / 2)))
        using (var brush = new SolidBrush(Pal.FrameAccentA(232)))
            g.FillPath(brush, fill);
        if (knob)
        {
            int diameter = Sc(10);
            using var dot = new SolidBrush(lightFrame
                ? Color.FromArgb(248, 32, 34, 40)
                : Color.FromArgb(248, 255, 255, 255));
            // The knob is centred on the end of the fill.
            g.FillEllipse(dot, r.X + filled - diameter / 2, r.Y + r.Height / 2 - diameter / 2,
                diameter, diameter);
        }
    }
}
