/*
 * Network checks: whether the computer has a network at all, the no-internet line, and the probes
 * InternetTest runs (each throws when its address does not answer, so only an answer completes).
 */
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
    /// <summary>The first IPv4 address of host (a literal is returned as is), or null within timeoutMs.</summary>
    public static string? ResolveIPv4(string host, Uplink? via, int timeoutMs)
    {
        if (AwgConfFormat.IsIPv4(host)) return host;
        try
        {
            var t = System.Net.Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork);
            return t.Wait(timeoutMs) ? t.Result.FirstOrDefault()?.ToString() : null;
        }
        catch (AggregateException) { return null; }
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
