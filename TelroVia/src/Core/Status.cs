/*
 * Holds a read-only snapshot of the tunnel's connection state as an immutable record. Callers fill
 * it with object initializers, and with-expressions copy it with changed values. Value equality
 * compares two snapshots field by field.
 */

namespace TelroVia.Core;

public sealed record Status
{
	public bool Up { get; init; }
	public string? Busy { get; init; }
	public string? Mode { get; init; }
	public long? Since { get; init; }
	public string? ServerId { get; init; }
	public string? ServerIp { get; init; }
	public string? Via { get; init; }
	public string? ServerName { get; init; }
	public string? ServerNode { get; init; }
	public int Port { get; init; }
	public int FecPort { get; init; }
	public string? Routing { get; init; }
	public bool Sharing { get; init; }
	public bool Fec { get; init; }
	public bool FecSuspended { get; init; }
	public Geo? Geo { get; init; }
	public long? HandshakeAge { get; init; }
	public long Rx { get; init; }
	public long Tx { get; init; }
	/// <summary>
	/// Nullable, so an unset value stays distinct from false.
	/// </summary>
	public bool? Healthy { get; init; }
	public int Game { get; init; }
	public int Bypass { get; init; }
	public string? Proto { get; init; }
}
