using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using ZenbeZo.Agent.Core.Game;
using ZenbeZo.Contracts.Agent;
using ZenbeZo.Tunnel;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Agent.Core;

/// <summary>The user's agent ↔ server SignalR connection: answers the requests the server sends
/// and reports the agent's status. Reconnects automatically.</summary>
public sealed class AgentConnection : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly Func<GameInstall?> _install;
    private readonly Func<GameCatalog.Catalog?> _catalog;
    private readonly IGameLauncher _launcher;
    private readonly INetworkTunnel _tunnel;
    private readonly string _agentVersion;
    private readonly Func<bool> _idle;
    private JoinNetworkCommand? _network;
    private bool _tunnelUp;
    private readonly Lock _leaveLock = new();
    private GameResultsWatcher? _results;
    private string? _networkProblem;
    private readonly AgentLog _log;
    private readonly Uri _serverUrl;
    private Guid? _leaveWhenGameCloses;
    private int? _pingMs;

    /// <summary>How long to wait for the host's game server to open before sending the others anyway.</summary>
    private static readonly TimeSpan HostStartTimeout = TimeSpan.FromSeconds(90);

    // Stop retrying once the token is rejected; retrying would only repeat the 401.
    private sealed class StopOnUnauthorizedRetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

        public TimeSpan? NextRetryDelay(RetryContext context)
        {
            // A 401 ends retries at once, whatever the attempt count.
            if (context.RetryReason is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
                return null;
            // Four attempts in all (right away, then 2 s, 10 s, 30 s); after that the connection
            // closes and Closed raises Disconnected.
            return context.PreviousRetryCount < Delays.Length ? Delays[context.PreviousRetryCount] : null;
        }
    }

    public AgentConnection(Uri serverUrl, Func<Task<string?>> tokenProvider, Func<GameInstall?> install,
        Func<GameCatalog.Catalog?> catalog, IGameLauncher launcher, INetworkTunnel tunnel, string agentVersion, AgentLog log,
        Action<HttpConnectionOptions>? configure = null, Func<bool>? idle = null)
    {
        _log = log;
        // Without an idle source the agent always reports itself as not idle.
        _idle = idle ?? (() => false);
        _install = install;
        _catalog = catalog;
        _launcher = launcher;
        _tunnel = tunnel;
        _agentVersion = agentVersion;
        _serverUrl = serverUrl;
        _hub = new HubConnectionBuilder()
            // Server restarts (deploys) drop the connection; kicking it off once isn't enough.
            .WithUrl(new Uri(serverUrl, AgentHubRoutes.Hub), o =>
            {
                o.AccessTokenProvider = tokenProvider;
                configure?.Invoke(o);
            })
            .WithAutomaticReconnect(new StopOnUnauthorizedRetryPolicy())
            .Build();

        _hub.On<JoinNetworkCommand>("JoinNetwork", OnJoinNetwork);
        _hub.On<Guid>("LeaveNetwork", OnLeaveNetwork);
        _hub.On<LaunchHostCommand>("LaunchHost", OnLaunchHost);
        _hub.On<LaunchJoinCommand>("LaunchJoin", OnLaunchJoin);
        _hub.On<AppNotification>("Notify", n =>
        {
            NotificationReceived?.Invoke(Clean(n));
            return Task.CompletedTask;
        });
        _hub.On("CheckForUpdate", () => { UpdateCheckRequested?.Invoke(); return Task.CompletedTask; });

        _hub.Reconnecting += ex => Raise(HubConnectionState.Reconnecting, ex);
        // On reconnect the server has no state for this connection yet, so status and ping are
        // sent again.
        _hub.Reconnected += async _ => { await Raise(HubConnectionState.Connected, null); await ReportStatusAsync(); await MeasurePingAsync(); };
        _hub.Closed += ex => Raise(HubConnectionState.Disconnected, ex);
        // Fire-and-forget: the exit handling awaits server calls and must not block whoever raises
        // Exited.
        _launcher.Exited += report => _ = OnGameExitedAsync(report);
    }

    public HubConnectionState State => _hub.State;
    public JoinNetworkCommand? CurrentNetwork => _network;

    public event Action<LaunchJoinCommand>? JoinRequested;
    public event Action<AppNotification>? NotificationReceived;
    public event Action? UpdateCheckRequested;
    public event Action<HubConnectionState, Exception?>? StateChanged;

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _hub.StartAsync(ct);
        await Raise(HubConnectionState.Connected, null);
        await ReportStatusAsync();
        await MeasurePingAsync();
    }

    public Task StopAsync() => _hub.StopAsync();

    /// <summary>Times the connection to the server and reports it, so the dashboard can show a ping.
    /// Says nothing if it can't be measured.</summary>
    public async Task MeasurePingAsync()
    {
        if (_hub.State != HubConnectionState.Connected) return;
        // With no explicit port the scheme decides: https → 443, anything else → 80.
        var port = _serverUrl.IsDefaultPort ? _serverUrl.Scheme == Uri.UriSchemeHttps ? 443 : 80 : _serverUrl.Port;
        var ping = await TcpPing.MeasureAsync(_serverUrl.IdnHost, port, TimeSpan.FromSeconds(10));
        if (ping is null)
        {
            // Some servers and proxies don't accept TCP connections to the hub even though they
            // serve it; a trivial round trip over the connection is measured instead.
            try
            {
                var timer = Stopwatch.StartNew();
                await _hub.InvokeAsync("Ping").WaitAsync(TimeSpan.FromSeconds(10));
                // Capped at 60 000 ms so the cast to int stays in range; the 10 s wait above
                // normally keeps it well below that anyway.
                ping = (int)Math.Min(timer.ElapsedMilliseconds, 60000L);
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException or TimeoutException or OperationCanceledException) { return; }
        }
        // Kept even if reporting fails below, so the next status report carries it.
        _pingMs = ping;
        try { await _hub.InvokeAsync("ReportPing", ping.Value).WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // Reported on the next status update; there is nothing else to do about it here.
        }
    }

    public async Task ReportStatusAsync()
    {
        if (_hub.State != HubConnectionState.Connected) return;
        var install = _install();
        var catalog = install is null ? null : _catalog();
        var tunnelStatus = await _tunnel.StatusAsync();
        // Settings can be applied only if the game is found and the tunnel service both answers
        // and says it can reach the game's settings.
        var available = install is not null && tunnelStatus is { Ok: true, Status.GameSettingsAvailable: true };
        var status = new AgentStatus(
            _agentVersion,
            !_launcher.IsRunning ? (_network is null ? AgentState.Idle : AgentState.NetworkReady) : AgentState.GameRunning,
            install is not null,
            install?.Version,
            install?.Editions ?? [],
            install?.FilesHash,
            install is null ? "Rogue Spear was not found. Choose the game folder in the agent."
                : !available ? (tunnelStatus.Ok ? "Rogue Spear's settings weren't found by the network service." : tunnelStatus.Error)
                : _networkProblem,
            available,
            catalog?.Modes ?? [],
            catalog?.Maps ?? [],
            _idle(),
            _pingMs);
        await SafeInvokeAsync("ReportStatus", status);
    }

    private async Task OnJoinNetwork(JoinNetworkCommand command)
    {
        var invalid = AgentCommandValidator.Validate(command);
        if (invalid is not null) { _log.Warn("Network", "Rejected network command: " + invalid); return; }
        _log.Info("Network", $"Joining the network of room {command.RoomId} as {command.LocalVirtualIp} via relay {command.RelayEndpoint}.");
        // Cleared before the new command is stored, so a deferred leave for an earlier room can't
        // be consumed when that room's game exits after this network is up.
        lock (_leaveLock) _leaveWhenGameCloses = null; // a leave left over from an earlier game must not kill this network
        _network = command;
        var response = await _tunnel.StartAsync(new StartTunnelRequest(
            command.RoomId, command.LocalVirtualIp, command.NetworkCidr, command.RelayEndpoint,
            command.RelayTicket, command.RoomKey, _install()?.Executable));
        // The stored command is kept even when the tunnel fails, so launch commands for this room
        // are still accepted and StopTunnelAsync skips the tunnel stop.
        _tunnelUp = response.Ok;
        _networkProblem = response.Ok ? null : response.Error;
        if (response.Ok)
            _log.Info("Network", $"Room network up: {command.LocalVirtualIp} on {command.NetworkCidr} with {command.Peers.Count} other player(s).");
        else
            _log.Warn("Network", "Room network unavailable: " + response.Error);
        await ReportStatusAsync();
    }

    private async Task OnLeaveNetwork(Guid roomId)
    {
        // Leaves for any other room, or with no network at all, are ignored.
        if (_network is null || _network.RoomId != roomId) return;
        if (_launcher.IsRunning)
        {
            // Still in-game: closing the tunnel now would drop the player onto the local game
            // instead of the room. The network goes when the game does.
            lock (_leaveLock) _leaveWhenGameCloses = roomId;
            // The flag is set under the lock before IsRunning is read again; if the game exited in
            // between, its exit handler may already have run without seeing the flag, so the leave
            // is taken here instead, and TryTakePendingLeave makes sure only one side acts on it.
            if (_launcher.IsRunning || !TryTakePendingLeave(roomId)) // the game may exit between the check and the assignment
            {
                _log.Info("Network", $"The server closed the network of room {roomId}. It stays up until your game closes, so the game isn't cut off.");
                return;
            }
        }
        await LeaveNetworkAsync(roomId);
    }

    /// <summary>Consumes a deferred leave if it is still for this room; the loser of a race
    /// between the leave handler and the game's exit handler leaves the network alone.</summary>
    private bool TryTakePendingLeave(Guid roomId)
    {
        lock (_leaveLock)
        {
            if (_leaveWhenGameCloses != roomId) return false;
            _leaveWhenGameCloses = null;
            return true;
        }
    }

    private async Task LeaveNetworkAsync(Guid roomId)
    {
        await StopTunnelAsync();
        _log.Info("Network", $"Left the network of room {roomId}.");
        await ReportStatusAsync();
    }

    public async Task StopTunnelAsync()
    {
        // Any deferred leave is dropped, since the network it was waiting on goes now.
        lock (_leaveLock) _leaveWhenGameCloses = null;
        // The tunnel is asked to stop only if it actually came up; the room is cleared either way.
        if (_network is { } network && _tunnelUp)
            await _tunnel.StopAsync(network.RoomId);
        _network = null;
        _tunnelUp = false;
    }

    private async Task OnLaunchHost(LaunchHostCommand command)
    {
        _log.Info("Game", $"Host launch requested for room {command.RoomId} (mode {command.ModeId}, up to {command.MaxPlayers} players).");
        var invalid = AgentCommandValidator.Validate(command);
        if (invalid is not null)
        {
            _log.Warn("Game", "Rejected launch: " + invalid);
            return;
        }
        if (!TryGetInstallFor(command.RoomId, out var install)) return;
        // Mode ids unknown to the catalog are refused, and so is every launch while no catalog is
        // loaded.
        if (_catalog()?.Modes.Any(m => m.Id == command.ModeId) != true)
        {
            _log.Warn("Game", $"Rejected launch: unknown game mode {command.ModeId}.");
            return;
        }
        var mode = command.ModeId + ".mgt";   // validated + catalog-checked above — safe as a settings filename
        var address = await LocalVirtualAddressIfUpAsync();
        var setupError = await ApplySettingsAsync(new GameLaunchSettings(command.PlayerName, command.SessionName, mode, command.MaxPlayers, null, address));
        if (setupError is not null)
        {
            _log.Error("Game", "Couldn't set up the game's settings: " + setupError);
            return;
        }
        // The host listens on the game's default port.
        var launched = _launcher.Launch(install, command.RoomId, ["-server", 2346.ToString()]);
        // Launch returns an error message, or null on success; on failure the settings written for
        // this launch are put back at once.
        if (launched is not null)
        {
            await RestoreSettingsAsync();
            _log.Error("Game", launched);
            return;
        }
        _log.Info("Game", $"Game launched as host of \"{command.SessionName}\".");
        // Started only after a successful launch, so results are watched only for a game this
        // agent started.
        await WatchResultsAsync(command.RoomId, install);
        await ReportStatusAsync();
        // Not awaited: waiting for the port can take up to HostStartTimeout and must not hold up
        // this handler.
        _ = AnnounceWhenHostingAsync(command.RoomId);
    }

    /// <summary>Tells the server the session is ready once the game's server port is open; if it
    /// doesn't open in time, the others are sent anyway.</summary>
    private async Task AnnounceWhenHostingAsync(Guid roomId)
    {
        bool listening;
        try
        {
            listening = await _launcher.WaitUntilListeningAsync(2346, HostStartTimeout);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("Game", $"Couldn't check whether the game's server is up: {ex.Message}");
            listening = false;
        }
        // When the game is gone the others aren't sent to a server that no longer exists.
        if (!_launcher.IsRunning) return; // the game exited while the port was being watched
        if (!listening)
            _log.Warn("Game", $"The game's server didn't open within {HostStartTimeout.TotalSeconds:0} seconds; sending the others anyway.");
        await SafeInvokeAsync("GameStarted", roomId);
        await ReportStatusAsync();
    }

    private async Task OnLaunchJoin(LaunchJoinCommand command)
    {
        _log.Info("Game", $"Join launch requested for room {command.RoomId} (host {command.HostVirtualIp}).");
        if (_network is null)
        {
            _log.Warn("Game", "Ignored join: not on a room network.");
            return; // joining without a tunnel would be pointless
        }
        // Validated against this room's CIDR, so the host address must lie inside the room
        // network.
        var invalid = AgentCommandValidator.Validate(command, _network.NetworkCidr);
        if (invalid is not null)
        {
            _log.Warn("Game", "Rejected join: " + invalid);
            return;
        }
        if (!TryGetInstallFor(command.RoomId, out var install)) return;
        var ownAddress = await LocalVirtualAddressIfUpAsync();
        // A joining client gets no session, mode or player cap; only the host address and its own
        // virtual address.
        var setupError = await ApplySettingsAsync(new GameLaunchSettings(command.PlayerName, null, null, null, command.HostVirtualIp, ownAddress));
        if (setupError is not null)
        {
            _log.Error("Game", "Couldn't set up the game's settings: " + setupError);
            return;
        }
        if (_launcher.Launch(install, command.RoomId, ["-client", command.HostVirtualIp, 2346.ToString()]) is { } error)
        {
            await RestoreSettingsAsync();
            _log.Error("Game", error);
            return;
        }
        _log.Info("Game", $"Game launched, joining the host at {command.HostVirtualIp}. If it doesn't connect, use Multiplayer → Join (the address is filled in).");
        await WatchResultsAsync(command.RoomId, install);
        // Raised before the server is told the game started, so local listeners hear of the join
        // first.
        JoinRequested?.Invoke(command);
        await SafeInvokeAsync("GameStarted", command.RoomId);
        await ReportStatusAsync();
    }

    /// <summary>The address to put in the game's settings, but only once it is really on this PC:
    /// the tunnel sets it up while the command is being handled, and a game that opens before then
    /// falls back to the normal network, where the host's virtual address doesn't exist.</summary>
    private async Task<string?> LocalVirtualAddressIfUpAsync()
    {
        var ip = _network?.LocalVirtualIp;
        if (ip is null) return null;
        // Without a running tunnel there is no point waiting, so the address is checked only once;
        // with it, the address is polled every 250 ms for up to 10 s.
        var deadline = DateTime.UtcNow + (_tunnelUp ? TimeSpan.FromSeconds(10) : TimeSpan.Zero);
        while (true)
        {
            // Compares text forms, so the address has to be written the way IPAddress.ToString
            // prints it to match.
            if (NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.ToString() == ip))
                return ip;
            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(250);
        }
        _log.Warn("Network", $"Virtual network address {ip} isn't available; the game will use your normal network.");
        return null;
    }

    private async Task<string?> ApplySettingsAsync(GameLaunchSettings settings)
    {
        var response = await _tunnel.ApplyGameSettingsAsync(settings);
        return response.Ok ? null : response.Error;
    }

    private async Task RestoreSettingsAsync()
    {
        var response = await _tunnel.RestoreGameSettingsAsync();
        if (response.Ok)
            _log.Info("Game", "Your own Rogue Spear multiplayer settings were restored.");
        else
            _log.Error("Game", "Couldn't restore game settings: " + response.Error);
    }

    private bool TryGetInstallFor(Guid roomId, [NotNullWhen(true)] out GameInstall? install)
    {
        install = null;
        if (_network is null || _network.RoomId != roomId)
        {
            _log.Warn("Game", $"Ignored launch for room {roomId}: this PC hasn't joined its network.");
            return false;
        }
        install = _install();
        if (install is null)
        {
            _log.Warn("Game", "Can't launch: Rogue Spear wasn't found on this PC.");
            return false;
        }
        return true;
    }

    private async Task OnGameExitedAsync(GameExitReport report)
    {
        _log.Write(report.ExitCode == 0 ? AgentLogLevel.Information : AgentLogLevel.Error, "Game",
            $"Game closed after {(report.ExitedAt - report.StartedAt).TotalMinutes:0.#} min (exit code {report.ExitCode}).");
        // Runs before the tunnel is stopped and before the settings are restored, because the
        // watcher reports round results for a room that is still live.
        await StopWatchingResultsAsync(true); // last chance to pick up a result written just before closing
        // Must come before StopTunnelAsync below: once the tunnel stops, its peers and byte
        // counters are no longer there to report.
        await ReportTrafficAsync(report.RoomId);
        // Both checks are needed: the pending leave must be for this room, and the current network
        // must still be that room, so a game from an earlier room can't stop a newer network.
        if (TryTakePendingLeave(report.RoomId) && _network?.RoomId == report.RoomId)
        {
            // The server had said goodbye while the game was on.
            await StopTunnelAsync();
            _log.Info("Network", $"Left the network of room {report.RoomId}.");
        }
        await RestoreSettingsAsync();
        await SafeInvokeAsync("GameExited", report);
        await ReportStatusAsync();
        if (report.ExitCode != 0) await LogCrashDetailsAsync(report);
    }

    /// <summary>Explains a crash in the agent log, instead of an unexplained exit-code line.</summary>
    private async Task LogCrashDetailsAsync(GameExitReport report)
    {
        var executable = _install()?.Executable;
        if (executable is null) return;
        // Up to five tries two seconds apart, about 10 s in all, before concluding there is no
        // record.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Searched by file name only, for records newer than the game's start time.
            var found = CrashReports.Find(Path.GetFileName(executable), report.StartedAt);
            if (found is not null)
            {
                _log.Write(AgentLogLevel.Error, "Game", $"Windows recorded the crash: {found}.");
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(2)); // registration is not always immediate
        }
        _log.Write(AgentLogLevel.Information, "Game", "Windows has no crash record for the game.");
    }

    /// <summary>Reports what the tunnel saw to the server at the end of a game; the tunnel still
    /// knows the peers and their counters at that moment.</summary>
    private async Task ReportTrafficAsync(Guid roomId)
    {
        if (_network is not { } network || network.RoomId != roomId) return;
        var status = (await _tunnel.StatusAsync()).Status;
        // Nothing is sent unless the tunnel's status is for this same room and it has seen peers.
        if (status?.RoomId is not { } statusRoomId || statusRoomId != roomId || status.Peers.Count == 0) return;
        // ToDictionary throws on duplicate VirtualIp values among the room's peers.
        var peersByIp = network.Peers.ToDictionary(p => p.VirtualIp);
        var telemetry = status.Peers
            .Select(t => (Traffic: t, Peer: peersByIp.GetValueOrDefault(Ipv4.ToAddress(t.VirtualIp).ToString())))
            .Where(x => x.Peer is not null)
            .Select(x => new PeerTelemetry(x.Peer!.UserId, 0, x.Traffic.BytesSent, x.Traffic.BytesReceived, true))
            .ToList();
        if (telemetry.Count > 0) await SafeInvokeAsync("ReportPeerTelemetry", roomId, telemetry);
    }

    /// <summary>Invokes a method on the server, waiting up to a minute for the connection if it
    /// isn't up, so a report gets through even over a momentary outage.</summary>
    private async Task SafeInvokeAsync(string method, params object?[] args)
    {
        try
        {
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(1);
            // Polled every 500 ms; a connection that never comes back within a minute costs only a
            // logged warning.
            while (_hub.State != HubConnectionState.Connected && DateTime.UtcNow < deadline)
                await Task.Delay(500);
            if (_hub.State is HubConnectionState.Connected)
                await _hub.InvokeCoreAsync(method, args);
            else
                _log.Warn("Connection", $"Couldn't reach the server to report {method}.");
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or OperationCanceledException)
        {
            // For a HubException the message is enough; other exceptions are logged with their
            // details.
            _log.Warn("Connection", $"Couldn't reach the server ({method}): {ex.Message}", ex is HubException ? null : ex);
        }
    }

    private Task Raise(HubConnectionState state, Exception? ex)
    {
        StateChanged?.Invoke(state, ex);
        return Task.CompletedTask;
    }

    /// <summary>Starts watching the game's results folder and relaying what gets written to the
    /// room's server; only while there IS a room (not the agent's base idle connection).</summary>
    private async Task WatchResultsAsync(Guid roomId, GameInstall install)
    {
        // Drains any previous watcher (e.g. two games launched back to back) before the new one
        // exists; the new watcher's handler is wired up before it starts.
        await StopWatchingResultsAsync(false);
        var watcher = new GameResultsWatcher(GameResultsWatcher.DirectoriesFor(install.Directory));
        watcher.ResultsWritten += (name, text, writtenAt) =>
        {
            _log.Info("Game", $"Round results recorded ({name}).");
            return SafeInvokeAsync("ReportRoundResults", roomId, new RoundResultsReport(name, text, writtenAt));
        };
        _results = watcher;
        watcher.Start();
    }

    /// <summary>Stops the current results watcher, if any. With <paramref name="finalScan"/> it
    /// first scans once more before disposing, so a result written just before the game closed
    /// isn't left undetected.</summary>
    private async Task StopWatchingResultsAsync(bool finalScan)
    {
        // Exchange hands the watcher to exactly one caller, so a game exit and a new launch racing
        // here can't scan or dispose the same watcher twice.
        var watcher = Interlocked.Exchange(ref _results, null);
        if (watcher is null) return;
        if (finalScan) await watcher.ScanAsync();
        await watcher.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopWatchingResultsAsync(false);
        await _hub.DisposeAsync();
    }

    /// <summary>Strips a notification down to deliverable size and a relative, safe link: the
    /// server validates all of this too, but these values reach the machine as XML.</summary>
    public static AppNotification Clean(AppNotification n)
    {
        static string cut(string s, int max)
        {
            // Control characters go before trimming, so the limit counts only visible text; null
            // becomes an empty string.
            var clean = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Example: with max 64, a 70-character title becomes its first 63 characters plus "…",
            // 64 in all.
            return clean.Length > max ? clean[..(max - 1)] + "…" : clean;
        }
        // Only a path from 1 to 200 characters that starts with a single '/', has no backslash and
        // is a well-formed relative URI is kept; anything else, null included, becomes "/lobby".
        var path = n.Path is { Length: > 0 and <= 200 } p && p.StartsWith('/') && !p.StartsWith("//") && !p.Contains('\\')
            && Uri.IsWellFormedUriString(p, UriKind.Relative)
            ? p
            : "/lobby";
        return new AppNotification(n.Kind, cut(n.Title, 64), cut(n.Body, 160), path);
    }
}
