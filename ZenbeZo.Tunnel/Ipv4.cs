using System.Buffers.Binary;
using System.Net;

namespace ZenbeZo.Tunnel;

public static class Ipv4
{
    /// <summary>Minimal IPv4 header, what we need for routing decisions.</summary>
    public const int MinHeaderLength = 20;

    public const uint LimitedBroadcast = 0xFFFF_FFFF;

    /// <summary>Reads the source and destination of an IPv4 packet without copying it. False if it's not an IPv4 packet.</summary>
    public static bool TryGetAddresses(ReadOnlySpan<byte> packet, out uint source, out uint destination)
    {
        source = destination = 0;
        if (packet.Length < MinHeaderLength || packet[0] >> 4 != 4)
            return false;

        source = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(12, 4));
        destination = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(16, 4));
        return true;
    }

    public static uint ToUInt32(IPAddress address)
    {
        Span<byte> bytes = stackalloc byte[4];
        if (!address.TryWriteBytes(bytes, out int written) || written != 4)
            throw new ArgumentException("Not an IPv4 address.", nameof(address));

        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    public static uint Parse(string address) => ToUInt32(IPAddress.Parse(address));

    public static IPAddress ToAddress(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return new IPAddress(bytes);
    }
}
