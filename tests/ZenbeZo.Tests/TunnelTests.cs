using System.Net;
using System.Security.Cryptography;
using ZenbeZo.Tunnel;

namespace ZenbeZo.Tests;

public class TunnelTests
{
    static readonly Subnet Room = Subnet.Parse("10.77.1.0/24");
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Packets_cross_the_relay_between_members_of_a_room_only()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var key = RandomNumberGenerator.GetBytes(32);
        var roomId = Guid.NewGuid();
        using var stop = new CancellationTokenSource();
        using var relay = new RelayServer(new IPEndPoint(IPAddress.Loopback, 0), secret);
        var relayRun = relay.RunAsync(stop.Token);

        (TunnelClient client, ChannelDevice device, Task run) Join(string ip, byte[] signedWith)
        {
            var ticket = new RelayTicket(roomId, Guid.NewGuid(), Ipv4.Parse(ip), Room, DateTimeOffset.UtcNow.AddHours(1));
            var device = new ChannelDevice();
            var client = new TunnelClient(new TunnelSettings(relay.LocalEndPoint, ticket.Sign(signedWith), key, Ipv4.Parse(ip), Room), device);
            return (client, device, client.RunAsync(stop.Token));
        }

        var a = Join("10.77.1.2", secret);
        var b = Join("10.77.1.3", secret);
        var forged = Join("10.77.1.4", RandomNumberGenerator.GetBytes(32));
        Assert.True(await Wait.UntilAsync(() => a.client.IsConnected && b.client.IsConnected, Patience));

        var unicast = ChannelDevice.Packet("10.77.1.2", "10.77.1.3", "hello");
        await a.device.FromGame.Writer.WriteAsync(unicast);
        Assert.Equal(unicast, await b.device.NextAsync(Patience));

        var broadcast = ChannelDevice.Packet("10.77.1.2", "10.77.1.255", "anyone");
        await a.device.FromGame.Writer.WriteAsync(broadcast);
        Assert.Equal(broadcast, await b.device.NextAsync(Patience));

        Assert.Contains(new PeerTraffic(Ipv4.Parse("10.77.1.3"), unicast.Length, 0), a.client.Traffic);
        Assert.Contains(new PeerTraffic(Ipv4.Parse("10.77.1.2"), 0, unicast.Length + broadcast.Length), b.client.Traffic);

        // The forged member is never acknowledged, and what it sends doesn't reach B: the next
        // packet B gets is A's.
        await forged.device.FromGame.Writer.WriteAsync(ChannelDevice.Packet("10.77.1.4", "10.77.1.3", "intruder"));
        await Task.Delay(300);
        var marker = ChannelDevice.Packet("10.77.1.2", "10.77.1.3", "marker");
        await a.device.FromGame.Writer.WriteAsync(marker);
        Assert.Equal(marker, await b.device.NextAsync(Patience));
        Assert.False(forged.client.IsConnected);
        Assert.Equal(2, relay.MemberCount);

        await stop.CancelAsync();
        foreach (var member in new[] { a, b, forged })
        {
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

        Assert.Equal(ticket with { ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(ticket.ExpiresAt.ToUnixTimeSeconds()) },
            RelayTicket.Verify(ticket.Sign(secret), secret, now));
        Assert.Null(RelayTicket.Verify(ticket.Sign(RandomNumberGenerator.GetBytes(32)), secret, now));
        Assert.Null(RelayTicket.Verify(ticket.Sign(secret), secret, now.AddHours(2)));
        Assert.Null(RelayTicket.Verify((ticket with { VirtualIp = Ipv4.Parse("10.77.2.2") }).Sign(secret), secret, now));
        Assert.Null(RelayTicket.Verify((ticket with { VirtualIp = Room.Broadcast }).Sign(secret), secret, now));
    }
}
