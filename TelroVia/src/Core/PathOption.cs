/*
 * Turns one route entry between its JSON form and a PathOption. FromJson rejects the entry unless
 * via is direct or transit, host is an IPv4 address and the entry port is above 0 and below 65536.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>One usable route: whether it goes direct or through a transit host, the host's IPv4 address, its entry port,
/// extra entry ports, an optional FEC port and the measured delay beyond the host.</summary>
public sealed record PathOption(string Via, string Host, int AwgPort, int[] AltPorts, int? FecPort, double? BeyondMs = null)
{
    public static PathOption? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var via = JsonFile.Str(o, "via"); var host = JsonFile.Str(o, "host");
        if (via is not ("direct" or "transit") || host is null || !AwgConfFormat.IsIPv4(host)) return null;
        if (JsonFile.Num(o, "awgPort") is not { } p || p is <= 0 or >= 65536) return null;
        // A bad alternate port is dropped without rejecting the entry, so [443, 0, 70000] keeps
        // only 443. An out-of-range FEC port or delay becomes null instead.
        var alts = o["altPorts"] is JsonArray arr
            ? arr.Select(JsonFile.Num).Where(x => x is > 0 and < 65536).Select(x => (int)x!.Value).ToArray()
            : Array.Empty<int>();
        var fec = JsonFile.Num(o, "fecPort") is { } g && g is > 0 and < 65536 ? (int?)(int)g : null;
        var beyond = JsonFile.Num(o, "beyondMs") is { } b && b is >= 0 and < 60_000 ? (double?)b : null;
        return new PathOption(via, host, (int)p, alts, fec, beyond);
    }
    /// <summary>
    /// A null FecPort or BeyondMs is written as a JSON null, not left out.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["via"] = Via, ["host"] = Host, ["awgPort"] = AwgPort,
        ["altPorts"] = new JsonArray(AltPorts.Select(p => (JsonNode?)p).ToArray()),
        ["fecPort"] = FecPort, ["beyondMs"] = BeyondMs,
    };
}
