/*
 * Fixtures that run real components in process. TestNetworkService serves a TunnelHost through
 * NetworkControlServer on a uniquely named pipe, with in-memory adapters and
 * RecordingGameSettings. TestLobby boots the lobby app from Program.Build on a free loopback port.
 * Each stops serving before releasing what it served.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ZenbeZo.Stubs.LobbyServer;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Tests;

/// <summary>A <see cref="TunnelHost"/> behind a <see cref="NetworkControlServer"/> on a private pipe, as the network service runs them.</summary>
sealed class TestNetworkService : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The server loop's task, awaited on dispose so it has ended before the host it calls is
    /// disposed.
    /// </summary>
    private readonly Task _serving;

    public TestNetworkService(bool withGameSettings = true, string version = "0.1.2")
    {
        // Property initializers have run before this body, so Devices, GameSettings and PipeName
        // are already set; withGameSettings false gives the host no settings store.
        Host = new TunnelHost(Devices, version, gameSettings: withGameSettings ? GameSettings : null);
        // The factory makes each pipe instance, with MaxAllowedServerInstances so several clients
        // may connect at once; identifyCaller ignores the connection and returns Caller as it is
        // at that moment.
        _serving = new NetworkControlServer(Host,
            () => new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous),
            identifyCaller: _ => Caller).RunAsync(_stop.Token);
    }

    /// <summary>
    /// A new GUID per service keeps parallel tests from sharing a pipe.
    /// </summary>
    public string PipeName { get; } = "ReadyRoom.Test." + Guid.NewGuid().ToString("N");
    public ChannelDeviceFactory Devices { get; } = new();
    public RecordingGameSettings GameSettings { get; } = new();
    public TunnelHost Host { get; }
    /// <summary>Who the pipe says is calling.</summary>
    public string Caller { get; set; } = "player-one";

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _serving;
        await Host.DisposeAsync();
    }
}

/// <summary>The game's settings as the service would write them, kept for the test to read.</summary>
sealed class RecordingGameSettings : IGameSettingsStore
{
    private readonly List<GameLaunchSettings> _applied = [];
    private int _restores;

    /// <summary>
    /// Returns a copy taken under the lock, so a test can read it while the service thread appends.
    /// </summary>
    public IReadOnlyList<GameLaunchSettings> Applied { get { lock (_applied) return _applied.ToList(); } }
    /// <summary>
    /// Counted with Interlocked and read with Volatile, since restores come from the service's
    /// threads.
    /// </summary>
    public int Restores => Volatile.Read(ref _restores);

    public bool CanWrite() => true;

    public string? Apply(GameLaunchSettings settings)
    {
        lock (_applied) _applied.Add(settings);
        // Null is the result of a successful apply, and the host then reports success to its
        // caller.
        return null;
    }

    public void Restore() => Interlocked.Increment(ref _restores);
}

/// <summary>The stand-in lobby server on a free port of 127.0.0.1, its relay on another.</summary>
sealed class TestLobby : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestLobby(WebApplication app)
    {
        _app = app;
        // Read after the app has started, when Urls holds the bound address with the real port in
        // place of 0.
        Url = new Uri(app.Urls.First());
        Http = new HttpClient { BaseAddress = Url };
    }

    public Uri Url { get; }
    public HttpClient Http { get; }

    public static async Task<TestLobby> StartAsync(params string[] settings)
    {
        // Listens on a free loopback port, puts the relay on a free port too and keeps log output
        // at Warning; the caller's settings come last, such as --Updates:Latest for the update
        // test.
        var app = Program.Build(["--urls", "http://127.0.0.1:0", "--Relay:Port", "0", "--Logging:LogLevel:Default", "Warning", .. settings]);
        await app.StartAsync();
        return new TestLobby(app);
    }

    /// <summary>A copy of what the callsign's agent has reported so far.</summary>
    public T Reports<T>(string callsign, Func<AgentReports, T> read)
    {
        var reports = _app.Services.GetRequiredService<LobbyState>().ReportsFor(callsign);
        // ReportsFor returns the live AgentReports; read runs under its lock, so callers copy
        // whatever they keep, as the tests' ToList calls do.
        lock (reports) return read(reports);
    }

    public async Task<Room> CreateRoomAsync(params string[] callsigns)
    {
        using var response = await Http.PostAsJsonAsync("/stub/rooms", new RoomRequest(callsigns));
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Room>())!;
    }

    public async Task SendAsync(string callsign, string command, object? body = null)
    {
        // Posts the body as JSON to the lobby's per-agent command route, where command is an
        // IAgentClient method name, and throws if the lobby doesn't answer with success.
        using var response = await Http.PostAsJsonAsync($"/stub/agents/{callsign}/{command}", body);
        response.EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
