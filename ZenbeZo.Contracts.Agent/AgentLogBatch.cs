namespace ZenbeZo.Contracts.Agent;

/// <summary>The body posted to <see cref="AgentApiRoutes.Logs"/>.</summary>
public sealed record AgentLogBatch(string MachineName, IReadOnlyList<AgentLogRecord> Records);
