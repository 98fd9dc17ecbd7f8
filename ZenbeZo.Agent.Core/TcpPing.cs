using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// TCP-connect latency probe. Measures the time to complete a TCP handshake
/// (SYN → SYN-ACK) against <paramref name="host"/>:<paramref name="port"/>
/// and returns the elapsed milliseconds — equivalent to a single ICMP-style
/// RTT but doesn't require raw-socket / root privilege on Linux or the
/// Npcap driver on Windows.
/// </summary>
public static class TcpPing
{
    /// <summary>
    /// Resolve + connect. Returns the elapsed time in milliseconds on success,
    /// or null if the host can't be resolved, refuses the connection, or
    /// doesn't respond within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<int?> MeasureAsync(
        string host, int port, TimeSpan timeout,
        CancellationToken ct = default)
    {
        // One token covers both resolution and connect, so the timeout bounds the whole probe, not
        // each step; the caller's token still cancels it early.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            // Resolve first so we don't conflate DNS time with network RTT.
            // If the host can't be resolved, we want the result to be
            // `unreachable` (null), not "slow".
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token);
            // IPv4 is preferred when both families resolve; an empty address list returns null
            // rather than throwing.
            var addr = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            if (addr is null) return null;

            using var socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true; // don't want Nagle delaying the SYN
            var timer = Stopwatch.StartNew();
            await socket.ConnectAsync(new IPEndPoint(addr, port), cts.Token);
            // Capped at 60,000 ms so the cast to int cannot overflow; a 90-second connect reports
            // 60000.
            var ms = (int)Math.Min(timer.ElapsedMilliseconds, 60_000);

            // Politely close — we don't actually want to send any data.
            socket.Close(0);
            return ms;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return null;
        }
    }
}
