namespace ZenbeZo.Tunnel.Control;

/// <summary>
/// State reported back over the control pipe.
/// </summary>
public sealed record TunnelStatus(
    Guid? RoomId,
    string? LocalVirtualIp,
    bool RelayConnected,
    IReadOnlyList<PeerTraffic> Peers,
    string ServiceVersion,
    string? Error,
    bool GameSettingsAvailable = false);
