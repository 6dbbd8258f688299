/*
 * Keeps user settings in one JSON object loaded from the prefs file at construction. Every
 * property reads and writes that object under a single lock, and many of them replace missing or
 * unrecognized values with a default when read. Only Save writes to disk: it stores a deep copy of
 * the whole object, so setters alone change memory only, and keys this class never touches survive
 * the round trip. The seen-lists for notices, alerts, announcements, videos and answers share one
 * merge-and-trim helper. ProblemReport turns a connection failure into JSON, flattens its log
 * detail, and maps a tunnel's interface index to wifi, ethernet or other.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>
/// User settings, persisted as JSON at <c>Paths.Prefs</c>. Unknown keys are preserved.
/// <para>keys: <c>games</c> — manual list; <c>auto_default</c> — the default-selection already done;
/// <c>mode</c> — awg|direct; <c>autoconnect</c>; <c>wifi_guard</c>; <c>notify</c>; <c>side_open</c>;
/// <c>dns_mode</c>; <c>last_host</c>; <c>install_id</c>.</para>
/// </summary>
public sealed class Prefs
{
    /// <summary>
    /// The single live store. Getters parse their value from it on every call instead of caching
    /// fields, so a key that is removed or replaced shows up on the next read.
    /// </summary>
    private readonly JsonObject _o;
    private readonly object _lock = new();

    public Prefs()
    {
        // When the read result is not a JSON object (for example null), the settings start from an
        // empty object.
        _o = JsonFile.Read(Paths.Prefs) as JsonObject ?? new JsonObject();
        // HadData is fixed from the loaded key count before the stale key is removed. A file
        // holding only download_guide therefore still counts as having data.
        HadData = _o.Count > 0;
        // The removal happens in memory only; the key leaves the file at the next Save.
        _o.Remove("download_guide");   // drop this stale key
    }

    /// <summary>Games list (import / manual). null = none yet.</summary>
    public List<GameInfo> Games
    {
        get { lock (_lock) return TelroVia.Core.Games.Parse(_o["games"]); }
        set
        {
            lock (_lock)
            {
                // Assigning null removes the key rather than storing a JSON null.
                if (value is null) _o.Remove("games");
                else _o["games"] = TelroVia.Core.Games.ToJson(value);
            }
        }
    }

    /// <summary>true if the prefs file existed (and wasn't empty) — first launch = false.</summary>
    public bool HadData { get; }

    /// <summary>The "default selection" (manual course) has already been done once.</summary>
    public bool AutoDefaultDone
    {
        // The comparison with true turns a missing or non-boolean key into false.
        get { lock (_lock) return JsonFile.Bool(_o, "auto_default") == true; }
        set { lock (_lock) _o["auto_default"] = value; }
    }

    /// <summary>Auto-course policy from the server. null = not received.</summary>
    public AutoPolicy? AutoPolicy
    {
        // A stored value that is not an object reads as null, the same as an absent key.
        get { lock (_lock) return _o["auto_policy"] is JsonObject o ? TelroVia.Core.AutoPolicy.Parse(o) : null; }
        set
        {
            lock (_lock)
            {
                if (value is null) _o.Remove("auto_policy");
                else _o["auto_policy"] = value.ToJson();
            }
        }
    }

    /// <summary>"What's new" — body-hash of the last notice already shown as the card.</summary>
    public string? WhatsNewShown
    {
        get { lock (_lock) return JsonFile.Str(_o, "whats_new"); }
        set
        {
            lock (_lock)
            {
                if (value is null) _o.Remove("whats_new");
                else _o["whats_new"] = value;
            }
        }
    }

    /// <summary>P2P: a one-time UPnP/NAT-PMP port request has been asked (don't repeat on every box).</summary>
    public bool OpenNatAsked
    {
        get { lock (_lock) return JsonFile.Bool(_o, "open_nat_asked") == true; }
        set { lock (_lock) _o["open_nat_asked"] = value; }
    }

    /// <summary>First-run tour done.</summary>
    public bool TourDone
    {
        get { lock (_lock) return JsonFile.Bool(_o, "tour_done") == true; }
        set { lock (_lock) _o["tour_done"] = value; }
    }

    /// <summary>Tips are hidden until this time (ms epoch). 0 = shown.</summary>
    public double TipsSnoozeUntil
    {
        // A missing key reads as 0, which means tips are shown.
        get { lock (_lock) return JsonFile.Num(_o, "tips_snooze_until") ?? 0; }
        set { lock (_lock) _o["tips_snooze_until"] = value; }
    }

    /// <summary>A manual-update offer already accepted/declined in this version (don't annoy each launch).</summary>
    public string? UpdateOffered
    {
        get { lock (_lock) return JsonFile.Str(_o, "update_offered"); }
        set
        {
            lock (_lock)
            {
                if (value is null) _o.Remove("update_offered");
                else _o["update_offered"] = value;
            }
        }
    }

    /// <summary>The remembered flow mode for this network+host key, or null.</summary>
    public string? FlowModeFor(string net, string host)
    {
        // Recall gets the current UTC time along with the map. The map is null when flow_modes is
        // absent or is not an object.
        lock (_lock) return TelroVia.Core.FlowMode.Recall(_o["flow_modes"] as JsonObject, net, host, DateTimeOffset.UtcNow);
    }

    public void RememberFlowMode(string net, string host, string mode)
    {
        lock (_lock)
        {
            // When flow_modes is absent or not an object, a new object is attached. The assignment
            // expression yields that same node, so the cast succeeds and Remember writes into the
            // stored map.
            var m = _o["flow_modes"] as JsonObject ?? (JsonObject)(_o["flow_modes"] = new JsonObject());
            TelroVia.Core.FlowMode.Remember(m, net, host, mode, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Last simulator snapshot. Only one is kept.</summary>
    public JsonNode? SimLast { get { lock (_lock) return _o["sim_last"]?.DeepClone(); } set { lock (_lock) { if (value is null) _o.Remove("sim_last"); else _o["sim_last"] = value.DeepClone(); } } }

    /// <summary>Writes a snapshot taken inside the lock (so another thread doesn't catch a half-written state).</summary>
    public void Save() { lock (_lock) JsonFile.Write(Paths.Prefs, _o.DeepClone()); }
    /// <summary>
    /// The allowed values for Mode. Any stored or assigned value outside this list becomes "awg".
    /// </summary>
    public static readonly string[] Modes = { "awg", "direct" };
    /// <summary>
    /// Contains is case-sensitive. A stored "tcp" reads as "awg", and assigning "Direct" stores
    /// "awg".
    /// </summary>
    public string Mode { get { lock (_lock) { var m = JsonFile.Str(_o, "mode"); return m != null && Modes.Contains(m) ? m : "awg"; } } set { lock (_lock) _o["mode"] = Modes.Contains(value) ? value : "awg"; } }
    /// <summary>
    /// Fec reads as on when the key is missing or not boolean, unlike DnsMode below, which reads as
    /// off.
    /// </summary>
    public bool Fec { get { lock (_lock) return JsonFile.Bool(_o, "fec") ?? true; } set { lock (_lock) _o["fec"] = value; } }
    public bool DnsMode { get { lock (_lock) return JsonFile.Bool(_o, "dns_mode") == true; } set { lock (_lock) _o["dns_mode"] = value; } }
    /// <summary>Start path: auto | dns | download. Anything else = auto.</summary>
    public string PathPref { get { lock (_lock) { var p = JsonFile.Str(_o, "path_pref"); return p is "dns" or "download" ? p : "auto"; } } set { lock (_lock) _o["path_pref"] = value is "dns" or "download" ? value : "auto"; } }
    /// <summary>
    /// The getter returns the stored text only when it parses to at least one address. Otherwise it
    /// returns the site list.
    /// </summary>
    public string DnsOnlyAddresses
    {
        // The box shows exactly what DNS Mode uses — defaulting to the site addresses, not a stale literal.
        get { lock (_lock) { var s = JsonFile.Str(_o, "dns_only"); return LabDns.ParseAddresses(s).Item1.Count > 0 ? s! : SiteDnsAddresses; } }
        // Typed text is stored in parsed form, joined with ", ", not as entered. Input with no
        // usable address removes the key, so later reads fall back to the site addresses.
        set { lock (_lock) { var v = LabDns.ParseAddresses(value).Item1; if (v.Count == 0) _o.Remove("dns_only"); else _o["dns_only"] = string.Join(", ", v); } }
    }

    /// <summary>The site's own DNS addresses (from the server policy, not user prefs), with a fixed fallback.</summary>
    public string SiteDnsAddresses { get { lock (_lock) { var d = _o["auto_policy"] is JsonObject o ? TelroVia.Core.AutoPolicy.Parse(o).Dns : Array.Empty<string>(); return d.Count > 0 ? string.Join(", ", d) : "203.0.113.53"; } } }
    /// <summary>Text for the address box: the user's typed values, else the site list when "our DNS" is chosen.</summary>
    public string DnsBoxes { get { lock (_lock) { var typed = JsonFile.Str(_o, "dns_only") ?? ""; return LabDns.ParseAddresses(typed).Item1.Count > 0 ? typed : JsonFile.Bool(_o, "dns_ours") == true ? SiteDnsAddresses : ""; } } }
    /// <summary>The "our DNS" choice: choosing it clears the typed addresses.</summary>
    public void UseOurDns(bool ours)
    {
        lock (_lock)
        {
            if (ours) _o.Remove("dns_only");    // empty → falls back to the site addresses
            // dns_ours is stored either way. Passing false leaves any typed addresses in place,
            // and with nothing typed DnsBoxes then shows an empty string.
            _o["dns_ours"] = ours;
        }
    }
    /// <summary>The address box holds the user's own DNS values.</summary>
    public bool DnsOnlyTyped { get { lock (_lock) return LabDns.ParseAddresses(JsonFile.Str(_o, "dns_only")).Item1.Count > 0; } }
    public bool Autoconnect { get { lock (_lock) return JsonFile.Bool(_o, "autoconnect") == true; } set { lock (_lock) _o["autoconnect"] = value; } }
    /// <summary>
    /// This setting and the next three read as on when the key is missing or not boolean; only an
    /// explicit false turns them off.
    /// </summary>
    public bool WifiGuard { get { lock (_lock) return JsonFile.Bool(_o, "wifi_guard") ?? true; } set { lock (_lock) _o["wifi_guard"] = value; } }
    public bool Notifications { get { lock (_lock) return JsonFile.Bool(_o, "notify") ?? true; } set { lock (_lock) _o["notify"] = value; } }
    public bool GamePriority { get { lock (_lock) return JsonFile.Bool(_o, "game_priority") ?? true; } set { lock (_lock) _o["game_priority"] = value; } }
    public bool QuietUpload { get { lock (_lock) return JsonFile.Bool(_o, "quiet_upload") ?? true; } set { lock (_lock) _o["quiet_upload"] = value; } }
    /// <summary>Phone-network state; empty = not set.</summary>
    public string PhoneNetOff { get { lock (_lock) return JsonFile.Str(_o, "phone_off") ?? ""; } set { lock (_lock) { if (value.Length == 0) _o.Remove("phone_off"); else _o["phone_off"] = value; } } }
    /// <summary>First network observed; empty = not set.</summary>
    public string FirstNet { get { lock (_lock) return JsonFile.Str(_o, "first_net") ?? ""; } set { lock (_lock) { if (value.Length == 0) _o.Remove("first_net"); else _o["first_net"] = value; } } }
    /// <summary>
    /// The light theme reads as off unless the stored value is exactly true.
    /// </summary>
    public bool LightTheme { get { lock (_lock) return JsonFile.Bool(_o, "light") == true; } set { lock (_lock) _o["light"] = value; } }
    /// <summary>UI language: "fa" (default) | "en".</summary>
    public string Language { get { lock (_lock) return JsonFile.Str(_o, "lang") == "en" ? "en" : "fa"; } set { lock (_lock) _o["lang"] = value == "en" ? "en" : "fa"; } }
    /// <summary>
    /// The side panel reads as open when the key is missing.
    /// </summary>
    public bool SideOpen { get { lock (_lock) return JsonFile.Bool(_o, "side_open") ?? true; } set { lock (_lock) _o["side_open"] = value; } }
    /// <summary>Two-network mode; on by default.</summary>
    public bool TwoNet { get { lock (_lock) return JsonFile.Bool(_o, "two_net") ?? true; } set { lock (_lock) _o["two_net"] = value; } }
    /// <summary>Install id: a GUID minted once on first read.</summary>
    public string InstallId { get { lock (_lock) { var v = JsonFile.Str(_o, "install_id"); if (v != null && v.Length >= 32) return v; var g = Guid.NewGuid().ToString(); _o["install_id"] = g; return g; } } }
    /// <summary>
    /// Assigning null removes last_host, so the getter returns null again.
    /// </summary>
    public string? LastHost { get { lock (_lock) return JsonFile.Str(_o, "last_host"); } set { lock (_lock) { if (value is null) _o.Remove("last_host"); else _o["last_host"] = value; } } }

    /// <summary>A notice (maintenance / update / survival) was seen before.</summary>
    public bool NoticeSeen(string id) => Seen("seen_notices", id);
    /// <summary>
    /// Only the 20 most recently marked notice ids are kept. Re-marking an id moves it to the
    /// newest end.
    /// </summary>
    public void MarkNoticeSeen(string id) => MarkSeen("seen_notices", new[] { id }, 20);
    /// <summary>A per-host capacity-package alert id was shown before.</summary>
    public bool PackageAlertSeen(string id) => Seen("seen_package_alerts", id);
    public void MarkPackageAlertSeen(string id) => MarkSeen("seen_package_alerts", new[] { id }, 20);
    /// <summary>An announcement (bulletin) id was seen before.</summary>
    public bool AnnouncementSeen(string id) => Seen("seen_announcements", id);
    /// <summary>
    /// Announcements seen and announcements read are two separate lists, each capped at
    /// SeenAnnouncementsMax (100).
    /// </summary>
    public void MarkAnnouncementsSeen(IEnumerable<string> ids) => MarkSeen("seen_announcements", ids, SeenAnnouncementsMax);
    /// <summary>An announcement was actually opened (distinct from merely having been shown).</summary>
    public bool AnnouncementRead(string id) => Seen("read_announcements", id);
    public void MarkAnnouncementsRead(IEnumerable<string> ids) => MarkSeen("read_announcements", ids, SeenAnnouncementsMax);
    /// <summary>
    /// The getter hides a stored value that ShareDevices.Kind does not recognize. The setter stores
    /// any non-null string as given, so filtering happens only on read.
    /// </summary>
    public string? ShareDevice { get { lock (_lock) { var d = JsonFile.Str(_o, "share_device"); return ShareDevices.Kind(d) == null ? null : d; } } set { lock (_lock) { if (value == null) _o.Remove("share_device"); else _o["share_device"] = value; } } }
    /// <summary>
    /// Same pattern as ShareDevice: an unrecognized stored method reads as null.
    /// </summary>
    public string? ShareMethod { get { lock (_lock) { var m = JsonFile.Str(_o, "share_method"); return ShareDevices.IsMethod(m) ? m : null; } } set { lock (_lock) { if (value == null) _o.Remove("share_method"); else _o["share_method"] = value; } } }
    /// <summary>A curated video id was already offered once.</summary>
    public bool VideoSeen(string id) => Seen("seen_videos", id);
    /// <summary>
    /// Video ids get a larger cap of 300 entries.
    /// </summary>
    public void MarkVideosSeen(IEnumerable<string> ids) => MarkSeen("seen_videos", ids, 300);
    /// <summary>A shared answer was seen — keyed by its own key (e.g. app+id+ts), so edited answers count as new.</summary>
    public bool AnswerSeen(string key) => Seen("seen_answers", key);
    public void MarkAnswerSeen(string key) => MarkSeen("seen_answers", new[] { key }, SeenAnnouncementsMax);
    /// <summary>
    /// Dropping the whole list makes every answer key read as unseen again.
    /// </summary>
    public void ClearAnswersSeen() { lock (_lock) _o.Remove("seen_answers"); }
    public const int SeenAnnouncementsMax = 100;
    /// <summary>
    /// Scans the array linearly and ignores entries that are not strings. A missing key, or one
    /// that is not an array, reads as not seen.
    /// </summary>
    private bool Seen(string key, string id) { lock (_lock) return _o[key] is JsonArray a && a.Any(x => x is JsonValue v && v.TryGetValue<string>(out var s) && s == id); }
    private void MarkSeen(string key, IEnumerable<string> ids, int max)
    {
        // Duplicates are removed before the lock is taken. An empty input returns without creating
        // or rewriting the stored list.
        var add = ids.Distinct().ToList();
        if (add.Count == 0) return;
        lock (_lock)
        {
            // Merge with the existing list, then keep the newest `max`.
            var existing = (_o[key] as JsonArray)?.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null).OfType<string>().Where(s => !add.Contains(s)).ToList() ?? new List<string>();
            existing.AddRange(add);
            // TakeLast keeps the newest entries. With max 20, 19 kept ids and 3 new ones make 22,
            // so the two oldest are dropped. The array is rebuilt each time instead of appended
            // to.
            _o[key] = new JsonArray(existing.TakeLast(max).Select(x => (JsonNode?)x).ToArray());
        }
    }

    // — Pending payment —
    public PendingPurchase? PendingPurchase { get { lock (_lock) return TelroVia.Core.PendingPurchase.FromJson(_o["pending_payment"]); } set { lock (_lock) { if (value is null) _o.Remove("pending_payment"); else _o["pending_payment"] = value.ToJson(); } } }

    /// <summary>The chosen server id.</summary>
    public string? ActiveServer
    {
        get { lock (_lock) return JsonFile.Str(_o, "active_server"); }
        set { lock (_lock) { if (value is null) _o.Remove("active_server"); else _o["active_server"] = value; } }
    }

    /// <summary>Latest ping result. null if no ping yet.</summary>
    public PingResult? LastPing
    {
        get
        {
            lock (_lock)
            {
                var n = _o["last_ping"];
                // A missing entry, or one that is not an object, reads as no ping yet.
                if (n is not JsonObject) return null;
                // ms, down, up, target and speed_tunnel may come back null. tunnel falls back to
                // false and ts to 0, and the cast to long drops any fractional part of ts.
                return new PingResult(
                    JsonFile.Num(n, "ms"),
                    JsonFile.Bool(n, "tunnel") == true,
                    (long)(JsonFile.Num(n, "ts") ?? 0),
                    JsonFile.Num(n, "down"),
                    JsonFile.Num(n, "up"),
                    JsonFile.Str(n, "target"),
                    JsonFile.Bool(n, "speed_tunnel"));
            }
        }
        set
        {
            lock (_lock)
            {
                if (value is null) { _o.Remove("last_ping"); return; }
                var o = new JsonObject { ["ms"] = value.Ms, ["tunnel"] = value.Tunnel, ["ts"] = value.Ts };
                // Optional fields are written only when present, so the getter reads them back as
                // null.
                if (value.Down is { } d) o["down"] = d;
                if (value.Up is { } u) o["up"] = u;
                if (value.Target != null) o["target"] = value.Target;
                // The download may come off a different tunnel than the latency — keep both.
                if (value.SpeedTunnel is { } st) o["speed_tunnel"] = st;
                // The whole last_ping object is replaced rather than merged, so fields left out of
                // the new value disappear.
                _o["last_ping"] = o;
            }
        }
    }
}

/// <summary>A tunnel problem report: which uplink (network kind + carrier), when, and a cut detail.</summary>
public sealed record ProblemReport(
    string? ServerId,   // the box the tunnel was built to
    string Kind,        // connect | lost
    DateTime At,        // UTC
    string? Network,    // wifi | ethernet | other — the interface kind carrying the failed tunnel
    string? Carrier,    // the reported carrier
    string? Detail)     // the most recent log lines, cut
{
    /// <summary>
    /// The two values used for Kind.
    /// </summary>
    public const string Connect = "connect";   // failed to connect
    public const string Lost = "lost";         // dropped mid-use
    /// <summary>
    /// The cap in characters that Cut applies to the detail.
    /// </summary>
    public const int DetailMax = 200;

    /// <summary>
    /// Null fields are kept as JSON nulls rather than omitted. SpecifyKind only relabels At and
    /// does not convert the clock value, so At must already hold UTC.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["serverId"] = ServerId,
        ["kind"] = Kind,
        // At is taken as UTC and stamped with a literal Z.
        ["at"] = DateTime.SpecifyKind(At, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
        ["network"] = Network,
        ["carrier"] = Carrier,
        ["detail"] = Detail,
    };

    /// <summary>Detail as it leaves the machine: newlines flattened to spaces, trimmed, capped.</summary>
    public static string? Cut(string? detail)
    {
        // Null, empty or whitespace-only detail becomes null.
        if (string.IsNullOrWhiteSpace(detail)) return null;
        // Each CR and LF becomes its own space, so "a\r\nb" becomes "a  b". Only the ends are
        // trimmed.
        var one = detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A 250-character line keeps its first 200 characters; shorter text is returned unchanged.
        return one.Length > DetailMax ? one[..DetailMax] : one;
    }

    /// <summary>Interface kind of the uplink, for the report: wifi, ethernet, or other.</summary>
    public static string NetworkKind(System.Net.NetworkInformation.NetworkInterfaceType t) => t switch
    {
        System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "wifi",
        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => "ethernet",
        _ => "other", // cellular/WWAN and anything unknown
    };

    /// <summary>Network kind for a tunnel's uplink instance (ifindex), or the bare wifi flag when that interface is gone.</summary>
    public static string? NetworkOf(Uplink? u)
    {
        // With no uplink there is nothing to look up, so the result is null.
        if (u is null) return null;
        // The three listed exception types are swallowed and fall through to the Wi-Fi flag; any
        // other exception propagates.
        try
        {
            // Interfaces are matched by their IPv4 index. Interfaces with no IPv4 properties are
            // skipped.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                var p = ni.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4) ? ni.GetIPProperties().GetIPv4Properties() : null;
                // The first interface whose index matches decides the kind.
                if (p != null && p.Index == u.IfIndex) return NetworkKind(ni.NetworkInterfaceType);
            }
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or NotSupportedException or InvalidOperationException) { }
        return u.Wifi ? "wifi" : null; // interface gone: the flag still says whether Wi-Fi was the uplink
    }
}
