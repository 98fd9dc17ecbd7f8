/*
 * Immutable control-message records: a request pairs a Type string with optional Start, RoomId and
 * GameSettings payloads that default to null, and StartTunnelRequest bundles the tunnel start
 * parameters.
 */
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Tunnel.Control;

public sealed record ControlRequest(string Type, StartTunnelRequest? Start = null, Guid? RoomId = null,
    GameLaunchSettings? GameSettings = null)
{
    /// <summary>
    /// Known Type values; the record itself does not enforce that Type is one of them.
    /// </summary>
    public const string StartType = "start";
    public const string StopType = "stop";
    public const string StatusType = "status";
    public const string ApplyGameSettingsType = "applyGameSettings";
    public const string RestoreGameSettingsType = "restoreGameSettings";
}

public sealed record StartTunnelRequest(Guid RoomId, string LocalVirtualIp, string NetworkCidr,
    string RelayEndpoint, string RelayTicket, string? RoomKey, string GameExecutable);
