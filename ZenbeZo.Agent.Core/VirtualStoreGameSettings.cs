using Microsoft.Win32;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// The network service, plus the player's own VirtualStore copy of the game's key. A game that runs
/// virtualized reads its values from that copy first, so on Windows the settings the service writes
/// under HKLM are written there too, whenever the copy exists.
/// </summary>
public sealed class VirtualStoreGameSettings(NetworkServiceClient service, string dataDirectory) : INetworkTunnel
{
    private const string VirtualStoreKeyPath =
        @"Software\Classes\VirtualStore\MACHINE\SOFTWARE\WOW6432Node\Red Storm Entertainment\Rogue Spear";

    public Task<ControlResponse> StatusAsync() => service.StatusAsync();

    public Task<ControlResponse> StartAsync(StartTunnelRequest request) => service.StartAsync(request);

    public Task<ControlResponse> StopAsync(Guid roomId) => service.StopAsync(roomId);

    public async Task<ControlResponse> ApplyGameSettingsAsync(GameLaunchSettings settings)
    {
        var response = await service.ApplyGameSettingsAsync(settings);
        // The copy is left alone when it doesn't exist: the writer doesn't create it.
        if (response.Ok && OperatingSystem.IsWindows())
            VirtualStore().Apply(settings);
        return response;
    }

    public async Task<ControlResponse> RestoreGameSettingsAsync()
    {
        var response = await service.RestoreGameSettingsAsync();
        if (OperatingSystem.IsWindows())
            VirtualStore().Restore();
        return response;
    }

    /// <summary>Its own backup, beside the agent's other data, so the copy is restored value for value.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private GameSettingsWriter VirtualStore() =>
        new(Path.Combine(dataDirectory, "VirtualStore"), VirtualStoreKeyPath, Registry.CurrentUser);
}
