namespace ZenbeZo.Contracts.Agent;

/// <summary>Strongly-typed client for the lobby's agent hub. The lobby pushes work; the agent reports in.</summary>
public interface IAgentClient
{
    Task JoinNetwork(JoinNetworkCommand command);
    /// <summary>
    /// Leaving takes only the room id, while joining takes a full command.
    /// </summary>
    Task LeaveNetwork(Guid roomId);
    Task LaunchHost(LaunchHostCommand command);
    Task LaunchJoin(LaunchJoinCommand command);
    Task Notify(AppNotification notification);
    Task CheckForUpdate();
}

/// <summary>Strongly-typed server for the lobby hub. The agent calls these.</summary>
public interface IAgentHub
{
    Task ReportStatus(AgentStatus status);
    /// <summary>
    /// Starting a game reports just the room id; the exit sends a full report.
    /// </summary>
    Task GameStarted(Guid roomId);
    Task GameExited(GameExitReport report);
    Task ReportPeerTelemetry(Guid roomId, IReadOnlyList<PeerTelemetry> peers);
    Task ReportRoundResults(Guid roomId, RoundResultsReport report);
    Task Ping();
    /// <summary>
    /// Ping takes no arguments; ReportPing sends a measured latency in milliseconds.
    /// </summary>
    Task ReportPing(int milliseconds);
}
