using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// Talks to the network service over its control pipe: one connection per call, one
/// <see cref="ControlRequest"/> line out and one <see cref="ControlResponse"/> line back.
/// </summary>
public sealed class NetworkServiceClient(string pipeName) : INetworkTunnel
{
    /// <summary>How long a service that isn't there is waited for.</summary>
    private const int ConnectTimeoutMs = 3000;

    /// <summary>Starting a room resolves the relay first, so the answer may take a while.</summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly ControlResponse NotRunning = new(false, "The network service isn't running.");

    public Task<ControlResponse> StatusAsync() => SendAsync(new ControlRequest(ControlRequest.StatusType));

    public Task<ControlResponse> StartAsync(StartTunnelRequest request) =>
        SendAsync(new ControlRequest(ControlRequest.StartType, Start: request));

    public Task<ControlResponse> StopAsync(Guid roomId) =>
        SendAsync(new ControlRequest(ControlRequest.StopType, RoomId: roomId));

    public Task<ControlResponse> ApplyGameSettingsAsync(GameLaunchSettings settings) =>
        SendAsync(new ControlRequest(ControlRequest.ApplyGameSettingsType, GameSettings: settings));

    public Task<ControlResponse> RestoreGameSettingsAsync() =>
        SendAsync(new ControlRequest(ControlRequest.RestoreGameSettingsType));

    private async Task<ControlResponse> SendAsync(ControlRequest request)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs);
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, Json) + "\n"), timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var line = await reader.ReadLineAsync(timeout.Token);
            return line is null ? NotRunning : JsonSerializer.Deserialize<ControlResponse>(line, Json) ?? NotRunning;
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException or UnauthorizedAccessException)
        {
            return NotRunning;
        }
    }
}
