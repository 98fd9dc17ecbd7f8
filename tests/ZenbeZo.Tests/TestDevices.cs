using System.Buffers.Binary;
using System.Threading.Channels;
using ZenbeZo.Tunnel;
using ZenbeZo.Tunnel.Control;

namespace ZenbeZo.Tests;

/// <summary>An in-test virtual adapter: the test puts in what the game sends and reads what the tunnel delivers.</summary>
sealed class ChannelDevice : IPacketDevice
{
    public Channel<byte[]> FromGame { get; } = Channel.CreateUnbounded<byte[]>();
    public Channel<byte[]> ToGame { get; } = Channel.CreateUnbounded<byte[]>();

    public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken ct) => await FromGame.Reader.ReadAsync(ct);

    public void WritePacket(ReadOnlySpan<byte> packet) => ToGame.Writer.TryWrite(packet.ToArray());

    public bool Disposed { get; private set; }

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return default;
    }

    /// <summary>The next packet delivered to the game, or null when none comes within the time.</summary>
    public async Task<byte[]?> NextAsync(TimeSpan within)
    {
        using var timeout = new CancellationTokenSource(within);
        try { return await ToGame.Reader.ReadAsync(timeout.Token); }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>A minimal IPv4 packet from one virtual IP to another.</summary>
    public static byte[] Packet(string source, string destination, string payload)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(payload);
        var packet = new byte[Ipv4.MinHeaderLength + body.Length];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[9] = 17;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), Ipv4.Parse(source));
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16), Ipv4.Parse(destination));
        body.CopyTo(packet, Ipv4.MinHeaderLength);
        return packet;
    }
}

sealed class ChannelDeviceFactory : IPacketDeviceFactory
{
    public ChannelDevice? Last { get; private set; }

    public Task<IPacketDevice> CreateAsync(DeviceRequest request, CancellationToken ct) =>
        Task.FromResult<IPacketDevice>(Last = new ChannelDevice());
}

static class Wait
{
    /// <summary>Polls until the condition holds; false when it doesn't within the time.</summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (DateTime.UtcNow < deadline)
        {
            if (await condition()) return true;
            await Task.Delay(50);
        }
        return await condition();
    }

    public static Task<bool> UntilAsync(Func<bool> condition, TimeSpan within) =>
        UntilAsync(() => Task.FromResult(condition()), within);
}
