using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using ZenbeZo.Contracts;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core.Game;

/// <summary>
/// Launches the game as the lobby asked and watches it run: the install's executable with the
/// room's arguments, working directory set to the install folder, and the exit report raised
/// when it ends.
/// </summary>
public sealed class GameLauncher : IGameLauncher
{
    private Process? _process;

    public event Action<GameExitReport>? Exited;

    public bool IsRunning => _process is { HasExited: false };

    /// <summary>Starts the game with the lobby's arguments; <c>null</c> means success.</summary>
    public string? Launch(GameInstall install, Guid roomId, IReadOnlyList<string> arguments)
    {
        // Only one game process is tracked. A second launch while one runs is refused rather than
        // replacing the process whose exit handler is still attached.
        if (IsRunning)
        {
            return "The game is already running.";
        }
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var start = new ProcessStartInfo
            {
                FileName = install.Executable,
                WorkingDirectory = install.Directory,
                UseShellExecute = false
            };
            // Each ArgumentList entry is quoted separately, so a room argument containing spaces
            // reaches the game as one argument.
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            // The previous game has exited, so its handle is released; the field is cleared so a
            // start that fails leaves no disposed process behind.
            _process?.Dispose();
            _process = null;
            _process = Process.Start(start);
        }
        catch (Win32Exception ex)
        {
            return $"Couldn't start the game: {ex.Message}";
        }
        if (_process is null)
        {
            return "Couldn't start the game.";
        }
        // The handler captures this local, so it reports this process's exit code even if _process
        // later points at a newer one.
        var process = _process;
        // Without this the Exited event is never raised.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => Exited?.Invoke(new GameExitReport(
            roomId, startedAt, DateTimeOffset.UtcNow, process.ExitCode));
        return null;
    }

    /// <summary>
    /// Waits while the game runs until something on this machine listens on TCP or UDP
    /// <paramref name="port"/>. False if the game exits or the deadline passes first.
    /// </summary>
    public async Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout, CancellationToken ct = default)
    {
        // If the game was never launched or has already exited, the loop is skipped and false
        // returns at once. Cancelling ct throws from Task.Delay instead of returning false.
        var deadline = DateTime.UtcNow + timeout;
        while (IsRunning && DateTime.UtcNow < deadline)
        {
            // the game may be either listener type
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // Any listener on the port counts, whatever process or local address owns it.
            if (properties.GetActiveTcpListeners().Any(e => e.Port == port)
                || properties.GetActiveUdpListeners().Any(e => e.Port == port))
            {
                return true;
            }
            await Task.Delay(500, ct);
        }
        return false;
    }
}
