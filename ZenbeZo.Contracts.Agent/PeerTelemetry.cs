/*
 * Immutable positional record of per-peer round-trip, byte counts and relay flag.
 */
namespace ZenbeZo.Contracts.Agent;

public sealed record PeerTelemetry(Guid PeerUserId, int RoundTripMs, long BytesSent, long BytesReceived, bool Relayed);
