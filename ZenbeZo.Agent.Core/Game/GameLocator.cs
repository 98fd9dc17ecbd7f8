using System.Security.Cryptography;
using Microsoft.Win32;
using ZenbeZo.Contracts;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core.Game;

/// <summary>
/// A found game installation with a fingerprint of its files.
/// </summary>
/// <remarks>
/// <c>FilesHash</c> hashes only <c>RogueSpear.exe</c>.
/// </remarks>
public sealed record GameInstall(
    string Directory,
    string Executable,
    IReadOnlyList<GameEdition> Editions,
    string FilesHash,
    string? Version = null);

/// <summary>
/// Finds a game installation: an explicitly configured directory wins, then the registry key
/// the installer wrote, then the usual folders — keyed off the executable, not the directory name.
/// </summary>
public static class GameLocator
{
    public const string RegistryKeyPath = @"SOFTWARE\WOW6432Node\Red Storm Entertainment\Rogue Spear";
    private const string ExecutableName = "RogueSpear.exe";

    private static readonly string[] CommonFolders =
    [
        @"C:\Program Files (x86)\Red Storm Entertainment\Rogue Spear",
        @"C:\Program Files\Red Storm Entertainment\Rogue Spear",
        @"C:\Games\Rogue Spear"
    ];

    /// <summary>Finds the install (null if none).</summary>
    public static GameInstall? Find(string? userConfiguredDirectory)
    {
        // Candidate order is the priority. The first existing directory that holds the executable
        // wins, so duplicate entries do no harm.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(userConfiguredDirectory))
        {
            candidates.Add(userConfiguredDirectory);
        }
        string? registryVersion = null;
        // There is no registry off Windows.
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            if (key?.GetValue("InstallationPath") is string registryPath)
            {
                candidates.Add(registryPath);
            }
            // The registry version is attached to whichever candidate matches, including a
            // configured directory.
            registryVersion = key?.GetValue("Version") as string;
        }
        candidates.AddRange(CommonFolders);

        // An existing folder without the executable falls through to the next candidate.
        foreach (var directory in candidates.Where(Directory.Exists))
        {
            var executable = Path.Combine(directory, ExecutableName);
            if (File.Exists(executable))
            {
                // a single edition is reported for every install
                return new GameInstall(
                    directory, executable, [GameEdition.RogueSpear], HashGameFiles(executable),
                    registryVersion);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the whole executable. The result is 64 uppercase hex characters, and read errors
    /// propagate out of Find.
    /// </summary>
    private static string HashGameFiles(string exe)
    {
        using var stream = File.OpenRead(exe);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
