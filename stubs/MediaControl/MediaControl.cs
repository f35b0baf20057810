// Stand-in for Windows' system media sessions: the Windows.Media.Control API (the system media
// transport controls sessions, the data behind the Windows media flyout) together with the
// Windows.Storage.Streams and Windows.Foundation types it hands out, and the two awaiting/stream
// extensions .NET adds for them. No package serves these for net48 and these machines have no
// such host. Only the members BentoBox's MediaHub calls are here.
//
// The sessions come from a text file named by the environment variable BENTOBOX_MEDIA_SESSIONS.
// One session a line, fields separated by '|', surrounding spaces ignored:
//
//     app id | status | position | duration | title | artist | album | art
//
//   app id    the player's app id (spotify.exe, chrome, ...); a leading '*' marks the system's
//             current session (without one: the first playing session, else the first)
//   status    playing, paused, stopped, opened, changing or closed
//   position  where the track is, duration its length: seconds, m:ss or h:mm:ss, fractions
//             allowed; a duration of 0 is unknown (no seeking then)
//   art       optional path of an image file, the cover thumbnail
//
// Lines starting with '+' right after a session line are the further tracks of its queue:
//
//     + duration | title | artist | album | art
//
// Blank lines and lines starting with '#' are skipped. Play/pause, next, previous and seek change
// the session (next and previous step round the queue and start the track at 0:00, starting to
// play makes a session the current one), write the file back in the same format, and raise the
// session's change events. The file is also read again when it changes (checked twice a second):
// sessions that come or go raise SessionsChanged, changed fields raise the matching events.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// An operation that completes with a result; awaited through WindowsRuntimeSystemExtensions.
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal AsyncOperation(Task<TResult> task) => Task = task;
        internal static AsyncOperation<TResult> Done(TResult value) => new(System.Threading.Tasks.Task.FromResult(value));
    }
}

namespace System
{
    /// What makes an IAsyncOperation awaitable.
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
            => ((AsyncOperation<TResult>)source).Task.GetAwaiter();
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
    }

    public interface IRandomAccessStreamWithContentType : IInputStream
    {
    }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// A thumbnail read from an image file.
    internal sealed class FileStreamReference : IRandomAccessStreamReference
    {
        private readonly string _path;
        internal FileStreamReference(string path) => _path = path;
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
            => new AsyncOperation<IRandomAccessStreamWithContentType>(
                Task.Run(() => (IRandomAccessStreamWithContentType)new FileInputStream(File.OpenRead(_path))));
    }

    internal sealed class FileInputStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;
        internal FileInputStream(Stream s) => Stream = s;
        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    /// Turns a stream handed out by the API into a .NET stream.
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
            => ((FileInputStream)windowsRuntimeStream).Stream;
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5,
    }

    public sealed class SessionsChangedEventArgs { }
    public sealed class CurrentSessionChangedEventArgs { }
    public sealed class MediaPropertiesChangedEventArgs { }
    public sealed class PlaybackInfoChangedEventArgs { }
    public sealed class TimelinePropertiesChangedEventArgs { }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPauseEnabled { get; internal set; }
        public bool IsPlayPauseToggleEnabled { get; internal set; }
        public bool IsNextEnabled { get; internal set; }
        public bool IsPreviousEnabled { get; internal set; }
        public bool IsPlaybackPositionEnabled { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; } = new();
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public double? PlaybackRate { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; } = "";
        public string Artist { get; internal set; } = "";
        public string AlbumTitle { get; internal set; } = "";
        public IRandomAccessStreamReference? Thumbnail { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
        public TimeSpan Position { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }

    /// One track of a session's queue.
    internal sealed class Track
    {
        public TimeSpan Duration;
        public string Title = "", Artist = "", Album = "", Art = "";
        public bool SameAs(Track t) => Duration == t.Duration && Title == t.Title && Artist == t.Artist
                                       && Album == t.Album && Art == t.Art;
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly SessionStore _store;
        internal GlobalSystemMediaTransportControlsSession(SessionStore store, string appId)
        {
            _store = store;
            SourceAppUserModelId = appId;
        }

        // State, guarded by the store's lock. Queue[0] is the track loaded now.
        internal GlobalSystemMediaTransportControlsSessionPlaybackStatus Status;
        internal List<Track> Queue = new();
        internal TimeSpan Pos;          // position at At
        internal DateTime At;           // UTC
        internal TimeSpan Duration => Queue[0].Duration;

        internal TimeSpan LivePos(DateTime now)
        {
            var p = Pos;
            if (Status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing && now > At) p += now - At;
            return Duration > TimeSpan.Zero && p > Duration ? Duration : p;
        }

        public string SourceAppUserModelId { get; }

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

        internal void RaiseProps() => MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
        internal void RaisePlayback() => PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
        internal void RaiseTimeline() => TimelinePropertiesChanged?.Invoke(this, new TimelinePropertiesChangedEventArgs());

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (_store.Lock)
            {
                bool playing = Status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                return new GlobalSystemMediaTransportControlsSessionPlaybackInfo
                {
                    PlaybackStatus = Status,
                    PlaybackRate = 1.0,
                    Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls
                    {
                        IsPlayEnabled = !playing,
                        IsPauseEnabled = playing,
                        IsPlayPauseToggleEnabled = true,
                        IsNextEnabled = Queue.Count > 1,
                        IsPreviousEnabled = Queue.Count > 1,
                        IsPlaybackPositionEnabled = Duration > TimeSpan.Zero,
                    },
                };
            }
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (_store.Lock)
            {
                var t = Queue[0];
                return AsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>.Done(new()
                {
                    Title = t.Title, Artist = t.Artist, AlbumTitle = t.Album,
                    Thumbnail = t.Art.Length > 0 ? new FileStreamReference(t.Art) : null,
                });
            }
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (_store.Lock)
                return new GlobalSystemMediaTransportControlsSessionTimelineProperties
                {
                    StartTime = TimeSpan.Zero, EndTime = Duration, Position = Pos,
                    LastUpdatedTime = new DateTimeOffset(At, TimeSpan.Zero),
                };
        }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync() => _store.Change(this, now =>
        {
            Pos = LivePos(now); At = now;
            if (Status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                Status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
            else
            {
                Status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                _store.Current = this;
            }
            return true;
        });

        public IAsyncOperation<bool> TrySkipNextAsync() => _store.Change(this, now =>
        {
            if (Queue.Count < 2) return false;
            var t = Queue[0]; Queue.RemoveAt(0); Queue.Add(t);
            Pos = TimeSpan.Zero; At = now;
            return true;
        });

        public IAsyncOperation<bool> TrySkipPreviousAsync() => _store.Change(this, now =>
        {
            if (Queue.Count < 2) return false;
            var t = Queue[Queue.Count - 1]; Queue.RemoveAt(Queue.Count - 1); Queue.Insert(0, t);
            Pos = TimeSpan.Zero; At = now;
            return true;
        });

        /// The position in 100-ns ticks.
        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) => _store.Change(this, now =>
        {
            if (Duration <= TimeSpan.Zero) return false;
            var to = TimeSpan.FromTicks(requestedPlaybackPosition);
            Pos = to < TimeSpan.Zero ? TimeSpan.Zero : to > Duration ? Duration : to;
            At = now;
            return true;
        });
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static GlobalSystemMediaTransportControlsSessionManager? _instance;
        private static readonly object InstanceLock = new();
        internal readonly SessionStore Store;

        private GlobalSystemMediaTransportControlsSessionManager()
            => Store = new SessionStore(this, Environment.GetEnvironmentVariable("BENTOBOX_MEDIA_SESSIONS"));

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            lock (InstanceLock)
            {
                if (_instance is null) { _instance = new(); _instance.Store.Start(); }
                return AsyncOperation<GlobalSystemMediaTransportControlsSessionManager>.Done(_instance);
            }
        }

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;
        internal void RaiseSessions() => SessionsChanged?.Invoke(this, new SessionsChangedEventArgs());
        internal void RaiseCurrent() => CurrentSessionChanged?.Invoke(this, new CurrentSessionChangedEventArgs());

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            lock (Store.Lock) return Store.Sessions.ToList();
        }

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession()
        {
            lock (Store.Lock) return Store.CurrentOrDefault();
        }
    }

    /// The sessions file: read, watched, written back.
    internal sealed class SessionStore
    {
        internal readonly object Lock = new();
        internal List<GlobalSystemMediaTransportControlsSession> Sessions = new();
        internal GlobalSystemMediaTransportControlsSession? Current;   // marked with '*'; null = first playing, else first
        private readonly GlobalSystemMediaTransportControlsSessionManager _mgr;
        private readonly string? _path;
        private Timer? _poll;
        private DateTime _stamp;
        private long _length = -1;

        internal SessionStore(GlobalSystemMediaTransportControlsSessionManager mgr, string? path)
        {
            _mgr = mgr;
            _path = string.IsNullOrWhiteSpace(path) ? null : path;
        }

        internal GlobalSystemMediaTransportControlsSession? CurrentOrDefault()
            => Current ?? Sessions.FirstOrDefault(s => s.Status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
               ?? Sessions.FirstOrDefault();

        internal void Start()
        {
            if (_path is null) return;
            Poll();
            _poll = new Timer(_ => Poll(), null, 500, 500);
        }

        /// Runs one command on a session; on success writes the file back and raises the events.
        internal IAsyncOperation<bool> Change(GlobalSystemMediaTransportControlsSession s, Func<DateTime, bool> change)
        {
            var raise = new List<Action>();
            bool ok;
            lock (Lock)
            {
                if (!Sessions.Contains(s)) return AsyncOperation<bool>.Done(false);   // the session has gone
                var status = s.Status; var track = s.Queue[0]; var pos = s.Pos; var cur = CurrentOrDefault();
                ok = change(DateTime.UtcNow);
                if (ok)
                {
                    if (s.Status != status) raise.Add(s.RaisePlayback);
                    if (s.Queue[0] != track) { raise.Add(s.RaiseProps); raise.Add(s.RaisePlayback); }
                    if (s.Pos != pos || s.Status != status || s.Queue[0] != track) raise.Add(s.RaiseTimeline);
                    if (CurrentOrDefault() != cur) raise.Add(_mgr.RaiseCurrent);
                    Write();
                }
            }
            foreach (var r in raise) r();
            return AsyncOperation<bool>.Done(ok);
        }

        private void Poll()
        {
            var raise = new List<Action>();
            lock (Lock)
            {
                var info = new FileInfo(_path!);
                var stamp = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
                var length = info.Exists ? info.Length : -1;
                if (stamp == _stamp && length == _length) return;
                _stamp = stamp; _length = length;
                string[] lines;
                try { lines = info.Exists ? File.ReadAllLines(_path!) : Array.Empty<string>(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _length = -2; return; }   // being written: read it next time
                Load(lines, raise);
            }
            foreach (var r in raise) r();
        }

        /// Applies the file's lines to the sessions. A session whose app id (and its place among
        /// the sessions of that app id) is still there keeps its object, and so the handlers on it;
        /// what differs is copied over and raises its events.
        private void Load(string[] lines, List<Action> raise)
        {
            var now = DateTime.UtcNow;
            var read = new List<(bool Star, GlobalSystemMediaTransportControlsSession S)>();
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("+"))
                {
                    var f = Fields(line.Substring(1), 5);
                    if (read.Count > 0)
                        read[read.Count - 1].S.Queue.Add(new Track { Duration = Time(f[0]), Title = f[1], Artist = f[2], Album = f[3], Art = f[4] });
                    continue;
                }
                var g = Fields(line, 8);
                bool star = g[0].StartsWith("*");
                var s = new GlobalSystemMediaTransportControlsSession(this, star ? g[0].Substring(1).Trim() : g[0])
                {
                    Status = Status(g[1]), Pos = Time(g[2]), At = now,
                };
                s.Queue.Add(new Track { Duration = Time(g[3]), Title = g[4], Artist = g[5], Album = g[6], Art = g[7] });
                read.Add((star, s));
            }
            var oldCur = CurrentOrDefault();
            var old = Sessions;
            var next = new List<GlobalSystemMediaTransportControlsSession>();
            var seen = new Dictionary<string, int>();
            GlobalSystemMediaTransportControlsSession? marked = null;
            foreach (var (star, s) in read)
            {
                var app = s.SourceAppUserModelId;
                var n = seen.TryGetValue(app, out var k) ? k + 1 : 1; seen[app] = n;
                var was = old.Where(x => x.SourceAppUserModelId == app).Skip(n - 1).FirstOrDefault();
                if (was is not null) Merge(was, s, raise);
                next.Add(was ?? s);
                if (star) marked = next[next.Count - 1];
            }
            Sessions = next;
            Current = marked;
            if (old.Count != next.Count || old.Except(next).Any()) raise.Insert(0, _mgr.RaiseSessions);
            if (CurrentOrDefault() != oldCur) raise.Add(_mgr.RaiseCurrent);
        }

        private static void Merge(GlobalSystemMediaTransportControlsSession was,
            GlobalSystemMediaTransportControlsSession read, List<Action> raise)
        {
            bool props = read.Queue.Count != was.Queue.Count || !read.Queue.Zip(was.Queue, (a, b) => a.SameAs(b)).All(x => x);
            bool playback = props || read.Status != was.Status;
            bool timeline = playback || read.Pos != was.Pos;
            if (props) was.Queue = read.Queue;
            if (timeline)
            {
                // An unchanged position under a changed status goes on from where it stands now.
                was.Pos = read.Pos == was.Pos ? was.LivePos(read.At) : read.Pos;
                was.At = read.At;
            }
            was.Status = read.Status;
            if (props) raise.Add(was.RaiseProps);
            if (playback) raise.Add(was.RaisePlayback);
            if (timeline) raise.Add(was.RaiseTimeline);
        }

        /// Writes every session back, playing ones at the position they have reached now.
        private void Write()
        {
            if (_path is null) return;
            var now = DateTime.UtcNow;
            var cur = Current;
            var sb = new StringBuilder();
            sb.AppendLine("# app id | status | position | duration | title | artist | album | art");
            foreach (var s in Sessions)
            {
                s.Pos = TimeSpan.FromMilliseconds(Math.Round(s.LivePos(now).TotalMilliseconds)); s.At = now;
                var t = s.Queue[0];
                sb.AppendLine(Line((s == cur ? "*" : "") + s.SourceAppUserModelId,
                    s.Status.ToString().ToLowerInvariant(), Text(s.Pos), Text(t.Duration), t.Title, t.Artist, t.Album, t.Art));
                foreach (var q in s.Queue.Skip(1))
                    sb.AppendLine("+ " + Line(Text(q.Duration), q.Title, q.Artist, q.Album, q.Art));
            }
            File.WriteAllText(_path, sb.ToString());
            var info = new FileInfo(_path);
            _stamp = info.LastWriteTimeUtc; _length = info.Length;
        }

        /// The fields joined, without the empty ones at the end.
        private static string Line(params string[] fields)
            => string.Join(" | ", fields.Take(fields.Length - fields.Reverse().TakeWhile(f => f.Length == 0).Count()));

        private static string[] Fields(string line, int n)
        {
            var f = line.Split('|').Select(x => x.Trim()).ToList();
            while (f.Count < n) f.Add("");
            return f.ToArray();
        }

        private static GlobalSystemMediaTransportControlsSessionPlaybackStatus Status(string s)
            => Enum.TryParse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>(s, true, out var v)
                ? v : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;

        /// "42", "3:30", "1:02:03", fractions allowed; anything else is zero.
        private static TimeSpan Time(string s)
        {
            double total = 0;
            foreach (var part in s.Split(':'))
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return TimeSpan.Zero;
                total = total * 60 + v;
            }
            return TimeSpan.FromMilliseconds(Math.Round(total * 1000));
        }

        private static string Text(TimeSpan t)
        {
            var s = $"{(int)t.TotalMinutes}:{t.Seconds:00}";
            return t.Milliseconds == 0 ? s : s + "." + t.Milliseconds.ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
