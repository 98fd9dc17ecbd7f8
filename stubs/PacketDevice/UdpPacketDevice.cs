// Stand-in for the virtual network adapter (a driver, not rebuilt here). Each UDP datagram that
// reaches 127.0.0.1:<port> is one IP packet the game sent into the adapter; each packet the tunnel
// delivers goes out as one datagram to 127.0.0.1:<port + 1>. A script on this machine plays the
// game's side.
using System.Net;
using System.Net.Sockets;
using ZenbeZo.Tunnel;
using ZenbeZo.Tunnel.Control;

namespace ZenbeZo.Stubs.PacketDevice;

/// <summary>Creates a <see cref="UdpPacketDevice"/> on the same port for each room.</summary>
public sealed class UdpPacketDeviceFactory(int port) : IPacketDeviceFactory
{
    /// <summary>The port when the setting <c>Device:Port</c> is absent.</summary>
    public const int DefaultPort = 47000;

    public Task<IPacketDevice> CreateAsync(DeviceRequest request, CancellationToken ct) =>
        Task.FromResult<IPacketDevice>(new UdpPacketDevice(port));
}

/// <summary>An adapter whose two sides are UDP ports on the loopback address.</summary>
public sealed class UdpPacketDevice(int port) : IPacketDevice
{
    private readonly Socket _socket = UdpSockets.Bind(new IPEndPoint(IPAddress.Loopback, port));
    private readonly IPEndPoint _game = new(IPAddress.Loopback, port + 1);
    private readonly byte[] _buffer = new byte[65536];

    public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken ct)
    {
        try
        {
            var received = await _socket.ReceiveFromAsync(_buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
            return _buffer[..received.ReceivedBytes];
        }
        catch (SocketException e) when (UdpSockets.IsTransient(e))
        {
            // Nobody listened on the game's port for an earlier packet.
            return null;
        }
    }

    public void WritePacket(ReadOnlySpan<byte> packet)
    {
        try { _socket.SendTo(packet, SocketFlags.None, _game); }
        catch (SocketException e) when (UdpSockets.IsTransient(e)) { }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return default;
    }
}
