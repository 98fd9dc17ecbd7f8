using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core.Game;

/// <summary>Starts the game for a room and tells when it has gone.</summary>
public interface IGameLauncher
{
    /// <summary>Raised once per launched game, when its process ends.</summary>
    event Action<GameExitReport>? Exited;

    bool IsRunning { get; }

    /// <summary>Starts the game with the lobby's arguments; <c>null</c> means success, else the error.</summary>
    string? Launch(GameInstall install, Guid roomId, IReadOnlyList<string> arguments);

    /// <summary>True once something listens on <paramref name="port"/> while the game runs.</summary>
    Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout, CancellationToken ct = default);
}
