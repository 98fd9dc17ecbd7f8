using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenbeZo.Tunnel;
using ZenbeZo.Tunnel.Control;

namespace ZenbeZo.Tests;

public class NetworkControlTests
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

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
        var secret = RandomNumberGenerator.GetBytes(32);
        using var stop = new CancellationTokenSource();
        using var relay = new RelayServer(new IPEndPoint(IPAddress.Loopback, 0), secret);
        var relayRun = relay.RunAsync(stop.Token);

        await using var service = new TestNetworkService();
        var pipeName = service.PipeName;

        var status = await SendAsync(pipeName, new ControlRequest(ControlRequest.StatusType));
        Assert.True(status.Ok);
        Assert.Equal("0.1.2", status.Status!.ServiceVersion);
        Assert.Null(status.Status.RoomId);

        var roomId = Guid.NewGuid();
        var subnet = Subnet.Parse("10.77.9.0/24");
        var ticket = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse("10.77.9.2"), subnet, DateTimeOffset.UtcNow.AddHours(1)).Sign(secret);
        var start = new StartTunnelRequest(roomId, "10.77.9.2", "10.77.9.0/24", $"127.0.0.1:{relay.LocalEndPoint.Port}",
            Convert.ToBase64String(ticket), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), null!);
        var started = await SendAsync(pipeName, new ControlRequest(ControlRequest.StartType, start));
        Assert.True(started.Ok, started.Error);
        Assert.Equal(roomId, started.Status!.RoomId);
        Assert.Equal("10.77.9.2", started.Status.LocalVirtualIp);
        Assert.True(await Wait.UntilAsync(async () =>
            (await SendAsync(pipeName, new ControlRequest(ControlRequest.StatusType))).Status!.RelayConnected, TimeSpan.FromSeconds(5)));

        service.Caller = "player-two";
        Assert.Equal(TunnelHost.AnotherUserMessage, (await SendAsync(pipeName, new ControlRequest(ControlRequest.StartType, start))).Error);
        Assert.Equal(TunnelHost.AnotherUserMessage, (await SendAsync(pipeName, new ControlRequest(ControlRequest.StopType, RoomId: roomId))).Error);

        service.Caller = "player-one";
        var stopped = await SendAsync(pipeName, new ControlRequest(ControlRequest.StopType, RoomId: roomId));
        Assert.True(stopped.Ok);
        Assert.Null(stopped.Status!.RoomId);

        await stop.CancelAsync();
        await relayRun;
    }

    [Fact]
    public async Task Lines_that_are_not_requests_are_answered_as_such()
    {
        await using var service = new TestNetworkService(withGameSettings: false);
        var pipeName = service.PipeName;

        Assert.Equal("Malformed request.", (await SendAsync(pipeName, "{not json")).Error);
        Assert.Equal("Unknown request.", (await SendAsync(pipeName, """{"type":"start"}""")).Error);
        Assert.Equal("Game settings aren't available.",
            (await SendAsync(pipeName, """{"type":"applyGameSettings","gameSettings":{"playerName":"Ghost-1"}}""")).Error);
    }
}
