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

/// <summary>NET-002 household control pipe (C013).</summary>
public static class NetworkControl
{
    /// <summary>The household control pipe name.</summary>
    public const string PipeName = "ReadyRoom.Network";
}
