using System.Net;
using System.Text.RegularExpressions;

namespace ZenbeZo.Contracts.Agent;

public static partial class AgentCommandValidator
{
    /// <summary>Field names are interpolated into dialog commands; only identifier-safe names are accepted.</summary>
    [GeneratedRegex("^[A-Za-z0-9_\\-]{1,64}$")]
    private static partial Regex SafeIdentifier();

    /// <summary>Session names are interpolated into dialog commands, so keep them to letters, digits and the usual punctuation.</summary>
    [GeneratedRegex("^[A-Za-z0-9 _\\-\\[\\]().!#]{1,32}$")]
    private static partial Regex SafeSessionName();

    /// <summary>Player names end up in game text and file paths, so keep them restrictive.</summary>
    [GeneratedRegex("^[A-Za-z0-9_\\-\\.]{3,24}$")]
    private static partial Regex SafePlayerName();

    /// <summary>
    /// Public so callers can check a field name with the same rule used for mode and map IDs.
    /// </summary>
    public static bool IsSafeIdentifier(string value) => SafeIdentifier().IsMatch(value);

    /// <summary>
    /// Returns null when the command is acceptable, otherwise the first failing check's message as
    /// user-facing text.
    /// </summary>
    public static string? Validate(LaunchHostCommand c)
    {
        if (!GameEditions.IsSupported(c.Edition)) return "Unsupported game edition.";
        if (!SafeIdentifier().IsMatch(c.ModeId)) return "Invalid game mode.";
        if (!SafeSessionName().IsMatch(c.SessionName)) return "Invalid session name.";
        // one map for whole-group play, or several to rotate through the Best-of series
        if (c.MapIds.Count is < 1 or > 32 || !c.MapIds.All(SafeIdentifier().IsMatch)) return "Invalid map list.";
        // Both bounds are inclusive: 2 and 16 pass, 1 and 17 fail.
        if (c.MaxPlayers is < 2 or > 16) return "Invalid max players.";
        if (!SafePlayerName().IsMatch(c.PlayerName)) return "Invalid player name.";
        return null;
    }

    public static string? Validate(LaunchJoinCommand c, string networkCidr)
    {
        if (!GameEditions.IsSupported(c.Edition)) return "Unsupported game edition.";
        if (!IsInsideNetwork(c.HostVirtualIp, networkCidr)) return "Host address is outside the room network.";
        if (!SafePlayerName().IsMatch(c.PlayerName)) return "Invalid player name.";
        return null;
    }

    public static string? Validate(JoinNetworkCommand c)
    {
        if (!IsInsideNetwork(c.LocalVirtualIp, c.NetworkCidr)) return "Local address is outside the room network.";
        // The count is capped before the per-peer address scan runs.
        if (c.Peers.Count > 16) return "Too many peers.";
        if (c.Peers.Any(p => !IsInsideNetwork(p.VirtualIp, c.NetworkCidr))) return "Peer address is outside the room network.";
        if (!IPNetwork.TryParse(c.NetworkCidr, out var network) || network.PrefixLength is < 16 or > 30) return "Invalid room network.";
        if (!RelayEndpointPattern().IsMatch(c.RelayEndpoint)) return "Invalid relay address.";
        if (!IsBase64OfLength(c.RoomKey, 32, 32)) return "Invalid room key.";
        if (!IsBase64OfLength(c.RelayTicket, 16, 256)) return "Invalid relay ticket.";
        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9.\\-]{1,253}:\\d{1,5}$")]
    private static partial Regex RelayEndpointPattern();

    private static bool IsBase64OfLength(string value, int min, int max)
    {
        // The buffer size sets the upper bound, because decoding fails if more than max bytes
        // would come out. A 32-byte room key is 44 Base64 characters.
        var buffer = new byte[max];
        return Convert.TryFromBase64String(value, buffer, out var written) && written >= min;
    }

    public static bool IsInsideNetwork(string ip, string cidr)
    {
        if (!IPAddress.TryParse(ip, out var address)) return false;
        if (!IPNetwork.TryParse(cidr, out var network)) return false;
        // only the room subnet - the game never needs to reach anything else
        return IPNetwork.Parse("10.77.0.0/16").Contains(network.BaseAddress)
            && network.PrefixLength >= 16 && network.Contains(address);
    }
}
