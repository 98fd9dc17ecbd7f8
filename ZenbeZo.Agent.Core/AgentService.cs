using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using ZenbeZo.Contracts.Agent;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Agent.Core.Game;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// Owns the agent's whole life: pairing, the SignalR connection, reconnection, and the
/// game installation. The UI (the WPF app) subscribes to <see cref="Changed"/> and
/// reads the public state; everything it needs to know is in here.
/// </summary>
public sealed class AgentService : IAsyncDisposable
{
    static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    static readonly TimeSpan LogUploadInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A service reporting a version below this one is told it is out of date instead of given the
    /// generic problem.
    /// </summary>
    static readonly Version MinimumServiceVersion = new(0, 1, 2);

    readonly string _dataDirectory;
    readonly IGameLauncher _launcher;
    readonly string _agentVersion;
    readonly Func<HttpMessageHandler>? _handlerFactory;
    readonly Action<HttpConnectionOptions>? _configureHub;
    readonly TokenStore _tokens;
    readonly INetworkTunnel _tunnel;
    readonly Func<TimeSpan> _idleTime;
    static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(15);
    AgentConnection? _connection;
    CancellationTokenSource? _retryCts;
    // Completing this has the player's log appear immediately instead of at the next interval,
    // so whoever's reporting a problem doesn't sit waiting for it.
    readonly SemaphoreSlim _uploadLogsSoon = new(0, 1);
    readonly CancellationTokenSource _lifetime = new();

    public AgentService(
        string dataDirectory,
        IGameLauncher launcher,
        string agentVersion,
        Func<HttpMessageHandler>? handlerFactory = null,
        Action<HttpConnectionOptions>? configureHub = null,
        INetworkTunnel? tunnel = null,
        AgentLog? log = null,
        Func<TimeSpan>? idleTime = null)
    {
        _dataDirectory = dataDirectory;
        _launcher = launcher;
        _agentVersion = agentVersion;
        _handlerFactory = handlerFactory;
        _configureHub = configureHub;
        _tokens = new TokenStore(dataDirectory);
        _tunnel = tunnel ?? new VirtualStoreGameSettings(new NetworkServiceClient("ReadyRoom.Network"), dataDirectory);
        // Overridable so tests aren't at the mercy of how long the machine has been up.
        _idleTime = idleTime ?? UserIdle.Current;
        Settings = AgentSettings.Load(dataDirectory);
        Logger = log ?? new AgentLog(dataDirectory);
        Logger.Written += OnLogWritten;
    }

    public AgentLog Logger { get; }

    public AgentSettings Settings { get; private set; }
    /// <summary>The saved device token if there is one — pairing survives restarting, so the
    /// UI can offer to resume the session a link points at instead of signing in again.</summary>
    public string? LoadDeviceToken() => _tokens.Load();
    public GameInstall? Install { get; private set; }
    /// <summary>What the game will claim to support — the map files enumerated and the modes and
    /// maps stamped with the fingerprints RSLauncher matches. It's what the website lists.</summary>
    public GameCatalog.Catalog? Catalog { get; private set; }
    /// <summary>Whether the network service has loaded Rogue Spear's settings. null while we don't
    /// know yet — the status call hasn't come back, or the service isn't installed.</summary>
    public bool? ServiceReady { get; private set; }
    public string? ServiceProblem { get; private set; }
    public AgentPhase Phase { get; private set; }
    /// <summary>The code shown to the player while pairing is in progress.</summary>
    public string? PairingCode { get; private set; }
    public JoinNetworkCommand? CurrentNetwork => _connection?.CurrentNetwork;
    /// <summary>Set when an update has been found — the UI shows a banner and a menu item.</summary>
    public UpdateOffer? Update { get; private set; }
    public string? Problem { get; private set; }
    /// <summary>Where the log lives, so the player can be pointed at it when something breaks.</summary>
    public string LogPath => Logger.LogPath;

    public event Action? Changed;
    public event Action<string>? Log;
    public event Action<LaunchJoinCommand>? JoinRequested;
    public event Action<AppNotification>? Notification;

    public async Task StartAsync()
    {
        Write($"Ready Room {_agentVersion} starting on {RuntimeInformation.OSDescription}. Server {Settings.ServerUrl}.", AgentLogLevel.Information, category: "App");
        // These loops run for the app's lifetime and end only when _lifetime is cancelled in
        // DisposeAsync.
        _ = UploadLogsPeriodicallyAsync(_lifetime.Token);
        _ = CheckForUpdatesPeriodicallyAsync(_lifetime.Token);
        _ = WatchIdleAsync(_lifetime.Token);
        _ = MeasurePingPeriodicallyAsync(_lifetime.Token);
        // The network service may have gone away without the game settings being put back —
        // it removes them when it's stopped, but only when the service got the chance. This
        // is what keeps "Rogue Spear can't read its settings" true across crashes and reboots.
        await _tunnel.RestoreGameSettingsAsync();
        // The game is scanned before connecting so the first status report already carries Install
        // and Catalog.
        RescanGame();
        if (_tokens.HasToken)
        {
            await ConnectAsync();
        }
        else
        {
            SetPhase(AgentPhase.NotPaired);
        }
    }

    public void RescanGame()
    {
        Install = GameLocator.Find(Settings.GameDirectory);
        // Catalog exists only when Install does, and is null whenever Install is.
        Catalog = Install is null ? null : GameCatalog.Load(Install.Directory);
        if (Install is null)
        {
            Write($"Rogue Spear not found{(Settings.GameDirectory is { } dir ? " in " + ForLog(dir) : "")}.", AgentLogLevel.Warning, category: "Game");
        }
        else
        {
            Write($"Found Rogue Spear {Install.Version} ({string.Join(", ", Install.Editions)}) at {ForLog(Install.Directory)} ({Catalog!.Modes.Count} modes, {Catalog.Maps.Count} maps).", category: "Game");
        }
        Changed?.Invoke();
        _ = RefreshServiceStatusAsync();
        if (_connection is not null)
        {
            _ = _connection.ReportStatusAsync();
        }
        // The fingerprints are hashes and hashes are slow, so the catalog goes to the website
        // first and these are added afterwards — matched games can then be reported by name.
        if (Install is { } installAfter && Catalog is { } catalogAfter)
        {
            _ = AddMapFingerprintsAsync(installAfter, catalogAfter);
        }
    }

    async Task AddMapFingerprintsAsync(GameInstall install, GameCatalog.Catalog catalog)
    {
        try
        {
            var maps = await Task.Run(
                () => MapFingerprints.Add(install.Directory, catalog.Maps,
                    Path.Combine(_dataDirectory, "map-fingerprints.json"),
                    _lifetime.Token),
                _lifetime.Token);
            // Only a catalog that is still the current one gets its maps replaced. RescanGame
            // assigns a new instance on every scan, so a slower fingerprint run for an earlier
            // scan can't overwrite a newer one with stale maps.
            if (!ReferenceEquals(Catalog, catalog)) return; // the game was rescanned meanwhile.
            Catalog = catalog with { Maps = maps };
            if (_connection is not null) await _connection.ReportStatusAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Write($"Couldn't fingerprint the maps: {ex.Message}", AgentLogLevel.Warning, category: "Game"); }
    }

    /// <summary>
    /// The game still reads its network settings from the agent folder. The service lets us
    /// ask whether it has managed to put them there (it needs rights an ordinary application
    /// hasn't got), so a machine without the service reads as not ready.
    /// </summary>
    async Task RefreshServiceStatusAsync()
    {
        var response = await _tunnel.StatusAsync();
        var before = ServiceProblem;
        var firstTime = ServiceReady is null;
        ServiceReady = response is { Ok: true, Status: { } s } && s.GameSettingsAvailable;
        // The order matters: a failed call reports its own error, ready clears the problem, and
        // only then is the version compared. For example, a service reporting 0.1.1 is below 0.1.2
        // and gets the out-of-date message. An unparsable or missing version falls through to the
        // generic message.
        ServiceProblem = !response.Ok ? response.Error
            : response.Status?.GameSettingsAvailable == true ? null
            : Version.TryParse(response.Status?.ServiceVersion, out var installed) && installed < MinimumServiceVersion
                ? $"The Ready Room network service is out of date ({installed}). Install the latest Ready Room to update it."
            : "The network service can't find Rogue Spear's settings.";
        // This logs only on the first answer or when the problem text changes, so repeated rescans
        // don't repeat the same line.
        if (firstTime || ServiceProblem != before)
        {
            if (ServiceProblem is not null) Write($"Network service problem: {ServiceProblem}", AgentLogLevel.Warning, category: "Service");
            else Write($"Network service {response.Status?.ServiceVersion} is ready.", category: "Service");
        }
        Changed?.Invoke();
    }

    public void SetGameDirectory(string? directory)
    {
        Settings = Settings with { GameDirectory = directory };
        Settings.Save(_dataDirectory);
        Write("Game folder set to " + ForLog(directory ?? "the default location") + ".", category: "Game");
        RescanGame();
    }

    public void SetNotificationsEnabled(bool enabled)
    {
        Settings = Settings with { ShowNotifications = enabled };
        Settings.Save(_dataDirectory);
        Changed?.Invoke();
    }

    /// <summary>Asks the server for a code, lets the user open the website, and waits for approval.</summary>
    /// <param name="onCode">Called once the code is known, with the URL to display.</param>
    public async Task<bool> PairAsync(Action<string, Uri> onCode, CancellationToken ct = default)
    {
        Problem = null;
        try
        {
            using var http = CreateHttpClient();
            var client = new PairingClient(http);
            var start = await client.StartAsync(Settings.DeviceName, _agentVersion, ct);
            PairingCode = start.UserCode;
            SetPhase(AgentPhase.Pairing);
            Write($"Pairing code {start.UserCode} issued. Waiting for approval on the website.", category: "Pairing");

            var url = new Uri(new Uri(Settings.ServerUrl), AgentApiRoutes.PairPage + "?code=" + Uri.EscapeDataString(start.UserCode));
            onCode(start.UserCode, url);

            var result = await client.WaitForApprovalAsync(start, ct);
            PairingCode = null;
            if (result?.Status == PairStatus.Approved && result.Token is { } token)
            {
                // The token is saved before connecting because the connection reads it through the
                // token callback, not from here.
                _tokens.Save(token);
                Settings = Settings with { PairedCallsign = result.Callsign };
                Settings.Save(_dataDirectory);
                Write($"Paired to {result.Callsign} (device {result.DeviceId}).", category: "Pairing");
                await ConnectAsync();
                return true;
            }
            // Any outcome other than Denied is reported as an expired code.
            Problem = result?.Status == PairStatus.Denied ? "Pairing was denied on the website." : "The pairing code expired. Try again.";
            Write(Problem, AgentLogLevel.Warning, category: "Pairing");
            SetPhase(AgentPhase.NotPaired);
            return false;
        }
        catch (OperationCanceledException)
        {
            PairingCode = null;
            Write("Sign-in cancelled.", category: "Pairing");
            SetPhase(AgentPhase.NotPaired);
            return false;
        }
        catch (HttpRequestException ex)
        {
            PairingCode = null;
            Problem = $"Couldn't reach {Settings.ServerUrl}: {ex.Message}";
            Write(Problem, AgentLogLevel.Warning, category: "Pairing");
            SetPhase(AgentPhase.NotPaired);
            return false;
        }
    }

    public async Task UnpairAsync()
    {
        var token = _tokens.Load();
        if (token is not null)
        {
            // The log goes first: it's the only record of what happened on this machine,
            // and once everything below is forgotten it stops being reachable at all.
            await UploadLogsAsync();
            try
            {
                using var http = CreateHttpClient();
                await new PairingClient(http).UnpairAsync(token);
            }
            catch (HttpRequestException ex)
            {
                // Being offline shouldn't stop this PC forgetting its old identity.
                Write($"Couldn't tell the server this PC signed out: {ex.Message}", AgentLogLevel.Warning, category: "Pairing");
            }
        }
        // The connection is stopped before the token and callsign are deleted.
        await DisconnectAsync();
        ForgetPairing("Unpaired this PC.");
    }

    // --- connection lifecycle -------------------------------------------------

    async Task ConnectAsync()
    {
        // Only one connection exists at a time. This also cancels any retry loop still running for
        // the previous one.
        await DisconnectAsync();
        SetPhase(AgentPhase.Connecting);

        var connection = new AgentConnection(
            new Uri(Settings.ServerUrl),
            () => Task.FromResult(_tokens.Load()),
            () => Install,
            () => Catalog,
            _launcher,
            _tunnel,
            _agentVersion,
            Logger,
            options =>
            {
                if (_handlerFactory is not null)
                    options.HttpMessageHandlerFactory = _ => _handlerFactory();
                _configureHub?.Invoke(options);
            },
            idle: () => Idle);
        connection.JoinRequested += (cmd) => JoinRequested?.Invoke(cmd);
        connection.NotificationReceived += n => Notification?.Invoke(n);
        connection.UpdateCheckRequested += () => _ = CheckForUpdateAsync(_lifetime.Token, askedByPlayer: true);
        connection.StateChanged += OnConnectionStateChanged;
        _connection = connection;

        // Each connection gets its own token, so cancelling an old retry loop doesn't stop the new
        // one.
        _retryCts = new CancellationTokenSource();
        await ConnectWithRetryAsync(connection, _retryCts.Token);
    }

    async Task ConnectWithRetryAsync(AgentConnection connection, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await connection.StartAsync(ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Write($"Couldn't reach the server ({ex.Message}). Retrying…", AgentLogLevel.Warning);
                SetPhase(AgentPhase.Offline);
                try { await Task.Delay(RetryDelay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    void OnConnectionStateChanged(HubConnectionState state, Exception? ex)
    {
        switch (state)
        {
            case HubConnectionState.Connected:
                // "Reconnected." is written only when coming back from Offline. The first connect,
                // from Connecting, isn't logged this way.
                if (Phase == AgentPhase.Offline) Write("Reconnected.", category: "Connection");
                SetPhase(AgentPhase.Connected);
                break;
            case HubConnectionState.Reconnecting:
                Write($"Connection lost{Reason(ex)}. Reconnecting…", AgentLogLevel.Warning, category: "Connection");
                SetPhase(AgentPhase.Offline);
                break;
            case HubConnectionState.Disconnected:
                // Reconnecting has given up. The server going away for longer
                // is normal, not fatal, so take it from here.
                var connection = _connection;
                // This only takes over while the service still owns a connection and its retry
                // token isn't cancelled. DisconnectAsync cancels the token and unhooks this
                // handler first, so a deliberate stop never schedules a reconnect.
                if (connection is not null && _retryCts is { IsCancellationRequested: false } retry)
                {
                    Write($"Disconnected from the server{Reason(ex)}.", AgentLogLevel.Warning, category: "Connection");
                    SetPhase(AgentPhase.Offline);
                    _ = Task.Run(async () =>
                    {
                        // A short pause before connection attempts resume after reconnection gives
                        // up.
                        try { await Task.Delay(TimeSpan.FromSeconds(2), retry.Token); }
                        catch (OperationCanceledException) { return; }
                        await ConnectWithRetryAsync(connection, retry.Token);
                    });
                }
                break;
        }
    }

    void ForgetPairing(string message)
    {
        _tokens.Delete();
        Settings = Settings with { PairedCallsign = null };
        Settings.Save(_dataDirectory);
        // A message starting with "Unpaired" is an ordinary sign-out and clears Problem. Any other
        // message is kept and shown as the problem.
        Problem = message.StartsWith("Unpaired") ? null : message;
        Write(message, Problem is null ? AgentLogLevel.Information : AgentLogLevel.Warning, category: "Pairing");
        _retryCts?.Cancel();
        SetPhase(AgentPhase.NotPaired);
    }

    async Task DisconnectAsync()
    {
        _retryCts?.Cancel();
        if (_connection is { } conn)
        {
            // _connection is cleared and the handler unhooked before stopping. That way the
            // Disconnected state raised by the stop itself isn't taken as a drop to recover from.
            _connection = null;
            conn.StateChanged -= OnConnectionStateChanged;
            await conn.StopTunnelAsync();
            await conn.DisposeAsync();
        }
    }

    HttpClient CreateHttpClient() => new(_handlerFactory?.Invoke() ?? new HttpClientHandler())
    {
        BaseAddress = new Uri(Settings.ServerUrl)
    };

    void SetPhase(AgentPhase phase)
    {
        Phase = phase;
        Changed?.Invoke();
    }

    void Write(string message, AgentLogLevel level = AgentLogLevel.Information, Exception? exception = null, string category = "Agent")
    {
        Logger.Write(level, category, message, exception);
    }

    static string Reason(Exception? ex) => ex is null ? "" : $" ({ex.Message})";

    void OnLogWritten(AgentLogRecord record, string line)
    {
        if (record.Level >= AgentLogLevel.Information) Log?.Invoke(line);
        // Errors and above also bring the next upload forward. Debug lines never reach the UI's
        // Log event.
        if (record.Level >= AgentLogLevel.Error) UploadLogsSoon();
    }

    void UploadLogsSoon()
    {
        try
        {
            // The semaphore holds at most one, so a burst of errors collapses into a single early
            // upload. A Release racing between the check and the call throws
            // SemaphoreFullException, which is ignored for the same reason.
            if (_uploadLogsSoon.CurrentCount == 0) _uploadLogsSoon.Release();
        }
        catch (SemaphoreFullException) { }
    }

    public async Task UploadLogsAsync(CancellationToken ct = default)
    {
        var token = _tokens.Load();
        // Without a device token nothing is uploaded.
        if (token is null) return;
        try
        {
            using var http = CreateHttpClient();
            await Logger.UploadAsync(http, token, _agentVersion, ct);
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        {
            Logger.Debug("Log", $"Couldn't upload the log: {ex.Message}");
        }
    }

    async Task UploadLogsPeriodicallyAsync(CancellationToken ct)
    {
        try
        {
            for (; ;)
            {
                // An error brings the upload forward, after a moment for what follows it to be written.
                if (await _uploadLogsSoon.WaitAsync(LogUploadInterval, ct))
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);

                await UploadLogsAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    // --- updates ------------------------------------------------------------

    /// <summary>
    /// Looks for a newer agent. Quiet when there's nothing to report — most PCs are already
    /// current.
    /// </summary>
    public async Task CheckForUpdateAsync(CancellationToken ct = default, bool askedByPlayer = false)
    {
        // An agent version that doesn't parse as a Version means no update check at all.
        if (!Version.TryParse(_agentVersion, out var current)) return;
        try
        {
            using var http = CreateHttpClient();
            // Update is replaced on each check, and goes back to null when nothing newer is
            // offered.
            Update = await new UpdateChecker(http, current).CheckAsync(ct);
            if (Update is not null)
                Write($"Update available: version {Update.Version}" + (Update.Required ? " (required)" : "") + ".", category: "Update");
            else if (askedByPlayer)
                Write($"Ready Room {_agentVersion} is up to date.", category: "Update");
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Logger.Debug("Update", $"Update check failed: {ex.Message}");
        }
    }

    /// <summary>Downloads and verifies the offered update. Starting it is the UI's decision.</summary>
    public async Task<VerifiedInstaller> DownloadUpdateAsync(CancellationToken ct = default)
    {
        if (Update is null || !Version.TryParse(_agentVersion, out var current))
            throw new InvalidOperationException("No update is available.");
        Write($"Downloading version {Update.Version}…", category: "Update");
        try
        {
            using var http = CreateHttpClient();
            var installer = await new UpdateChecker(http, current)
                .DownloadAsync(Update, Path.Combine(Path.GetTempPath(), "ReadyRoom"), ct);
            Write($"Downloaded and verified version {Update.Version}.", category: "Update");
            return installer;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Write($"Update to {Update.Version} failed: {ex.Message}", AgentLogLevel.Error, ex, "Update");
            throw;
        }
    }

    /// <summary>Re-asks the server whether there's a newer agent every six hours for as long as
    /// the app is open.</summary>
    async Task CheckForUpdatesPeriodicallyAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        try
        {
            // do/while checks once at startup, then every six hours.
            do
            {
                await CheckForUpdateAsync(ct);
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    public bool Idle { get; private set; }

    /// <summary>What the rest of the group is told, so turning the game off isn't the only way
    /// to say that this player's not around.</summary>
    public async Task CheckIdleAsync()
    {
        var away = _idleTime() >= AgentPresence.AwayAfter;
        // The status is reported only when idle state actually flips, not on every 15-second
        // check.
        if (away == Idle)
        {
            return;
        }
        Idle = away;
        Changed?.Invoke();
        if (_connection is { } connection)
        {
            await connection.ReportStatusAsync();
        }
    }

    async Task MeasurePingPeriodicallyAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(AgentPresence.PingEvery);
        try
        {
            // Unlike the update check, the first ping waits a full interval.
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_connection is { } connection)
                {
                    await connection.MeasurePingAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    async Task WatchIdleAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(IdleCheckInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await CheckIdleAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A path as it may be shared: the player's own profile folder is written as
    /// %USERPROFILE% rather than spelled out.
    /// </summary>
    static string ForLog(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path would match every path, hence the length check. For example,
        // C:\Users\p\Games becomes %USERPROFILE%\Games.
        return home.Length > 0 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path[home.Length..]
            : path;
    }

    public async ValueTask DisposeAsync()
    {
        Write("Ready Room is closing.", category: "App");
        // The periodic loops are stopped first so they can't run alongside the final upload below.
        await _lifetime.CancelAsync();
        await DisconnectAsync();
        // Not by the cancellation above — this upload is the thing that ought to finish.
        // But not indefinitely either: closing has to stay quick.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await UploadLogsAsync(timeout.Token); }
        catch (OperationCanceledException) { }
    }
}
