namespace BentoBox;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinSize = System.Drawing.Size;

/// <summary>A service a browsing session can be signed in to. Its status is read from
/// <see cref="SessionCookies"/> on <see cref="StatusUrls"/>, and signing out deletes the
/// cookies of <see cref="SignOutUrls"/> and <see cref="StatusUrls"/>.</summary>
internal sealed record Provider(string Id, string Name, string Home, string Login,
    string[] StatusUrls, string[] SessionCookies, bool Confident, string[] SignOutUrls,
    string Note = null, string Account = null);

/// <summary>A named group of providers, drawn as one section.</summary>
internal sealed record IntegrationCategory(string Name, IReadOnlyList<Provider> Providers);

/// <summary>On-demand sign-in for services BentoBox opens in browsing sessions.
///
/// BentoBox never submits anyone's credentials: "Sign in" opens the service's own page in
/// a WebView2 window (on the shared cookie store), the person signs in there the normal
/// way, and the window closes. Status is derived from the service's session cookies.
///
/// Session cookie names are prefixes: "name" matches any cookie whose name starts with
/// it.</summary>
internal static class Integrations
{
    private static readonly string[] GoogleStatus =
        { "https://docs.google.com/", "https://www.google.com/" };
    private static readonly string[] GoogleCookies = { "SID", "SAPISID", "__Secure-1PSID" };
    private static readonly string[] GoogleSignOut = { "https://accounts.google.com/Logout" };

    /// <summary>Every connection BentoBox knows how to sign into, grouped by category. The
    /// file stores come from <see cref="Collab.Sites"/>.</summary>
    public static readonly IReadOnlyList<IntegrationCategory> Categories = new IntegrationCategory[]
    {
        new IntegrationCategory("File stores", Collab.Sites.Select(Provider? (m) => new Provider(
            m.Id, m.Name, m.Home, m.Login, m.StatusUrls, m.Cookies, m.Confident, m.SignOut, m.Note,
            m.Account)).ToArray()!),
        new IntegrationCategory("Video sites", MediaSites.All.Select(FromSite).ToArray()),
    };

    /// <summary>The registered provider whose <see cref="Provider.Home"/> is on the same site
    /// (<see cref="WebSlot.SiteOf"/>) as <paramref name="url"/>, or null.</summary>
    public static Provider? ProviderOf(string url)
    {
        // A relative or unparsable URL matches no provider.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        // Providers are matched by site rather than exact host, and the first registered one wins.
        // A Home that isn't an absolute URL never matches.
        return AllProviders.FirstOrDefault(p => Uri.TryCreate(p.Home, UriKind.Absolute, out var home)
            && WebSlot.SiteOf(home.Host) == WebSlot.SiteOf(u.Host));
    }

    /// <summary>The registry entry for a file-store site.</summary>
    private static Provider FromSite(MediaSite m) => new(m.Id, m.Name, m.Home, m.Login,
        m.StatusUrls, m.Cookies, m.Confident, m.SignOut, m.Note, m.Account);

    /// <summary>The registered connection with <paramref name="id"/>, or null.</summary>
    public static Provider? ById(string id) => AllProviders.FirstOrDefault(p => p.Id == id);

    /// <summary>The category <paramref name="p"/> lives in, for renderers that draw one
    /// section per category.</summary>
    public static IntegrationCategory CategoryOf(Provider p) =>
        Categories.First(c => c.Providers.Contains(p));

    /// <summary>Every connection registered across all categories.</summary>
    public static IEnumerable<Provider> AllProviders => Categories.SelectMany(c => c.Providers);

    /// <summary>The message of the last failed check.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Last known sign-in status per provider id.</summary>
    private static readonly Dictionary<string, SignInStatus> _status = new();
    private static DateTime _checked;
    private static bool _refreshing;
    /// <summary>A live CoreWebView2 from the main window, if any: its cookie manager is
    /// used before an own probe is built.</summary>
    public static Func<CoreWebView2?>? AnyCore;
    private static System.Windows.Forms.Form? _probeHost;
    private static CoreWebView2Controller? _probe;
    private static WinFormsTimer? _probeIdle;
    private static readonly List<SignInWindow> _open = new();
    public static event Action? Changed;
    public static event Action<Provider>? SessionChanged;
    /// <summary>
    /// A provider that has never been checked reads as Unknown.
    /// </summary>
    public static SignInStatus StatusOf(Provider p) =>
        _status.TryGetValue(p.Id, out SignInStatus s) ? s : SignInStatus.Unknown;
    /// <summary>The status of <paramref name="p"/> as a short label.</summary>
    public static string StatusText(Provider p) => StatusOf(p) switch
    {
        SignInStatus.SignedIn => "Signed in",
        SignInStatus.SignedOut => "Not signed in",
        SignInStatus.Checking => "Checking…",
        _ => "Sign-in status unknown",
    };
    /// <summary>Status dot colors: green in, grey out, dim while checking, amber unknown.</summary>
    public static Color StatusColor(Provider p) => StatusOf(p) switch
    {
        SignInStatus.SignedIn => Color.FromArgb(255, 76, 217, 123),
        SignInStatus.SignedOut => Color.FromArgb(255, 134, 134, 140),
        SignInStatus.Checking => Color.FromArgb(144, 200, 200, 204),
        _ => Color.FromArgb(255, 224, 174, 74),
    };
    private static async Task<CoreWebView2CookieManager?> CookieManager()
    {
        try
        {
            var core = AnyCore?.Invoke() ?? _open.Select(w => w.Core).FirstOrDefault(c => c != null);
            // A live window's cookie manager is used first, and the hidden probe is built only
            // when none exists.
            if (core != null) return core.CookieManager;
            if (!WebSlot.RuntimeAvailable(out _))
            {
                LastError = "WebView2 Runtime missing"; return null;
            }
            // The probe and its 1x1 borderless host form are each built once and reused. Reading
            // Handle creates the host's window without showing it.
            _probe ??= await (await WebSlot.SharedEnvironment())
                .CreateCoreWebView2ControllerAsync((_probeHost ??= new System.Windows.Forms.Form
                {
                    ShowInTaskbar = false, FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                    Size = new WinSize(1, 1), Text = "BentoBox cookie probe",
                }).Handle);
            _probe.IsVisible = false;
            // The probe stays warm between checks, but an idle one still costs memory;
            // close it after two minutes unused, and the next check builds a fresh one.
            // Timer.Tick runs on the UI thread, the same as here.
            _probeIdle ??= new WinFormsTimer { Interval = 120_000 };
            // Stop then Start restarts the two-minute countdown on every use. Removing the handler
            // before adding it keeps exactly one ProbeIdle subscribed across repeated calls.
            _probeIdle.Stop();
            _probeIdle.Tick -= ProbeIdle;
            _probeIdle.Tick += ProbeIdle;
            _probeIdle.Start();
            return _probe.CoreWebView2.CookieManager;
        }
        catch (Exception e) { LastError = e.Message; Log.Error(e); return null; }
    }
    /// <summary>One line describing the cookie probe: whether one is running and whether its
    /// host window has been shown.</summary>
    public static string ProbeInfo =>
        _probe == null ? "no cookie probe"
        : "cookie probe running (hidden, host window "
          + (_probeHost?.Visible == true ? "VISIBLE" : "never shown") + ")";
    private static void ProbeIdle(object? sender, EventArgs e)
    {
        _probeIdle?.Stop();
        // A failing Close is ignored so _probe is still cleared and the next check builds a new
        // one. The host form is kept for reuse.
        try { _probe?.Close(); }
        catch { }
        _probe = null;
    }

    /// <summary>Refresh every status from the cookie store. Throttled; a current check
    /// doesn't start another.</summary>
    public static async Task RefreshAsync(bool force = false)
    {
        // A check already in progress always makes this return, even with force; force skips only
        // the three-second throttle. For example, with the last check finished at 10:00:00, an
        // unforced call at 10:00:02 does nothing.
        if (_refreshing || (!force && (DateTime.Now - _checked).TotalSeconds < 3)) return;
        _refreshing = true;
        try
        {
            // Show "checking" only where we don't already know: re-checks refresh quietly.
            foreach (var p in AllProviders)
                if (!_status.ContainsKey(p.Id)) _status[p.Id] = SignInStatus.Checking;
            // Listeners draw "Checking…" before the first await.
            Changed?.Invoke();
            var cm = await CookieManager();
            foreach (var p in AllProviders)
            {
                // With no cookie manager, every provider becomes Unknown, and LastError keeps the
                // reason CookieManager gave.
                if (cm == null) { _status[p.Id] = SignInStatus.Unknown; continue; }
                try
                {
                    bool found = false;
                    foreach (var url in p.StatusUrls)
                    {
                        var cookies = await cm.GetCookiesAsync(url);
                        // Names match by ordinal prefix, so "SID" also matches "SIDCC". A session
                        // cookie always counts, but a persistent one counts only while its expiry
                        // is still ahead.
                        bool hit = cookies.Any(c => p.SessionCookies.Any(n => c.Name.StartsWith(n, StringComparison.Ordinal))
                            && (c.IsSession || c.Expires > DateTime.Now));
                        if (hit) { found = true; break; }
                    }
                    // A provider not marked Confident never shows as signed out: without its
                    // cookies it stays Unknown.
                    _status[p.Id] = found ? SignInStatus.SignedIn
                        : p.Confident ? SignInStatus.SignedOut : SignInStatus.Unknown;
                }
                catch (Exception e)
                {
                    _status[p.Id] = SignInStatus.Unknown; LastError = e.Message;
                }
            }
            // The throttle time is recorded only after a complete pass.
            _checked = DateTime.Now;
            // One line per full check, so an expired sign-in shows in the trail.
            Trail.Add("integrations: " + string.Join(", ", AllProviders.Select(p => p.Name + " " + StatusText(p))));
        }
        finally { _refreshing = false; Changed?.Invoke(); }
    }

    /// <summary>"Sign out" on a card. Deletes the cookies of the provider's sign-out and
    /// status URLs, tells listeners about every provider on the same account, then
    /// refreshes the statuses.</summary>
    public static async Task SignOutAsync(Provider p)
    {
        var cm = await CookieManager();
        if (cm == null) return;
        int deleted = 0;
        // Distinct fetches a URL listed in both arrays only once. Each URL has its own try, so one
        // failure doesn't stop the remaining deletions.
        foreach (var url in p.SignOutUrls.Concat(p.StatusUrls).Distinct())
        {
            try { foreach (var c in await cm.GetCookiesAsync(url)) { cm.DeleteCookie(c); deleted++; } }
            catch (Exception e) { Log.Error(e); }
        }
        // Providers sharing an Account are all told, because deleting one's cookies can end the
        // others' sessions.
        var here = p.Account != null
            ? AllProviders.Where(o => o.Account == p.Account).ToArray() : new[] { p };
        Trail.Add($"integrations: signed out of {string.Join(" + ", here.Select(o => o.Name))} ({deleted} cookies deleted)");
        foreach (var o in here) SessionChanged?.Invoke(o);
        // force lets the status show the deletion at once instead of waiting out the throttle.
        await RefreshAsync(force: true);
    }

    /// <summary>Open the sign-in window for <paramref name="p"/> at its own login page. A
    /// window already open for this connection is raised instead of duplicated.</summary>
    public static void SignIn(Provider p)
    {
        // Disposed windows are skipped, so a window that is closing is not raised.
        if (_open.FirstOrDefault(w => w.Provider == p && !w.IsDisposed) is { } open)
        { DialogTop.Raise(open); return; }
        var win = new SignInWindow(p, p.Login);
        var owner = WorkspaceManager.Current?.ActiveForm();
        _open.Add(win);
        // Removing the window here means it is no longer offered as a cookie source or raised by a
        // later SignIn.
        win.FormClosed += (_, _) =>
        {
            _open.Remove(win);
            Trail.Add($"integrations: sign-in window for {p.Name} closed");
            foreach (var o in p.Account != null
                ? AllProviders.Where(o => o.Account == p.Account) : new[] { p }) SessionChanged?.Invoke(o);
            // This is not awaited, because an event handler can't wait for it.
            RefreshAsync(force: true);
        };
        // The sign-in page belongs to the main window like the other tool tabs do.
        DialogTop.Prepare(win, owner);
        // A window owned by a topmost form stays above it. Otherwise it is shown unowned.
        if (owner is { TopMost: true, IsDisposed: false }) win.Show(owner); else win.Show();
        Trail.Add($"integrations: sign-in window for {p.Name} opened ({p.Login})");
    }

}

/// <summary>WebView2 window on BentoBox's shared WebView2 environment, used to sign in to
/// services whose session lives in browser cookies.</summary>
internal sealed class SignInWindow : System.Windows.Forms.Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _view;
    private readonly string? _startUrl;
    private readonly string _base;
    public Provider? Provider { get; }
    public CoreWebView2? Core => _view.CoreWebView2;
    /// <summary><paramref name="startUrl"/> opens in this window's own WebView2 as soon as it
    /// loads; null leaves the page to whoever owns it, which navigates
    /// <see cref="Core"/> after <see cref="InitAsync"/>.</summary>
    public SignInWindow(Provider? provider, string? startUrl, string? title = null)
    {
        Provider = provider;
        _startUrl = startUrl;
        _base = title ?? (provider != null ? "Sign in to " + provider.Name : "Sign-in");
        Text = _base + " - BentoBox";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(1000, 760);
        BackColor = System.Drawing.Color.FromArgb(28, 28, 30);
        if (AppLogo.Icon() is System.Drawing.Icon ic) Icon = ic;
        _view = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            // A dark backstop, so a slow first navigation doesn't flash white.
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(28, 28, 30),
        };
        Controls.Add(_view);
    }
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Only windows with a start URL initialize themselves. A popup child has none, and
        // OnNewWindow calls InitAsync itself after Show, so it is not initialized twice.
        if (_startUrl != null) await InitAsync();
    }

    /// <summary>Starts WebView2 on the shared environment and navigates to the start URL, if
    /// any. A window without one is navigated by its owner through <see cref="Core"/>.</summary>
    public async Task InitAsync()
    {
        try
        {
            await _view.EnsureCoreWebView2Async(await WebSlot.SharedEnvironment());
            var core = _view.CoreWebView2;
            core.Settings.IsStatusBarEnabled = true;
            core.DocumentTitleChanged += (_, _) => UpdateTitle();
            core.SourceChanged += (_, _) => UpdateTitle();
            // Popups (OAuth/SSO) open in a child window on the same environment, so their
            // cookies land in the shared store.
            core.NewWindowRequested += OnNewWindow;
            // This lets a page, such as an OAuth popup, close its own window.
            core.WindowCloseRequested += (_, _) => { if (!IsDisposed) Close(); };
            if (_startUrl != null) core.Navigate(_startUrl);
        }
        catch (Exception e)
        {
            Log.Error(e);
            Text = _base + " - couldn't start WebView2: " + e.Message;
        }
    }
    private void UpdateTitle()
    {
        if (IsDisposed || _view.CoreWebView2 == null) return;
        // A Source that is not an absolute URI gives an empty host.
        string host = Uri.TryCreate(_view.CoreWebView2.Source, UriKind.Absolute, out var u) ? u.Host : "";
        string t = _view.CoreWebView2.DocumentTitle ?? "";
        // The result looks like "Sign in to X - host - title". The title is dropped when it is
        // empty or just repeats the host.
        Text = _base + " - " + host + (t.Length > 0 && t != host ? " - " + t : "")
               + (host.EndsWith("accounts.google.com", StringComparison.OrdinalIgnoreCase)
                   ? "   (Google may block sign-in here; try email login.)" : "");
    }

    // OAuth/SSO often opens its sign-in page in a popup. WebView2 raises NewWindowRequested
    // and expects a CoreWebView2 for it, so a child SignInWindow on the same environment
    // supplies one.
    private async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The deferral holds WebView2 until the child's core is ready. Completing it in finally
        // means the request never stays pending, even when the child fails to start.
        var deferral = e.GetDeferral();
        try
        {
            // A child window for the popup, without a start URL: the popup's page comes
            // from the event once the child's core is ready after InitAsync.
            var child = new SignInWindow(null, null, _base + " (popup)")
            {
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            };
            // Size it to what the page asked for (OAuth popups ask for a small card); cascade
            // it just over the page. Both before Prepare.
            var feats = e.WindowFeatures;
            // Sizes of 100 or less in either direction are ignored, and the child keeps its
            // 1000x760 default.
            if (feats.HasSize && feats.Width > 100 && feats.Height > 100)
                child.ClientSize = new System.Drawing.Size((int)feats.Width, (int)feats.Height);
            // The start position was set to Manual so that this Location is used. It places the
            // child 60 px right of and below this window.
            child.Location = new System.Drawing.Point(Left + 60, Top + 60);
            DialogTop.Prepare(child, this);
            child.Show(this);
            await child.InitAsync();          // initialize with THIS app's environment
            // Core stays null when InitAsync failed, since that failure is caught inside
            // InitAsync. In that case NewWindow is left unset.
            if (child.Core != null)
            {
                e.NewWindow = child.Core;
                e.Handled = true;
            }
        }
        catch (Exception x) { Log.Error(x); }
        finally { deferral.Complete(); }
    }
}
