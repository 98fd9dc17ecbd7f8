/*
 * Hosts the web lobby in a WebView2 control and covers it with a native sign-in panel or message
 * panel when the lobby can't be shown. AgentService events call Render on the UI thread. Render
 * picks the visible panel from the agent phase and the window's flags. Once connected, it trades
 * the saved device token for a website cookie through SignInWeb. Every URL the page tries to load
 * goes through AppNavigation.Decide, which allows it in place, sends it to the system browser,
 * completes pairing or refuses it. The web view only works after InitializeWebAsync finishes on
 * Loaded; until then _webReady is false and each web operation returns early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using ZenbeZo.Agent.Core;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opened by the message panel's button when the WebView2 runtime is missing.
    /// </summary>
    private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    private readonly AgentService _agent;
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Set only after the environment and core exist and every handler is attached; SignInWeb,
    /// ClearWebSession and OpenAppPage do nothing while it is false.
    /// </summary>
    private bool _webReady;
    /// <summary>
    /// Once set, Render shows the install message and returns before any sign-in or lobby logic,
    /// for the rest of this window's life.
    /// </summary>
    private bool _runtimeMissing;
    /// <summary>
    /// Means a sign-in navigation was sent (or retries were given up), not that the server accepted
    /// it; Render calls SignInWeb only while this is false, so repeated Renders don't re-post.
    /// </summary>
    private bool _webSignedIn;
    /// <summary>
    /// Title of the error currently shown; non-null makes Render show the message panel over the
    /// web view. It is cleared by a successful load or by the message button.
    /// </summary>
    private string? _webError;
    /// <summary>
    /// Callback for the message panel's button, replaced by each SetMessage.
    /// </summary>
    private Action? _messageAction;
    /// <summary>
    /// Created per BeginSignIn; the cancel button cancels the pairing it guards.
    /// </summary>
    private CancellationTokenSource? _pairingCts;
    /// <summary>
    /// Pairing page URL while pairing runs, so it can be reopened; null again once PairAsync
    /// returns.
    /// </summary>
    private Uri? _pairingUrl;
    private bool _allowClose;
    /// <summary>
    /// Start times of website sign-in attempts, oldest first, used as a one-minute sliding window
    /// capped at three.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recentSignIns = new();

    public MainWindow(AgentService agent)
    {
        _agent = agent;
        InitializeComponent();
        // Colour painted where the page hasn't drawn yet, instead of the control's default.
        Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(14, 17, 19);

        // Agent events may arrive on other threads; Dispatcher.Invoke runs the handler on the UI
        // thread and blocks the raising thread until it finishes.
        _agent.Changed += () => Dispatcher.Invoke(Render);
        _agent.JoinRequested += cmd => Dispatcher.Invoke(() =>
        {
            JoinIpRun.Text = cmd.HostVirtualIp;
            JoinBanner.Visibility = Visibility.Visible;
            CopyToClipboard(cmd.HostVirtualIp);
        });
        // Web setup waits for Loaded; the Render below runs first with _webReady false, so only
        // the native panels or status show until then.
        Loaded += async (_, _) => await InitializeWebAsync();
        Render();
    }

    /// <summary>
    /// Parsed from settings on every access, so a changed ServerUrl applies to the next check; a
    /// malformed value throws UriFormatException here.
    /// </summary>
    private Uri Server => new(_agent.Settings.ServerUrl);

    /// <summary>
    /// Closing only hides the window, keeping it and its web view alive, unless AllowClose was
    /// called first.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    public void AllowClose() => _allowClose = true;

    // ------------------------------------------------------------------
    // WebView2.
    // ------------------------------------------------------------------

    private async Task InitializeWebAsync()
    {
        try
        {
            // Cookies and cache live in a WebView2 folder under the agent's settings directory, so
            // they persist across runs.
            _environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(AgentSettings.DefaultDirectory, "WebView2"));
            await Web.EnsureCoreWebView2Async(_environment);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            _agent.Logger.Error("Window", "The WebView2 runtime isn't installed: the lobby can't be shown.", ex);
            // Only the missing-runtime case is handled here; the flag makes every later Render
            // show the install message.
            _runtimeMissing = true;
            Render();
            return;
        }

        var core = Web.CoreWebView2!;
        var settings = core.Settings;
        settings.AreDevToolsEnabled = Debugger.IsAttached; // no inspector-for-everyone on a frame players can scroll
        // The page gets no host objects and no web-message channel into the app, and the browser
        // saves no passwords or form data.
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = true;
        // Appends the app name and version to the browser's own user agent on every request.
        settings.UserAgent += $" ReadyRoomApp/{App.Version}";

        core.NavigationStarting += OnNavigationStarting;
        core.SourceChanged += OnSourceChanged;
        core.NewWindowRequested += OnNewWindowRequested;
        // Frames may only load same-origin pages; unparseable or foreign frame URLs are cancelled.
        core.FrameNavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !AppNavigation.IsSameOrigin(Server, uri))
                e.Cancel = true;
        };
        core.NavigationCompleted += OnNavigationCompleted;
        // Every permission request is denied and every download cancelled.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.ProcessFailed += OnProcessFailed;
        core.DocumentTitleChanged += (_, _) =>
            Title = string.IsNullOrWhiteSpace(core.DocumentTitle) || core.DocumentTitle == "about:blank"
                ? "Ready Room"
                : $"{core.DocumentTitle} · Ready Room";

        _agent.Logger.Info("Window", $"Lobby window ready (WebView2 {_environment.BrowserVersionString}).");
        // Marked ready only after all handlers are attached; the Render that follows starts the
        // website sign-in if the agent is already connected.
        _webReady = true;
        Render();
    }

    /// <summary>
    /// Exchange the saved device token for a cookie, through a POST the backend
    /// answers with Set-Cookie + a redirect (it can't set a cookie cross-origin
    /// through a fetch the renderer makes itself).
    /// </summary>
    private void SignInWeb(string returnPath)
    {
        // Returns without setting _webSignedIn when the view isn't ready or no token is saved, so
        // a later Render tries again.
        if (!_webReady || _environment == null) return;
        var token = _agent.LoadDeviceToken();
        if (token == null) return;

        // Sign-in gets its own guard, or one server-side hiccup loops the
        // renderer forever.
        var now = DateTimeOffset.UtcNow;
        // Drops attempts older than a minute from the front. Example: tries at 0s, 20s and 40s
        // block a fourth at 50s; at 70s the 0s entry is dropped, leaving two, so it proceeds.
        while (_recentSignIns.TryPeek(out var firstTry) && now - firstTry > TimeSpan.FromMinutes(1))
            _recentSignIns.Dequeue();
        if (_recentSignIns.Count >= 3)
        {
            _agent.Logger.Error("Window", $"The server keeps rejecting this PC's website sign-in (3 tries in a minute, for {returnPath}). Stopped retrying.", null);
            _webSignedIn = true; // don't retry on every navigation
            // The retry clears the history first, or the window check would block it at once.
            ShowWebError("Couldn't keep the app signed in.", "The server didn't accept this PC's sign-in.", "Try again", () =>
            {
                _recentSignIns.Clear();
                SignInWeb(returnPath);
            });
            return;
        }
        _recentSignIns.Enqueue(now);

        // The return path is escaped into the query, so "/lobby?x=1" is sent as
        // "%2Flobby%3Fx%3D1".
        var target = new Uri(Server, $"{AgentApiRoutes.WebSession}?returnUrl={Uri.EscapeDataString(returnPath)}");
        var body = new MemoryStream("app=1"u8.ToArray());
        // Headers go as one CRLF-separated string; the token travels only in this request's
        // Authorization header.
        var request = _environment.CreateWebResourceRequest(
            target.AbsoluteUri, "POST", body,
            $"Authorization: Bearer {token}\r\nContent-Type: application/x-www-form-urlencoded");
        Web.CoreWebView2!.NavigateWithWebResourceRequest(request);
        // Set as soon as the request is sent; a 401 answer is caught later in
        // OnNavigationCompleted.
        _webSignedIn = true;
    }

    /// <summary>
    /// Resets the flags even before the web view is ready, so the next connection signs in afresh;
    /// then deletes all cookies and blanks the page.
    /// </summary>
    private void ClearWebSession()
    {
        _webSignedIn = false;
        _webError = null;
        if (!_webReady) return;
        Web.CoreWebView2!.CookieManager.DeleteAllCookies();
        Web.CoreWebView2.Navigate("about:blank");
    }

    // ----- Navigation policy -----

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // URLs that don't parse as absolute are cancelled outright.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }
        // The return URL is only used for PairingComplete, falling back to "/lobby".
        var (decision, returnUrl) = AppNavigation.Decide(Server, uri);
        switch (decision)
        {
            case NavigationDecision.Allow:
                return;
            case NavigationDecision.ExternalBrowser:
                e.Cancel = true;
                // External links open in the system browser only if the user started them or they
                // are on the server's origin; other script redirects are just dropped.
                if (e.IsUserInitiated || AppNavigation.IsSameOrigin(Server, uri))
                    OpenInBrowser(uri);
                return;
            case NavigationDecision.PairingComplete:
                e.Cancel = true;
                // BeginInvoke runs the sign-in after this handler returns, rather than starting a
                // new navigation inside it.
                Dispatcher.BeginInvoke(() => SignInWeb(returnUrl ?? "/lobby"));
                return;
            // Deny and any other decision cancel the navigation.
            default:
                e.Cancel = true;
                return;
        }
    }

    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        // Catches client-side navigations (history.pushState) that never go
        // through NavigationStarting.
        if (!Uri.TryCreate(Web.CoreWebView2!.Source, UriKind.Absolute, out var uri)) return;
        // Here the address has already changed, so policy is enforced by navigating away instead
        // of cancelling.
        var (decision, returnUrl) = AppNavigation.Decide(Server, uri);
        switch (decision)
        {
            case NavigationDecision.Allow:
                break;
            case NavigationDecision.ExternalBrowser:
                OpenInBrowser(uri);
                // Returns to the previous page, or to the lobby when there is no history.
                if (Web.CoreWebView2.CanGoBack) Web.CoreWebView2.GoBack();
                else Web.CoreWebView2.Navigate(new Uri(Server, "/lobby").AbsoluteUri);
                break;
            case NavigationDecision.PairingComplete:
                SignInWeb(returnUrl ?? "/lobby");
                break;
            case NavigationDecision.Deny:
                Web.CoreWebView2.Navigate(new Uri(Server, "/lobby").AbsoluteUri);
                break;
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marked handled so no popup window is created; allowed targets load in this same view and
        // every other decision is ignored.
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        switch (AppNavigation.Decide(Server, uri).decision)
        {
            case NavigationDecision.Allow:
                Web.CoreWebView2!.Navigate(uri.AbsoluteUri);
                break;
            case NavigationDecision.ExternalBrowser:
                if (e.IsUserInitiated || AppNavigation.IsSameOrigin(Server, uri)) OpenInBrowser(uri);
                break;
        }
    }

    // ----- Load failures -----

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            // A 401 on the sign-in endpoint means the token itself is refused, so the offered
            // action is a full sign-out rather than a retry.
            if (e.HttpStatusCode == 401 && Web.CoreWebView2!.Source.Contains(AgentApiRoutes.WebSession, StringComparison.OrdinalIgnoreCase))
            {
                _agent.Logger.Warn("Window", "Website sign-in refused (401): this PC's token is no longer accepted.", null);
                ShowWebError("This PC is signed out.", "It was removed from your account on the website.", "Sign in again",
                    () => ((App)Application.Current).SignOutAsync(this, confirm: false));
                return;
            }
            // Server errors are only logged; the page the server returned stays on screen.
            if (e.HttpStatusCode >= 500)
                _agent.Logger.Warn("Window", $"The server answered {e.HttpStatusCode} for {PathOf(Web.CoreWebView2!.Source)}.", null);
            // A successful load clears any shown error and re-renders to uncover the web view.
            if (_webError != null)
            {
                _webError = null;
                Render();
            }
            return;
        }

        // Our own cancellations (switching pages) and credential prompts aren't failures.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled
            || e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired) return;
        _agent.Logger.Warn("Window", $"Couldn't load {PathOf(Web.CoreWebView2!.Source)} from {Server.Host}: {e.WebErrorStatus}.", null);
        // Retrying signs in again, returning to the current page when CurrentPathOr accepts it.
        ShowWebError("Can't reach Ready Room.",
            $"The server at {Server.Host} isn't responding. Check your internet connection. ({e.WebErrorStatus})",
            "Try again", () => SignInWeb(CurrentPathOr("/lobby")));
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        _agent.Logger.Error("Window", $"WebView2 {e.ProcessFailedKind} ({e.Reason}, exit code {e.ExitCode}{(string.IsNullOrEmpty(e.ProcessDescription) ? "" : ", " + e.ProcessDescription)}).", null);
        // Only a renderer exit or hang offers a reload; other process failures are just logged.
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            ShowWebError("The lobby stopped responding.", "Reload it to carry on. Your game and room aren't affected.",
                "Reload", () => Web.CoreWebView2!.Reload());
        }
    }

    /// <summary>
    /// Only the path goes to the log, leaving out host and query.
    /// </summary>
    private static string PathOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : "(unknown page)";

    /// <summary>
    /// The page to retry: a same-origin page other than the sign-in endpoint
    /// itself, or else the fallback.
    /// </summary>
    private string CurrentPathOr(string fallback)
    {
        // A null core or Source fails TryCreate and yields the fallback.
        if (!Uri.TryCreate(Web.CoreWebView2?.Source, UriKind.Absolute, out var uri))
            return fallback;
        return AppNavigation.IsSameOrigin(Server, uri) && uri.AbsolutePath != AgentApiRoutes.WebSession
            ? uri.PathAndQuery
            : fallback;
    }

    // ------------------------------------------------------------------
    // Rendering.
    // ------------------------------------------------------------------

    private void Render()
    {
        var phase = _agent.Phase;
        // Offline still counts as in the lobby, so a dropped connection keeps the page rather
        // than falling back to the sign-in panel.
        var inLobby = phase is AgentPhase.Connecting or AgentPhase.Connected or AgentPhase.Offline;

        // The second value is a resource key, looked up with FindResource for both the text and
        // the dot.
        var (status, color) = phase switch
        {
            AgentPhase.Connected => ($"Online as {_agent.Settings.PairedCallsign}", "Ok"),
            AgentPhase.Connecting => ("Connecting…", "Muted"),
            AgentPhase.Offline => ("Offline · reconnecting", "Danger"),
            AgentPhase.Pairing => ("Signing in…", "Accent"),
            _ => ("Not signed in", "Muted"),
        };
        StatusText.Text = status;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(color);
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource(color);

        // ServiceReady is compared with false, so null counts as ready and only an explicit false
        // shows the problem.
        GameStatusText.Text = _agent.Install == null
            ? "Rogue Spear not found: open Settings to choose its folder"
            : _agent.ServiceReady != false
                ? "Rogue Spear ready"
                : $"{_agent.ServiceProblem ?? "The network service isn't running."} Games can't be set up.";
        GameStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            _agent.Install != null && _agent.ServiceReady != false ? "Muted" : "Danger");

        UpdateBanner.Visibility = _agent.Update == null ? Visibility.Collapsed : Visibility.Visible;
        if (_agent.Update is { } offer)
        {
            UpdateText.Text = offer.Required
                ? $"Update required: version {offer.Version}. This version can no longer launch games."
                : $"Ready Room {offer.Version} is available.";
        }

        if (_runtimeMissing)
        {
            ShowPanel(message: true);
            SetMessage("One more thing to install",
                "Ready Room shows the lobby with Microsoft Edge WebView2, which isn't on this PC. It's a free download from Microsoft; install it, then restart Ready Room.",
                "Download WebView2", () => OpenInBrowser(new Uri(WebView2DownloadUrl)));
            return;
        }

        // Pairing swaps the start button for the waiting view with the pairing code; any agent
        // problem text is shown below.
        if (!inLobby)
        {
            // Not connected: drop any web session so no cookie outlives the sign-in.
            if (_webSignedIn) ClearWebSession();
            SignInStart.Visibility = phase == AgentPhase.Pairing ? Visibility.Collapsed : Visibility.Visible;
            SignInWaiting.Visibility = phase == AgentPhase.Pairing ? Visibility.Visible : Visibility.Collapsed;
            PairingCodeText.Text = _agent.PairingCode ?? "";
            SignInProblem.Text = _agent.Problem ?? "";
            SignInProblem.Visibility = string.IsNullOrEmpty(_agent.Problem) ? Visibility.Collapsed : Visibility.Visible;
            ShowPanel(signIn: true);
            return;
        }

        // Connected: the website is the app's interface now.
        if (_webReady && !_webSignedIn)
            SignInWeb("/lobby");

        // With no error this shows the web view alone.
        ShowPanel(message: _webError != null);
    }

    // Only one of the three covers the web view at a time, so the lobby's
    // scrollbar or hit-testing can never bleed through behind them.
    private void ShowPanel(bool signIn = false, bool message = false)
    {
        // At most one overlay is visible, and the web view is Hidden, not Collapsed, whenever one
        // is.
        SignInPanel.Visibility = signIn ? Visibility.Visible : Visibility.Collapsed;
        MessagePanel.Visibility = message ? Visibility.Visible : Visibility.Collapsed;
        Web.Visibility = signIn || message ? Visibility.Hidden : Visibility.Visible;
    }

    private void ShowWebError(string title, string text, string action, Action onAction)
    {
        // A non-null _webError is what makes Render choose the message panel, so it is set before
        // Render runs.
        _webError = title;
        SetMessage(title, text, action, onAction);
        Render();
    }

    private void SetMessage(string title, string text, string action, Action onAction)
    {
        MessageTitle.Text = title;
        MessageText.Text = text;
        MessageAction.Content = action;
        _messageAction = onAction;
    }

    private void MessageAction_Click(object sender, RoutedEventArgs e)
    {
        _webError = null;
        // The action is copied before Render, which may call SetMessage and replace
        // _messageAction.
        var action = _messageAction;
        Render();
        action?.Invoke();
    }

    // ------------------------------------------------------------------
    // Pairing.
    // ------------------------------------------------------------------

    public async void BeginSignIn()
    {
        // Only starts from NotPaired, so clicks during pairing or once paired do nothing.
        if (_agent.Phase != AgentPhase.NotPaired) return;
        _pairingCts = new CancellationTokenSource();
        // The pairing URL reaches the UI thread, where it is kept for reopening and opened in the
        // browser.
        await _agent.PairAsync((_, url) => Dispatcher.Invoke(() =>
        {
            _pairingUrl = url;
            OpenInBrowser(url);
        }), _pairingCts.Token);
        _pairingUrl = null;
        // Brings the window forward if pairing moved the agent out of NotPaired.
        if (_agent.Phase != AgentPhase.NotPaired) Activate();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => BeginSignIn();
    private void CancelSignIn_Click(object sender, RoutedEventArgs e) => _pairingCts?.Cancel();

    private void OpenPairingPage_Click(object sender, RoutedEventArgs e)
    {
        if (_pairingUrl != null) OpenInBrowser(_pairingUrl);
    }

    /// <summary>Navigate to a specific page of the app.</summary>
    public void OpenAppPage(string path)
    {
        // Ignored until a web session exists. An absolute URL in path replaces the server base,
        // and only an Allow decision navigates.
        if (!_webReady || !_webSignedIn) return;
        if (!Uri.TryCreate(Server, path, out var uri)) return;
        if (AppNavigation.Decide(Server, uri).decision == NavigationDecision.Allow)
            Web.CoreWebView2!.Navigate(uri.AbsoluteUri);
    }

    public void OnSignedOut()
    {
        // Clears cookies and flags before Render, so the sign-in panel shows with no web session
        // left.
        ClearWebSession();
        Render();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).ShowSettings();

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled after a successful install; it is restored only after one of
        // the caught failures below.
        InstallUpdateButton.IsEnabled = false;
        InstallUpdateButton.Content = "Downloading…";
        try
        {
            await ((App)Application.Current).InstallUpdateAsync(this);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or InvalidOperationException)
        {
            // Other exception types are not caught here.
            MessageBox.Show(this, ex.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            InstallUpdateButton.IsEnabled = true;
            InstallUpdateButton.Content = "Install update";
        }
    }

    private void CopyJoinIp_Click(object sender, RoutedEventArgs e) => CopyToClipboard(JoinIpRun.Text);
    private void DismissJoin_Click(object sender, RoutedEventArgs e) => JoinBanner.Visibility = Visibility.Collapsed;

    /// <summary>Clipboard is a courtesy, not a requirement: the banner still shows the IP.</summary>
    private static void CopyToClipboard(string text)
    {
        try { Clipboard.SetText(text); }
        catch (COMException) { /* clipboard locked by another app: the IP is still on screen */ }
    }

    /// <summary>Open a URL in the default browser, refusing anything but web schemes.</summary>
    public static void OpenInBrowser(Uri url)
    {
        // Any scheme other than http or https is ignored without an error.
        if (url.Scheme is not ("https" or "http")) return;
        // UseShellExecute hands the URL to the shell, which opens the default browser.
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    // ----- Taskbar flashing -----

    public void FlashTaskbar()
    {
        // No flash when the window is already in the foreground.
        if (IsActive) return;
        // The API needs Size set to the struct's own size.
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = new WindowInteropHelper(this).Handle,
            Flags = 15, // FLASHW_ALL | FLASHW_TIMERNOFG
        };
        // The handle is zero if the window's native handle hasn't been created yet; nothing is
        // flashed then.
        if (info.Window != 0) FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout matches the field order of the native FLASHWINFO; Count and Timeout stay
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
