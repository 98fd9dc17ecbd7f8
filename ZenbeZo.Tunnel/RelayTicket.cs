using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenbeZo.Tunnel;

/// <summary>
/// An authorization to relay traffic: names the room, the virtual IP, and an expiry, and is
/// authenticated by the web server with a key shared between the two tiers (<c>Relay:Secret</c>
/// on both).
///
/// Without this anyone could claim an empty room or somebody else's virtual IP in somebody
/// else's room — the fail-shut line the design draws: without a ticket, traffic = zero.
/// </summary>
public sealed record RelayTicket(Guid RoomId, Guid UserId, uint VirtualIp, Subnet RoomSubnet, DateTimeOffset ExpiresAt)
{
    /// <summary>Lifetime set when the web server mints tickets, not by the server here — kept in one place.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(6);

    private const byte Version = 1;

    // version(1) + roomId(16) + userId(16) + virtualIp(4) + subnet network(4) + prefix(1) + expiry(8)
    private const int PayloadLength = 50;
    private const int MacLength = 32;

    public const int EncodedLength = PayloadLength + MacLength;

    /// <returns>The whole ticket, ready to put in a <see cref="TunnelOp.Register"/> datagram.</returns>
    public byte[] Sign(ReadOnlySpan<byte> secret)
    {
        var bytes = new byte[EncodedLength];
        bytes[0] = Version;
        RoomId.TryWriteBytes(bytes.AsSpan(1, 16));
        UserId.TryWriteBytes(bytes.AsSpan(17, 16));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(33, 4), VirtualIp);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(37, 4), RoomSubnet.Network);
        bytes[41] = (byte)RoomSubnet.PrefixLength;
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(42, 8), ExpiresAt.ToUnixTimeSeconds());

        HMACSHA256.HashData(secret, bytes.AsSpan(..PayloadLength), bytes.AsSpan(PayloadLength));

        return bytes;
    }

    /// <summary>Null if it's malformed, forged, or expired — the caller can't usefully tell those apart, and shouldn't want to.</summary>
    public static RelayTicket? Verify(ReadOnlySpan<byte> encoded, ReadOnlySpan<byte> secret, DateTimeOffset now)
    {
        if (encoded.Length != EncodedLength || encoded[0] != Version)
            return null;

        Span<byte> expected = stackalloc byte[MacLength];
        HMACSHA256.HashData(secret, encoded[..PayloadLength], expected);
        if (!CryptographicOperations.FixedTimeEquals(expected, encoded[PayloadLength..]))
            return null;

        // Only room sizes from /16 to /30 are accepted.
        byte prefix = encoded[1 + 16 + 16 + 4 + 4];
        if (prefix is < 16 or > 30)
            return null;

        var roomSubnet = new Subnet(BinaryPrimitives.ReadUInt32BigEndian(encoded[(1 + 16 + 16 + 4)..]), prefix);
        var ticket = new RelayTicket(
            new Guid(encoded.Slice(1, 16)),
            new Guid(encoded.Slice(17, 16)),
            BinaryPrimitives.ReadUInt32BigEndian(encoded.Slice(33, 4)),
            roomSubnet,
            DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(encoded[(1 + 16 + 16 + 4 + 4 + 1)..])));

        return ticket.ExpiresAt > now && roomSubnet.ContainsHost(ticket.VirtualIp) ? ticket : null;
    }
}
