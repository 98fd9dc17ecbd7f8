namespace ZenbeZo.Tunnel;

/// <summary>
/// Bytes of IP packets sent to and received from one virtual IP of the room.
/// </summary>
public sealed record PeerTraffic(uint VirtualIp, long BytesSent, long BytesReceived);
