namespace ZenbeZo.Tunnel.Control;

/// <summary>Creates a fresh packet device for each room.</summary>
public interface IPacketDeviceFactory
{
    /// <summary>
    /// Each room gets a new device; the host disposes it when the room stops.
    /// </summary>
    Task<IPacketDevice> CreateAsync(DeviceRequest request, CancellationToken ct);
}
