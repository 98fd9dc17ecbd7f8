namespace ZenbeZo.Contracts.Agent;

/// <summary>Room presence thresholds shared by the agent reporter and server heartbeat monitor.</summary>
public static class AgentPresence
{
    /// <summary>Idle wait before a connected member loses the Online badge.</summary>
    public static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(5);

    /// <summary>Relay-ping cadence while the Online badge is active.</summary>
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30);
}
