/*
 * Parses a gates-list JSON document into validated GateInfo records and builds tunnel outbound
 * settings for a GateConfig. ParseList walks the "gates" array and hands each element to Parse,
 * which uses KindOf, ValidOutbound and Text to check the entry, then fill in fallbacks. Entries
 * that fail any check are dropped silently, and later entries whose ChoiceId repeats an earlier
 * one are skipped. TunnelOutbound returns a fresh JsonObject and never mutates the stored
 * Outbound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TelroVia.Core;

/// <summary>Predefined gate entry parsed from the gates list.</summary>
public sealed record GateInfo(string Id, string Name, string Protocol, string Host,
    int Port, System.Text.Json.Nodes.JsonObject Outbound, string CountryCode = "")
{
    /// <summary>Prefixes of choice ids: regular gates, download servers and owner choices.</summary>
    public const string ChoicePrefix = "gate:", DownloadPrefix = "download:",
        OwnerChoicePrefix = "mygate:";
    /// <summary>Entry kinds: what the gates-list entry stands for.</summary>
    public const string KindGate = "gate", KindDownload = "download";

    /// <summary>
    /// Parse sets this from KindOf through the initializer, so only records built elsewhere without
    /// Kind keep the default KindGate.
    /// </summary>
    public string Kind { get; init; } = KindGate;

    public bool IsDownload => Kind == KindDownload;

    /// <summary>
    /// A null id yields false, because the null-conditional gives null and null == true is false.
    /// Owner choices ("mygate:") are not site choices.
    /// </summary>
    public static bool IsSiteChoice(string id) => id?.StartsWith(ChoicePrefix, StringComparison.Ordinal) == true
                                               || IsDownloadChoice(id);
    public static bool IsDownloadChoice(string id) => id?.StartsWith(DownloadPrefix, StringComparison.Ordinal) == true;
    public static bool IsOwnerChoice(string id) => id?.StartsWith(OwnerChoicePrefix, StringComparison.Ordinal) == true;
    /// <summary>Choice form of Id: "download:"-prefixed for download servers,
    /// "gate:"-prefixed otherwise.</summary>
    public string ChoiceId => (IsDownload ? DownloadPrefix : ChoicePrefix) + Id;

    public static GateInfo? Parse(System.Text.Json.Nodes.JsonNode? g)
    {
        if (g is not System.Text.Json.Nodes.JsonObject) return null;
        var id = Text(g, "id")?.Trim();
        // The id is trimmed first, so an id of only spaces becomes empty and the entry is
        // rejected. Ids longer than 100 characters are rejected too.
        if (id is not { Length: > 0 and <= 100 }) return null;
        string? kind = KindOf(g["kind"]);
        if (kind is null) return null;
        if (!ValidOutbound(g["outbound"], out var protocol, out var server, out var port)) return null;
        var host = Text(g, "host")?.Trim() is { Length: > 0 } h ? h : server;
        // an explicit whole "port" in range overrides the outbound's port
        var num = JsonFile.Num(g, "port");
        // An explicit "port" must be whole and within 1–65535. For example, 8443 replaces the
        // outbound port, while 443.5, 0 or a missing value keep the outbound's server_port.
        int disp = num is >= 1 and <= 65535 && num == Math.Floor(num.Value) ? (int)num.Value : port;
        var nm = Text(g, "name")?.Trim();
        // The name falls back in order: the explicit name, then the download-server name for
        // download entries, then the host.
        var name = nm is { Length: > 0 } ? nm : kind == KindDownload ? DownloadServer.Name : host;
        var cc = Countries.Normalize(Text(g, "countryCode"));
        // The outbound is deep-cloned, so the record does not hold a node still parented in the
        // source document and is not affected by later edits to it.
        return new GateInfo(id, name, protocol, host, disp,
            (System.Text.Json.Nodes.JsonObject)g["outbound"]!.DeepClone(), cc) { Kind = kind };
    }

    /// <summary>Kind of an entry: absent → KindGate; gate/download case-insensitive;
    /// anything else null, so the entry is dropped.</summary>
    public static string? KindOf(System.Text.Json.Nodes.JsonNode? k) => k == null ? KindGate
        : k is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? v.GetValue<string>().Trim().ToLowerInvariant() switch
        {
            "" or "gate" => KindGate,
            "download" => KindDownload,
            _ => null
        } : null;

    public string ProtocolName() => Protocol == "vmess" ? "VMess" : "VLESS";

    public static List<GateInfo> ParseList(System.Text.Json.Nodes.JsonNode? r)
    {
        // The list is empty when the root is not an object, "enabled" is explicitly false, or
        // "gates" is not an array. A missing "enabled" does not disable the list.
        var list = new List<GateInfo>();
        // schema: {"enabled": bool, "gates": [...]}
        if (r is not System.Text.Json.Nodes.JsonObject || JsonFile.Bool(r, "enabled") == false
                || r["gates"] is not System.Text.Json.Nodes.JsonArray arr) return list;
        foreach (var gn in arr)
        {
            var g = Parse(gn);
            // skip entries whose ChoiceId is already listed
            if (g is not null && list.All(x => x.ChoiceId != g.ChoiceId)) list.Add(g);
        }
        return list;
    }

    /// <summary>Shape check of an outbound: object with type "vless" or "vmess",
    /// a non-empty server and a whole server_port between 1 and 65535.</summary>
    public static bool ValidOutbound(System.Text.Json.Nodes.JsonNode? o, out string type,
        out string server, out int port)
    {
        // On failure the out values stay empty and zero.
        server = type = ""; port = 0;
        // The type must match "vless" or "vmess" exactly, with no trimming and no case folding,
        // unlike the kind check.
        if (o is not System.Text.Json.Nodes.JsonObject
            || Text(o, "type") is not ("vless" or "vmess")) return false;
        if (Text(o, "server")?.Trim() is not { Length: > 0 } host) return false;
        // server_port must be a JSON number: the string "443" is rejected, while 443.0 passes and
        // becomes 443.
        if (o["server_port"] is not System.Text.Json.Nodes.JsonValue p
            || p.GetValueKind() != System.Text.Json.JsonValueKind.Number
            || !p.TryGetValue<double>(out var d) || d is < 1 or > 65535
            || d != Math.Floor(d)) return false;
        type = Text(o, "type")!; server = host; port = (int)d;
        return true;
    }

    /// <summary>
    /// Text returns null for a missing key or a non-string value, so a numeric "name" counts as
    /// absent.
    /// </summary>
    static string? Text(System.Text.Json.Nodes.JsonNode n, string key)
        => n[key] is System.Text.Json.Nodes.JsonValue v
           && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>() : null;
}
/// <summary>
/// Settings of a chosen gate. SameAs compares Id, Host, Port and Outbound only, so configs that
/// differ just in Ip, Name, Routing, Download or Protocol count as the same entry.
/// </summary>
public sealed record GateConfig
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Protocol { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required System.Text.Json.Nodes.JsonObject Outbound { get; init; }
    public string Routing { get; init; } = "game";

    /// <summary>Marks a download-server entry.</summary>
    public bool Download { get; init; }

    /// <summary>IP of the tunnel endpoint to use instead of its name.
    /// Only substituted in a copy of Outbound; Outbound itself stays intact.</summary>
    public string? Ip { get; init; }

    /// <summary>
    /// Any protocol other than "vmess" is shown as VLESS.
    /// </summary>
    public string ProtocolName => Protocol == "vmess" ? "VMess" : "VLESS";

    /// <summary>Identity of the entry ignoring the way to it (Ip).</summary>
    public bool SameAs(GateConfig? o) => o is not null && Id == o.Id
        && Host == o.Host && Port == o.Port
        && System.Text.Json.Nodes.JsonNode.DeepEquals(Outbound, o.Outbound);

    /// <summary>Tunnel outbound with tag = `tag` (default "tunnel"):
    ///  - if Ip is set and the server is a name, the server is replaced by Ip and an
    ///    enabled TLS block without server_name gets the original name as server_name;
    ///  - if <paramref name="via"/> is given and the outbound has no detour and no explicit
    ///    bind, it gets bind_interface (the uplink's alias) and, for an IPv4 source,
    ///    inet4_bind_address.</summary>
    public System.Text.Json.Nodes.JsonObject TunnelOutbound(Uplink? via = null, string tag = "tunnel")
    {
        // Every change below is made on this clone, so Outbound stays unchanged between calls.
        var o = (System.Text.Json.Nodes.JsonObject)Outbound.DeepClone();
        o.Remove("tag"); // our own `tag` is written below
        var server = JsonFile.Str(o, "server");
        // The substitution happens only when the server is a host name. An IP literal already in
        // the outbound is kept even when Ip is set.
        if (Ip is { } && server is { } && !IPAddress.TryParse(server, out _))
        {
            o["server"] = Ip;
            // server_name is added only to an enabled TLS block that lacks one, so an existing
            // server_name is never overwritten.
            if (o["tls"] is System.Text.Json.Nodes.JsonObject tls
                && JsonFile.Bool(tls, "enabled") == true
                && string.IsNullOrEmpty(JsonFile.Str(tls, "server_name")))
                tls["server_name"] = server; // SNI by name, don't break with a literal IP
        }
        // entries with their own detour or an explicit bind are left as they are
        if (via is not null && !o.ContainsKey("detour")
            && !o.ContainsKey("bind_interface")
            && !o.ContainsKey("inet4_bind_address"))
        {
            // An empty alias or "?" gives no bind_interface. An IPv6 or missing Src gives no
            // inet4_bind_address, so either bind can be set alone.
            if (via.Alias is { Length: > 0 } ifn and not "?") o["bind_interface"] = ifn;
            // bind the source address only for IPv4
            if (via.Src is { } src && AwgConfFormat.IsIPv4(src)) o["inet4_bind_address"] = src;
        }
        // JsonObject nodes can have only one parent: tag first, rest cloned in.
        var d = new System.Text.Json.Nodes.JsonObject { ["tag"] = tag };
        // Each value is cloned because it still belongs to o. Inserting "tag" first makes it
        // serialize as the first property.
        foreach (var (k, v) in o) d[k] = v?.DeepClone();
        return d;
    }
}
