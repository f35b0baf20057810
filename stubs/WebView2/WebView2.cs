// Stand-in for the Microsoft Edge WebView2 runtime and the Microsoft.Web.WebView2 package's
// Core and WinForms assemblies, which can't be had off Windows. Only the members BentoBox calls
// are here. It is no browser: a navigation records the address in the view's history, reads a
// file: or data: page's <title> (and its links), raises the navigation events in their order and
// paints the title, the address and the links. Scripts never run. Cookies live in a file in the
// user-data folder; extensions are unpacked folders with a manifest.json. Referenced instead of
// the package only when the build is not on Windows (see BentoBox.csproj).

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    /// <summary>One browser environment: a user-data folder with its cookie store and profile.</summary>
    public class CoreWebView2Environment
    {
        internal readonly CoreWebView2CookieManager Cookies;
        internal readonly CoreWebView2Profile Profile;

        CoreWebView2Environment(string? userDataFolder, bool extensions)
        {
            Cookies = new CoreWebView2CookieManager(userDataFolder == null ? null : Path.Combine(userDataFolder, "Cookies.txt"));
            Profile = new CoreWebView2Profile(extensions);
        }

        /// <summary>The stand-in's own version.</summary>
        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
            => typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";

        /// <summary>
        /// browserExecutableFolder is ignored here, while the real call loads the runtime from it.
        /// A null userDataFolder keeps cookies in memory only, while the real call then uses a
        /// default folder beside the executable.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder, options?.AreBrowserExtensionsEnabled == true));
        }

        /// <summary>
        /// parentWindow is ignored here; the real controller hosts the browser as a child of that
        /// window.
        /// </summary>
        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
            => Task.FromResult(new CoreWebView2Controller(new CoreWebView2(this)));
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 core) => CoreWebView2 = core;
        public CoreWebView2 CoreWebView2 { get; }
        /// <summary>
        /// Only stored here; in the real controller it shows or hides the browser.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Here this only marks the view closed so queued navigations stop; the real call also
        /// closes the browser and frees its resources.
        /// </summary>
        public void Close() => CoreWebView2.Closed = true;
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }
    /// <summary>
    /// Raised here even when the page could not be read and carries nothing, while the real
    /// arguments report IsSuccess and the error status.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Always throws here, and WebMessageReceived is never raised. The real call returns the
        /// message when the page posted a string.
        /// </summary>
        public string TryGetWebMessageAsString() => throw new ArgumentException("no message");
    }

    public class CoreWebView2WindowFeatures
    {
        public bool HasPosition { get; internal set; }
        public bool HasSize { get; internal set; }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        readonly Action _done;
        int _completed;
        internal CoreWebView2Deferral(Action done) => _done = done;
        public void Complete() { if (Interlocked.Exchange(ref _completed, 1) == 0) _done(); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        internal Action? Done;
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; } = new();
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral(() => Done?.Invoke());
    }

    /// <summary>A page view. Navigations run on the thread that created it, after the call
    /// that started them has returned, as the engine's do.</summary>
    public class CoreWebView2
    {
        readonly CoreWebView2Environment _env;
        readonly SynchronizationContext? _ui = SynchronizationContext.Current;
        readonly List<string> _history = new();
        int _at = -1;
        internal bool Closed;
        internal readonly List<(string Text, string Href, bool Blank)> Links = new();

        internal CoreWebView2(CoreWebView2Environment env) => _env = env;

        public string Source => _at >= 0 ? _history[_at] : "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => _at > 0;
        public bool CanGoForward => _at < _history.Count - 1;
        public bool IsMuted { get; set; }
        public bool ContainsFullScreenElement { get; private set; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager => _env.Cookies;
        public CoreWebView2Profile Profile => _env.Profile;

        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        /// <summary>
        /// WindowCloseRequested, ContainsFullScreenElementChanged and WebMessageReceived are never
        /// raised here, and ContainsFullScreenElement stays false. A real page can trigger each of
        /// them.
        /// </summary>
        public event EventHandler<object>? WindowCloseRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        int _scripts;
        /// <summary>Scripts are kept by id only: the stand-in runs none.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
            => Task.FromResult((++_scripts).ToString());

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var to)) throw new ArgumentException("Not an absolute URI: " + uri, nameof(uri));
            // A new address drops the forward history.
            if (_at < _history.Count - 1) _history.RemoveRange(_at + 1, _history.Count - _at - 1);
            // Source is the absolute, escaped address, as the engine reports it.
            _history.Add(to.AbsoluteUri);
            _at = _history.Count - 1;
            Load();
        }

        public void GoBack() { if (CanGoBack) { _at--; Load(); } }
        public void GoForward() { if (CanGoForward) { _at++; Load(); } }
        public void Reload() { if (_at >= 0) Load(); }

        void Load()
        {
            string uri = Source;
            void Run()
            {
                if (Closed || Source != uri) return;
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                string html = Read(uri) ?? "";
                Links.Clear();
                foreach (Match m in Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    var href = Regex.Match(m.Groups[1].Value, "href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
                    if (!href.Success || !System.Uri.TryCreate(new System.Uri(uri), WebUtility.HtmlDecode(href.Groups[1].Value), out var to)) continue;
                    bool blank = Regex.IsMatch(m.Groups[1].Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                    Links.Add((Text(m.Groups[2].Value) is { Length: > 0 } t ? t : to.AbsoluteUri, to.AbsoluteUri, blank));
                }
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
                // A page without a <title> is titled by its address, as the engine's tab title is.
                var tm = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string title = tm.Success ? Text(tm.Groups[1].Value) : "";
                if (title.Length == 0) title = uri;
                if (title != DocumentTitle) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, EventArgs.Empty); }
            }
            if (_ui != null) _ui.Post(_ => Run(), null); else Run();
        }

        static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), "\\s+", " ").Trim();

        /// <summary>The page text of a file: or data: address; null for any other.</summary>
        static string? Read(string uri)
        {
            try
            {
                if (uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    var path = new System.Uri(uri).LocalPath;
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = uri.IndexOf(',');
                    if (comma < 0) return null;
                    string head = uri.Substring(5, comma - 5), body = uri.Substring(comma + 1);
                    return head.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                        ? Encoding.UTF8.GetString(Convert.FromBase64String(System.Uri.UnescapeDataString(body)))
                        : System.Uri.UnescapeDataString(body);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>A link was followed: a plain click loads it here; a new-window link (target
        /// _blank, Ctrl or the middle button) asks the host through NewWindowRequested first and,
        /// when the host supplies a view, loads it there.</summary>
        internal void Follow(string href, bool newWindow)
        {
            if (!newWindow) { Navigate(href); return; }
            var e = new CoreWebView2NewWindowRequestedEventArgs(href);
            e.Done = () => { if (e.NewWindow != null) e.NewWindow.Navigate(href); };
            NewWindowRequested?.Invoke(this, e);
            if (e.Deferral == null) e.Done();
        }
    }

    public class CoreWebView2Cookie
    {
        internal bool HasExpiry;
        DateTime _expires;
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        { Name = name; Value = value; Domain = domain; Path = path; }
        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
        public DateTime Expires { get => _expires; set { _expires = value; HasExpiry = true; } }
        public bool IsSession => !HasExpiry;
    }

    /// <summary>The environment's cookie store, kept in a tab-separated file when the environment
    /// has a user-data folder.</summary>
    public class CoreWebView2CookieManager
    {
        readonly string? _file;
        readonly List<CoreWebView2Cookie> _all = new();

        internal CoreWebView2CookieManager(string? file)
        {
            _file = file;
            if (file == null || !File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split('\t');
                if (f.Length < 5) continue;
                var c = new CoreWebView2Cookie(f[0], f[1], f[2], f[3]);
                if (long.TryParse(f[4], out var ticks)) c.Expires = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
                _all.Add(c);
            }
        }

        void Save()
        {
            if (_file == null) return;
            lock (_all)
                File.WriteAllLines(_file, _all.Where(c => !c.IsSession).Select(c =>
                    string.Join("\t", c.Name, c.Value, c.Domain, c.Path, c.Expires.ToUniversalTime().Ticks.ToString())));
        }

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
            => new(name, value, domain, path);

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            lock (_all)
            {
                _all.RemoveAll(c => c.Name == cookie.Name && Same(c.Domain, cookie.Domain) && c.Path == cookie.Path);
                _all.Add(cookie);
            }
            Save();
        }

        public void DeleteCookie(CoreWebView2Cookie cookie)
        {
            lock (_all) _all.RemoveAll(c => c.Name == cookie.Name && Same(c.Domain, cookie.Domain) && c.Path == cookie.Path);
            Save();
        }

        /// <summary>The cookies a request to <paramref name="uri"/> would carry: its host in the
        /// cookie's domain, its path under the cookie's path, not expired.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            // Parses the address unconditionally, so a null or empty uri throws here, while the
            // real call returns every cookie of the profile for them.
            var u = new Uri(uri);
            string host = u.Host.ToLowerInvariant();
            lock (_all)
                return Task.FromResult(_all.Where(c =>
                {
                    string d = c.Domain.TrimStart('.').ToLowerInvariant();
                    return (host == d || host.EndsWith("." + d, StringComparison.Ordinal))
                        && u.AbsolutePath.StartsWith(c.Path.Length == 0 ? "/" : c.Path, StringComparison.Ordinal)
                        && (c.IsSession || c.Expires > DateTime.Now);
                }).ToList());
        }

        static bool Same(string a, string b) => string.Equals(a.TrimStart('.'), b.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The environment's profile: the unpacked extensions added to it.</summary>
    public class CoreWebView2Profile
    {
        readonly bool _enabled;
        readonly List<CoreWebView2BrowserExtension> _extensions = new();
        internal CoreWebView2Profile(bool enabled) => _enabled = enabled;

        public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
        {
            if (!_enabled) throw new InvalidOperationException("Browser extensions are not enabled for this environment.");
            var full = Path.GetFullPath(extensionFolderPath);
            var manifest = Path.Combine(full, "manifest.json");
            if (!File.Exists(manifest)) throw new FileNotFoundException("No manifest.json in " + full, manifest);
            var m = Regex.Match(File.ReadAllText(manifest), "\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            // An unpacked extension's id is derived from its folder: the first 16 bytes of the
            // path's SHA-256, each hex digit written as a letter a–p.
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(full));
            var id = new string(hash.Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());
            var ext = new CoreWebView2BrowserExtension(this, id, m.Success ? Regex.Unescape(m.Groups[1].Value) : Path.GetFileName(full));
            lock (_extensions) { _extensions.RemoveAll(x => x.Id == id); _extensions.Add(ext); }
            return Task.FromResult(ext);
        }

        public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        {
            lock (_extensions) return Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(_extensions.ToList());
        }

        internal void Remove(CoreWebView2BrowserExtension ext) { lock (_extensions) _extensions.Remove(ext); }
    }

    public class CoreWebView2BrowserExtension
    {
        readonly CoreWebView2Profile _profile;
        internal CoreWebView2BrowserExtension(CoreWebView2Profile profile, string id, string name)
        { _profile = profile; Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public Task RemoveAsync() { _profile.Remove(this); return Task.CompletedTask; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The page view control: paints the page's title, address and links, follows a
    /// clicked link, and zooms with Ctrl+wheel, Ctrl+plus/minus and Ctrl+0 as the engine does.</summary>
    public class WebView2 : Control
    {
        CoreWebView2Controller? _controller;
        Task? _init;
        double _zoom = 1.0;
        readonly List<(Rectangle Box, string Href, bool Blank)> _hits = new();

        public WebView2()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        public CoreWebView2? CoreWebView2 => _controller?.CoreWebView2;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public event EventHandler? ZoomFactorChanged;

        /// <summary>The page zoom, 25 % to 500 %.</summary>
        public double ZoomFactor
        {
            get
            {
                if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
                return _zoom;
            }
            set
            {
                value = Math.Max(0.25, Math.Min(5.0, value));
                if (Math.Abs(value - _zoom) < 1e-9) return;
                _zoom = value;
                Invalidate();
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _init ??= Init(environment);

        async Task Init(CoreWebView2Environment? environment)
        {
            environment ??= await CoreWebView2Environment.CreateAsync();
            _controller = await environment.CreateCoreWebView2ControllerAsync(Handle);
            var core = _controller.CoreWebView2;
            core.SourceChanged += (_, _) => Invalidate();
            core.DocumentTitleChanged += (_, _) => Invalidate();
            core.NavigationCompleted += (_, _) => Invalidate();
        }

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The zoom keys are the view's own; every other key goes to the host.
            if (e.Control && !e.Alt && e.KeyCode is Keys.Oemplus or Keys.Add or Keys.OemMinus or Keys.Subtract or Keys.D0 or Keys.NumPad0)
            {
                ZoomFactor = e.KeyCode is Keys.D0 or Keys.NumPad0 ? 1.0 : Math.Round(_zoom * (e.KeyCode is Keys.Oemplus or Keys.Add ? 1.1 : 1 / 1.1), 2);
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) != 0 && e.Delta != 0)
                ZoomFactor = Math.Round(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 2);
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (CoreWebView2 is not { } core || e.Button is not (MouseButtons.Left or MouseButtons.Middle)) return;
            foreach (var (box, href, blank) in _hits)
                if (box.Contains(e.Location))
                {
                    core.Follow(href, blank || e.Button == MouseButtons.Middle || (ModifierKeys & Keys.Control) != 0);
                    return;
                }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            _hits.Clear();
            if (CoreWebView2 is not { } core) return;
            float z = (float)_zoom;
            var fore = BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black;
            using var big = new Font(Font.FontFamily, 16f * z, FontStyle.Bold);
            using var small = new Font(Font.FontFamily, 9f * z);
            using var link = new Font(Font.FontFamily, 11f * z, FontStyle.Underline);
            int y = (int)(16 * z), x = (int)(16 * z);
            TextRenderer.DrawText(g, core.DocumentTitle, big, new Point(x, y), fore);
            y += big.Height + (int)(4 * z);
            TextRenderer.DrawText(g, core.Source, small, new Point(x, y), Color.Gray);
            y += small.Height + (int)(12 * z);
            foreach (var (text, href, blank) in core.Links)
            {
                var size = TextRenderer.MeasureText(text, link);
                TextRenderer.DrawText(g, text, link, new Point(x, y), Color.RoyalBlue);
                _hits.Add((new Rectangle(x, y, size.Width, size.Height), href, blank));
                y += size.Height + (int)(6 * z);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _controller?.Close();
            base.Dispose(disposing);
        }
    }
}
