/*
 * Tests the network service's control side in two ways: raw JSON lines over a named pipe to
 * NetworkControlServer, and TunnelHost called directly. Pipe tests check status, starting and
 * stopping a room against a RelayServer on a loopback port, refusal of a second caller, and
 * answers to lines that aren't requests. Direct tests check each refusal of a bad start, who may
 * hold the game settings, and that a room whose adapter failed is still released. Adapters come
 * from ChannelDeviceFactory, so no network device is created.
 */
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenbeZo.Tunnel;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Tests;

public class NetworkControlTests
{
    /// <summary>
    /// Web defaults use camelCase names, matching keys such as "type" and "gameSettings" in the raw
    /// lines below.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each call opens its own client connection, writes one newline-terminated line and reads one
    /// line back as a ControlResponse; connecting gives up after 5000 ms.
    /// </summary>
    static async Task<ControlResponse> SendAsync(string pipeName, string line)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(pipe);
        return JsonSerializer.Deserialize<ControlResponse>((await reader.ReadLineAsync())!, Json)!;
    }

    static Task<ControlResponse> SendAsync(string pipeName, ControlRequest request) =>
        SendAsync(pipeName, JsonSerializer.Serialize(request, Json));

    [Fact]
    public async Task The_control_pipe_starts_a_room_for_its_owner_and_refuses_everyone_else()
    {
        // The same 32-byte secret is given to the relay and used to sign the ticket, so the relay
        // accepts it; port 0 lets the relay take a free port, read back from LocalEndPoint.
        var secret = RandomNumberGenerator.GetBytes(32);
        using var stop = new CancellationTokenSource();
        using var relay = new RelayServer(new IPEndPoint(IPAddress.Loopback, 0), secret);
        var relayRun = relay.RunAsync(stop.Token);

        await using var service = new TestNetworkService();
        var pipeName = service.PipeName;

        var status = await SendAsync(pipeName, new ControlRequest(ControlRequest.StatusType));
        Assert.True(status.Ok);
        // 0.1.2 is the version TestNetworkService passes to its host by default.
        Assert.Equal("0.1.2", status.Status!.ServiceVersion);
        Assert.Null(status.Status.RoomId);

        var roomId = Guid.NewGuid();
        var subnet = Subnet.Parse("10.77.9.0/24");
        var ticket = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse("10.77.9.2"), subnet, DateTimeOffset.UtcNow.AddHours(1)).Sign(secret);
        // The relay address uses the loopback relay's actual port, the room key is 32 random
        // bytes, and no game path is passed.
        var start = new StartTunnelRequest(roomId, "10.77.9.2", "10.77.9.0/24", $"127.0.0.1:{relay.LocalEndPoint.Port}",
            Convert.ToBase64String(ticket), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), null!);
        var started = await SendAsync(pipeName, new ControlRequest(ControlRequest.StartType, start));
        Assert.True(started.Ok, started.Error);
        Assert.Equal(roomId, started.Status!.RoomId);
        Assert.Equal("10.77.9.2", started.Status.LocalVirtualIp);
        Assert.True(await Wait.UntilAsync(async () =>
            (await SendAsync(pipeName, new ControlRequest(ControlRequest.StatusType))).Status!.RelayConnected, TimeSpan.FromSeconds(5)));

        // identifyCaller reads Caller on each connection, so the same start and stop now come from
        // another user and are refused; the owner's stop afterwards shows the room was still
        // running.
        service.Caller = "player-two";
        Assert.Equal(TunnelHost.AnotherUserMessage, (await SendAsync(pipeName, new ControlRequest(ControlRequest.StartType, start))).Error);
        Assert.Equal(TunnelHost.AnotherUserMessage, (await SendAsync(pipeName, new ControlRequest(ControlRequest.StopType, RoomId: roomId))).Error);

        service.Caller = "player-one";
        var stopped = await SendAsync(pipeName, new ControlRequest(ControlRequest.StopType, RoomId: roomId));
        Assert.True(stopped.Ok);
        Assert.Null(stopped.Status!.RoomId);

        // The relay is stopped and its run awaited so it ends within the test.
        await stop.CancelAsync();
        await relayRun;
    }

    [Fact]
    public async Task Lines_that_are_not_requests_are_answered_as_such()
    {
        await using var service = new TestNetworkService(withGameSettings: false);
        var pipeName = service.PipeName;

        // Text that doesn't parse as JSON gets "Malformed request.", while JSON that parses but
        // isn't a whole request gets "Unknown request.".
        Assert.Equal("Malformed request.", (await SendAsync(pipeName, "{not json")).Error);
        Assert.Equal("Unknown request.", (await SendAsync(pipeName, """{"type":"start"}""")).Error);
        // This service was built without game settings, so a well-formed apply request is refused
        // with that message.
        Assert.Equal("Game settings aren't available.",
            (await SendAsync(pipeName, """{"type":"applyGameSettings","gameSettings":{"playerName":"Ghost-1"}}""")).Error);
    }

    /// <summary>
    /// Each refusal changes one field of a start that is otherwise well formed, with the ticket and
    /// key at lengths the host accepts; none of the refused starts leaves a room behind.
    /// </summary>
    [Fact]
    public async Task The_host_refuses_bad_starts_and_keeps_the_game_settings_to_whoever_applied_them()
    {
        var settings = new RecordingGameSettings();
        await using var host = new TunnelHost(new ChannelDeviceFactory(), "0.1.2", gameSettings: settings);
        var start = new StartTunnelRequest(Guid.NewGuid(), "10.77.9.2", "10.77.9.0/24", "127.0.0.1:47100",
            Convert.ToBase64String(new byte[RelayTicket.EncodedLength]), Convert.ToBase64String(new byte[32]), null!);

        async Task<string?> Refusal(StartTunnelRequest request) => (await host.StartAsync(request, "one", CancellationToken.None)).Error;
        Assert.Equal("Room network must be inside 10.77.0.0/16.", await Refusal(start with { NetworkCidr = "10.78.9.0/24" }));
        Assert.Equal("Room network must be inside 10.77.0.0/16.", await Refusal(start with { LocalVirtualIp = "10.77.9.255" }));
        // A 16-byte room key is refused where 32 bytes pass, and a 10-byte ticket is refused where
        // RelayTicket.EncodedLength bytes pass.
        Assert.Equal("Invalid room key.", await Refusal(start with { RoomKey = Convert.ToBase64String(new byte[16]) }));
        Assert.Equal("Invalid relay ticket.", await Refusal(start with { RelayTicket = Convert.ToBase64String(new byte[10]) }));
        // A path that isn't on a Windows drive is refused.
        Assert.Equal("Invalid game path.", await Refusal(start with { GameExecutable = "/games/RogueSpear.exe" }));
        // With every other field valid, the start gets as far as the relay, and port 0 leaves no
        // relay to find.
        Assert.StartsWith("Couldn't find the relay", await Refusal(start with { RelayEndpoint = "127.0.0.1:0" }));
        Assert.Null(host.Status().RoomId);

        // Join-style settings as the agent writes them, with the host address in the fifth field.
        var mine = new GameLaunchSettings("Ghost-1", null, null, null, "10.77.9.3", "10.77.9.2");
        Assert.True((await host.ApplyGameSettingsAsync(mine, "one")).Ok);
        // Whoever applied the settings holds them: two can neither apply nor restore until one
        // restores, after which two may apply.
        Assert.Equal(TunnelHost.AnotherUserMessage, (await host.ApplyGameSettingsAsync(mine, "two")).Error);
        Assert.Equal(TunnelHost.AnotherUserMessage, (await host.RestoreGameSettingsAsync("two")).Error);
        Assert.True((await host.RestoreGameSettingsAsync("one")).Ok);
        Assert.True((await host.ApplyGameSettingsAsync(mine, "two")).Ok);
        // Only one's restore reached the store; the refused restore by two didn't count.
        Assert.Equal(1, settings.Restores);
    }

    /// <summary>
    /// The start succeeds though no relay runs in this test, so the room and its adapter exist
    /// before any relay is reached.
    /// </summary>
    [Fact]
    public async Task A_room_whose_adapter_failed_still_frees_it_when_stopped()
    {
        var devices = new ChannelDeviceFactory();
        await using var host = new TunnelHost(devices, "0.1.2");
        var start = new StartTunnelRequest(Guid.NewGuid(), "10.77.9.2", "10.77.9.0/24", "127.0.0.1:47100",
            Convert.ToBase64String(new byte[RelayTicket.EncodedLength]), Convert.ToBase64String(new byte[32]), null!);
        Assert.True((await host.StartAsync(start, "one", CancellationToken.None)).Ok);

        // Once the tunnel reads from the adapter, the adapter fails.
        devices.Last!.FromGame.Writer.TryWrite(ChannelDevice.Packet("10.77.9.2", "192.168.1.1", "off the room"));
        // Waiting until the channel is empty shows the tunnel has taken the packet, so it is
        // reading from this adapter before the failure is injected.
        Assert.True(await Wait.UntilAsync(() => devices.Last.FromGame.Reader.Count == 0, TimeSpan.FromSeconds(5)));
        // Completing the writer with an exception makes the tunnel's next read from the adapter
        // fail.
        devices.Last.FromGame.Writer.Complete(new IOException("The adapter went away."));
        Assert.True((await host.StopAsync(start.RoomId, "one")).Ok);
        // Stopping still disposes the failed adapter and clears the room.
        Assert.True(devices.Last.Disposed);
        Assert.Null(host.Status().RoomId);
    }
}
