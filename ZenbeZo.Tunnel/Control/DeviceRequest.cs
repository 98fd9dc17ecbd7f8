namespace ZenbeZo.Tunnel.Control;

/// <summary>
/// What the virtual network device needs: its local address, the room's subnet and, optionally, the game's
/// executable.
/// </summary>
/// <param name="GameExecutable">
/// Basename of the game's executable, or <c>null</c> when none was given.
/// </param>
public sealed record DeviceRequest(uint LocalIp, Subnet RoomSubnet, string? GameExecutable);
