using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenbeZo.Tunnel;

/// <summary>What one player needs to reach its room through the relay.</summary>
/// <param name="Ticket">The signed <see cref="RelayTicket"/>, as the web server handed it out.</param>
/// <param name="RoomKey">The room's 32-byte AES-256-GCM key; the relay never sees it.</param>
public sealed record TunnelSettings(IPEndPoint Relay, byte[] Ticket, byte[] RoomKey, uint LocalIp, Subnet Subnet);

/// <summary>
/// The player's side of <see cref="RelayServer"/>: registers with the ticket, seals each packet the
/// virtual adapter gives it for another member of the room (or the room's broadcast) and opens what
/// the relay forwards back to it.
/// </summary>
public sealed class TunnelClient : IDisposable
{
    /// <summary>Well inside the relay's <see cref="RelayServer.IdleTimeout"/>, so a quiet player stays a member.</summary>
    private static readonly TimeSpan RegisterInterval = TimeSpan.FromSeconds(10);

    /// <summary>Three registrations without an answer and the relay counts as lost.</summary>
    private static readonly TimeSpan AckLifetime = TimeSpan.FromSeconds(30);

    private readonly TunnelSettings _settings;
    private readonly IPacketDevice _device;
    private readonly ILogger _logger;
    private readonly Socket _socket;
    private readonly AesGcm _seal;
    private readonly byte[] _register;

    private readonly Lock _lock = new();
    private readonly Dictionary<uint, (long Sent, long Received)> _traffic = [];
    private long _lastAckTicks;

    public TunnelClient(TunnelSettings settings, IPacketDevice device, ILogger? logger = null)
    {
        _settings = settings;
        _device = device;
        _logger = logger ?? NullLogger.Instance;
        _seal = new AesGcm(settings.RoomKey, TunnelProtocol.TagLength);
        _register = [(byte)TunnelOp.Register, .. settings.Ticket];
        _socket = UdpSockets.Bind(new IPEndPoint(IPAddress.Any, 0));
    }

    /// <summary>True while the relay acknowledged a registration within the last 30 s.</summary>
    public bool IsConnected
    {
        get
        {
            var last = Interlocked.Read(ref _lastAckTicks);
            return last != 0 && DateTime.UtcNow.Ticks - last < AckLifetime.Ticks;
        }
    }

    /// <summary>Bytes sent to each destination and received from each source, by virtual IP.</summary>
    public IReadOnlyList<PeerTraffic> Traffic
    {
        get
        {
            lock (_lock)
                return _traffic.Select(t => new PeerTraffic(t.Key, t.Value.Sent, t.Value.Received)).ToList();
        }
    }

    /// <summary>Runs until <paramref name="ct"/> is cancelled, and then ends with <see cref="OperationCanceledException"/>.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        await Task.WhenAll(RegisterAsync(ct), SendAsync(ct), ReceiveAsync(ct));
        ct.ThrowIfCancellationRequested();
    }

    private async Task RegisterAsync(CancellationToken ct)
    {
        while (true)
        {
            try { await _socket.SendToAsync(_register, SocketFlags.None, _settings.Relay, ct); }
            catch (SocketException e) when (UdpSockets.IsTransient(e)) { }
            await Task.Delay(RegisterInterval, ct);
        }
    }

    /// <summary>Adapter to relay: one sealed Data datagram per packet for the room.</summary>
    private async Task SendAsync(CancellationToken ct)
    {
        while (true)
        {
            var packet = await _device.ReadPacketAsync(ct);
            if (packet is null || !Ipv4.TryGetAddresses(packet, out _, out var destination))
                continue;

            var subnet = _settings.Subnet;
            var forRoom = subnet.IsBroadcast(destination)
                || (subnet.ContainsHost(destination) && destination != _settings.LocalIp);
            if (!forRoom)
                continue;

            var datagram = new byte[TunnelProtocol.Overhead + packet.Length];
            datagram[0] = (byte)TunnelOp.Data;
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(1, 4), destination);
            var nonce = datagram.AsSpan(TunnelProtocol.HeaderLength, TunnelProtocol.NonceLength);
            RandomNumberGenerator.Fill(nonce);
            var body = TunnelProtocol.HeaderLength + TunnelProtocol.NonceLength;
            _seal.Encrypt(nonce, packet, datagram.AsSpan(body, packet.Length),
                datagram.AsSpan(body + packet.Length), datagram.AsSpan(0, TunnelProtocol.HeaderLength));

            try { await _socket.SendToAsync(datagram, SocketFlags.None, _settings.Relay, ct); }
            catch (SocketException e) when (UdpSockets.IsTransient(e)) { continue; }
            Count(destination, packet.Length, 0);
        }
    }

    /// <summary>Relay to adapter: acknowledgements, and packets for this address or the room's broadcast.</summary>
    private async Task ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            SocketReceiveFromResult result;
            try { result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct); }
            catch (SocketException e) when (UdpSockets.IsTransient(e)) { continue; }

            var datagram = buffer.AsSpan(0, result.ReceivedBytes);
            if (datagram.Length == 1 && datagram[0] == (byte)TunnelOp.RegisterAck)
            {
                Interlocked.Exchange(ref _lastAckTicks, DateTime.UtcNow.Ticks);
                continue;
            }
            if (!TunnelProtocol.TryReadDestination(datagram, out var destination)
                || (destination != _settings.LocalIp && !_settings.Subnet.IsBroadcast(destination)))
                continue;

            var body = TunnelProtocol.HeaderLength + TunnelProtocol.NonceLength;
            var length = datagram.Length - TunnelProtocol.Overhead;
            var packet = new byte[length];
            try
            {
                _seal.Decrypt(datagram.Slice(TunnelProtocol.HeaderLength, TunnelProtocol.NonceLength),
                    datagram.Slice(body, length), datagram.Slice(body + length), packet,
                    datagram[..TunnelProtocol.HeaderLength]);
            }
            catch (AuthenticationTagMismatchException)
            {
                // Not sealed with this room's key: dropped.
                _logger.LogDebug("Dropped a datagram that didn't open with the room key");
                continue;
            }

            if (!Ipv4.TryGetAddresses(packet, out var source, out _))
                continue;
            _device.WritePacket(packet);
            Count(source, 0, packet.Length);
        }
    }

    private void Count(uint virtualIp, long sent, long received)
    {
        lock (_lock)
        {
            var (s, r) = _traffic.GetValueOrDefault(virtualIp);
            _traffic[virtualIp] = (s + sent, r + received);
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
        _seal.Dispose();
    }
}
