/*
 * Holds one ping sample; speed goes through the tunnel per SpeedTunnel, else Tunnel.
 */
namespace TelroVia.Core;

public sealed record PingResult(double? Ms, bool Tunnel, long Ts, double? Down = null, double? Up = null,
    string? Target = null, bool? SpeedTunnel = null)
{
    public bool SpeedThroughTunnel => SpeedTunnel ?? Tunnel;
}
