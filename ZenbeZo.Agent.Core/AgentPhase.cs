namespace ZenbeZo.Agent.Core;

/// <summary>
/// Where the agent is with the server. NotPaired is value 0, so a new service reads as signed out
/// until it has looked for a token.
/// </summary>
public enum AgentPhase
{
    NotPaired,
    Pairing,
    Connecting,
    Connected,
    Offline
}
