/*
 * Exercises the tunnel relay over loopback UDP in three tests. The first starts a relay with a
 * signing secret and joins three tunnel clients: two with properly signed tickets and one whose
 * ticket is signed with another key. It checks that unicast and broadcast packets pass between the
 * two genuine members, that their traffic counts add up, and that the third member is kept out.
 * The second test checks ticket verification on its own. The third speaks the raw datagram
 * protocol under a hand-driven clock to test per-member byte budgets and idle eviction. Each async
 * test stops the relay and clients by cancelling one token source, then awaits their tasks.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ZenbeZo.Tunnel;

namespace ZenbeZo.Tests;

public class TunnelTests
{
    static readonly Subnet Room = Subnet.Parse("10.77.1.0/24");
    /// <summary>
    /// Bounds every wait, so a failure ends the test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Packets_cross_the_relay_between_members_of_a_room_only()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        // All three clients share this key, including the forged one, so its refusal can only come
        // from the ticket's signature.
        var key = RandomNumberGenerator.GetBytes(32);
        var roomId = Guid.NewGuid();
        using var stop = new CancellationTokenSource();
        // Port 0 lets the OS choose a free port; clients reach the relay through
        // relay.LocalEndPoint.
        using var relay = new RelayServer(new IPEndPoint(IPAddress.Loopback, 0), secret);
        var relayRun = relay.RunAsync(stop.Token);

        (TunnelClient client, ChannelDevice device, Task run) Join(string ip, byte[] signedWith)
        {
            // Every member gets the same room id and a fresh member id, and its ticket expires an
            // hour from now.
            var ticket = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse(ip), Room, DateTimeOffset.UtcNow.AddHours(1));
            var device = new ChannelDevice();
            var client = new TunnelClient(new TunnelSettings(relay.LocalEndPoint, ticket.Sign(signedWith), key, Ipv4.Parse(ip), Room), device);
            return (client, device, client.RunAsync(stop.Token));
        }

        var a = Join("10.77.1.2", secret);
        var b = Join("10.77.1.3", secret);
        var forged = Join("10.77.1.4", RandomNumberGenerator.GetBytes(32));
        // Only A and B are awaited, because the forged client is expected never to connect.
        Assert.True(await Wait.UntilAsync(() => a.client.IsConnected && b.client.IsConnected, Patience));

        var unicast = ChannelDevice.Packet("10.77.1.2", "10.77.1.3", "hello");
        await a.device.FromGame.Writer.WriteAsync(unicast);
        Assert.Equal(unicast, await b.device.NextAsync(Patience));

        var broadcast = ChannelDevice.Packet("10.77.1.2", "10.77.1.255", "anyone");
        await a.device.FromGame.Writer.WriteAsync(broadcast);
        Assert.Equal(broadcast, await b.device.NextAsync(Patience));

        // A packet is counted just after it is handed on, so the counts may trail it a little.
        Assert.True(await Wait.UntilAsync(() =>
            a.client.Traffic.Contains(new PeerTraffic(Ipv4.Parse("10.77.1.3"), unicast.Length, 0))
            && b.client.Traffic.Contains(new PeerTraffic(Ipv4.Parse("10.77.1.2"), 0, unicast.Length + broadcast.Length)), Patience));

        // The forged member is never acknowledged, and what it sends doesn't reach B: the next
        // packet B gets is A's.
        await forged.device.FromGame.Writer.WriteAsync(ChannelDevice.Packet("10.77.1.4", "10.77.1.3", "intruder"));
        // Gives the intruder's packet time to reach the relay before the marker. Had it been
        // relayed, B would read it first and the next assertion would fail.
        await Task.Delay(300);
        var marker = ChannelDevice.Packet("10.77.1.2", "10.77.1.3", "marker");
        await a.device.FromGame.Writer.WriteAsync(marker);
        Assert.Equal(marker, await b.device.NextAsync(Patience));
        Assert.False(forged.client.IsConnected);
        Assert.Equal(2, relay.MemberCount);

        await stop.CancelAsync();
        foreach (var member in new[] { a, b, forged })
        {
            // Each client's run task must end through cancellation rather than finish or fault.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => member.run);
            member.client.Dispose();
        }
        await relayRun;
    }

    [Fact]
    public void Relay_tickets_that_are_forged_expired_or_outside_their_subnet_are_refused()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var now = DateTimeOffset.UtcNow;
        var ticket = new RelayTicket(Guid.NewGuid(), Guid.NewGuid(), Ipv4.Parse("10.77.1.2"), Room, now.AddHours(1));

        // Verify returns the ticket with its expiry cut to whole Unix seconds, so the expected
        // value is truncated the same way.
        Assert.Equal(ticket with { ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(ticket.ExpiresAt.ToUnixTimeSeconds()) },
            RelayTicket.Verify(ticket.Sign(secret), secret, now));
        Assert.Null(RelayTicket.Verify(ticket.Sign(RandomNumberGenerator.GetBytes(32)), secret, now));
        // Two hours on, the one-hour ticket has expired.
        Assert.Null(RelayTicket.Verify(ticket.Sign(secret), secret, now.AddHours(2)));
        Assert.Null(RelayTicket.Verify((ticket with { VirtualIp = Ipv4.Parse("10.77.2.2") }).Sign(secret), secret, now));
        // The subnet's broadcast address is refused as a member address even though it lies inside
        // the room.
        Assert.Null(RelayTicket.Verify((ticket with { VirtualIp = Room.Broadcast }).Sign(secret), secret, now));
    }

    /// <summary>A clock that moves only when the test says so.</summary>
    sealed class ManualClock(DateTimeOffset start) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = start;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task The_relay_drops_what_exceeds_a_members_budget_and_members_that_fall_silent()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var clock = new ManualClock(DateTimeOffset.UtcNow);
        var roomId = Guid.NewGuid();
        using var stop = new CancellationTokenSource();
        // The relay reads time from this clock, so budget refills and idle timeouts advance only
        // when the test moves Now.
        using var relay = new RelayServer(new IPEndPoint(IPAddress.Loopback, 0), secret, clock);
        var relayRun = relay.RunAsync(stop.Token);

        async Task<UdpClient> RegisterAsync(string ip)
        {
            var member = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var ticket = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse(ip), Room, clock.Now.AddHours(1)).Sign(secret);
            // A registration is the Register op byte followed by the signed ticket, and the relay
            // answers with the single RegisterAck byte.
            byte[] register = [(byte)TunnelOp.Register, .. ticket];
            await member.SendAsync(register, relay.LocalEndPoint);
            Assert.Equal(new[] { (byte)TunnelOp.RegisterAck }, (await member.ReceiveAsync().WaitAsync(Patience)).Buffer);
            return member;
        }
        using var a = await RegisterAsync("10.77.1.2");
        using var b = await RegisterAsync("10.77.1.3");

        // Sealed Data datagrams as far as the relay can tell; the last byte tells them apart.
        byte[] Datagram(int length, byte mark)
        {
            var datagram = new byte[length];
            datagram[0] = (byte)TunnelOp.Data;
            // Bytes 1 to 4 carry B's virtual address in big-endian order.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(1), Ipv4.Parse("10.77.1.3"));
            datagram[^1] = mark;
            return datagram;
        }

        // The clock stands still, so nothing refills the 1 MiB burst: 17 datagrams of 60 kB fit. They
        // go one at a time, so no socket buffer overflows on the way.
        var received = 0;
        var arrived = new SemaphoreSlim(0);
        var marker = new TaskCompletionSource();
        var reading = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var result = await b.ReceiveAsync(stop.Token);
                // Mark 1 identifies the post-refill datagram. Every other arrival is counted and
                // signalled.
                if (result.Buffer[^1] == 1) marker.TrySetResult();
                else { Interlocked.Increment(ref received); arrived.Release(); }
            }
        });
        for (var i = 0; i < 20; i++)
        {
            await a.SendAsync(Datagram(60_000, 0), relay.LocalEndPoint);
            // 17 × 60,000 = 1,020,000 bytes fits within 1 MiB (1,048,576), while an 18th datagram
            // would exceed it. The last three sends therefore wait only 200 ms, for datagrams that
            // should never arrive.
            await arrived.WaitAsync(i < 17 ? Patience : TimeSpan.FromMilliseconds(200));
        }
        Assert.Equal(17, received);

        // A second later the budget has refilled.
        clock.Now += TimeSpan.FromSeconds(2);
        // A small datagram, marked 1, shows that traffic flows again after the clock moves
        // forward.
        await a.SendAsync(Datagram(100, 1), relay.LocalEndPoint);
        await marker.Task.WaitAsync(Patience);

        // B says nothing for longer than the idle timeout while A keeps registering: B is dropped.
        Assert.Equal(2, relay.MemberCount);
        clock.Now += RelayServer.IdleTimeout + TimeSpan.FromSeconds(1);
        // A registers again with a ticket dated by the advanced clock, so A stays active while B
        // has sent nothing since it registered.
        var ticketA = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse("10.77.1.2"), Room, clock.Now.AddHours(1)).Sign(secret);
        byte[] again = [(byte)TunnelOp.Register, .. ticketA];
        await a.SendAsync(again, relay.LocalEndPoint);
        // Waiting for the acknowledgement makes sure the relay has handled the registration before
        // the member count is polled.
        await a.ReceiveAsync().WaitAsync(Patience);
        Assert.True(await Wait.UntilAsync(() => relay.MemberCount == 1, Patience));

        await stop.CancelAsync();
        await relayRun;
        // The reader ends with the stop, whether or not its last receive saw the cancellation.
        try { await reading; } catch (OperationCanceledException) { }
    }
}
