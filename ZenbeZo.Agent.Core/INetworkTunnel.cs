using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Agent.Core;

/// <summary>The network service as the agent uses it: the room network and the game's settings.</summary>
public interface INetworkTunnel
{
    Task<ControlResponse> StatusAsync();
    Task<ControlResponse> StartAsync(StartTunnelRequest request);
    Task<ControlResponse> StopAsync(Guid roomId);
    Task<ControlResponse> ApplyGameSettingsAsync(GameLaunchSettings settings);
    Task<ControlResponse> RestoreGameSettingsAsync();
}
