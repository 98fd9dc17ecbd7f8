using System.Net;
using System.Net.Sockets;

namespace ZenbeZo.Tunnel;

/// <summary>The UDP sockets both sides of the relay use.</summary>
public static class UdpSockets
{
    /// <summary>SIO_UDP_CONNRESET: whether an ICMP "port unreachable" surfaces as an error on the next receive.</summary>
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    /// <summary>
    /// A UDP socket bound to <paramref name="endpoint"/>. On Windows a datagram to a member that went
    /// away would otherwise make the next receive fail, so that report is switched off.
    /// </summary>
    public static Socket Bind(IPEndPoint endpoint)
    {
        var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (OperatingSystem.IsWindows())
            socket.IOControl(SioUdpConnReset, [0, 0, 0, 0], null);
        socket.Bind(endpoint);
        return socket;
    }

    /// <summary>Errors about one datagram or one peer, after which receiving goes on.</summary>
    public static bool IsTransient(SocketException e) => e.SocketErrorCode is
        SocketError.ConnectionReset or SocketError.ConnectionRefused or SocketError.MessageSize
        or SocketError.HostUnreachable or SocketError.NetworkUnreachable or SocketError.NoBufferSpaceAvailable;
}
