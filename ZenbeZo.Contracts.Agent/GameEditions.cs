/*
 * Defines which game editions count as supported and gives each edition a display name.
 */
namespace ZenbeZo.Contracts.Agent;

public static class GameEditions
{
    public static readonly IReadOnlyList<GameEdition> Supported =
        new[] { GameEdition.RogueSpear };

    /// <summary>
    /// Only RogueSpear passes, even though DisplayName names four editions.
    /// </summary>
    public static bool IsSupported(GameEdition edition) => Supported.Contains(edition);

    /// <summary>
    /// An edition with no case here falls back to its enum member name through ToString.
    /// </summary>
    public static string DisplayName(GameEdition edition) => edition switch {
        GameEdition.RogueSpear       => "Rogue Spear",
        GameEdition.UrbanOperations  => "Urban Operations",
        GameEdition.CovertOps        => "Covert Ops",
        GameEdition.BlackThorn       => "Black Thorn",
        _                            => edition.ToString(),
    };
}
