/*
 * Immutable positional record of agent status; the last five parameters carry defaults, so callers
 * may omit them.
 */
namespace ZenbeZo.Contracts.Agent;

public sealed record AgentStatus(string AgentVersion, AgentState State, bool GameFound, string? GameVersion, IReadOnlyList<GameEdition> InstalledEditions, string? GameFilesHash, string? Problem, bool CanWriteGameSettings = false, IReadOnlyList<GameOption>? Modes = null, IReadOnlyList<GameOption>? Maps = null, bool Idle = false, int? PingMs = null);
