// Stand-in for the lobby server: what the real one keeps in its database, here in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Stubs.LobbyServer;

/// <summary>A pairing in progress, found by its device code (the agent's) or its user code (the page's).</summary>
public sealed class Pairing(string deviceCode, string userCode, DateTimeOffset expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public PairStatus Status { get; set; }
    public string? Token { get; set; }
    public Guid? DeviceId { get; set; }
    public string? Callsign { get; set; }
}

/// <summary>Everything one callsign's agent reported and uploaded.</summary>
public sealed class AgentReports
{
    public List<AgentStatus> Statuses { get; } = [];
    public List<Guid> GamesStarted { get; } = [];
    public List<GameExitReport> GamesExited { get; } = [];
    public List<PeerTelemetryReport> Telemetry { get; } = [];
    public List<RoundResultsReported> RoundResults { get; } = [];
    public List<int> Pings { get; } = [];
    public List<AgentLogRecord> Logs { get; } = [];
}

public sealed record PeerTelemetryReport(Guid RoomId, IReadOnlyList<PeerTelemetry> Peers);

public sealed record RoundResultsReported(Guid RoomId, RoundResultsReport Report);

/// <summary>Pairings, device tokens, web sessions, user ids and reports, all by callsign.</summary>
public sealed class LobbyState
{
    private readonly ConcurrentDictionary<string, Pairing> _pairings = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly ConcurrentDictionary<string, Guid> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AgentReports> _reports = new(StringComparer.OrdinalIgnoreCase);
    private int _lastRoomNetwork;

    public Pairing StartPairing()
    {
        var pairing = new Pairing(RandomToken(), RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
            DateTimeOffset.UtcNow.AddMinutes(10));
        _pairings[pairing.DeviceCode] = pairing;
        return pairing;
    }

    public Pairing? FindByDeviceCode(string deviceCode) => _pairings.GetValueOrDefault(deviceCode);

    public Pairing? FindByUserCode(string userCode) =>
        _pairings.Values.FirstOrDefault(p => string.Equals(p.UserCode, userCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>Approves the pairing for the callsign and issues its device token.</summary>
    public void Approve(Pairing pairing, string callsign)
    {
        pairing.Token = RandomToken();
        pairing.DeviceId = Guid.NewGuid();
        pairing.Callsign = callsign;
        _tokens[pairing.Token] = callsign;
        pairing.Status = PairStatus.Approved;
    }

    /// <summary>The callsign a device token belongs to, or null for an unknown or revoked one.</summary>
    public string? CallsignFor(string? token) => token is null ? null : _tokens.GetValueOrDefault(token);

    public bool Revoke(string token) => _tokens.TryRemove(token, out _);

    public string StartSession(string callsign)
    {
        var session = RandomToken();
        _sessions[session] = callsign;
        return session;
    }

    public string? CallsignForSession(string? session) => session is null ? null : _sessions.GetValueOrDefault(session);

    public Guid UserId(string callsign) => _users.GetOrAdd(callsign, _ => Guid.NewGuid());

    public AgentReports ReportsFor(string callsign) => _reports.GetOrAdd(callsign, _ => new AgentReports());

    /// <summary>Records under the callsign's lock, so readers never see a list mid-change.</summary>
    public void Record(string callsign, Action<AgentReports> change)
    {
        var reports = ReportsFor(callsign);
        lock (reports) change(reports);
    }

    /// <summary>The next unused room network, 10.77.n.0/24.</summary>
    public int NextRoomNetwork() => Interlocked.Increment(ref _lastRoomNetwork) % 256;

    private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
