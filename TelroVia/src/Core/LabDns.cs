/*
 * The "DNS only" mode's pieces: reading the typed addresses, the PowerShell scripts that read, set,
 * probe and restore a card's DNS, and the parsers of their output. Each script prints key=value
 * lines.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public static class LabDns
{
    /// <summary>The IPv4 addresses in the text (commas, Persian commas or spaces between them),
    /// without repeats, and a message when a part is not an address.</summary>
    public static (List<string>, string?) ParseAddresses(string? text)
    {
        var list = new List<string>();
        foreach (var part in (text ?? "").Split([',', '،', ' ', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!AwgConfFormat.IsIPv4(part)) return ([], L.F("«{0}» آدرس DNS درستی نیست", part));
            if (!list.Contains(part)) list.Add(part);
        }
        return (list, null);
    }

    /// <summary>Whether any of ours is among the site's addresses.</summary>
    public static bool HasOurs(IReadOnlyList<string> ours, IEnumerable<string> site) =>
        site.SelectMany(s => ParseAddresses(s).Item1).Any(ours.Contains);

    public static string ReadScript(int ifIndex) =>
        $"$a=Get-NetAdapter -InterfaceIndex {ifIndex} -EA Stop;" +
        "$ns=(Get-ItemProperty ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\'+$a.InterfaceGuid) -EA SilentlyContinue).NameServer;" +
        $"$cur=(Get-DnsClientServerAddress -InterfaceIndex {ifIndex} -AddressFamily IPv4 -EA Stop).ServerAddresses -join ',';" +
        "'alias='+$a.Name; 'manual='+[int][bool]$ns; 'current='+$cur; 'static='+($ns -replace '[ ;]',',')";

    /// <summary>Manual flag, alias, current and manual resolvers; null when the read failed.</summary>
    public static (bool, string, List<string>, List<string>)? ParseRead(string output)
    {
        var v = Values(output);
        if (!v.TryGetValue("alias", out var alias) || !v.TryGetValue("manual", out var manual)) return null;
        return (manual == "1", alias, ParseAddresses(v.GetValueOrDefault("current")).Item1, ParseAddresses(v.GetValueOrDefault("static")).Item1);
    }

    public static string SetScript(int ifIndex, IEnumerable<string> servers) =>
        $"Set-DnsClientServerAddress -InterfaceIndex {ifIndex} -ServerAddresses @({string.Join(",", servers.Select(s => $"'{s}'"))}) -EA Stop; Clear-DnsClientCache";

    /// <summary>Puts back the card's manual list, or its automatic DNS.</summary>
    public static string RestoreScript(LabDnsBackup b) =>
        (b.Static && b.Servers.Count > 0 ? SetScript(b.IfIndex, b.Servers)
            : $"Set-DnsClientServerAddress -InterfaceIndex {b.IfIndex} -ResetServerAddresses -EA Stop; Clear-DnsClientCache");

    public static string ProbeScript(string server, string host) =>
        $"$t=Measure-Command {{ $r=Resolve-DnsName -Name '{host}' -Server '{server}' -Type A -DnsOnly -QuickTimeout -EA Stop }};" +
        "'ms='+[int]$t.TotalMilliseconds; 'targets='+(($r | Where-Object IPAddress | ForEach-Object IPAddress) -join ',')";

    /// <summary>The answer time and the addresses the probe resolved; null when it printed none.</summary>
    public static (int Ms, List<string> Targets)? ParseProbe(string output)
    {
        var v = Values(output);
        return v.TryGetValue("ms", out var ms) && int.TryParse(ms, out var n)
            ? (n, ParseAddresses(v.GetValueOrDefault("targets")).Item1) : null;
    }

    /// <summary>True while the card's resolvers still begin with what this mode planted.</summary>
    public static bool ShouldRestore(LabDnsBackup b, IReadOnlyList<string> current) =>
        b.Applied.Count > 0 && current.Count > 0 && current[0] == b.Applied[0];

    static Dictionary<string, string> Values(string output) =>
        output.Split('\n', StringSplitOptions.TrimEntries).Where(l => l.Contains('='))
            .GroupBy(l => l[..l.IndexOf('=')]).ToDictionary(g => g.Key, g => g.First()[(g.Key.Length + 1)..]);
}
