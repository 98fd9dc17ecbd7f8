/*
 * Runs at most one room tunnel at a time for callers identified by a caller id, and separately
 * records which caller owns the game launch settings. StartAsync validates the request and
 * resolves the relay without holding the gate. Under the gate it stops the current tunnel, creates
 * a packet device and starts a TunnelClient loop on a background task. StopAsync and DisposeAsync
 * tear the tunnel down through StopActiveAsync. One semaphore serializes every change to the
 * active tunnel, the last error and settings ownership, while Status reads them without taking it.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Tunnel.Control;

/// <summary>Lifetime owner for one room connection at a time. A new start replaces the current connection, while
/// another caller is refused as long as one is active.</summary>
public sealed class TunnelHost : IAsyncDisposable
{
    /// <summary>Text returned when another caller owns the tunnel or the game settings.</summary>
    public const string AnotherUserMessage = "Another Windows user on this PC is using Ready Room's game network right now.";

    /// <summary>
    /// Validate requires every room subnet's network address to lie inside this range.
    /// </summary>
    private static readonly Subnet PlatformRange = Subnet.Parse("10.77.0.0/16");

    private readonly IPacketDeviceFactory devices;
    private readonly string serviceVersion;
    private readonly IGameSettingsStore? gameSettings;
    private readonly ILoggerFactory loggers;
    /// <summary>
    /// Held by one caller at a time; guards active, lastError and settingsOwner.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Null when no tunnel runs; assigned only while the gate is held.
    /// </summary>
    private Active? active;
    /// <summary>
    /// Set when device creation fails and cleared by the next successful start; stopping leaves it
    /// as is.
    /// </summary>
    private string? lastError;
    /// <summary>
    /// Caller id of the last successful Apply; null lets any caller apply.
    /// </summary>
    private string? settingsOwner;

    public TunnelHost(IPacketDeviceFactory devices, string serviceVersion,
        ILoggerFactory? loggers = null, IGameSettingsStore? gameSettings = null)
    {
        this.devices = devices;
        this.serviceVersion = serviceVersion;
        this.gameSettings = gameSettings;
        this.loggers = loggers ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
    }

    public async Task<ControlResponse> StartAsync(StartTunnelRequest request, string callerId, CancellationToken ct)
    {
        // Returns error text or null; parts is only filled when it returns null.
        var validation = Validate(request, out var parts);
        if (validation is not null) return new ControlResponse(false, validation);
        var (localIp, subnet, roomKey, ticket) = parts;

        // Resolution can take an arbitrary amount of time; the gate is only taken afterward, and only
        // around the short synchronous section that frees, creates, and registers.
        IPEndPoint relay;
        try { relay = await ResolveAsync(request.RelayEndpoint, ct); }
        catch (Exception e) when (e is SocketException or FormatException)
        { return new ControlResponse(false, $"Couldn't find the relay {request.RelayEndpoint}: {e.Message}"); }

        // A cancelled wait throws before the try, so Release is never called for a gate that was
        // not taken.
        await gate.WaitAsync(ct);
        try
        {
            // With no tunnel, or one owned by this caller, the start goes ahead and replaces that
            // caller's tunnel even when it is for another room.
            if (active is { Owner: var owner } && owner != callerId)
                return new ControlResponse(false, AnotherUserMessage);
            // The old client and adapter are disposed before the new adapter is created.
            await StopActiveAsync();

            IPacketDevice device;
            // The previous tunnel is already gone, so a failure here leaves none active;
            // cancellation propagates without setting lastError.
            try { device = await devices.CreateAsync(new DeviceRequest(localIp, subnet, request.GameExecutable), ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            { lastError = $"Couldn't create the virtual network adapter: {e.Message}"; return new ControlResponse(false, lastError); }

            var client = new TunnelClient(new TunnelSettings(relay, ticket, roomKey, localIp, subnet), device,
                logger: loggers.CreateLogger<TunnelClient>());
            // The token source goes into the Active record, and StopActiveAsync cancels and
            // disposes it.
            var stop = new CancellationTokenSource();
            var run = Task.Run(() => client.RunAsync(stop.Token));
            active = new Active(request.RoomId, localIp, client, device, stop, run, callerId);
            lastError = null;
            // Status does not take the gate, so calling it while holding the gate cannot deadlock.
            return new ControlResponse(true, null, Status());
        }
        finally { gate.Release(); }
    }

    public async Task<ControlResponse> StopAsync(Guid? roomId, string callerId)
    {
        // Takes no token, so a stop waits as long as the gate is held.
        await gate.WaitAsync();
        try
        {
            // Only the current owner may stop the active room.
            if (active is { Owner: var owner } && owner != callerId)
                return new ControlResponse(false, AnotherUserMessage);
            // A stop naming a room other than the active one reports success and leaves the tunnel
            // running; a null roomId stops whatever is active.
            if (roomId is { } r && active is { RoomId: var cur } && cur != r) return new ControlResponse(true);
            await StopActiveAsync();
            return new ControlResponse(true, null, Status());
        }
        finally { gate.Release(); }
    }

    public async Task<ControlResponse> ApplyGameSettingsAsync(GameLaunchSettings settings, string callerId)
    {
        // Without a store, Apply fails, but Restore below succeeds because there is nothing to
        // undo.
        if (gameSettings is null) return new ControlResponse(false, "Game settings aren't available.");
        await gate.WaitAsync();
        try
        {
            // The first caller to apply keeps ownership until it restores; the same caller may
            // apply again.
            if (settingsOwner is not null && settingsOwner != callerId)
                return new ControlResponse(false, AnotherUserMessage);
            var error = gameSettings.Apply(settings);
            // A non-null result from Apply is an error message, and ownership is not taken.
            if (error is not null) return new ControlResponse(false, error);
            settingsOwner = callerId;
            return new ControlResponse(true, null, Status());
        }
        finally { gate.Release(); }
    }

    public async Task<ControlResponse> RestoreGameSettingsAsync(string callerId)
    {
        if (gameSettings is null) return new ControlResponse(true, null, Status());
        await gate.WaitAsync();
        try
        {
            if (settingsOwner is not null && settingsOwner != callerId)
                return new ControlResponse(false, AnotherUserMessage);
            gameSettings.Restore();
            settingsOwner = null; // a restore releases ownership
            return new ControlResponse(true, null, Status());
        }
        finally { gate.Release(); }
    }

    public TunnelStatus Status()
    {
        // A local copy makes every field come from one record, even if another thread replaces
        // active meanwhile.
        var current = active;
        return new TunnelStatus(
            RoomId: current?.RoomId,
            LocalVirtualIp: current is null ? null : Ipv4.ToAddress(current.LocalIp).ToString(),
            RelayConnected: current?.Client.IsConnected ?? false,
            Peers: current?.Client.Traffic ?? Array.Empty<PeerTraffic>(),
            ServiceVersion: serviceVersion,
            Error: lastError,
            GameSettingsAvailable: gameSettings?.CanWrite() ?? false);
    }

    private async Task StopActiveAsync()
    {
        if (active is not { } a) return;
        // Cleared before awaiting, so Status stops reporting the room as soon as teardown begins.
        active = null;
        await a.Stop.CancelAsync();
        // Cancellation is the expected way the run ends; a run that already failed (its adapter
        // gone, say) is torn down all the same, so its client, adapter and token source are freed.
        try { await a.Run; } catch (Exception) { }
        a.Client.Dispose();
        await a.Device.DisposeAsync();
        a.Stop.Dispose();
    }

    private static string? Validate(StartTunnelRequest r, out (uint ip, Subnet subnet, byte[] roomKey, byte[] ticket) parts)
    {
        parts = default;
        Subnet subnet;
        uint ip;
        try { subnet = Subnet.Parse(r.NetworkCidr); ip = Ipv4.Parse(r.LocalVirtualIp); }
        catch (FormatException) { return "Invalid room network."; }

        // Only subnets inside the platform's /16.
        if (subnet.PrefixLength is < 16 or > 30 || !PlatformRange.Contains(subnet.Network) || !subnet.ContainsHost(ip))
            return "Room network must be inside 10.77.0.0/16.";

        byte[] roomKey, ticket;
        try { roomKey = Convert.FromBase64String(r.RoomKey); ticket = Convert.FromBase64String(r.RelayTicket); }
        catch (FormatException) { return "Invalid room key or ticket."; }
        // The key must decode to exactly 32 bytes, and the ticket to RelayTicket.EncodedLength
        // bytes.
        if (roomKey.Length != 32) return "Invalid room key.";
        if (ticket.Length != RelayTicket.EncodedLength) return "Invalid relay ticket.";

        // The game path is optional; a null path skips the check.
        if (r.GameExecutable is { } exe && !IsSafeLocalGamePath(exe)) return "Invalid game path.";
        parts = (ip, subnet, roomKey, ticket);
        return null;
    }

    /// <summary>The path must name RogueSpear.exe by an absolute path on a fixed local drive.</summary>
    public static bool IsSafeLocalGamePath(string exe)
    {
        // Requires a drive-letter prefix such as C:\, so UNC and relative paths fail here; paths
        // longer than 260 characters are refused.
        if (exe.Length < 4 || exe.Length > 260 || !char.IsAsciiLetter(exe[0]) || exe[1] != ':' || exe[2] != '\\')
            return false;
        // Any ".." substring is refused, even one inside a file name.
        if (exe.Contains("..") || !Path.IsPathFullyQualified(exe)) return false;
        if (!string.Equals(Path.GetFileName(exe), "RogueSpear.exe", StringComparison.OrdinalIgnoreCase)) return false;
        // exe[..3] is the drive root, such as C:\; an ArgumentException from DriveInfo yields
        // false.
        try { return new DriveInfo(exe[..3]).DriveType == DriveType.Fixed; }
        catch (ArgumentException) { return false; }
    }

    private static async Task<IPEndPoint> ResolveAsync(string endpoint, CancellationToken ct)
    {
        // Splits at the last colon, so relay:4500 gives host relay and port 4500; a missing or
        // empty host gives split <= 0.
        var split = endpoint.LastIndexOf(':');
        if (split <= 0 || !int.TryParse(endpoint[(split + 1)..], out var port) || port is < 1 or > 65535)
            throw new FormatException("Expected host:port.");
        // Only IPv4 addresses are requested, and the first one returned is used.
        var addresses = await Dns.GetHostAddressesAsync(endpoint[..split], AddressFamily.InterNetwork, ct);
        if (addresses.Length == 0) throw new FormatException("No IPv4 address.");
        return new IPEndPoint(addresses[0], port);
    }

    /// <summary>
    /// Holds everything StopActiveAsync must free; Owner is the caller id that started the room.
    /// </summary>
    private sealed record Active(Guid RoomId, uint LocalIp, TunnelClient Client,
        IPacketDevice Device, CancellationTokenSource Stop, Task Run, string Owner);

    public async ValueTask DisposeAsync()
    {
        // Disposal stops the tunnel and restores settings whoever owns them, then disposes the
        // gate after releasing it.
        await gate.WaitAsync();
        try
        {
            await StopActiveAsync();
            gameSettings?.Restore();
        }
        finally { gate.Release(); }
        gate.Dispose();
    }
}
