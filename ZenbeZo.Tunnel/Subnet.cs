using System.Buffers.Binary;
using System.Net;

namespace ZenbeZo.Tunnel;

/// <summary>
/// One room = one virtual network. Its broadcast address is what lets games find each other
/// inside the room as if they were on a LAN.
/// </summary>
public readonly record struct Subnet(uint Network, int PrefixLength)
{
    public uint Mask => PrefixLength == 0 ? 0 : uint.MaxValue << (32 - PrefixLength);
    public uint Broadcast => Network | ~Mask;

    public bool Contains(uint address) => (address & Mask) == Network;

    /// <summary>Like <see cref="Contains"/> but excluding the network and the broadcast address — those can't be assigned.</summary>
    public bool ContainsHost(uint address) => Contains(address) && address != Network && address != Broadcast;

    public bool IsBroadcast(uint address) => address == Broadcast || address == Ipv4.LimitedBroadcast;

    public static Subnet Parse(string cidr)
    {
        var n = IPNetwork.Parse(cidr);
        return new Subnet(Ipv4.ToUInt32(n.BaseAddress), n.PrefixLength);
    }

    public override string ToString() => $"{Ipv4.ToAddress(Network)}/{PrefixLength}";
}
