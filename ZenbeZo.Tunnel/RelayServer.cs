using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenbeZo.Tunnel;

/// <summary>
/// The cloud side. Brokers traffic between players that can't connect directly (both behind NAT),
/// so it isn't a P2P mesh — this server stays the authority over each room.
///
/// Each room is an isolated virtual network (<see cref="Subnet"/>). Unregistered clients get no service.
/// Each one proves who it is by presenting a ticket signed by the web server
/// (<see cref="RelayTicket"/>); the ticket names the room and virtual IP it's allowed to use.
/// </summary>
public sealed class RelayServer : IDisposable
{
    private static readonly byte[] _registerAck = [(byte)TunnelOp.RegisterAck];

    private readonly Socket _socket;
    private readonly byte[] _secret;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;

    // Every access to this goes through the lock — it's tiny and contention is irrelevant here.
    private readonly Lock _lock = new();
    private readonly Dictionary<IPEndPoint, Member> _byEndpoint = [];
    private readonly Dictionary<Guid, Dictionary<uint, Member>> _rooms = [];

    private long _rejectedRegistrations;

    /// <summary>
    /// A member of a room that doesn't say anything for this long is considered gone.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Per-member send budget. Tokens refill at the rate and the burst allowance absorbs spikes;
    /// anything that doesn't fit is dropped at this hop, i.e. enforced traffic control rather than
    /// a queue that would show up as extra RTT.
    /// </summary>
    private const double BytesPerSecond = 4_194_304d / 8;
    private const double BurstBytes = BytesPerSecond * 2;

    public RelayServer(IPEndPoint bind, byte[] secret, TimeProvider? clock = null, ILogger? logger = null)
    {
        if (secret.Length < 32)
            throw new ArgumentException("The relay secret must be at least 32 bytes.", nameof(secret));

        _secret = secret;
        _clock = clock ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;
        _socket = UdpSockets.Bind(bind);
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;

    public int MemberCount
    {
        get { lock (_lock) return _byEndpoint.Count; }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        var nextCleanup = _clock.GetUtcNow() + TimeSpan.FromSeconds(10);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException ex) when (UdpSockets.IsTransient(ex)) { continue; }

            if (result.ReceivedBytes == 0)
                continue; // an empty datagram carries no opcode

            var from = (IPEndPoint)result.RemoteEndPoint;
            var datagram = buffer.AsMemory(0, result.ReceivedBytes);

            try
            {
                switch (datagram.Span[0])
                {
                    case (byte)TunnelOp.Register:
                        await HandleRegisterAsync(from, datagram[1..], ct);
                        break;
                    case (byte)TunnelOp.Data:
                        await HandleDataAsync(from, datagram, ct);
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Shutting down — not a datagram error, and nothing to do about it.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error handling a datagram from {Endpoint}", from);
            }

            if (_clock.GetUtcNow() >= nextCleanup)
            {
                RemoveIdle();

                var rejected = Interlocked.Exchange(ref _rejectedRegistrations, 0);
                if (rejected > 0)
                    _logger.LogWarning(
                        "Rejected {Count} registrations with invalid or expired tickets in the last 10s " +
                        "(check Relay:Secret matches the web server if players can't connect)", rejected);

                nextCleanup = _clock.GetUtcNow() + TimeSpan.FromSeconds(10);
            }
        }
    }

    private async Task HandleRegisterAsync(IPEndPoint from, ReadOnlyMemory<byte> ticketBytes, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();

        var ticket = RelayTicket.Verify(ticketBytes.Span, _secret, now);
        if (ticket is null)
        {
            // Expected under attack (garbage/forged tickets) and while a game launch catches up
            // (a player racing its own ticket refresh) — the counter is logged, not every datagram.
            Interlocked.Increment(ref _rejectedRegistrations);
            return;
        }

        lock (_lock)
        {
            if (_byEndpoint.TryGetValue(from, out var existing))
            {
                if (existing.Ticket.RoomId == ticket.RoomId && existing.Ticket.VirtualIp == ticket.VirtualIp)
                {
                    existing.Ticket = ticket;
                    existing.LastSeen = now;
                }
                else
                {
                    // The datagram source can move between members (port reuse), so anything not
                    // exactly this member gets replaced — taking over an owned virtual IP included.
                    Remove(existing);
                }
            }

            if (!_byEndpoint.ContainsKey(from))
            {
                var room = _rooms.TryGetValue(ticket.RoomId, out var existingRoom) ? existingRoom : (_rooms[ticket.RoomId] = []);
                if (room.TryGetValue(ticket.VirtualIp, out var ownedIp))
                    Remove(ownedIp);

                var member = new Member(ticket, from, now);
                _byEndpoint[from] = member;
                _rooms[ticket.RoomId] = room; // re-add: Remove() may have dropped a now-empty room
                room[ticket.VirtualIp] = member;

                _logger.LogInformation("Registered {VirtualIp} in room {RoomId} from {Endpoint}",
                    Ipv4.ToAddress(ticket.VirtualIp), ticket.RoomId, from);
            }
        }

        await _socket.SendToAsync(_registerAck, SocketFlags.None, from, ct);
    }

    private async Task HandleDataAsync(IPEndPoint from, ReadOnlyMemory<byte> datagram, CancellationToken ct)
    {
        if (!TunnelProtocol.TryReadDestination(datagram.Span, out uint destination))
            return;

        List<IPEndPoint> targets;
        lock (_lock)
        {
            if (!_byEndpoint.TryGetValue(from, out var sender))
                return; // strangers get nothing

            var now = _clock.GetUtcNow();
            sender.LastSeen = now;

            // Registered ⇒ the room still exists in _rooms: a room is removed only once its last
            // member has been removed.
            var room = _rooms[sender.Ticket.RoomId];

            if (sender.Ticket.RoomSubnet.IsBroadcast(destination))
            {
                targets = room.Values.Where(m => m != sender).Select(m => m.Endpoint).ToList();
            }
            else
            {
                // Only the member that actually owns that virtual IP in this room — nothing outside
                // the sender's own room is reachable.
                if (room.TryGetValue(destination, out var peer) && peer != sender)
                    targets = [peer.Endpoint];
                else
                    return;
            }

            // Charge the sender for every copy it fans out into, in one go — either all recipients
            // get the packet or none do.
            if (!TryConsume(sender, datagram.Length * targets.Count, now))
                return;
        }

        foreach (var target in targets)
            await _socket.SendToAsync(datagram, SocketFlags.None, target, ct);
    }

    // Fixed-rate (token bucket) refill — the throttle is a fixed cap; whatever exceeds the
    // allowance is dropped rather than queued.
    private static bool TryConsume(Member member, int bytes, DateTimeOffset now)
    {
        double elapsed = (now - member.LastRefill).TotalSeconds;
        member.Tokens = Math.Min(BurstBytes, member.Tokens + elapsed * BytesPerSecond);
        member.LastRefill = now;

        if (member.Tokens < bytes)
            return false;

        member.Tokens -= bytes;
        return true;
    }

    /// <summary>Drops anyone who went quiet or whose ticket expired (the client's cue to re-register with a fresh one).</summary>
    private void RemoveIdle()
    {
        var now = _clock.GetUtcNow();
        lock (_lock)
        {
            foreach (var member in _byEndpoint.Values.Where(m => now - m.LastSeen > IdleTimeout || m.Ticket.ExpiresAt <= now).ToList())
                Remove(member);
        }
    }

    private void Remove(Member member)
    {
        _byEndpoint.Remove(member.Endpoint);
        if (_rooms.TryGetValue(member.Ticket.RoomId, out var room))
        {
            if (room.TryGetValue(member.Ticket.VirtualIp, out var current) && current == member)
                room.Remove(member.Ticket.VirtualIp);

            if (room.Count == 0)
                _rooms.Remove(member.Ticket.RoomId);
        }
    }

    public void Dispose() => _socket.Dispose();

    private sealed class Member(RelayTicket ticket, IPEndPoint endpoint, DateTimeOffset now)
    {
        public RelayTicket Ticket { get; set; } = ticket;
        public IPEndPoint Endpoint { get; } = endpoint;
        public DateTimeOffset LastSeen { get; set; } = now;
        public double Tokens { get; set; } = BurstBytes;
        public DateTimeOffset LastRefill { get; set; } = now;
    }
}
