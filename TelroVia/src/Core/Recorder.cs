/*
 * Runs a background thread that, once a second, finds the game's connections to the match-port
 * range, opens a match record when one is live, and closes it once no flow has moved for
 * MatchTimeout seconds or the session or DNS-only row goes down. Each tick, Tick reads the engine
 * state, Peers updates the per-flow byte and time map and returns the live peers, SearchStep
 * advances the opponent-search watcher, and then mode-specific pings run in parallel before a
 * Sample, with Link's signal and load, is appended. Match state is guarded by _lock, and the
 * tunnel ping ring by _ringLock for readers on other threads. A match is written to a JSON file
 * named by its start second at samples 1, 11, 21 and so on and again at Finish, which deletes
 * short matches and keeps only the newest KeepMatches files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelroVia.Core;

/// <summary>
/// While the game's flow to the match server is alive, measure every second the round trip to the
/// server and to the gateway, and keep the match on the device (matches folder).
/// </summary>
public sealed class Recorder(Engine engine, Action<string> log)
{
    /// <summary>
    /// Compared against both the session's Routing, where a session routed this way yields no peers
    /// at all, and a match's Mode, where such a match ends as soon as the DNS-only row is off.
    /// </summary>
    public const string DnsMode = "dns"; // a row in matches, free of the tunnel

    /// <summary>
    /// Inclusive range; a flow outside it is still tracked when the busy-flow watcher marks it
    /// interactive or it is already in _flows.
    /// </summary>
    private const int MatchPortMin = 5730, MatchPortMax = 5739;
    /// <summary>
    /// Seconds on the Now() clock: a flow silent longer than MatchTimeout drops out, a match
    /// shorter than MinMatch is deleted, and PlayQuiet is both the window that counts as play and
    /// the interval between DNS-only uplink lookups.
    /// </summary>
    private const double MatchTimeout = 20, MinMatch = 60, PlayQuiet = 10;
    /// <summary>
    /// Finish deletes files beyond this count in ordinal name order; names are start seconds, so
    /// that order follows time while the numbers keep the same digit count.
    /// </summary>
    private const int KeepMatches = 200;
    private readonly Engine _engine = engine;
    private readonly object _lock = new();
    /// <summary>
    /// Entries not seen this tick and older than MatchTimeout are removed in Peers, and Finish
    /// clears the whole map.
    /// </summary>
    private readonly Dictionary<(string dst, string proto, int port), (long bytes, double at)> _flows = []; // endpoint→(bytes,last-move-time)
    /// <summary>
    /// Filled by Event from any thread with absolute times; Tick and Finish drain it, rebasing each
    /// time to seconds since the match start.
    /// </summary>
    private readonly ConcurrentQueue<MatchEvent> _events = new();
    /// <summary>
    /// Null between matches; Tick creates it on the first tick with live peers and Finish clears
    /// it.
    /// </summary>
    private MatchData? _rec;
    /// <summary>
    /// Port of the main peer, used for the TCP fallback ping.
    /// </summary>
    private int _targetPort;
    /// <summary>
    /// Unix seconds of the last change in the game's byte total; 0 means it never moved.
    /// </summary>
    private double _gameMovedAt;
    /// <summary>
    /// Starting at -1 makes the first tick always compare unequal; a first total of 0 then stores 0
    /// without stamping movement.
    /// </summary>
    private long _gameBytes = -1; // game upload+download bytes of the last tick

    /// <summary>
    /// Replaced as a whole object each tick, so readers on other threads see one consistent
    /// snapshot.
    /// </summary>
    public volatile LiveInfo Live = LiveInfo.Idle;
    public volatile string? SiteIp; // the server's address as the site mode resolved it (no tunnel to take it from)
    public bool Searching => _search.Active;
    public volatile bool DnsOnly;   // the DNS-only row: the session is down but the game still plays

    // The uplink the recorder should watch: in DNS-only mode there is no session to ask, so the
    // adapter is looked up directly — refreshed rarely.
    private bool _dns;
    /// <summary>
    /// Cached adapter for the DNS-only row; _dnsUplinkAt 0 forces a fresh lookup on the next call.
    /// </summary>
    private Uplink? _dnsUplink;
    private double _dnsUplinkAt;

    /// <summary>
    /// With _dnsUplinkAt at 995 and now at 1000 the cached adapter is returned; at 1005 or later
    /// Engine.FindUplink runs again.
    /// </summary>
    private Uplink? UplinkNow()
    {
        if (!_dns) return _engine.Uplink;
        var now = Now();
        if (now - _dnsUplinkAt >= PlayQuiet) { _dnsUplink = Engine.FindUplink(); _dnsUplinkAt = now; }
        return _dnsUplink;
    }

    // The NIC the uplink rides on, for the load gauge — re-resolved when the uplink's interface changes.
    private NetworkInterface? _nic;
    /// <summary>
    /// -1 means no interface has been resolved.
    /// </summary>
    private int _nicIndex = -1;
    /// <summary>
    /// Fed the interface's combined byte counter each sample; reset on an interface change and at
    /// every match start.
    /// </summary>
    private readonly LoadMeter _load = new();
    /// <summary>
    /// Interface index the match is currently on; Link records a network event when the uplink's
    /// index differs.
    /// </summary>
    private int? _netIf;
    private string? _netKind;       // diagnosed network-kind — a change of it is itself a match-moment
    private long? _handshakeAt;     // last-handshake stamp — a new one mid-match is a rekey
    private bool _heavyWarned;      // the uplink went heavy during this match — told once
    /// <summary>
    /// MultiBytesTotal at match start; the match stores only the growth past it.
    /// </summary>
    private long _multiBase;

    // The search-for-an-opponent watcher.
    private readonly SearchWatch _search = new();
    private readonly SearchFlows _searchFlows = new();
    private readonly BusyFlows _busyFlows = new();
    private bool _stunMoved, _sweepMoved;                    // this tick's movement on the STUN and sweep ports
    private double _playAt = double.NegativeInfinity;        // last time the game's two-way traffic showed play
    private string? _searchKey;                              // mode|server — a change of it voids the search
    /// <summary>
    /// Captured when the search turns active and attached to the record SearchDone builds.
    /// </summary>
    private (string id, string? name, string via, string? network) _searchAt; // where the search started

    /// <summary>
    /// Receives the file name of a kept match only.
    /// </summary>
    public Action<string>? Finished { get; set; }
    public Action<double>? HeavyStarted { get; set; } // the uplink is being used heavily during a match
    public Action<SearchRecord>? Searched { get; set; } // the search just ended — stored on its own by the caller

    // Which kind of tethered link carries the game: a remote-NDIS or Apple mobile adapter → USB;
    // otherwise a metered WiFi → a phone hotspot; else null. Pure, so it is testable.
    public static string? TetherOf(string? description, bool wifi, bool metered)
    {
        // A description such as "Remote NDIS Compatible Device" gives "usb" even on WiFi; failing
        // that, only WiFi that is also metered gives "hotspot".
        if (description != null && Regex.IsMatch(description, "Remote NDIS|RNDIS|Apple Mobile Device", RegexOptions.IgnoreCase)) return "usb";
        return wifi && metered ? "hotspot" : null;
    }

    // The tunnel's server port: behind the local FEC proxy it is the FEC port, else the
    // endpoint's own, else the session's.
    public static int? PortOf(Session st, AwgInfo info)
    {
        // Behind the local FEC proxy a FecPort of 0 yields null without falling back to the
        // endpoint or session port.
        if (st.Fec && info.Endpoint.Contains(Engine.SpeederLocal))
            return st.FecPort > 0 ? st.FecPort : null;
        var c = info.Endpoint.LastIndexOf(':');
        // An endpoint ending in ":51820" gives 51820; a missing, unparsable or out-of-range port
        // falls through to the session's port.
        if (c > 0 && int.TryParse(info.Endpoint.AsSpan(c + 1), out var p) && p is > 0 and < 65536)
            return p;
        return st.Port > 0 ? st.Port : null;
    }

    /// <summary>
    /// Cached by interface index; the cache hits only while _nic is non-null, so a failed or empty
    /// lookup is retried on the next call.
    /// </summary>
    private NetworkInterface? Nic(Uplink? u)
    {
        if (u is null)
        {
            _nic = null;
            _nicIndex = -1;
            return null;
        }
        if (_nic != null && _nicIndex == u.IfIndex) return _nic;
        _nicIndex = u.IfIndex;
        _nic = null;
        _load.Reset(); // a new interface starts its own load count
        try
        {
            // Matches by IPv4 interface index, the same number the uplink carries.
            _nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties()?.Index == u.IfIndex);
        }
        catch (Exception ex) when (ex is NetworkInformationException or NotSupportedException or InvalidOperationException) { }
        return _nic;
    }

    /// <summary>
    /// Combined received and sent bytes; null when there is no interface or the statistics cannot
    /// be read, and LoadMeter is fed that null.
    /// </summary>
    private static long? Bytes(NetworkInterface? n)
    {
        if (n is null) return null;
        try
        {
            var s = n.GetIPStatistics();
            return s.BytesReceived + s.BytesSent;
        }
        catch (Exception ex) when (ex is NetworkInformationException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    // Link status for this sample: WiFi signal and uplink load are taken straight from the
    // interface; in the tunnel mode also rekeys, the port and the via mode from the session.
    private (double? signal, double? load) Link(MatchData rec, Session st, double t, double now)
    {
        var up = UplinkNow();
        var nic = Nic(up);
        // Match start sets _netIf to the starting adapter, so this fires only on a real change,
        // including the uplink disappearing.
        if (up?.IfIndex != _netIf)
        {
            // A switch of the adapter mid-match is recorded as a moment of its own.
            var kind = ProblemReport.NetworkOf(up) ?? "none";
            // The detail joins old and new kinds, so losing the uplink ends it with "→none".
            rec.Events.Add(new MatchEvent(Math.Round(t), "network", (_netKind ?? "none") + "→" + kind));
            _netIf = up?.IfIndex;
            _netKind = kind;
        }
        // Signal is read only for a WiFi uplink with a resolved interface, else null.
        var sig = up is not null && up.Wifi && nic is not null ? Wlan.Signal(nic.Id) : null;
        // The band is taken once per match, from the first WiFi sample that has an interface.
        if (up is { Wifi: true } && rec.Band is null && nic is not null) rec.Band = Wlan.BandOf(Wlan.Channel(nic.Id));
        // Once battery saver is seen on it stays recorded; until then it is checked every sample.
        if (rec.Saver != true) rec.Saver = HealthProbe.BatterySaverOn();
        var (load, heavy) = _load.Feed(Bytes(nic), now);
        // Every heavy sample adds an event, while HeavyStarted fires once per match; the meter's
        // load divided by 1000 is shown as Mbps.
        if (heavy && load is { } l)
        {
            rec.Events.Add(new MatchEvent(Math.Round(t), "heavy", $"{l / 1000:0} Mbps"));
            if (!_heavyWarned)
            {
                _heavyWarned = true;
                try { HeavyStarted?.Invoke(l / 1000); }
                catch (Exception ex) { log("هشدار ترافیک: " + ex.Message); }
            }
        }
        if (st.Mode == "awg")
        {
            var info = Engine.AwgInfo();
            if (info.HandshakeAt is { } hs)
            {
                // The first stamp after a match start only sets the base, because match start
                // clears _handshakeAt.
                if (_handshakeAt is { } prev && hs > prev)
                    rec.Events.Add(new MatchEvent(Math.Round(t), "rekey", null));
                _handshakeAt = hs;
            }
            // A port or via that cannot be read leaves the earlier value in place.
            rec.Port = PortOf(st, info) ?? rec.Port;
            rec.Via = _engine.CurrentVia ?? rec.Via;
        }
        return (sig, load is { } v ? Math.Round(v) : null);
    }

    public void Event(string kind, string? detail = null)
    {
        // Dropped while no match is live; the time stays absolute until Tick rebases it.
        if (Live.Active) _events.Enqueue(new MatchEvent(Now(), kind, detail));
    }

    // Seconds since the game's own connection last carried a byte; read from other threads.
    public double GameIdleSeconds => _gameMovedAt <= 0 ? double.MaxValue : Now() - Interlocked.CompareExchange(ref _gameMovedAt, 0, 0);

    // The tunnel gateway's recent pings — lost ones and round trips, one match's window.
    private readonly object _ringLock = new();
    private readonly Queue<bool> _tunnelLost = new();
    /// <summary>
    /// Counts lost pings among the newest window entries; with defaults, 3 losses in the last 10
    /// returns true. The ring holds at most 30 entries, is cleared at match start and is filled
    /// only in the awg mode.
    /// </summary>
    public bool TunnelLossRecently(int window = 10, int min = 3)
    {
        lock (_ringLock) return _tunnelLost.Skip(Math.Max(0, _tunnelLost.Count - window)).Count(x => x) >= min;
    }
    private readonly Queue<double?> _tunnelMs = new();
    // The last measured tunnel round-trips (ms, null where the ping was lost).
    public List<double?> TunnelPings()
    {
        lock (_ringLock) return [.. _tunnelMs]; // snapshot under the lock — the recorder's thread appends under the same one.
    }

    /// <summary>
    /// Unix seconds with a millisecond fraction; every time in this class uses this clock.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public void Start() => new Thread(Run) { IsBackground = true, Name = "recorder" }.Start();

    /// <summary>
    /// A tick that throws is logged and the loop goes on; the sleep fills the rest of the second
    /// with a 50 ms floor, so a 0.3 s tick sleeps 0.7 s and a 1.4 s tick sleeps 0.05 s.
    /// </summary>
    private void Run()
    {
        while (true)
        {
            var sw = Stopwatch.StartNew();
            try { lock (_lock) Tick(); }
            catch (Exception ex) { log("recorder: " + ex.Message); }
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0.05, 1.0 - sw.Elapsed.TotalSeconds)));
        }
    }

    // Candidate server endpoints — TCP and UDP to the match-port range. Two sources: the engine's
    // own connections (proxied mode), and the game process over ETW or its TCP table (direct mode).
    private List<(string dst, string proto, int port, double lastMove)> Peers(bool direct)
    {
        var now = Now();
        var seen = new HashSet<(string dst, string proto, int port)>();
        // A direct (DNS-only) session has no proxy connection list to read — the game process is the source.
        if (direct)
        {
            // The game's process ids are handed to ETW every tick so it follows restarts of the
            // game.
            var pids = WinNet.PidsByName(["eFootball.exe"]).Select(p => p.Pid).ToHashSet();
            EtwNet.GamePids = pids;
            if (EtwNet.Running)
            {
                // ETW gives every flow's own byte count and the time it last moved.
                foreach (var (dst, proto, port, bytes, moveAt) in EtwNet.Flows(MatchTimeout))
                    if (port is >= MatchPortMin and <= MatchPortMax) { seen.Add((dst, proto, port)); _flows[(dst, proto, port)] = (bytes, moveAt); }
            }
            else if (pids.Count > 0)
            {
                // Fallback while ETW is still coming up: take the process's own TCP connections.
                foreach (var (pid, _, dst, port) in WinNet.TcpConnections())
                    if (pids.Contains(pid) && port is >= MatchPortMin and <= MatchPortMax) { var k = (dst, "tcp", port); seen.Add(k); _flows[k] = (0L, now); }
            }
        }
        long game = 0;
        // Direct and DNS-only ticks read no engine connections, yet the search and busy watchers
        // still get an empty Begin/End pass.
        var connections = direct ? new JsonArray() : _engine.Connections();
        _searchFlows.Begin();
        _busyFlows.Begin();
        foreach (var c in connections)
        {
            var md = c?["metadata"];
            if (!string.Equals(Path.GetFileName(JsonFile.Str(md, "processPath") ?? ""), "eFootball.exe", StringComparison.OrdinalIgnoreCase)) continue;
            // d is the connection's running total; the sum over the game's connections becomes
            // this tick's game total.
            var d = (long)((JsonFile.Num(c, "upload") ?? 0) + (JsonFile.Num(c, "download") ?? 0));
            game += d;
            var port = (int)(JsonFile.Num(md, "destinationPort") ?? 0);
            var dsti = JsonFile.Str(md, "destinationIP") ?? "";
            var proto = JsonFile.Str(md, "network") ?? "tcp";
            // Without an engine id, protocol, address and both ports make the key.
            var idK = JsonFile.Str(c, "id") ?? $"{proto}|{dsti}|{port}|{JsonFile.Str(md, "sourcePort")}";
            if (SearchFlows.IsStun(port) || SearchFlows.IsSweep(port)) _searchFlows.See(idK, port, d);
            var (busyInteractive, busyDownload) = _busyFlows.See(idK, proto, port, d);

            if (dsti == "" || dsti.Contains(':')) continue; // no address or IPv6 — not the server
            var key = (dsti, proto, port);
            // A flow enters on a match port or when interactive, and stays while tracked even if
            // neither holds later.
            if (!(port is >= MatchPortMin and <= MatchPortMax || busyInteractive || _flows.ContainsKey(key)))
                continue;
            seen.Add(key);
            // Byte growth since the last tick, 0 for a flow seen for the first time.
            var delta = _flows.TryGetValue(key, out var prev) ? d - prev.bytes : 0;
            var playing = now - _playAt <= PlayQuiet;
            // Play starts only from an interactive flow; within 10 s of it a UDP flow with a busy
            // download or at least 150 new bytes extends it.
            if (busyInteractive || playing && proto == "udp" && (busyDownload || delta >= 150)) _playAt = now; // two-way peer traffic is the game
            if (!_flows.TryGetValue(key, out var before)) _flows[key] = (d, now);
            else if (d != before.bytes && (port is >= MatchPortMin and <= MatchPortMax || busyDownload)) _flows[key] = (d, now); // match ports and busy downloads count as movement
        }
        (_stunMoved, _sweepMoved) = _searchFlows.End();
        _busyFlows.End();
        // Only the proxied source updates the game byte total, so GameIdleSeconds does not advance
        // on direct ticks.
        if (!direct && game != _gameBytes)
        {
            if (game > 0) Interlocked.Exchange(ref _gameMovedAt, now);
            _gameBytes = game;
        }
        // Materialised with ToList because entries are removed while iterating.
        foreach (var k in _flows.Where(kv => now - kv.Value.at > MatchTimeout && !seen.Contains(kv.Key)).Select(kv => kv.Key).ToList()) _flows.Remove(k);
        // A socket that stopped moving is no longer a living destination.
        return _flows.Where(kv => now - kv.Value.at <= MatchTimeout).Select(kv => (kv.Key.dst, kv.Key.proto, kv.Key.port, kv.Value.at)).ToList();
    }

    private void Tick()
    {
        var st = _engine.State;
        var direct = st.Mode == "direct";
        // The DNS-only row counts only while no session is up.
        var dns = !st.Up && DnsOnly; // DNS-only row: no session exists, the game plays on the clean network
        if (dns != _dns) _dnsUplinkAt = 0; // a row change re-resolves the adapter on the next tick
        _dns = dns;
        // DNS-only reads the game process; an up session not routed by DnsMode reads its own
        // source; anything else has no peers.
        var peers = dns ? Peers(true) : st.Up && st.Routing != DnsMode ? Peers(direct) : [];
        var now = Now();
        // Runs after Peers so the search sees this tick's STUN and sweep movement.
        SearchStep(st, direct, now);

        var rec = _rec;
        if (peers.Count > 0)
        {
            if (rec is null)
            {
                Directory.CreateDirectory(Paths.Matches);
                var up = UplinkNow();
                var nic = Nic(up);
                // Start is rounded to a tenth of a second, while the file name keeps only whole
                // seconds.
                _rec = rec = new MatchData
                {
                    Start = Math.Round(now, 1),
                    Server = direct || dns ? null : st.ServerIp,
                    Location = dns ? null : st.ServerName,
                    Mode = dns ? DnsMode : st.Mode,
                    Fec = !dns && st.Fec,
                    ServerId = direct || dns ? null : _engine.SiteServerId, // which site this server came from
                    Network = ProblemReport.NetworkOf(up),
                    Tether = Recorder.TetherOf(nic?.Description, up?.Wifi == true, up?.Wifi == true && Tweaks.Metered()),
                };
                while (_events.TryDequeue(out _)) { } // events from before the match window do not belong in it
                lock (_ringLock) { _tunnelLost.Clear(); _tunnelMs.Clear(); } // the tunnel ping window is one match
                _load.Reset();       // zero the bytes/time start for THIS match's uplink-load gauge
                // The match starts on this adapter — a switch off it is recorded as a moment.
                _netIf = up?.IfIndex;
                _netKind = rec.Network ?? "none";
                _handshakeAt = null; // the previous session's last handshake is not this one's base
                _heavyWarned = false;
                _multiBase = _engine.MultiBytesTotal;
                log("مسابقه شروع شد: " + string.Join("، ", peers.Select(p => $"{p.dst}:{p.port}/{p.proto}")));
                // The search learns the match began at the match's own start time.
                _search.MatchOpened(rec.Start);
            }
            // LastSeen only grows, to the newest last-move among the peers.
            rec.LastSeen = Math.Max(rec.LastSeen, peers.Max(p => p.lastMove));
            if (rec.LastSeen - rec.Start >= MinMatch) SearchDone(_search.MatchKept()); // the search ended in this match
            // OrderBy puts false first, so UDP peers sort last and Last picks the most recently
            // moved UDP peer; with TCP at 100, UDP at 95 and UDP at 99, the UDP peer at 99 wins.
            var main = peers.OrderBy(p => p.proto == "udp").ThenBy(p => p.lastMove).Last();
            rec.Target = main.dst;
            _targetPort = main.port;
            // Every peer seen during the match is kept once, as "address:port/protocol".
            foreach (var x in peers) { var p = $"{x.dst}:{x.port}/{x.proto}"; if (!rec.Peers.Contains(p)) rec.Peers.Add(p); }
        }
        // The helper is on only while a match is open and play was seen within PlayQuiet.
        _engine.HelperForMatch(rec is not null && now - _playAt <= PlayQuiet);
        if (rec is null)
        {
            // Idle ticks keep the last kept match's file name.
            Live = new LiveInfo(false, null, 0, 0, null, null, Live.LastFile);
            return;
        }
        // With LastSeen at 1000 the match ends at now 1021; it also ends when the DNS-only row
        // goes off for a DNS-only match, or the session goes down for any other.
        if (now - (rec.LastSeen == 0 ? now : rec.LastSeen) > MatchTimeout || (rec.Mode == DnsMode ? !dns : !st.Up)) { Finish(); return; }
        while (_events.TryDequeue(out var ev)) rec.Events.Add(ev with { T = Math.Max(0, Math.Round(ev.T - rec.Start)) });

        // Sample time in seconds since the match start, to a tenth.
        var t = Math.Max(0, Math.Round(now - rec.Start, 1));
        var (sig, load) = Link(rec, st, t, now);
        var multi = _engine.MultiCard;
        if (multi is not null) rec.MultiKind = multi.Kind;
        var mb = _engine.MultiBytesTotal - _multiBase;
        // MultiBytes is stored once a kind is known or bytes grew, never below 0.
        if (rec.MultiKind is not null || mb > 0) rec.MultiBytes = Math.Max(0, mb);
        // link, siteRtt and hostRtt stay null in the modes that do not measure them.
        double? rtt, server, gateway, link = null, siteRtt = null, hostRtt = null;
        if (dns)
        {
            // The DNS-only row measures from the clean network: the server, the network's own
            // gateway and the site's address.
            var target = rec.Target!; var dnsPort = _targetPort; var up = UplinkNow(); var site = SiteIp;
            // ICMP probes run on pool threads while the TCP round trip runs here; .Result then
            // waits for each. Targets containing ':' get no ICMP probe.
            var probe = Task.Run(() => target.Contains(':') ? null : WinNet.IcmpPing(target, up?.Src));
            var gw = Task.Run<double?>(() => up is not null && !string.IsNullOrEmpty(up.Gateway) && !up.Ipv6 ? WinNet.IcmpPing(up.Gateway, up.Src) ?? -1 : null);
            var siteProbe = Task.Run<double?>(() => up is not null && site is not null ? WinNet.IcmpPing(site, up.Src) ?? -1 : null);
            server = WinNet.TcpRtt(target, up?.Src) ?? WinNet.TcpPing(target, dnsPort, target.Contains(':') ? null : up?.Src);
            rtt = probe.Result;
            link = gw.Result;             // -1 — the gateway did not answer
            siteRtt = siteProbe.Result;   // -1 — the site did not answer
            // A gateway reply of -1 is kept in link but becomes null in gateway.
            gateway = link is >= 0 ? link : null;
        }
        else if (st.Mode == "awg")
        {
            // Over the tunnel: the server and the tunnel gateway from the client's tunnel address;
            // the uplink gateway, the site and the server's host from the uplink.
            var target = rec.Target!; var p = _targetPort; var src = st.ClientIp; var tunGw = _engine.TunGw;
            // Both probes leave from the client's tunnel address, so they travel through the
            // tunnel.
            var probe = Task.Run(() => WinNet.IcmpPing(target, src));
            var gw = Task.Run(() => WinNet.IcmpPing(tunGw, src));
            var u = _engine.Uplink;
            var sid = SiteIp;
            var host = st.ServerIp; // the remote's address, past the tunnel
            // The uplink gateway, site and remote host are pinged from the uplink's address,
            // outside the tunnel; -1 marks no reply.
            var wan = Task.Run<double?>(() => u is not null && !string.IsNullOrEmpty(u.Gateway) && !u.Ipv6 ? WinNet.IcmpPing(u.Gateway, u.Src) ?? -1 : null);
            var siteProbe = Task.Run<double?>(() => u is not null && sid is not null ? WinNet.IcmpPing(sid, u.Src) ?? -1 : null);
            var hostProbe = Task.Run<double?>(() => u is not null && !string.IsNullOrEmpty(host) ? WinNet.IcmpPing(host, u.Src) ?? -1 : null);
            // ICMP over the tunnel may go unanswered; the TCP handshake across it is the round trip then.
            server = WinNet.TcpRtt(target, src) ?? WinNet.TcpPing(target, p, src);
            rtt = probe.Result;
            gateway = gw.Result;
            link = wan.Result;
            siteRtt = siteProbe.Result;
            hostRtt = hostProbe.Result;
            lock (_ringLock)
            {
                // A null tunnel-gateway ping counts as lost; both rings are trimmed to their
                // newest 30 entries.
                _tunnelLost.Enqueue(gateway is null);
                while (_tunnelLost.Count > 30) _tunnelLost.Dequeue();
                _tunnelMs.Enqueue(gateway);
                while (_tunnelMs.Count > 30) _tunnelMs.Dequeue();
            }
        }
        else
        {
            // Without a tunnel only the server and the uplink's gateway are measured.
            var target = rec.Target!; var p = _targetPort; var up = _engine.Uplink;
            var probe = Task.Run(() => target.Contains(':') ? null : WinNet.IcmpPing(target, up?.Src));
            var gw = Task.Run(() => up is not null ? WinNet.IcmpPing(up.Gateway, up.Src) : null);
            // ICMP may be blocked by the server; a TCP connect is an answered SYN = alive.
            server = WinNet.TcpRtt(target, up?.Src) ?? WinNet.TcpPing(target, p, target.Contains(':') ? null : up?.Src);
            rtt = probe.Result;
            gateway = gw.Result;
        }

        var s = new Sample(t, rtt, server, gateway, link, siteRtt, hostRtt, sig, load);
        rec.Samples.Add(s);
        // Count % 10 == 1 saves at samples 1, 11, 21 and so on, so a crash loses at most about ten
        // seconds.
        if (rec.Samples.Count % 10 == 1) Save();                               // durable without rewriting the whole file on every sample
        Live = new LiveInfo(true, NameOf(rec), rec.Start, t, rec.Target, s, null);
    }

    /// <summary>
    /// Start 1234.7 gives "1234.json"; the cast truncates.
    /// </summary>
    private static string NameOf(MatchData rec) => $"{(long)rec.Start}.json";

    private void Save()
    {
        var j = _rec!.ToJson();
        // A null end marks the file as a match still being recorded.
        j["end"] = null;
        JsonFile.Write(Path.Combine(Paths.Matches, NameOf(_rec!)), j);
    }

    private void Finish()
    {
        var rec = _rec;
        _rec = null;
        // Clearing here makes the next match's first delta start from zero.
        _flows.Clear(); // stale per-flow counters must not seed the next match's peer deltas
        if (rec is null) return;
        var file = Path.Combine(Paths.Matches, NameOf(rec));
        // A match whose LastSeen was never set lasts 0 seconds and is deleted as short.
        var last = (rec.LastSeen == 0 ? rec.Start : rec.LastSeen) - rec.Start;
        // Drop the dead tail — samples and events after the game's traffic last moved.
        rec.Samples = [.. rec.Samples.Where(x => x.T <= last + 1)];
        rec.End = Math.Round(rec.Start + last, 1);
        if (last < MinMatch) // a brief connection on the match port (catalog, shop) is not a match
        {
            // The file may exist from an interim save; File.Delete does not throw when it does
            // not.
            File.Delete(file);
            log($"جلسه\u200Cی کوتاه روی پورت مسابقه ({last:0} ثانیه) ذخیره نشد");
        }
        else
        {
            while (_events.TryDequeue(out var ev)) rec.Events.Add(ev with { T = Math.Max(0, Math.Round(ev.T - rec.Start)) });
            rec.Events = [.. rec.Events.Where(e => e.T <= last + 1)];
            JsonFile.Write(file, rec.ToJson());
            log($"مسابقه ثبت شد: {last / 60.0:0.0} دقیقه، {rec.Samples.Count} نمونه");
            // Keep the newest KeepMatches matches.
            foreach (var f in Directory.GetFiles(Paths.Matches, "*.json").Order(StringComparer.Ordinal).SkipLast(KeepMatches)) File.Delete(f);
            // A failing callback is logged and does not stop Finish.
            try { Finished?.Invoke(Path.GetFileName(file)); }
            catch (Exception ex) { log("گزارش مسابقه: " + ex.Message); }
        }
        Live = new LiveInfo(false, null, 0, 0, null, null, last >= MinMatch ? Path.GetFileName(file) : null); // a kept match tells the user where its report is
        // The search is told whether this match was long enough to count.
        SearchDone(_search.MatchClosed(Now(), last >= MinMatch)); // the search is kept only when this match counted
    }

    // Known-quit: the app decided eFootball is gone, so the match ends now.
    public void StopMatch() { lock (_lock) { DiscardSearch(); Finish(); } }

    // One tick of the search — after Peers has measured this tick's search-port movement.
    // Inside _lock with Tick, so it cannot race a match starting in the same tick.
    private void SearchStep(Session st, bool direct, double now)
    {
        // A session that is down or direct voids any search and clears the port-movement flags.
        if (!st.Up | direct) { DiscardSearch(); _searchFlows.Reset(); _stunMoved = _sweepMoved = false; return; }
        // Mode, server id and server address together; a change of any voids an active search.
        var key = $"{st.Mode}|{st.ServerId}|{st.ServerIp}";
        if (_search.Active && key != _searchKey) DiscardSearch(); // session switched: the old search is void
        var was = _search.Active;
        // Tick returns a result only when the search ends, which SearchDone then logs and passes
        // on.
        var r = _search.Tick(now, _stunMoved, _sweepMoved);
        // Where the search started is captured only on the tick it turns active.
        if (!was && _search.Active)
            { _searchKey = key; _searchAt = (_engine.SiteServerId, string.IsNullOrEmpty(st.ServerName) ? null : st.ServerName, st.Fec ? "fec" : "direct", ProblemReport.NetworkOf(_engine.Uplink)); log("جست\u200Cوجوی حریف شروع شد"); }
        SearchDone(r);
    }

    private void DiscardSearch()
    {
        // Only an active search is discarded and logged.
        if (!_search.Active) return;
        _search.Discard();
        log("جست\u200Cوجوی حریف نیمه\u200Cکاره ماند (اتصال قطع یا عوض شد) و ثبت نشد");
    }

    // Logged where it happens; the caller decides where the finished search is stored.
    private void SearchDone(SearchResult? r)
    {
        // A null result means no search ended, so nothing is logged or reported.
        if (r is null) return;
        log(r.Outcome == "found" ? $"حریف پیدا شد بعد از {r.Seconds} ثانیه" : $"جست\u200Cوجو بدون حریف تمام شد ({r.Seconds} ثانیه)");
        var (id, name, via, network) = _searchAt;
        // The search's Unix start is converted for the record, and a failing callback is logged.
        try { Searched?.Invoke(new SearchRecord(SearchRecord.FromUnix(r.Start), r.Seconds, r.Outcome, id, name, via, network, r.StunRounds, r.Sweeps)); }
        catch (Exception ex) { log("گزارش جست\u200Cوجوی حریف: " + ex.Message); }
    }
}
