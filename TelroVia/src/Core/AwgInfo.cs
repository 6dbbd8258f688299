/*
 * Record of handshake age and time, receive and transmit counters, endpoint and port.
 */

namespace TelroVia.Core;

public sealed record AwgInfo(
    long? HandshakeAge, long Rx, long Tx, string Endpoint, int ListenPort = 0)
{
    public long? HandshakeAt { get; init; }
    public static readonly AwgInfo Empty = new(null, 0, 0, "");
}
