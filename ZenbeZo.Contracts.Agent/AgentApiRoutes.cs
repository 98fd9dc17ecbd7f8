/*
 * Path strings for the agent's HTTP endpoints and its hub connection, kept as constants so every
 * caller shares one definition of each route.
 */
namespace ZenbeZo.Contracts.Agent;

public static class AgentApiRoutes
{
    public const string PairStart = "/api/agent/pair/start";
    public const string PairPoll = "/api/agent/pair/poll";
    public const string Unpair = "/api/agent/unpair";
    /// <summary>
    /// Unlike the other API routes, this path sits outside /api/agent.
    /// </summary>
    public const string PairPage = "/pair";
    public const string Version = "/api/agent/version";
    public const string WebSession = "/api/agent/web-session";
    public const string Logs = "/api/agent/logs";
}

public static class AgentHubRoutes
{
    public const string Hub = "/hubs/agent";
}
