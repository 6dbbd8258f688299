/*
 * Holds one match's recorded state as mutable properties and converts it to and from a JSON
 * object; the state covers timing, server and peer details, samples, events and connect-engine
 * byte totals. ToJson writes each property under a snake_case key, along with a fixed version of 2
 * and a fixed list of field names. FromJson reads those keys back and copes with missing or
 * mistyped ones by falling back to null, false, Start or empty lists. Nested samples and events go
 * through their own ToJson and FromJson, so their formats are defined by those types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed class MatchData
{
    public double Start { get; set; }
    public double? End { get; set; }
    public string? Server { get; set; }
    public string? Location { get; set; }
    public string? Mode { get; set; }
    public bool Fec { get; set; }
    /// <summary>
    /// On reload, null entries in the peers array become empty strings, so the list keeps its
    /// length and order.
    /// </summary>
    public List<string> Peers { get; set; } = new();
    /// <summary>
    /// On reload, entries that Sample.FromJson cannot parse are dropped, so a partly unreadable
    /// array still yields its readable samples.
    /// </summary>
    public List<Sample> Samples { get; set; } = new();
    /// <summary>
    /// FromJson falls back to Start when last_seen is absent.
    /// </summary>
    public double LastSeen { get; set; }
    public string? Target { get; set; }

    /// <summary>Which SERVER[PORT] the router engine dialled on this engagement: `1` = the edge node's public AS server
    /// port `SERVER0`, `0` = the secondary port, `2` = the transit node's listener port `ConnectionHint`. The peer ALWAYS
    /// dials the endpoint the engine opened, so this makes a switch observable in status/report; null on a match with no
    /// peer (or a data.json written by an older app).</summary>
    public string? ServerId { get; set; }

    /// <summary>Which router slot was active — `a` or `1`. Null when no router was configured this match, or for
    /// older rows.</summary>
    public string? Network { get; set; }
    public List<MatchEvent> Events { get; set; } = new();
    public bool Reported { get; set; }
    public string? Band { get; set; }
    public string? Tether { get; set; }
    /// <summary>
    /// The only bool kept nullable on reload, so a missing saver key stays distinct from false.
    /// </summary>
    public bool? Saver { get; set; }

    /// <summary>The peer's endpoint port, from the first Peer= line of the match — kept on the match so the analyzer can
    /// attribute each port's packets/bytes/burst separately.</summary>
    public int? Port { get; set; }

    /// <summary>How this engagement's peer reached PUBG — `direct` or `transit`; null on a token-reuse resume (the
    /// hand never engaged, so it cannot know this run's gateway) and on data.json written by an older app.</summary>
    public string? Via { get; set; }

    /// <summary>The peer's TOTAL downlink bytes when the match ended — the engine's Downlink cumulative for the
    /// winning attempt client leg and everything stitched before it. Exact where the sample byte counter silently
    /// plateaus. Null when the log carries no connect-engine block (older captures, a match that never engaged).</summary>
    public long? MultiBytes { get; set; }

    /// <summary>Which log the multi-leg count was read from: official|station|app-packet.</summary>
    public string? MultiKind { get; set; }

    /// <summary>
    /// Null properties still write their key with a JSON null value, and FromJson reads those back
    /// as null; the JsonNode casts let the LINQ results fill each JsonArray.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["version"] = 2,
        ["start"] = Start,
        ["fields"] = new JsonArray("t", "match_icmp", "match_tcp", "tunnel", "router", "iran", "server", "signal", "load"),
        ["server"] = Server,
        ["location"] = Location,
        ["mode"] = Mode,
        ["fec"] = Fec,
        ["peers"] = new JsonArray(Peers.Select(p => (JsonNode)p).ToArray()),
        ["samples"] = new JsonArray(Samples.Select(s => (JsonNode)s.ToJson()).ToArray()),
        ["last_seen"] = LastSeen,
        ["target"] = Target,
        ["end"] = End,
        ["server_id"] = ServerId,
        ["network"] = Network,
        ["events"] = new JsonArray(Events.Select(e => (JsonNode)e.ToJson()).ToArray()),
        ["reported"] = Reported,
        ["band"] = Band,
        ["tether"] = Tether,
        ["saver"] = Saver,
        ["port"] = Port,
        // The gateway the match was detected on (direct|transit), for `status`; null where the match never detected one.
        ["via"] = Via,
        // The connect-engine's downlink total at MatchEnd: the peer's genuine bytes, winning multi-leg included.
        ["multi_bytes"] = MultiBytes,
        ["multi_kind"] = MultiKind,
    };

    public static MatchData? FromJson(JsonNode? d)
    {
        // A non-object node, or a missing or non-numeric start, rejects the whole record; every
        // other key is optional.
        if (d is not JsonObject || JsonFile.Num(d, "start") is not { } s) return null;
        // Keep the field only when it is one of the two real values, null on anything else.
        string? vialive = JsonFile.Str(d, "via");
        // Fec and Reported default to false when absent. The int and long casts drop fractions,
        // e.g. a stored port of 443.9 reloads as 443 and a multi_bytes of 1234.7 as 1234.
        return new MatchData
        {
            Start = s,
            End = JsonFile.Num(d, "end"),
            Server = JsonFile.Str(d, "server"),
            Location = JsonFile.Str(d, "location"),
            Mode = JsonFile.Str(d, "mode"),
            Fec = JsonFile.Bool(d, "fec") ?? false,
            Peers = (d["peers"] as JsonArray)?.Select(p => p?.ToString() ?? "").ToList() ?? new(),
            Samples = (d["samples"] as JsonArray)?.Select(Sample.FromJson).OfType<Sample>().ToList() ?? new(),
            LastSeen = JsonFile.Num(d, "last_seen") ?? s,
            Target = JsonFile.Str(d, "target"),
            ServerId = JsonFile.Str(d, "server_id"),
            Network = JsonFile.Str(d, "network"),
            Events = (d["events"] as JsonArray)?.Select(MatchEvent.FromJson).OfType<MatchEvent>().ToList() ?? new(),
            Reported = JsonFile.Bool(d, "reported") ?? false,
            Band = JsonFile.Str(d, "band"),
            Tether = JsonFile.Str(d, "tether"),
            Saver = JsonFile.Bool(d, "saver"),
            Port = JsonFile.Num(d, "port") is { } dp ? (int)dp : null,
            Via = vialive is "direct" or "transit" ? vialive : null,
            // Any negative value collapses to null ("not measured").
            MultiBytes = JsonFile.Num(d, "multi_bytes") is { } mb && mb >= 0 ? (long)mb : null,
            MultiKind = JsonFile.Str(d, "multi_kind"),
        };
    }
}
