/*
 * Command records for joining a room's virtual network through a relay and for launching a game as
 * host or joiner.
 */
namespace ZenbeZo.Contracts.Agent;

public sealed record VirtualPeer(Guid UserId, string Callsign, string VirtualIp);

public sealed record JoinNetworkCommand(
    Guid RoomId,
    string LocalVirtualIp,
    string NetworkCidr,
    string RelayEndpoint,
    string RelayTicket,
    string RoomKey,
    IReadOnlyList<VirtualPeer> Peers);

/// <summary>
/// MapIds is a list, so one hosted session can name several maps.
/// </summary>
public sealed record LaunchHostCommand(
    Guid RoomId,
    GameEdition Edition,
    string ModeId,
    string SessionName,
    IReadOnlyList<string> MapIds,
    int MaxPlayers,
    string PlayerName);

public sealed record LaunchJoinCommand(
    Guid RoomId,
    GameEdition Edition,
    string HostVirtualIp,
    string PlayerName);
