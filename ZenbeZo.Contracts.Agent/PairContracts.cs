/*
 * Request and response records for pairing: the start response hands back device and user codes,
 * and the device code is then sent in poll requests.
 */
namespace ZenbeZo.Contracts.Agent;

/// <summary>Client to ZenbeZo: a PC agent asking to pair.</summary>
public sealed record PairStartRequest(string DeviceName, string AgentVersion);

public sealed record PairStartResponse(
    string DeviceCode,
    string UserCode,
    string VerificationPath,
    int ExpiresInSeconds,
    int IntervalSeconds);

public sealed record PairPollRequest(string DeviceCode);

/// <summary>
/// Token, DeviceId and Callsign default to null, so a response can carry only its status.
/// </summary>
public sealed record PairPollResponse(
    PairStatus Status,
    string? Token = null,
    Guid? DeviceId = null,
    string? Callsign = null);
