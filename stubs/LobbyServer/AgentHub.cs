// Stand-in for the lobby server's agent hub: answers Ping and records what each agent reports.
using Microsoft.AspNetCore.SignalR;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Stubs.LobbyServer;

/// <summary>One connection per signed-in agent; the user identifier is the callsign its token belongs to.</summary>
public sealed class AgentHub(LobbyState state) : Hub<IAgentClient>, IAgentHub
{
    private string Callsign => Context.UserIdentifier!;

    private Task RecordAsync(Action<AgentReports> change)
    {
        state.Record(Callsign, change);
        return Task.CompletedTask;
    }

    public Task ReportStatus(AgentStatus status) => RecordAsync(r => r.Statuses.Add(status));

    public Task GameStarted(Guid roomId) => RecordAsync(r => r.GamesStarted.Add(roomId));

    public Task GameExited(GameExitReport report) => RecordAsync(r => r.GamesExited.Add(report));

    public Task ReportPeerTelemetry(Guid roomId, IReadOnlyList<PeerTelemetry> peers) =>
        RecordAsync(r => r.Telemetry.Add(new PeerTelemetryReport(roomId, peers)));

    public Task ReportRoundResults(Guid roomId, RoundResultsReport report) =>
        RecordAsync(r => r.RoundResults.Add(new RoundResultsReported(roomId, report)));

    public Task Ping() => Task.CompletedTask;

    public Task ReportPing(int milliseconds) => RecordAsync(r => r.Pings.Add(milliseconds));
}
