namespace TelroVia.Core;

/// <summary>The physical network the tunnel leaves through: the adapter's IPv4 interface index and alias,
/// its default gateway, our source address on it, and whether it is Wi-Fi / has only IPv6.</summary>
public sealed record Uplink(int IfIndex, string Alias, string Gateway, string Src, bool Wifi, bool Ipv6);
