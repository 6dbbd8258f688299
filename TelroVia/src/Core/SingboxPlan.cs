/*
 * Gathers the inputs for building a sing-box routing configuration: required settings come through
 * the primary constructor, and optional routing choices through init properties.
 */

namespace TelroVia.Core;

public sealed record SingboxPlan(TunnelConfig Awg, GateConfig Gate, bool Ipv6, int ClashPort, string ClashSecret, int ProbePort, string LogPath)
{
	public Uplink Via { get; init; }
	public string FecVia { get; init; }
	public IReadOnlyList<string> FecOutside { get; init; }
	public GateConfig? SteamVia { get; init; }
	public bool SteamOnDownload { get; init; }
	public bool GameOnDownload { get; init; }
	public IReadOnlyList<string> GameExes { get; init; }
	public bool Sharing { get; init; }
	public IReadOnlyList<string> GameNamespaces { get; init; }
	/// <summary>
	/// Only this property has a default; FecVia and the list properties stay null unless an
	/// initializer sets them.
	/// </summary>
	public string UplinkDns { get; init; } = "8.8.8.8";
}
