/*
 * States an agent can be in; Idle is 0, the enum's default.
 */
namespace ZenbeZo.Contracts.Agent;

public enum AgentState
{
    Idle,
    NetworkReady,
    GameRunning,
    Error
}
