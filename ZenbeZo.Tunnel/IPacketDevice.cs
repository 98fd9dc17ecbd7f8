namespace ZenbeZo.Tunnel;

/// <summary>IP packets in, IP packets out.</summary>
public interface IPacketDevice : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no packet is produced; the caller decides how to treat that.
    /// </summary>
    ValueTask<byte[]?> ReadPacketAsync(CancellationToken ct);

    void WritePacket(ReadOnlySpan<byte> packet);
}
