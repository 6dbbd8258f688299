/*
 * Holds server and location records and parses one location's tunnel configurations.
 * LocationPlan.Parse converts each entry of the configs array, tags it with the requested location
 * id, and skips malformed and duplicate entries. It also replaces an out-of-range or missing retry
 * delay with the default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>
/// A selectable WireGuard server. <see cref="Manual"/> entries are offline
/// catalogue fallbacks; the rest are API-discovered. A location container
/// (<see cref="IsLocation"/>) resolves to more than one address in
/// <see cref="Members"/>.
/// </summary>
public sealed record ApiServer(string Id, string Name, string Location, string CountryCode, string Host,
    bool Online)
{
    public bool IsLocation { get; init; }

    /// <summary>
    /// Empty by default, so an entry that never sets it has no members.
    /// </summary>
    public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();

    public bool Manual { get; init; }

    /// <summary>How busy the server is, as the site reports it (0 when it does not).</summary>
    public double Load { get; init; }

    /// Reachability of a location container.
    public LocationAccess Access { get; init; }
}

/// <summary>
/// One location's full answer: every resolved member config and when the
/// primary should be retried.
/// </summary>
public sealed record LocationPlan(List<TunnelConfig> Configs, int PrimaryRetrySeconds)
{
    /// <summary>
    /// Used when the server sends no delay or one outside 30 to 3600 seconds.
    /// </summary>
    public const int DefaultRetrySeconds = 300;

    public static LocationPlan Parse(JsonNode? r, string locationId, string? privateKey)
    {
        var configs = new List<TunnelConfig>();
        if (r?["configs"] is JsonArray arr)
            foreach (var item in arr)
                try
                {
                    // Every config is tagged with the requested location id, whatever the entry
                    // itself contains.
                    var cfg = TunnelConfig.FromApi(item, privateKey) with { ChoiceId = locationId };
                    // Ids are deduplicated and the first occurrence wins.
                    if (configs.All(x => x.Id != cfg.Id)) configs.Add(cfg);
                }
                catch (FormatException) { }
        var secs = JsonFile.Num(r, "primaryRetrySeconds");
        // The bounds are inclusive, so 30 and 3600 are kept while 20 or a missing value becomes
        // 300.
        return new(configs, secs is >= 30 and <= 3600 ? (int)secs.Value : DefaultRetrySeconds);
    }
}

/// <summary>A newer release.</summary>
public sealed record LatestInfo(string Version, string Url);
