namespace BentoBox;

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Media.Control;
using Windows.Storage.Streams;
using static MediaRules;
using Task = System.Threading.Tasks.Task;

/// Media session cards, from GSMTC: the Windows media controls flyout's data. The manager and
/// each session's change events post a refresh to the UI thread; transport commands, seeking,
/// per-app volume and app icons are served from here too.
internal sealed class MediaHub
{
    public static MediaHub Instance { get; } = new();

    public bool Available { get; private set; } // GSMTC answered on this machine
    public bool Started { get; private set; }       // init has run (Start is idempotent and async)
    public IReadOnlyList<MediaSession> Sessions => _snapshot;
    public string? CurrentId { get; private set; }
    /// Slot row selected by the user; null = the system's current session.
    public string? UserPick { get; set; }
    /// Raised after a refresh, and periodically so a paused row can age out; the slot ticks the
    /// position itself between events.
    public event Action? Changed;

    /// ART (cover) cache, keyed by session: (media properties key, bitmap). Loaded during the
    /// refresh, which runs on the UI thread.
    private readonly Dictionary<string, (string Key, Bitmap? Art)> _art = new();

    /// App icons, keyed by source app id. Independent of the art cache because logos also ride on
    /// app cards, where cover art must not peek through.
    private readonly Dictionary<string, Bitmap?> _icons = new(StringComparer.OrdinalIgnoreCase);

    // ---- lifecycle ------------------------------------------------------
    //
    // Never eager: Start runs when the media view is first needed.

    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private List<MediaSession> _snapshot = new();
    private readonly Dictionary<string, Wiring> _wired = new();
    /// Per-session wiring: the session's own change events, each posting a refresh.
    private sealed class Wiring
    {
        public required GlobalSystemMediaTransportControlsSession S;
        public required Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs> Props;
        public required Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs> Playback;
        public required Windows.Foundation.TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs> Timeline;
        public void Unhook()
        {
            // Handlers are removed all at once inside a catch, because a session that is going
            // away can throw.
            try { S.MediaPropertiesChanged -= Props; S.PlaybackInfoChanged -= Playback;
                S.TimelinePropertiesChanged -= Timeline; } catch { }
        }
    }
    /// Raw GSMTC session per display id, for commands and seeking.
    private readonly Dictionary<string, GlobalSystemMediaTransportControlsSession> _byId = new();
    private void Wire(string id, GlobalSystemMediaTransportControlsSession s)
    {
        if (_wired.TryGetValue(id, out var c))
        {
            // This raw instance is already wired. Hooking it again would add a second set of
            // handlers, and every change would then post twice.
            if (ReferenceEquals(c.S, s)) return;
            c.Unhook();   // a session can move to another app identity/raw instance; never double-post it.
        }
        var w = new Wiring {
            S = s,
            Props = (_, _) => Post(),
            Playback = (_, _) => Post(),
            Timeline = (_, _) => Post(),
        };
        s.MediaPropertiesChanged += w.Props;
        s.PlaybackInfoChanged += w.Playback;
        s.TimelinePropertiesChanged += w.Timeline;
        _wired[id] = w;
    }
    /// Last moment each session reported Playing (its first sighting counts too).
    private readonly Dictionary<string, DateTime> _lastActive = new();

    private bool _again;                         // a refresh asked while one was out: run again
    private bool _refreshing;                    // exactly one refresh in flight
    private System.Windows.Forms.Timer? _expire; // periodic re-check so paused rows can age out

    /// Hooks GSMTC once; later calls do nothing. Runs where it is first called (the UI thread),
    /// so refreshes are posted back there. Everything is caught and written to the trail.
    public async void Start()
    {
        if (Started) return;
        Started = true;
        _ui = SynchronizationContext.Current;   // captured where Start first runs (the UI thread)
        try
        {
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            if (_mgr is null) { Trail.Add("media: no session manager"); return; }
            Available = true;
            _mgr.SessionsChanged += (_, _) => Post();
            _mgr.CurrentSessionChanged += (_, _) => Post();
            // 30000 ms, so a paused row is re-judged at least every 30 s even with no events.
            _expire = new() { Interval = 30000 };          // staleness re-check, no data
            _expire.Tick += (_, _) => Changed?.Invoke();   // (a paused row ageing out)
            _expire.Start();
            Trail.Add("media: GSMTC ready");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Available = false; // falls back to today's Play/Pause key
            Trail.Add("media: GSMTC unavailable: " + ex.Message);
        }
    }
    private SynchronizationContext? _ui;

    /// Which session the slot sits on: the user's pick, else the system's current session.
    public MediaSession? Selected
        => MediaRules.Pick(_snapshot, CurrentId, UserPick, DateTime.UtcNow);


    private void Post()
    {
        var ui = _ui;
        // Without a captured context, for example when Start first ran off the UI thread, events
        // never trigger a refresh.
        if (ui is null) return;
        ui.Post(_ => _ = RefreshAsync(), null);
    }

    /// Apply the current GSMTC state. A refresh already out gets re-run rather than stacked;
    /// several events can fire for one track change.
    private async Task RefreshAsync()
    {
        if (_mgr is null) return;
        // Refreshes run only on the UI thread, through Post and Start, so this flag needs no lock.
        // A request that arrives while one is awaiting sets _again instead of starting a second
        // pass that would interleave with it.
        if (_refreshing) { _again = true; return; }            // coalesce, do not stack up
        _refreshing = true;
        // The loop runs another full pass whenever a request came in during the last one, so
        // Changed fires once per burst of events rather than once per event.
        try { do { _again = false; await RefreshOnceAsync(); } while (_again); }
        catch (Exception ex) { Log.Error(ex); }
        finally { _refreshing = false; }
        Changed?.Invoke();
    }

    private async Task RefreshOnceAsync()
    {
        var mgr = _mgr!;
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> all;
        try { all = mgr.GetSessions(); }
        catch (Exception ex) { Trail.Add("media: GetSessions " + ex.Message); return; }
        string? cur = null;
        try { cur = mgr.GetCurrentSession()?.SourceAppUserModelId; } catch { }
        var now = DateTime.UtcNow;
        // Two tabs of one browser share the same identity; suffix repeats so each tab is
        // its own chip (and its own DOM node in the card strip).
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var snap = new List<MediaSession>();
        var byId = new Dictionary<string, GlobalSystemMediaTransportControlsSession>();
        foreach (var s in all)
        {
            string aumid;
            // A session whose identity cannot be read is skipped entirely and never reaches byId.
            // Any earlier wiring for it is therefore unhooked below.
            try { aumid = s.SourceAppUserModelId ?? ""; } catch { continue; }    // dying sessions, again
            // Unique id per session: two tabs of one browser share an identity, so suffix the
            // repeats - the tab's title is what tells them apart in the row picker.
            var n = seen.TryGetValue(aumid, out var k) ? k + 1 : 1; seen[aumid] = n;
            // The first session of an identity keeps the bare id, and repeats get "#n". With three
            // sessions from "X", the ids are "X", "X#2" and "X#3". Which tab gets which suffix
            // depends on the order GetSessions returns them.
            var id = n == 1 ? aumid : aumid + "#" + n;
            try { Wire(id, s); } catch (Exception ex) { Trail.Add("media: wire " + ex.Message); }
            byId[id] = s;
            // When the read fails, the session is still wired and kept in byId, so its wiring and
            // art survive this pass; it is only missing from the snapshot.
            try { snap.Add(await ReadAsync(s, id, now)); }
            catch (Exception ex) { Trail.Add("media: read " + aumid + ": " + ex.Message); }   // dying session, again
        }
        // Sessions that left: unhook their events and drop their art.
        foreach (var k in _wired.Keys.Where(k => !byId.ContainsKey(k)).ToList()) { _wired[k].Unhook(); _wired.Remove(k); }
        _byId.Clear(); foreach (var kv in byId) _byId[kv.Key] = kv.Value;
        foreach (var k in _art.Keys.Where(k => !byId.ContainsKey(k)).ToList()) { _art[k].Art?.Dispose(); _art.Remove(k); }
        // The snapshot list is replaced, never mutated, so Sessions hands out a list that stays
        // whole.
        _snapshot = snap; CurrentId = cur;
        if (UserPick is not null && !snap.Any(x => x.Id == UserPick)) UserPick = null;    // app closed
    }

    /// Status, position (the timeline by value), capability checks, and the thumbnail - one
    /// session: properties + art.
    private async Task<MediaSession> ReadAsync(
        GlobalSystemMediaTransportControlsSession s, string id, DateTime now)
    {
        var pb = s.GetPlaybackInfo();
        var ctl = pb?.Controls;
        var status = pb?.PlaybackStatus switch
        {
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => MediaStatus.Playing,
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => MediaStatus.Paused,
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => MediaStatus.Stopped,
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing => MediaStatus.Changing,
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened => MediaStatus.Opened,
            _ => MediaStatus.Closed,
        };
        // The first sighting records a time even when the session is paused, so LastActive below
        // always has an entry.
        if (status == MediaStatus.Playing || !_lastActive.ContainsKey(id)) _lastActive[id] = now;
        string title = "", artist = "", album = "";
        IRandomAccessStreamReference? thumb = null;
        try
        {
            var p = await s.TryGetMediaPropertiesAsync();   // failures go to the trail
            if (p is not null)
            {
                title = p.Title ?? ""; artist = p.Artist ?? ""; album = p.AlbumTitle ?? "";
                thumb = p.Thumbnail;
            }
        }
        catch (Exception ex) { Trail.Add("media: properties " + ex.Message); }
        // Position: GSMTC's stored timeline values plus the moment they were last updated (UTC),
        // so the slot can extrapolate the current position.
        TimeSpan pos = default, dstart = default, dend = default; DateTime at = DateTime.MinValue;
        try
        {
            var tl = s.GetTimelineProperties();
            if (tl is not null)
            {
                pos = tl.Position; dstart = tl.StartTime; dend = tl.EndTime;
                at = tl.LastUpdatedTime.UtcDateTime;
            }
        }
        catch { }
        // Art: the cache key is the properties themselves, so the cover reloads only when the
        // track changes.
        var key = title + "\x01" + artist + "\x01" + album;
        // When there is no entry, cached is the default tuple with a null Art, so the Dispose
        // below does nothing.
        if (!_art.TryGetValue(id, out var cached) || cached.Key != key)
        {
            // A missing thumbnail is cached as null under the key too, so no reload is attempted
            // until the track changes. The old cover is disposed only once the new one is in, so
            // a repaint during the load never draws a disposed bitmap.
            var art = thumb is null ? null : await LoadArtAsync(thumb);
            cached.Art?.Dispose();
            _art[id] = (key, art);
        }
        return new MediaSession
        {
            Id = id, Title = title, Artist = artist, Album = album, Status = status,
            CanPlay = ctl?.IsPlayEnabled == true || ctl?.IsPlayPauseToggleEnabled == true,
            CanPause = ctl?.IsPauseEnabled == true || ctl?.IsPlayPauseToggleEnabled == true,
            CanNext = ctl?.IsNextEnabled == true,
            CanPrevious = ctl?.IsPreviousEnabled == true,
            CanSeek = ctl?.IsPlaybackPositionEnabled == true,
            Position = pos, Start = dstart, End = dend, PositionAt = at,
            Rate = pb?.PlaybackRate is > 0 and var r ? r : 1.0,
            LastActive = _lastActive[id],
        };
    }

    /// Reads the thumbnail stream and center-crops it to a small square bitmap.
    private static async Task<Bitmap?> LoadArtAsync(IRandomAccessStreamReference r)
    {
        try
        {
            using var ins = await r.OpenReadAsync();
            using var src = ins.AsStreamForRead();
            using var mem = new MemoryStream();
            await src.CopyToAsync(mem);
            // Streams that are empty or over 8,000,000 bytes give no art.
            if (mem.Length == 0 || mem.Length > 8_000_000) return null;
            mem.Position = 0;
            using var img = Image.FromStream(mem);
            const int N = 96;
            var b = new Bitmap(N, N, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(b);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // For 640x480 art, s = 480 and the source square starts at (80, 0); it is then scaled
            // to 96x96.
            var s = Math.Min(img.Width, img.Height);   // center-crop square (covers)
            g.DrawImage(img, new Rectangle(0, 0, N, N),
                (img.Width - s) / 2, (img.Height - s) / 2, s, s, GraphicsUnit.Pixel);
            return b;
        }
        catch (Exception ex) { Trail.Add("media: art " + ex.Message); return null; }
    }

    /// <summary>
    /// The bitmap stays owned by the art cache, which disposes it when the track changes or the
    /// session leaves.
    /// </summary>
    public Bitmap? ArtFor(string id) => _art.TryGetValue(id, out var a) ? a.Art : null;

    /// The active hotkey path (the slot is the media view). Returns the one line the overlay
    /// shows ("" when fine) and runs the command on the selected session when it can.
    public string Hotkey(MediaCommand c, bool hotkeysOn)
    {
        // Start is async void and returns at its first await, so this call still sees the state
        // from before GSMTC answers.
        bool started = Started;
        if (hotkeysOn && !Started) Start();
        var s = Selected;
        // Before Start has run, Available is still false, so "not started" is passed as available
        // here.
        var msg = MediaRules.Note(c, s, hotkeysOn, Available || !started);
        if (hotkeysOn && Available && MediaRules.Enabled(s, c))
            Run(c); // detached: the command completes in the background
        return msg;
    }

    /// Sends a transport command to a session (the selected one by default); refusals and
    /// failures go to the trail.
    public async void Run(MediaCommand c, string? id = null)
    {
        var s = id is null ? Selected : _snapshot.FirstOrDefault(x => x.Id == id);
        // The command is checked again against the session it will actually reach, and that
        // session also needs a raw GSMTC handle.
        if (s is null || !_byId.TryGetValue(s.Id, out var raw) || !MediaRules.Enabled(s, c)) return;
        try
        {
            var ok = c switch
            {
                MediaCommand.Next => await raw.TrySkipNextAsync(),
                MediaCommand.Previous => await raw.TrySkipPreviousAsync(),
                _ => await raw.TryTogglePlayPauseAsync(),
            };
            if (!ok) Trail.Add($"media: {c} refused by {s.AppName}");
        }
        catch (Exception ex) { Trail.Add($"media: {c} failed: {ex.Message}"); }
        // The refresh is posted even when the command was refused or failed, so the card re-reads
        // the real state.
        Post();
    }

    /// Scrub; same async class, same Trail treatment.
    public async void Seek(string id, TimeSpan to)
    {
        if (!_byId.TryGetValue(id, out var s)) return;
        // TimeSpan ticks are 100-ns units, which is the unit this API takes. The bool result is
        // not checked.
        try { await s.TryChangePlaybackPositionAsync(to.Ticks); }
        catch (Exception ex) { Trail.Add("media: seek " + ex.Message); }
        Post();
    }

    /// Which processes' audio sessions belong to a media session id. For this app itself: this
    /// process and every descendant (its WebView2 children); otherwise the processes named by
    /// the session's source app.
    private static Func<uint, bool> MatchFor(string id)
    {
        // The text after the last '#' is cut off: "X#2" becomes "X".
        var aumid = id.Contains('#')
            ? id[..id.LastIndexOf('#')]   // source id vs suffixed display id
            : id;
        var self = (uint)Environment.ProcessId;
        if (MediaRules.IsBentoBox(aumid, Path.GetFileName(Environment.ProcessPath)))
        {
            var parents = ProcessTree.Parents();
            return pid => ProcessTree.IsDescendant(pid, self, parents);
        }
        var names = MediaRules.ProcessNames(aumid);
        // A process that has exited, or cannot be opened, counts as no match. Names are compared
        // lowercased.
        return pid => { try { using var p = Process.GetProcessById((int)pid);
            return names.Contains(p.ProcessName.ToLowerInvariant()); } catch { return false; } };
    }

    /// Whether a session id is this app itself.
    public static bool IsSelf(string id)
        => MediaRules.IsBentoBox(
            id.Contains('#') ? id[..id.LastIndexOf('#')] : id,
            Path.GetFileName(Environment.ProcessPath));

    public float? GetVolume(string id) => CoreAudioVolume.Get(MatchFor(id));

    public bool SetVolume(string id, float v) => CoreAudioVolume.Set(MatchFor(id), MediaRules.Volume(v));

    /// The source app's icon for a session, cached per app id (a missing icon is cached too).
    public Bitmap? IconFor(string id)
    {
        var aumid = id.Contains('#') ? id[..id.LastIndexOf('#')] : id;
        // A null entry is a cached miss, so a failed lookup is not retried for that app id.
        if (_icons.TryGetValue(aumid, out var icon)) return icon;
        icon = null;
        try { icon = ResolveIcon(aumid); }
        catch (Exception ex) { Trail.Add("media: icon " + ex.Message); }
        _icons[aumid] = icon;
        return icon;
    }

    /// Own logo for this app; else the icon of the app's executable (a rooted path, a running
    /// process of that name, or the installed browser); else the shell's icon for the app id.
    private static Bitmap? ResolveIcon(string aumid)
    {
        if (MediaRules.IsBentoBox(aumid, Path.GetFileName(Environment.ProcessPath)))
        {
            var logo = AppLogo.Bitmap(32);
            // This returns a new bitmap, so the cached icon is separate from the object
            // AppLogo.Bitmap returns.
            if (logo is not null) return new Bitmap(logo);
        }
        string? exe = null;
        if (aumid.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(aumid) && File.Exists(aumid))
            exe = aumid;
        // Ids containing '!' are packaged app ids and have no process name to look up, so they go
        // to the shell lookup.
        if (exe is null && !aumid.Contains('!'))
        {
            foreach (var name in MediaRules.ProcessNames(aumid))
            {
                foreach (var p in Process.GetProcessesByName(name))
                    using (p) exe ??= ProcessInfo.ImagePath((uint)p.Id);
                if (exe is not null) break;
            }
        }
        if (exe is null && MediaRules.AppName(aumid) == "Google Chrome") exe = WebSlot.ChromePath();
        if (exe is null && MediaRules.AppName(aumid) == "Microsoft Edge") exe = WebSlot.EdgePath();
        if (exe is not null && File.Exists(exe))
        {
            using var ico = Icon.ExtractAssociatedIcon(exe);
            // ToBitmap makes a copy, so the icon can be disposed when this scope ends.
            if (ico is not null) return ico.ToBitmap();
        }
        return ShellIcon.ForAumid(aumid, 32);
    }
}
