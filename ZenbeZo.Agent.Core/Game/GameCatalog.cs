using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core.Game;

/// <summary>The game modes (game-rules files, <c>*.mgt</c>) and maps (<c>*.map</c>) an install holds.</summary>
public static class GameCatalog
{
    public sealed record Catalog(IReadOnlyList<GameOption> Modes, IReadOnlyList<GameOption> Maps);

    /// <summary>Every mode and map anywhere under the install folder, by file name.</summary>
    public static Catalog Load(string directory) => new(Options(directory, "*.mgt"), Options(directory, "*.map"));

    /// <summary>
    /// Ids are file names without extension, kept only when they pass the same check as the lobby's
    /// commands; names show underscores as spaces.
    /// </summary>
    private static List<GameOption> Options(string directory, string pattern) =>
        Files(directory, pattern)
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Where(AgentCommandValidator.IsSafeIdentifier)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(id => new GameOption(id, id.Replace('_', ' ')))
            .ToList();

    internal static IEnumerable<string> Files(string directory, string pattern) =>
        Directory.EnumerateFiles(directory, pattern, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
}
