namespace ZenbeZo.Contracts.Agent;

/// <summary>
/// One journal line as uploaded; RunId groups the lines of one agent session and may be omitted.
/// </summary>
public sealed record AgentLogRecord(DateTimeOffset At, AgentLogLevel Level, string Category, string Message, string? Exception, Guid? RunId = null);
