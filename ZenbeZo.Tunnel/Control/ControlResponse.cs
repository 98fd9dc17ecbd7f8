namespace ZenbeZo.Tunnel.Control;

/// <summary>
/// The answer to every request.
/// </summary>
public sealed record ControlResponse(
    bool Ok,
    string? Error = null,
    TunnelStatus? Status = null);
