/*
 * Holds small records for progress updates, test views and auto-mode decisions, plus AutoPolicy,
 * the auto-mode settings. Parse reads a JSON node field by field and keeps the Default value for
 * any field that is missing, of the wrong JSON type or out of range. ToJson writes the same shape
 * back. Same compares two policies value by value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelroVia.Core;

public sealed record SpeedUpdate(string Phase, PingResult Result);

public sealed record LocationTestView(string Text, LocationTestKind? Kind = null);

public sealed record NetView(bool Busy, NetRaw Before);

// политика авто. StartKbps/QuietKbps — kb/s, StartSeconds/QuietSeconds — секунды.
// JSON: { policy:1, download:{enabled,startKbps,startSeconds,quietKbps,quietSeconds}, game:{kinds}, dns:{servers} }.
public sealed record AutoPolicy(int Version, bool DownloadEnabled, int StartKbps, int StartSeconds, int QuietKbps, int QuietSeconds, IReadOnlyList<string> GameKinds)
{
    public const string KindLocation = "location";
    public const string KindGate = "gate";

    // эталон: скачивание включено, вид игры location, без DNS.
    public static readonly AutoPolicy Default = new(1, true, 2500, 15, 200, 30, new List<string> { KindLocation });

    /// <summary>
    /// Dns is not a constructor parameter, so it is set through init and starts empty. Default
    /// therefore has no DNS servers.
    /// </summary>
    public IReadOnlyList<string> Dns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Matching is case-sensitive and keeps first-seen order. For example, ["gate","x","gate"]
    /// gives ["gate"], and ["x"] falls back to Default's ["location"].
    /// </summary>
    public IReadOnlyList<string> KnownKinds()
    {
        var ks = GameKinds.Where(k => k == KindLocation || k == KindGate).Distinct().ToList();
        return ks.Count > 0 ? ks : Default.GameKinds;
    }

    public static AutoPolicy Parse(System.Text.Json.Nodes.JsonNode? r)
    {
        var d = Default;
        // Any input that is not a JSON object, including null, returns the shared Default
        // instance.
        if (r is not System.Text.Json.Nodes.JsonObject o) return d;
        var dl = o["download"] as System.Text.Json.Nodes.JsonObject;
        // Only string elements are kept, trimmed and lowercased; empty strings are dropped and
        // duplicates removed. Unknown names stay in the list for KnownKinds to filter. For
        // example, [" Gate ", 5, "", "gate"] gives ["gate"].
        var k = (o["game"]?["kinds"] as System.Text.Json.Nodes.JsonArray)?
            .Select(n => n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>().Trim().ToLowerInvariant() : null)
            .OfType<string>().Where(s => s.Length > 0).Distinct().ToList();
        // Version must be at least 1. For example, startKbps of 0 or 2.5 keeps 2500. quietKbps
        // alone may be 0.
        var rt = new AutoPolicy(
            Int(o["policy"], 1, int.MaxValue) ?? d.Version,
            // элемента нет → берём эталонный; только JSON-bool, без строк.
            dl?["enabled"] is System.Text.Json.Nodes.JsonValue b && b.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? b.GetValue<bool>() : d.DownloadEnabled,
            Int(dl?["startKbps"], 1, 10_000_000) ?? d.StartKbps,
            Int(dl?["startSeconds"], 1, 86400) ?? d.StartSeconds,
            Int(dl?["quietKbps"], 0, 10_000_000) ?? d.QuietKbps,
            Int(dl?["quietSeconds"], 1, 86400) ?? d.QuietSeconds,
            k is { Count: > 0 } ? k : d.GameKinds)
        {
            // Keeps trimmed strings that AwgConfFormat.IsIPv4 accepts, drops duplicates and keeps
            // only the first two. A missing array gives an empty list.
            Dns = (o["dns"]?["servers"] as System.Text.Json.Nodes.JsonArray)?
                .Select(x => x is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>().Trim() : null)
                .OfType<string>()
                .Where(AwgConfFormat.IsIPv4)
                .Distinct()
                .Take(2)
                .ToList() ?? new List<string>()
        };
        return rt;
    }

    // только целое число строго в диапазоне: «2.5» — не 2.
    private static int? Int(System.Text.Json.Nodes.JsonNode? n, int min, int max)
        => n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
           && JsonFile.Num(v) is { } d && d == Math.Floor(d) && d >= min && d <= max ? (int)d : null;

    /// <summary>
    /// Writes the keys Parse reads, and always writes dns.servers, even when it is empty.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        ["policy"] = Version,
        ["download"] = new System.Text.Json.Nodes.JsonObject
        {
            ["enabled"] = DownloadEnabled, ["startKbps"] = StartKbps, ["startSeconds"] = StartSeconds,
            ["quietKbps"] = QuietKbps, ["quietSeconds"] = QuietSeconds
        },
        ["game"] = new System.Text.Json.Nodes.JsonObject { ["kinds"] = new System.Text.Json.Nodes.JsonArray(GameKinds.Select(k => (System.Text.Json.Nodes.JsonNode)k).ToArray()) },
        ["dns"] = new System.Text.Json.Nodes.JsonObject { ["servers"] = new System.Text.Json.Nodes.JsonArray(Dns.Select(s => (System.Text.Json.Nodes.JsonNode)s).ToArray()) }
    };

    /// <summary>
    /// Lists are compared element by element in order. The record's generated equality compares
    /// list references instead.
    /// </summary>
    public bool Same(AutoPolicy o) =>
        Version == o.Version && DownloadEnabled == o.DownloadEnabled && StartKbps == o.StartKbps
        && StartSeconds == o.StartSeconds && QuietKbps == o.QuietKbps && QuietSeconds == o.QuietSeconds
        && GameKinds.SequenceEqual(o.GameKinds) && Dns.SequenceEqual(o.Dns);
}

/// <summary>What auto mode settled on: nothing, the game, a download, the subscription's best
/// location, a choice capped by the plan's tier (for the game or a download), or a locked location.</summary>
public enum AutoTarget { None, Nothing, Game, Download, Subscription, CappedByTier, DlCappedByTier, LocationLocked }

public sealed record AutoDecision(AutoTarget Target, ServerChoice Choice);
