/*
 * Network checks: whether the computer has a network at all, the no-internet line, and the probes
 * InternetTest runs (each throws when its address does not answer, so only an answer completes).
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelroVia.Ui;

namespace TelroVia.Core;

public static class NetCheck
{
    public static string NoInternet => L.T("کامپیوتر به اینترنت وصل نیست");

    /// <summary>True when an adapter is up with a gateway.</summary>
    public static bool HasNetworkNow() => WinNet.FallbackUplink() != null;

    /// <summary>The failure line, or the no-internet line when there is no network.</summary>
    public static string FailureText(string message, bool hasNetwork) => hasNetwork ? message : NoInternet;

    public static double TestAddressVia(string address, string? src) =>
        WinNet.TcpPing(address, 53, src, 4) ?? throw new IOException(address + " did not answer");

    public static double AskSiteViaServers(string site, string? src) =>
        WinNet.TcpPing(site, 443, src, 4) ?? throw new IOException(site + " did not answer");
}

/// <summary>Name lookups and TCP pings for gates and servers.</summary>
public static class GateNet
{
    /// <summary>The first IPv4 address of host (a literal is returned as is), or null within timeoutMs. With via,
    /// on Windows, it is asked of that adapter's DNS servers from via.Src, past the tunnel's DNS; otherwise of
    /// the system resolver.</summary>
    public static string? ResolveIPv4(string host, Uplink? via, int timeoutMs)
    {
        if (AwgConfFormat.IsIPv4(host)) return host;
        try
        {
            if (OperatingSystem.IsWindows() && via != null && IPAddress.TryParse(via.Src, out var from)
                && NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties().Index == via.IfIndex)
                    .SelectMany(n => n.GetIPProperties().DnsAddresses)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList() is [_, ..] dns)
                return AskA(host, from, dns, timeoutMs);
            var t = System.Net.Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork);
            return t.Wait(timeoutMs) ? t.Result.FirstOrDefault()?.ToString() : null;
        }
        catch (Exception e) when (e is AggregateException or NetworkInformationException) { return null; }
    }

    /// <summary>One DNS question for host's A record over UDP from src to each server; the first
    /// answer's address, or null when none comes within timeoutMs.</summary>
    static string? AskA(string host, IPAddress src, List<IPAddress> servers, int timeoutMs)
    {
        var id = (byte)Random.Shared.Next(256);
        var q = new List<byte> { id, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }; // recursion wanted, one question
        foreach (var label in host.TrimEnd('.').Split('.')) { q.Add((byte)label.Length); q.AddRange(System.Text.Encoding.ASCII.GetBytes(label)); }
        q.AddRange([0, 0, 1, 0, 1]); // type A, class IN
        var r = new byte[1500];
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = timeoutMs };
            s.Bind(new IPEndPoint(src, 0));
            foreach (var d in servers) s.SendTo(q.ToArray(), new IPEndPoint(d, 53));
            while (true)
            {
                // The reply repeats the question, so its answers start where the question ended.
                if (s.Receive(r) < q.Count || r[0] != id) continue;
                var i = q.Count;
                for (var n = r[6] << 8 | r[7]; n > 0; n--)
                {
                    while (r[i] is not 0 and < 0xC0) i += r[i] + 1; // the name: labels, ending in 0 or a pointer
                    i += r[i] == 0 ? 1 : 2;
                    int type = r[i] << 8 | r[i + 1], len = r[i + 8] << 8 | r[i + 9];
                    if (type == 1 && len == 4) return new IPAddress(r.AsSpan(i + 10, 4)).ToString();
                    i += 10 + len;
                }
            }
        }
        catch (Exception e) when (e is SocketException or IndexOutOfRangeException) { return null; }
    }

    public static double? TcpPingAvg(string host, int port, Uplink? via, int count) =>
        ResolveIPv4(host, via, 4000) is { } ip ? WinNet.ProbeStats(() => WinNet.TcpPing(ip, port, via?.Src), count).Avg : null;
}

/// <summary>Points the tunnel config's hostname lookup at GateNet.</summary>
public static class HostnameLookup
{
    public static void Install() =>
        TunnelConfig.HostnameResolver = host => GateNet.ResolveIPv4(host, WinNet.FallbackUplink(), 4000);
}
