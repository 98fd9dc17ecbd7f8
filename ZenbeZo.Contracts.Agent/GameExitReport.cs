namespace ZenbeZo.Contracts.Agent;

/// <summary>The service reports every configured game-process exit; the server decides whether the room is eligible for the Best-of series.</summary>
public sealed record GameExitReport(Guid RoomId, DateTimeOffset StartedAt, DateTimeOffset ExitedAt, int ExitCode);
