/*
 * Opens a UDP path by sending one STUN binding request from a bound local port and reports which
 * port was used.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TelroVia.Core;

/// <summary>
/// باز کردن مسیر UDP با فرستادن یک بسته STUN.
/// </summary>
public static class FlowOpener
{
    public static byte[] StunRequest()
    {
        byte[] req = new byte[20];
        Span<byte> span = req.AsSpan();
        RandomNumberGenerator.Fill(span[8..]);
        // Header fields: message type 0x0001 (binding request), length 0, and the STUN magic
        // cookie. The last 12 bytes are a random transaction id.
        new byte[] { 0x00, 0x01, 0x00, 0x00, 0x21, 0x12, 0xa4, 0x42 }.CopyTo(req, 0);
        return req;
    }

    public static int Open(string host, int port, int localPort = 0)
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the OS choose; the chosen port is read back below.
        sock.Bind(new IPEndPoint(IPAddress.Any, localPort));
        sock.SendTo(StunRequest(), new IPEndPoint(IPAddress.Parse(host), port));
        // The socket is closed on return, so only the port number survives.
        return ((IPEndPoint)sock.LocalEndPoint!).Port;
    }

    public static int TryOpen(string host, int port, int localPort = 0)
    {
        // Any failure, including an unparsable host, yields 0, which can never be a bound port.
        try { return Open(host, port, localPort); }
        catch { return 0; }
    }
}
