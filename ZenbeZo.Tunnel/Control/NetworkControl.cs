using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Tunnel.Control;

/// <summary>
/// Apply returns an error text, or null on success; Restore undoes the applied settings.
/// </summary>
public interface IGameSettingsStore
{
    bool CanWrite();
    string? Apply(GameLaunchSettings settings);
    void Restore();
}

/// <summary>The network service's control pipe.</summary>
public static class NetworkControl
{
    /// <summary>The control pipe's name.</summary>
    public const string PipeName = "ReadyRoom.Network";
}
