/*
 * Log severity levels; their values rise from Trace (0) to Critical (5).
 */
namespace ZenbeZo.Contracts.Agent;

public enum AgentLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}
