using System.Buffers.Binary;

namespace ZenbeZo.Tunnel;

/// <summary>The first byte of every datagram between a player and the relay.</summary>
public enum TunnelOp : byte
{
    /// <summary>Player to relay: <c>[Register][ticket]</c>.</summary>
    Register = 1,
    /// <summary>Relay to player: the ticket was accepted.</summary>
    RegisterAck = 2,
    /// <summary>Either way: <c>[Data][destination][nonce][ciphertext][tag]</c>.</summary>
    Data = 3,
}

/// <summary>
/// The Data datagram: the destination virtual IP in the clear, so the relay can forward it, and
/// the packet itself sealed with the room key (AES-256-GCM), which the relay never holds.
/// </summary>
public static class TunnelProtocol
{
    /// <summary>Opcode and destination, also the associated data of the seal.</summary>
    public const int HeaderLength = 1 + 4;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    public const int Overhead = HeaderLength + NonceLength + TagLength;

    /// <summary>False for anything that isn't a whole Data datagram.</summary>
    public static bool TryReadDestination(ReadOnlySpan<byte> datagram, out uint destination)
    {
        destination = 0;
        if (datagram.Length < Overhead || datagram[0] != (byte)TunnelOp.Data)
            return false;

        destination = BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(1, 4));
        return true;
    }
}
