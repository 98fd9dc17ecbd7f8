namespace ZenbeZo.Tunnel.GameSettings;

/// <summary>
/// The multiplayer settings written for one launch. A null member leaves the game's own value in
/// place; a host gives server name, rules and player cap, a joiner the host's address.
/// </summary>
public sealed record GameLaunchSettings(
    string PlayerName,
    string? ServerName,
    string? GameRulesFile,
    int? MaxPlayers,
    string? ManualHostAddress,
    string? PreferredNetworkAddress);
