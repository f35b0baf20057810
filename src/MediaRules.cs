using System.Runtime.InteropServices;

namespace BentoBox;

/// <summary>Pure, testable rules behind the Media bar; the real OS work lives elsewhere.</summary>
internal static class MediaRules
{
    /// <summary>How often the bar refreshes elapsed time and button availability while a player
    /// is alive. Half a second is fast enough to feel live and cheap to render on one card.</summary>
    public const int TickMs = 500;

    /// <summary>How long a non-playing session keeps the bar open after it last played — long enough to
    /// pause a video and come back to the card, short enough that the icon clears by itself after a
    /// stopped or abandoned session.</summary>
    public static readonly TimeSpan RecentPause = TimeSpan.FromMinutes(15);

    /// <summary>Whether this session currently justifies the bar being shown: it is playing right
    /// now, or it was opened/changing/stopped/paused within <paramref name="now"/>'s recent window.</summary>
    public static bool IsActive(MediaSession s, DateTime now) =>
        s.Status == MediaStatus.Playing
        || (s.Status is MediaStatus.Opened or MediaStatus.Changing or MediaStatus.Stopped or MediaStatus.Paused
            && now - s.LastActive <= RecentPause);

    /// <summary>Sessions that deserve the icon, in the order the caller passed them.</summary>
    public static List<MediaSession> Active(IEnumerable<MediaSession> all, DateTime now) =>
        all.Where(s => IsActive(s, now)).ToList();

    /// <summary>Whether the header icon should show at all: the Settings toggle is on, this Windows
    /// can do Media Transport Controls, and a live session exists.</summary>
    public static bool ShowIcon(bool settingOn, bool apiAvailable, IEnumerable<MediaSession> all, DateTime now) =>
        settingOn && apiAvailable && all.Any(s => IsActive(s, now));

    /// <summary>Whether the strip should be drawn open this frame: the user asked for it and the icon
    /// is showing.</summary>
    public static bool StripOpen(bool wantOpen, bool iconShown) => wantOpen && iconShown;

    /// <summary>The picker chip appears only when more than one player is active, so the target can
    /// be changed from the strip. It stays invisible in the common one-player case.</summary>
    public static bool ShowPicker(IEnumerable<MediaSession> active) => active.Count() > 1;

    /// <summary>Which session the bar and buttons act on: the user's explicit pick if it is still
    /// active (playing or recently paused), otherwise Windows' "current" player if it is playing,
    /// otherwise the most-recently-active playing session, otherwise the most recent active session
    /// at all. Null when nothing is active.</summary>
    public static MediaSession? Pick(IReadOnlyList<MediaSession> all,
        string? windowsCurrent, string? userPick, DateTime now)
    {
        // Filtering first means a stale user pick or a stale Windows current player can never win;
        // an empty result means no bar at all.
        var active = Active(all, now);
        if (active.Count == 0) return null;
        if (userPick != null)
        {
            var chosen = active.FirstOrDefault(s => s.Id == userPick);
            if (chosen != null) return chosen;
        }
        if (windowsCurrent != null)
        {
            var wc = active.FirstOrDefault(s => s.Id == windowsCurrent);
            // Windows' current player wins only if it is playing, or if no active session is
            // playing, so a paused current player never hides another player that is sounding.
            if (wc != null && (wc.Playing || !active.Any(s => s.Playing))) return wc;
        }
        // First() cannot throw here, because the early return above guarantees at least one active
        // session.
        return active.Where(s => s.Playing).OrderByDescending(s => s.LastActive).FirstOrDefault()
               ?? active.OrderByDescending(s => s.LastActive).First();
    }

    /// <summary>The elapsed time to show right now: the snapshot's position plus how long has passed
    /// since it was taken while playing (scaled by a sane playback rate), clamped into
    /// [0, duration]. Never moves backwards or past the end of the track — a snapshot that lags a
    /// system sleep/seek just holds at the limit until the next one arrives.</summary>
    public static TimeSpan LivePosition(MediaSession s, DateTime now)
    {
        // Elapsed time is measured from the timeline's Start, which need not be zero.
        var elapsed = s.Position - s.Start;
        // MinValue marks a snapshot with no timestamp; a timestamp in the future adds nothing
        // rather than subtracting time.
        if (s.Playing && s.PositionAt > DateTime.MinValue && now > s.PositionAt)
        {
            double rate = s.Rate > 0 ? s.Rate : 1.0;
            // With Position 60s, Start 0, a snapshot 2s old and rate 1.5, this shows 63s.
            elapsed += TimeSpan.FromTicks((long)((now - s.PositionAt).Ticks * rate));
        }
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        var dur = s.Duration;
        // A zero duration means unknown, so there is no upper clamp then.
        return dur > TimeSpan.Zero && elapsed > dur ? dur : elapsed;
    }

    /// <summary>Progress in [0,1] for the bar fill; 0 when the duration is unknown so the bar
    /// stays empty instead of pretending (players that omit duration are common).</summary>
    public static double Progress(MediaSession s, DateTime now)
    {
        if (s.Duration <= TimeSpan.Zero) return 0;
        // At 90s into a 180s track the fill is 0.5.
        return Math.Clamp(LivePosition(s, now).TotalMilliseconds / s.Duration.TotalMilliseconds, 0, 1);
    }

    /// <summary>The time string for the strip: "3:12 / 4:05", or just "3:12" when duration is
    /// unknown. Hours appear only past the first hour ("1:02:03").</summary>
    public static string TimeText(MediaSession s, DateTime now)
    {
        var pos = LivePosition(s, now);
        return s.Duration > TimeSpan.Zero
            ? $"{FormatTime(pos)} / {FormatTime(s.Duration)}"
            : FormatTime(pos);
    }

    /// <summary>
    /// Times are clamped into [0, 99h]; 192s gives "3:12" and 3723s gives "1:02:03".
    /// </summary>
    public static string FormatTime(TimeSpan t)
    {
        if (t < TimeSpan.Zero || t.TotalHours > 99) t = t < TimeSpan.Zero ? TimeSpan.Zero : TimeSpan.FromHours(99);
        // Floor, so 3:12.9 still reads 3:12 and the readout never shows a second early.
        long total = (long)Math.Floor(t.TotalSeconds);
        long h = total / 3600, m = total / 60 % 60, sec = total % 60;
        return h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
    }

    /// <summary>The absolute position a scrub should ask the player for: <paramref name="fraction"/>
    /// of the duration, anchored at the track's own start. Null when the player doesn't advertise
    /// timeline control or there is no duration to scrub across — the bar shows but stays inert.</summary>
    public static TimeSpan? SeekTarget(MediaSession s, double fraction)
    {
        // NaN is rejected because Math.Clamp passes NaN through and the tick cast would produce a
        // meaningless position.
        if (!s.CanSeek || s.Duration <= TimeSpan.Zero || double.IsNaN(fraction)) return null;
        // With Start 10s, Duration 200s and fraction 0.25, the target is 60s.
        return s.Start + TimeSpan.FromTicks((long)(s.Duration.Ticks * Math.Clamp(fraction, 0, 1)));
    }

    /// <summary>Whether the single toggle button can act: pause while playing, play otherwise.</summary>
    public static bool CanToggle(MediaSession s) => s.Playing ? s.CanPause : s.CanPlay;

    /// <summary>Whether a button for this command should be drawn enabled: the player must
    /// advertise it. The toggle maps to pause-or-play by the current state.</summary>
    public static bool Enabled(MediaSession s, MediaCommand c) => s != null && c switch
    {
        MediaCommand.PlayPause => CanToggle(s),
        MediaCommand.Previous => s.CanPrevious,
        MediaCommand.Next => s.CanNext,
        _ => false
    };

    /// <summary>The player volume slider mapping: any fraction is clamped to a valid session volume,
    /// and a bad widget value defaults to silence rather than unexpectedly blasting audio.</summary>
    public static float Volume(double fraction) => double.IsNaN(fraction) ? 0f : (float)Math.Clamp(fraction, 0, 1);

    /// <summary>The tooltip: "Spotify (paused)\nBohemian Rhapsody – Queen". Title-less sessions
    /// show just the artist; artist-less just the title; track-less just the app name.</summary>
    public static string Tooltip(MediaSession s)
    {
        string track = s.Title switch
        {
            { Length: > 0 } t when s.Artist.Length > 0 => $"{t} – {s.Artist}",
            { Length: > 0 } t => t,
            _ => s.Artist
        };
        // Every non-playing status, including opened or stopped, is labelled paused.
        string paused = s.Playing ? "" : " (paused)";
        // With no title and no artist, the tooltip is just the app name with no trailing newline.
        return track.Length > 0 ? s.AppName + paused + "\n" + track : s.AppName + paused;
    }

    /// <summary>A readable app name from a player's AppUserModelId — known players like
    /// "spotify.exe" → "Spotify" or "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic" →
    /// "Media Player" are mapped to friendlier titles, and everything else gets the basename with
    /// any package prefix/suffix trimmed and the first letter capitalised.</summary>
    public static string AppName(string aumid)
    {
        // The known players are matched on the lowercased id, in this order, before any basename
        // trimming.
        if (string.IsNullOrWhiteSpace(aumid)) return "Media";
        string id = aumid.Trim();
        string low = id.ToLowerInvariant();
        if (low.Contains("spotify")) return "Spotify";
        if (low == "chrome" || low.StartsWith("chrome.") || low.EndsWith("\\chrome.exe")) return "Google Chrome";
        if (low is "msedge" || low.StartsWith("msedge") || low.Contains("microsoftedge")) return "Microsoft Edge";
        if (low.Contains("webview2") || low.StartsWith("bentobox")) return "BentoBox";
        if (low is "308046b0af4a39cb" || low.Contains("firefox")) return "Firefox";
        if (low.Contains("zunemusic") || low.Contains("zunevideo")) return "Media Player";
        if (low.Contains("vlc")) return "VLC";
        if (low.Contains("discord")) return "Discord";
        // A UWP AUMID reads "PackageFamily!App" — keep just "App" when there is a bang. Then drop any
        // Windows package prefix / .exe suffix and keep the final basename.
        if (id.Contains('!')) id = id[(id.LastIndexOf('!') + 1)..];
        id = id.Replace('/', '\\');
        if (id.Contains('\\')) id = id[(id.LastIndexOf('\\') + 1)..];
        if (id.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) id = id[..^4];
        // A dotted id without spaces keeps only its last segment, so "Vendor.Player" becomes
        // "Player"; an id with spaces is kept whole.
        if (id.Contains('.') && !id.Contains(' ')) id = id[(id.LastIndexOf('.') + 1)..];
        id = id.Trim();
        // Trimming can leave nothing, for example an id ending in "\\", so "Media" is the fallback
        // again. Only the first letter is capitalised.
        return id.Length == 0 ? "Media" : char.ToUpperInvariant(id[0]) + id[1..];
    }

    /// <summary>The process name(s) a Media override matches for a player, derived from its AUMID:
    /// "spotify.exe"/packaged Spotify → "spotify", a known browser → "chrome"/"msedge"/"firefox".
    /// Trailing ".exe" is dropped and a single player can map to several names. Empty when nothing
    /// is known, so the override simply won't apply.</summary>
    public static string[] ProcessNames(string aumid)
    {
        if (string.IsNullOrWhiteSpace(aumid)) return Array.Empty<string>();
        string low = aumid.Trim().ToLowerInvariant();
        if (low.Contains("spotify")) return new[] { "spotify" };
        // This check runs before the Edge check, so an id starting with "chrome" is never treated
        // as Edge.
        if (low is "chrome" || low.EndsWith("\\chrome.exe") || low.StartsWith("chrome")) return new[] { "chrome" };
        if (low.StartsWith("msedge") || low.Contains("microsoftedge")) return new[] { "msedge" };
        if (low is "308046b0af4a39cb" || low.Contains("firefox")) return new[] { "firefox" };
        if (low.Contains("webview2") || low.StartsWith("bentobox")) return new[] { "msedgewebview2" };
        // Fallback: the AUMID's basename (drop a UWP "PackageFamily!App" bang and a ".exe").
        string baseName = aumid.Replace('/', '\\');
        // The path is cut first and then the bang, working on the untrimmed aumid.
        if (baseName.Contains('\\')) baseName = baseName[(baseName.LastIndexOf('\\') + 1)..];
        if (baseName.Contains('!')) baseName = baseName[(baseName.LastIndexOf('!') + 1)..];
        if (baseName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) baseName = baseName[..^4];
        // Both the raw basename and the friendly name are offered; "C:\\Apps\\vlc.exe" yields
        // "vlc" and "VLC", which collapse into one "vlc".
        return new[] { baseName.ToLowerInvariant(), AppName(aumid).ToLowerInvariant() }
            .Where(x => x.Length > 0).Distinct().ToArray();
    }

    /// <summary>Whether a session is BentoBox's own WebView2 media.</summary>
    public static bool IsBentoBox(string aumid, string ownExeName)
        => aumid != null && (aumid.Contains("webview2", StringComparison.OrdinalIgnoreCase)
            || aumid.StartsWith("bentobox", StringComparison.OrdinalIgnoreCase)
            || (ownExeName != null && aumid.EndsWith(ownExeName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Maps a media action id to its transport command; null for non-media ids.</summary>
    public static MediaCommand? CommandFor(string actionId) => actionId switch
    {
        HotkeyAction.MediaPlayPause => MediaCommand.PlayPause,
        HotkeyAction.MediaPrevious => MediaCommand.Previous,
        HotkeyAction.MediaNext => MediaCommand.Next,
        _ => null
    };

    /// <summary>The toast body for a transport press: names the app being controlled so the result
    /// is never a mystery, and explains inert presses instead of silently eating them.</summary>
    public static string Note(MediaCommand c, MediaSession? s, bool hotkeysOn, bool available)
    {
        // The checks go from the broadest cause to the narrowest, so the toast names the first
        // reason a press can't work.
        if (!available) return "Media controls aren't available on this PC";
        if (!hotkeysOn) return "Media hotkeys are off (Appearance)";
        if (s == null) return "Nothing is playing";
        if (!Enabled(s, c)) return s.AppName + " can't do that right now";
        return c switch
        {
            MediaCommand.PlayPause => (s.Playing ? "Pause" : "Play") + " · " + s.AppName,
            MediaCommand.Previous => "Previous · " + s.AppName,
            _ => "Next · " + s.AppName
        };
    }
}
