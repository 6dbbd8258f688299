/*
 * Parses one tunnel's settings from a service JSON answer in FromApi. Required keys are validated,
 * and a missing or malformed one throws FormatException; optional numbers that are out of range
 * fall back to defaults. When HostnameResolver is set, the result goes through
 * WithResolvedHostname, which may replace Host and add direct paths for the new IP. Expand turns
 * the path list into one config per distinct host:port. ToCacheJson writes the fields back under
 * the keys FromApi reads; the private key is not written, so the caller must pass it to FromApi
 * again on load.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static TelroVia.Core.JsonFile;

namespace TelroVia.Core;

/// Конфиг одного туннеля (сервера), полученный от API или из кэша.
public sealed partial record TunnelConfig
{
    /// Id импортированного конфига.
    public const string ImportedId = "imported";
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Host { get; init; }
    public required string ServerPublicKey { get; init; }
    public string? PresharedKey { get; init; }
    public required string PrivateKey { get; init; }

    /// Адрес внутри VPN-подсети.
    public required string Address { get; init; }

    public string Dns { get; init; } = "10.66.0.1";
    public int Mtu { get; init; } = 1160;

    public int AwgPort { get; init; } = 27016;
    public int[] AltPorts { get; init; } = Plan.AwgAltPorts;

    // FEC
    public int? FecPort { get; init; }
    public string? FecKey { get; init; }

    // AWG
    public List<KeyValuePair<string, string>> Awg { get; init; }
        = [];
    public string Routing { get; init; } = "game";

    /// <summary>
    /// Backing field so that ChoiceId follows Id until it is set explicitly.
    /// </summary>
    private readonly string? _choiceId;
    /// Id выбора; если не задан — Id.
    public string ChoiceId
    {
        get => _choiceId ?? Id;
        init => _choiceId = value;
    }
    public string ServerName
        { get; init; }
    public string?
        Role
    { get; init; }

    /// <summary>
    /// Falls back to Name whenever ServerName is null, which FromApi produces for a missing or
    /// empty "server" value.
    /// </summary>
    public string Label => ServerName ?? Name;
    /// Резолвер имён для FromApi; null — без резолва.
    public static Func<string, string>? HostnameResolver { get; set; }
    public IReadOnlyList<PathOption> Paths { get; init; } = [];
    public string Via  { get; init; } = "direct";
    public double? BeyondMs { get; init; }
    public bool Busy { get; init; }

    /// DNS-имя сервера (если есть); резолвится в Host.
    public string? Hostname
        { get; init; }

    /// Плейн-имя: не IP, не меньше двух меток из строчных букв, цифр и дефисов.
    public static bool IsPlainName(string? v)
        => v is { Length: > 0 and <= 253 } && !AwgConfFormat.IsIPv4(v)
            && v.Split('.') is { Length: >= 2 } l && l.All(l => l is { Length: >= 1 and <= 63 }
                && l[0] != '-' && l[^1] != '-' && l.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'z') or '-'));

    /// Резолвит Hostname; если получен новый IP — Host заменяется, а прямые пути со старым Host
    /// получают копию с новым IP перед исходной.
    public TunnelConfig WithResolvedHostname(Func<string, string> resolve)
    {
        // Nothing happens without a hostname or with one that fails IsPlainName, for example "abc"
        // with a single label or "Abc.de" with an uppercase letter.
        if (Hostname is not { } h || !IsPlainName(h)) return this;
        string? ip = resolve(h);
        // A non-IPv4 answer, or the same IP as the current Host, leaves the config unchanged, so
        // repeated resolution does not keep adding paths.
        if (ip is not { } ip4 || !AwgConfFormat.IsIPv4(ip4) || ip4 == Host) return this;
        var from = Host;
        // With no explicit paths, a single direct path is built from the current Host, ports and
        // FEC port, so that the old address survives as a fallback.
        IReadOnlyList<PathOption> paths = Paths.Count == 0
            ? [new PathOption("direct", from, AwgPort, AltPorts,
                HasFec ? FecPort : null)]
            : Paths;
        var @new = new List<PathOption>();
        // Example: the old host A and the new IP B turn the path "direct A" into "direct B"
        // followed by "direct A". Other paths keep their order.
        foreach (var o in paths)
            if (o.Via == "direct" && o.Host == from) { @new.Add(o with { Host = ip4 }); @new.Add(o); }
            else @new.Add(o);
        return this with { Host = ip4, Paths = @new };
    }

    /// <summary>
    /// Identifies a server together with its endpoint, as in "id|host:port", so the same Id on
    /// different paths gives different keys.
    /// </summary>
    public string PathKey => $"{Id}|{Host}:{AwgPort}";
    public IReadOnlyList<string> Ways
        { get; init; } = [];

    public int WaysAtOnce
        { get; init; }

    /// <summary>
    /// Packs each valid entry as "kind=host:port". WaysToJson parses back exactly this shape.
    /// </summary>
    static IReadOnlyList<string> WaysFrom(JsonNode? j)
    {
        if (j is not JsonArray a) return [];
        var r = new List<string>();
        foreach (JsonNode? n in a)
        {
            // Only the kinds d, i, v and s are accepted; entries that are not objects or have
            // another kind are skipped silently.
            if (n is not JsonObject o || Str(o, "kind") is not ("d" or "i" or "v" or "s")) continue;
            if (Str(o, "host") is not { } h || !AwgConfFormat.IsIPv4(h) || Num(o, "port") is not { } p || p is <= 0 or >= 65536) continue;
            // At most 12 entries are kept; later valid entries are dropped.
            if (r.Count < 12) r.Add($"{Str(o, "kind")}={h}:{(int)p}");
        }
        return r;
    }

    /// <summary>
    /// Splits each packed string at its first character and last colon: "v=h:443" gives kind "v",
    /// host "h" and port 443. Returns null when empty, so the cache omits "ways".
    /// </summary>
    JsonArray? WaysToJson() => Ways.Count == 0 ? null : new JsonArray(
        Ways.Select(w => (JsonNode)new JsonObject
            { ["kind"] = w[..1], ["host"] = w[2..w.LastIndexOf(':')], ["port"] = int.Parse(w[(w.LastIndexOf(':') + 1)..]) }).ToArray());

    /// <summary>This config sent along one path: its host, ports, FEC port, way and delay beyond it; the copy has no paths of its own.</summary>
    TunnelConfig WithPath(PathOption o) => this with
    { Host = o.Host, AwgPort = o.AwgPort, AltPorts = o.AltPorts, FecPort = o.FecPort, Via = o.Via, BeyondMs = o.BeyondMs, Paths = [] };

    /// Один конфиг на каждый путь; дубликаты host:port пропускаются.
    public List<TunnelConfig> Expand()
    {
        // Without paths, the config itself is the only candidate.
        if (Paths.Count == 0) return [this];
        var seen = new HashSet<string>();
        var @out = new List<TunnelConfig>();
        foreach (PathOption o in Paths)
            if (seen.Add($"{o.Host}:{o.AwgPort}")) @out.Add(WithPath(o));
        return @out;
    }

    /// <summary>
    /// FromApi does not range-check the FEC port, so a port of 0 or 65536 makes HasFec false and
    /// ToCacheJson drops "fec".
    /// </summary>
    public bool HasFec => FecPort is > 0 and < 65536 && !string.IsNullOrEmpty(FecKey);
    public bool Imported => Id == ImportedId;
    /// Конфиг из ответа API; обязательны host, address, publicKey и serverId.
    public static TunnelConfig FromApi(JsonNode j, string privateKey)
    {
        // Throws FormatException on a missing or empty value. It is also applied to "serverId"
        // inside the initializer, so that check runs after the host, address and key checks.
        string Need(string k) => Str(j, k) is { Length: > 0 } s ? s : throw new FormatException("config: " + k + " missing");

        var host = Need("host");
        var address = Need("address");
        var serverKey = Need("publicKey");
        if (!(AwgConfFormat.IsIPv4(host) && AwgConfFormat.IsIPv4(address) && AwgConfFormat.IsKey(serverKey)))
            throw new FormatException("config: bad host / address / key");
        var preshared = Str(j, "presharedKey");
        if (preshared is not null && !AwgConfFormat.IsKey(preshared)) throw new FormatException("config: bad presharedKey");

        // Параметры AWG в порядке Plan.AwgParamOrder; прочие ключи пропускаются.
        var awg = new List<KeyValuePair<string, string>>();
        if (j["awg"] is JsonObject aw)
            foreach (var k in Plan.AwgParamOrder)
                if (Str(aw, k) is { } v)
                    awg.Add(new KeyValuePair<string, string>(k, v));

        // FEC — только если заданы и порт, и ключ.
        int? fecPort = null; string? fecKey = null;
        // FEC is kept only when the port is present and the key is non-empty; a port alone is
        // discarded.
        if (j["fec"] is JsonObject f && Num(f, "port") is { } fp && Str(f, "key") is { Length: > 0 } fk)
        {
            fecPort = (int)fp;
            fecKey = fk;
        }
        // An "altPorts" array with no valid ports yields an empty array, not the Plan.AwgAltPorts
        // default, which is used only when the key is absent or not an array.
        var alt = j["altPorts"] is JsonArray pa
            ? pa.Select(Num).Where(p => p is > 0 and < 65536).Select(p => (int)p!.Value).ToArray()
            : Plan.AwgAltPorts;
        _ = Str(j, "routing");

        // Пути; нераспознанные пропускаются.
        var paths = new List<PathOption>();
        if (j["paths"] is JsonArray jp)
            foreach (JsonNode? o in jp)
                if (PathOption.FromJson(o) is { } pr) paths.Add(pr);
        // The hostname is trimmed and lowercased before the IsPlainName check, so " Srv.Example "
        // is kept as "srv.example".
        var hostName = Str(j, "hostname")?.Trim().ToLowerInvariant();
        // Out-of-range values fall back to defaults: an MTU of 2000 becomes 1160, and a waysAtOnce
        // of 6 becomes 0. Role keeps only "primary" or "backup", Busy is true only for a JSON true
        // literal, and Routing is always "game".
        var cfg = new TunnelConfig
        {
            Id = Need("serverId"),
            Name = Str(j, "name") ?? host,
            Host = host,
            ServerPublicKey = serverKey,
            PresharedKey = preshared,
            PrivateKey = privateKey,
            Address = address,
            Dns = Str(j, "dns") is { } d && AwgConfFormat.IsIPv4(d) ? d : "10.66.0.1",
            Mtu = Num(j, "mtu") is { } m && m >= 576 && m <= 1500 ? (int)m : 1160,
            AwgPort = Num(j, "awgPort") is { } port && port > 0 && port < 65536 ? (int)port : 27016,
            AltPorts = alt,
            FecPort = fecPort,
            FecKey = fecKey,
            Awg = awg,
            ServerName = Str(j, "server") is { Length: > 0 } sn ? sn : null,
            Role = Str(j, "role") is "primary" or "backup" ? Str(j, "role") : null,
            Paths = paths,
            Ways = WaysFrom(j["ways"]),
            WaysAtOnce = Num(j, "waysAtOnce") is { } wn && wn is >= 2 and <= 5 ? (int)wn : 0,
            Busy = j is not null && j["busy"]?.GetValueKind() == JsonValueKind.True,
            Hostname = IsPlainName(hostName) ? hostName : null,
            Routing = "game"
        };
        // Resolution runs last, on the fully built config, so the paths it prepends are added
        // after parsing.
        return HostnameResolver is { } resolve ? cfg.WithResolvedHostname(resolve) : cfg;
    }

    /// JSON для кэша, в формате FromApi.
    public JsonObject ToCacheJson() => new()
    {
        ["serverId"] = Id,
        ["name"] = Name,
        ["host"] = Host,
        ["publicKey"] = ServerPublicKey,
        ["presharedKey"] = PresharedKey,
        ["address"] = Address,
        ["dns"] = Dns,
        ["mtu"] = Mtu,
        ["awgPort"] = AwgPort,
        ["altPorts"] = new JsonArray(AltPorts.Select(p => (JsonNode)p).ToArray()),
        ["fec"] = HasFec ? new JsonObject { ["port"] = FecPort, ["key"] = FecKey } : null,
        ["awg"] = new JsonObject(Awg.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
        ["routing"] = Routing,
        ["server"] = ServerName,
        ["role"] = Role,
        ["paths"] = Paths.Count == 0 ? null : new JsonArray(Paths.Select(p => p.ToJson()).ToArray()),
        ["busy"] = Busy ? true : null,
        ["hostname"] = Hostname,
        ["ways"] = WaysToJson(),
        ["waysAtOnce"] = WaysAtOnce > 0 ? WaysAtOnce : null
    };
}
