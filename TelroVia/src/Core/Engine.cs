using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class Engine
{
    public const string AwgIf = "efb0";
    public const string TunIf = "eBoosterTUN";
    /// <summary>The old interface's name from versions before eBooster.</summary>
    public const string LegacyTunIf = "TelroViaTUN";
    public const string SpeederLocal = "127.0.0.1:4096";
    public const string FakeIpNet = "198.18.0.0/15";
    public const string GameExe = "eFootball.exe";
    public const string DirectMode = "direct";
    public const string GateMode = "gate";
    public const string GateDns = "1.1.1.1";
    /// <summary>Address pinged for the direct internet when no recent game server answers.</summary>
    public static readonly string DirectPingFallback = ClientApi.Probe("1.1.1.1");
    public const int MatchPortMin = 5730, MatchPortMax = 5739;
    private const string NrptTag = "TelroVia";
    /// <summary>DNS address that clients of the shared network use; sing-box answers it.</summary>
    public const string ShareDns = "172.19.0.2";
    /// <summary>Fallback DNS server when the uplink's own server cannot be found.</summary>
    public const string ShareFallbackDns = "8.8.8.8";

    public const string DownloadTag = "download";
    public const string SteamTag = "steam";
    public const string TunnelTag = "tunnel";
    public const string DirectTag = "direct";
    public const string GameDlTag = "game-dl";

    public const double MatchAliveSeconds = 8;

    private const int HelperUnknown = -1;
    private const int HelperOff = 0;
    private const int HelperOn = 1;

    private readonly Action<string> _log;
    private TunnelConfig? _cfg;
    private GateConfig? _gate;
    private volatile GateConfig? _steamVia;
    private volatile bool _steamOnDownload;
    private volatile bool _gameOnDownload;
    private (int Port, string Secret)? _clash;
    private int _probePort;
    private volatile bool _closed;
    private int _fails;
    private int _rotateGen;
    public volatile string? Busy;
    public volatile Geo? Geo;
    public volatile Uplink? Uplink;
    public volatile string? ConnectingServerId;
    private int _candIdx;
    private volatile bool _stopping;
    private int _multiGen;
    private volatile MultiLink.Card? _multiCard;
    private volatile bool _multiViaIran;
    private long _multiSince;
    private volatile Process? _waysProc;
    private string? _chosenLine;
    private volatile bool _helperIran;
    private volatile int _phoneIf;
    private volatile Process? _helperProc;
    private int _weakGen;

    /// <summary>"Which internet does the user have": direct = regular internet (does not use sing-box or the uplink).</summary>
    public static string DirectName => L.T("اینترنت مستقیم");

    public static string[] ShareSuffixes(IEnumerable<string> gameNamespaces)
        => [.. Plan.GameNamespaces.Concat(gameNamespaces ?? [])
            .Select(n => n.TrimStart('.'))
            .Concat(Plan.ConsoleDomains).Concat(Plan.GooglePlayDomains).Concat(Plan.AppleStoreDomains).Concat(Plan.AdDomains)
            .Where(n => n.Length > 0 && !n.Equals("blob.core.windows.net", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    public bool Sharing { get; set; }

    public static TunnelConfig WithDnsMode(TunnelConfig c, bool dnsMode) => c;

    public static bool FecAllowed(string? routing) => routing != "dns";

    private static string ProcessRegex(IEnumerable<string> exes)
        => "(?i)(?:^|[\\\\/])(?:" + string.Join("|", exes.Select(Regex.Escape)) + ")$";

    public static string GameRegexFor(IReadOnlyList<string> games)
        => games == null ? GameProcessRegex
           : ProcessRegex(games.Concat(SteamProcesses).Distinct(StringComparer.OrdinalIgnoreCase));

    private bool Plain => _open == "plain";

    public volatile IReadOnlyList<string> GameExes = ["eFootball.exe"];
    public volatile IReadOnlyList<string> GameNamespaces = [];

    private readonly object _lock = new();
    /// <summary>Kill all tunnel child processes when the app crashes or is closed from Task Manager.</summary>
    private readonly WinNet.KillOnCloseJob _job = new();
    private readonly Dictionary<string, (Process P, StreamWriter Log)> _procs = new();
    /// <summary>Short Status cache: the app asks for status very frequently.</summary>
    private (DateTime T, Status S) _statusCache = (DateTime.MinValue, new Status());
    /// <summary>When the key exchange was last repaired softly.</summary>
    private DateTime _healed = DateTime.MinValue;
    /// <summary>Receive byte count in the tunnel and when it last moved.</summary>
    private long _rxLast = -1;
    private DateTime _rxMovedAt = DateTime.MinValue;
    /// <summary>When the "tunnel receives data, no change" log was last written.</summary>
    private DateTime _keptLog = DateTime.MinValue;
    /// <summary>AmneziaWG server UDP port currently in use.</summary>
    private int _awgPort = 27016;
    /// <summary>Current flow opening method (stun, plain, ...).</summary>
    private volatile string _open = "stun";
    public volatile Session State = Session.Down;
    /// <summary>Server list of the current location, in the preferred order.</summary>
    private List<TunnelConfig> _cands = [];
    /// <summary>When each path last failed.</summary>
    private readonly Dictionary<string, DateTime> _failedAt = [];
    private TimeSpan _retryEvery = TimeSpan.FromSeconds(300), _retryDelay = TimeSpan.FromSeconds(300);
    private DateTime _retryAt = DateTime.MaxValue;
    public string PathPref { get; set; } = "auto";
    private DateTime _probeAt = DateTime.MinValue;
    private int _probeMisses;
    /// <summary>When suspended FEC is tried again.</summary>
    private DateTime _fecRetryAt = DateTime.MinValue;
    /// <summary>How many times FEC has been tried again (3 minutes first, then 5 minutes).</summary>
    private int _fecRetryStep;
    private volatile bool _fecRetrying;
    /// <summary>Second internet cards that could not reach the server, and until when they are skipped.</summary>
    private readonly ConcurrentDictionary<int, DateTime> _multiRefused = new();
    /// <summary>Where the second copies go for each card; missing means the server itself.</summary>
    private readonly ConcurrentDictionary<int, string> _multiDst = new();
    private volatile MultiLink.Status _multiStatus = MultiLink.Status.Nothing;
    private readonly MultiUsage _multiUsage = new();
    private DateTime _remeasureAt = DateTime.MaxValue;
    private readonly ConcurrentDictionary<int, DateTime> _phoneIranRefused = new();
    private volatile int _helperState = HelperUnknown;

    public Engine(Action<string> log)
    {
        _log = log;
        MultiLink.Log ??= log;
        Prefs = new Prefs();
        MultiLink.Enabled = Prefs.TwoNet;
    }

    public Prefs Prefs { get; }
    public Recorder? Recorder { get; set; }

    public string ClientIp => _cfg?.Address ?? "10.66.0.2";

    public string TunGw => _gate != null ? "10.66.0.1" : _cfg?.Dns ?? "10.66.0.1";

    public string? SiteServerId => State is { Up: true, Mode: "awg" } ? _cfg is { Imported: false } c ? c.Id : null : null;

    public string? CurrentVia => State is { Up: true, Mode: "awg" } ? _cfg?.Via : null;

    /// <summary>Whether the tunnel received data within the last seconds.</summary>
    private bool Receiving(double seconds)
    {
        var rx = AwgInfo().Rx;
        var now = DateTime.UtcNow;
        if (rx != _rxLast) { _rxLast = rx; _rxMovedAt = now; }
        return (now - _rxMovedAt).TotalSeconds <= seconds;
    }

    private string Routing => _gate != null ? "game" : _cfg?.Routing ?? "game";

    private bool FecSetting => FecAllowed(Routing);

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static Uplink? FindUplink()
    {
        MultiLink.KeepPhoneSecond();
        return WinNet.FindUplink();
    }

    // =====================================================================
    // Processes (helpers)
    // =====================================================================

    private Process Spawn(string name, string exe, IEnumerable<string> args, string? input = null)
    {
        var logPath = Path.Combine(Paths.Run, $"{name}.log");
        var sw = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false))
        { AutoFlush = true };
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Paths.Run,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // LineFec.Hand can pass the key on stdin.
            RedirectStandardInput = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // Kill the child when the app is shut down.
        _job.Add(p);
        if (Prefs.GamePriority) RaisePriority(p, name);
        DataReceivedEventHandler h = (_, e) =>
        {
            if (e.Data == null) return;
            try { lock (sw) sw.WriteLine(e.Data); }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        };
        p.OutputDataReceived += h;
        p.ErrorDataReceived += h;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        LineFec.Hand(p, input);
        _procs[name] = (p, sw);
        return p;
    }

    private void RaisePriority(Process p, string name)
    {
        try { p.PriorityClass = ProcessPriorityClass.High; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A process may exit or not grant the priority — log and carry on with the default class.
            _log($"اولویت {name} تغییر نکرد: {e.Message}");
        }
    }

    private void Stop(string name)
    {
        if (!_procs.Remove(name, out var t))
            return;
        if (name == "speeder")
        {
            var line = LineFec.LastStats(ProcLog(name));
            if (line != null) _log(line);
        }
        try
        {
            if (!t.P.HasExited) { t.P.Kill(); t.P.WaitForExit(5000); }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        lock (t.Log) t.Log.Dispose();
        t.P.Dispose();
    }

    private bool Alive(string name)
    {
        try { return _procs.TryGetValue(name, out var t) && !t.P.HasExited; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Last characters of a log file that is still open for writing.</summary>
    private static string Tail(string path, int n = 300)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            var s = sr.ReadToEnd().Trim();
            return s.Length <= n ? s : s[^n..];
        }
        catch (IOException) { return ""; }
    }

    private static string ProcLog(string name) => Tail(Path.Combine(Paths.Run, $"{name}.log"));

    // =====================================================================
    // Startup cleanup
    // =====================================================================

    public void StartupCleanup()
    {
        Paths.EnsureDirs();
        var oldNames = Paths.Binaries.Where(n => n.EndsWith(".exe")).ToList();
        WinNet.KillByExePath([.. oldNames.Select(Paths.Binary), .. oldNames.Select(n => Path.Combine(Paths.LegacyBin, n))]);

        Nrpt(false);
        EtwNet.Stop();
        // Remove the host route left over from the previous session.
        if (Prefs.LastHost != null) WinNet.HostRouteDel(Prefs.LastHost);
    }

    // =====================================================================
    // AmneziaWG interface
    // =====================================================================

    private void ConfigureEfb0()
    {
        var ip = ClientIp;
        var ipArg = "'" + ip.Replace("'", "''") + "'";
        var mtu = _cfg?.Mtu ?? 1160;
        var r = WinNet.PowerShell(
            "$a='" + AwgIf + "'; $n=0; " +
            "while(-not (Get-NetAdapter -Name $a -EA SilentlyContinue) -and $n -lt 50){Start-Sleep -Milliseconds 100; $n++};" +
            "Get-NetIPAddress -InterfaceAlias $a -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetIPAddress -Confirm:$false -EA SilentlyContinue;" +
            "Get-NetRoute -InterfaceAlias $a -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetRoute -Confirm:$false -EA SilentlyContinue;" +
            $"Set-NetIPInterface -InterfaceAlias $a -AddressFamily IPv4 -Dhcp Disabled -NlMtuBytes {mtu} -InterfaceMetric 9000" +
            " -PolicyStore ActiveStore -EA Stop;" +
            $"New-NetIPAddress -InterfaceAlias $a -IPAddress {ipArg} -PrefixLength 16 -PolicyStore ActiveStore -EA Stop | Out-Null;" +
            "New-NetRoute -InterfaceAlias $a -DestinationPrefix 0.0.0.0/0 -NextHop 0.0.0.0 -RouteMetric 9000 -PolicyStore ActiveStore -EA Stop | Out-Null;" +
            "Set-DnsClient -InterfaceAlias $a -RegisterThisConnectionsAddress $false -EA SilentlyContinue;" +
            "Disable-NetAdapterBinding -Name $a -ComponentID ms_tcpip6 -EA SilentlyContinue;" +
            // Allow pings to the tunnel address on every firewall profile.
            "if(-not (Get-NetFirewallRule -Name 'eBooster-tunnel-ping' -EA SilentlyContinue)){" +
            "New-NetFirewallRule -Name 'eBooster-tunnel-ping' -DisplayName 'eBooster tunnel ping' -Direction Inbound " +
            "-Protocol ICMPv4 -IcmpType 8 -LocalAddress 10.66.0.0/16 -Action Allow -Profile Any -EA SilentlyContinue | Out-Null};" +
            // Wait until the new address is usable.
            "$n=0; while((Get-NetIPAddress -InterfaceAlias $a -IPAddress " + ipArg + " -EA SilentlyContinue).AddressState -ne 'Preferred' -and $n -lt 50){Start-Sleep -Milliseconds 100; $n++}; 'OK'",
            60);
        if (!r.Out.Contains("OK"))
        {
            var err = string.IsNullOrEmpty(r.Err) ? r.Out : r.Err;
            throw new InvalidOperationException(L.T("تنظیم کارت شبکه\u200Cی efb0 ناموفق بود: ") + (err.Length > 200 ? err[^200..] : err));
        }
    }

    private void Nrpt(bool on)
    {
        var useGameList = Routing != "all";
        IReadOnlyList<string> names = on && useGameList ? GameNamespaces : [];
        var listFile = Path.Combine(Paths.Run, "nrpt-games.txt");
        if (names.Count > 0)
        {
            Directory.CreateDirectory(Paths.Run);
            File.WriteAllLines(listFile, names);
        }
        var keepIr = Routing == "dns" ? Uplink?.IfIndex : null;
        WinNet.PowerShell(NrptScript(on, !useGameList, TunGw, names.Count > 0 ? listFile : null, keepIr), 60);
    }

    /// <summary>PowerShell script that replaces the app's own name resolution policy rules.</summary>
    public static string NrptScript(bool on, bool all, string tunGw, string? gameList, int? keepIrOnIfIndex = null)
    {
        tunGw = tunGw.Replace("'", "''");
        var s = "Get-DnsClientNrptRule | Where-Object Comment -eq '" + NrptTag + "' | ForEach-Object { Remove-DnsClientNrptRule -Name $_.Name -Force };";
        if (on)
        {
            var ns = all ? "'.'" : string.Join(",", Plan.TunnelNamespaces.Select(n => $"'{n}'"));
            s += $"Add-DnsClientNrptRule -Namespace @({ns}) -NameServers '{tunGw}' -Comment '{NrptTag}' | Out-Null;";
            if (keepIrOnIfIndex is { } ifi)
            {
                s += $"$d=@((Get-DnsClientServerAddress -InterfaceIndex {ifi} -AddressFamily IPv4 -EA SilentlyContinue).ServerAddresses |" +
                     $" Where-Object {{ $_ -and $_ -ne '{tunGw}' }}); if($d.Count -gt 0){{ Add-DnsClientNrptRule -Namespace '.ir' -NameServers $d" +
                     $" -Comment '" + NrptTag + "' -EA SilentlyContinue | Out-Null }};";
            }
            // The game list is read from a file and added 100 names at a time.
            if (!all && gameList != null)
                s += $"$g = @(Get-Content -LiteralPath '{gameList.Replace("'", "''")}' -Encoding UTF8 | Where-Object {{ $_ }});" +
                     $"for ($i = 0; $i -lt $g.Count; $i += 100) {{ Add-DnsClientNrptRule -Namespace $g[$i..([Math]::Min($i + 99, $g.Count - 1))] " +
                     $"-NameServers '{tunGw}' -Comment '" + NrptTag + "' | Out-Null }};";
        }
        return s + "Clear-DnsClientCache";
    }

    // =====================================================================
    // Tunnel
    // =====================================================================
    #region Pings
    public bool TunnelAlive(double timeout = 8)
    {
        var sw = Stopwatch.StartNew();
        var dst = TunGw;
        var src = ClientIp;
        while (sw.Elapsed.TotalSeconds < timeout)
        {
            if (WinNet.IcmpPing(dst, src) != null) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    private bool FlowHolds() => FlowTest.Holds(HoldPings().Select(p => (p.At, p.Ms != null)), 4);

    /// <summary>Pings through the tunnel for 4 seconds, four per second.</summary>
    private List<ProbePing> HoldPings()
    {
        var dst = TunGw; var src = ClientIp;
        var sw = Stopwatch.StartNew();
        var tasks = new List<(double At, Task<double?> T)>();
        while (sw.Elapsed.TotalSeconds < 4)
        {
            var at = sw.Elapsed.TotalSeconds;
            tasks.Add((at, Task.Run(() => WinNet.IcmpPing(dst, src))));
            var left = at + 0.25 - sw.Elapsed.TotalSeconds;
            if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
        }
        try { Task.WaitAll([.. tasks.Select(p => p.T)], TimeSpan.FromSeconds(1.5)); } catch (AggregateException) { }
        return [.. tasks.Select(p => new ProbePing(p.At, p.T.IsCompletedSuccessfully ? p.T.Result : null))];
    }

    /// <summary>Hold pings for this server; null when another server is in use.</summary>
    public (string Flow, List<ProbePing> Pings)? HoldCheckInUse(string serverId)
    {
        if (SiteServerId != serverId) return null;
        var flow = State.Open;
        var pings = HoldPings();
        return SiteServerId == serverId ? (flow, pings) : null;
    }
    #endregion

    public Action<string>? BringingUp { get; set; }

    private FlowResult FlowCheck(double firstTimeout, int try_ = 1, int of = 1)
    {
        var msg = FlowTest.BusyText(_open, try_, of);
        var old = Busy;
        if (old != AppService.Disconnecting)
            Busy = msg;
        try
        {
            if (!TunnelAlive(firstTimeout)) return FlowResult.NoAnswer;
            if (FlowHolds()) return FlowResult.Ok;
            _sawCut = true;
            return FlowResult.Cut;
        }
        finally
        {
            if (Busy == msg) Busy = old;
        }
    }

    private static string FlowWhy(FlowResult r) => r == FlowResult.Cut ? "جواب داد و بعد از چند ثانیه قطع شد" : "جواب نداد";

    private string RememberedOpen() => Prefs.FlowModeFor(FlowMode.NetKey(Uplink), _cfg!.Host);
    private void RememberOpen(string mode)
    {
        Prefs.RememberFlowMode(FlowMode.NetKey(Uplink), _cfg!.Host, mode);
        Prefs.Save();
    }

    /// <summary>Switches the flow opening method and picks a fresh local port for it.</summary>
    private void NewFlow(string mode)
    {
        _open = mode;
        Awg.SetSignatures(AwgIf, _cfg!, Plain);
        var r = new Random();
        for (var tries = 0; tries < 3; tries++)
        {
            var p = PortRotation.NextPort(r, 0);
            try
            {
                if (!Plain) FlowOpener.Open(_cfg!.Host, _awgPort, p);
                Awg.SetListenPort(AwgIf, p);
                return;
            }
            catch (Exception) { }
        }
        Awg.SetListenPort(AwgIf, 0);
    }

    private string DirectEp => $"{_cfg!.Host}:{_awgPort}";

    private bool DirectAlive(bool mainOnly = false, bool fresh = false)
    {
        var main = _cfg!.AwgPort;
        var order = FlowMode.Order(RememberedOpen());
        int[] ports = mainOnly ? [main] : [main, .. _cfg.AltPorts.Where(p => p != main)];
        var first = true;
        var total = ports.Length * order.Length;
        var step = 0;
        foreach (var p in ports)
        {
            var changed = p != _awgPort;
            _awgPort = p;
            foreach (var mode in order)
            {
                if (!(first && fresh) || changed || mode != _open) NewFlow(mode);
                if (changed) { Awg.SetEndpoint(AwgIf, _cfg, DirectEp); changed = false; }
                first = false;
                var res = FlowCheck(p == main ? 7 : 6, ++step, total);
                if (res == FlowResult.Ok)
                {
                    if (p != main) _log($"UDP {main} جواب نداد؛ وصل شد از پورت جایگزین UDP {p}");
                    RememberOpen(mode);
                    return true;
                }
                _log($"UDP {p} {FlowMode.Name(mode)}: {FlowWhy(res)}");
            }
        }
        _awgPort = main;
        return false;
    }

    private bool AwgUp(bool speeder)
    {
        Spawn("amneziawg", Paths.Binary("amneziawg-go.exe"), [AwgIf, _cfg!.Mtu.ToString()]);
        try { Awg.WaitReady(AwgIf, 15); }
        catch (Exception) { throw new InvalidOperationException(L.T("amneziawg-go اجرا نشد: ") + ProcLog("amneziawg")); }
        var fec = false;
        if (speeder && _cfg.HasFec)
        {
            try { SpeederUp(); fec = true; }
            catch (Exception e) { _log(e.Message); }
        }
        Awg.Configure(AwgIf, _cfg, fec ? SpeederLocal : DirectEp, fec, Plain);
        ConfigureEfb0();
        return fec;
    }

    private void SpeederUp()
    {
        if (Alive("speeder")) return;
        LineFec.WayWords = null; _helperProc = null; _waysProc = null; _chosenLine = null;
        _remeasureAt = DateTime.MaxValue;
        _helperState = HelperUnknown; _helperIran = false;
        _phoneIf = 0; LineFec.HelperWaiting = false;
        if (!_cfg!.HasFec)
            throw new InvalidOperationException(L.T("این کانفیگ FEC ندارد"));
        if (_cfg.Ways.Count > 0)
        {
            if (LineFecWays()) return;
            if (_cfg.Via == "transit" || _fecRetrying)
                throw new InvalidOperationException(L.T("ضد گم\u200Cشدن بسته از هیچ راهی جواب نداد"));
        }
        else if (!Plain && LineFecUp()) return;
        var fin = Plain ? 0 : FlowOpener.TryOpen(_cfg!.Host, _cfg.FecPort!.Value, 0);
        string[] out_ = fin > 0 ? ["--out-addr", $"0.0.0.0:{fin}"] : [];
        Spawn("speeder", Paths.Binary("speederv2.exe"),
              ["-c", $"-l{SpeederLocal}", $"-r{_cfg!.Host}:{_cfg.FecPort}", .. Plan.SpeederFec,
               "-k", _cfg.FecKey!, .. out_]);
        Thread.Sleep(300);
        if (!Alive("speeder"))
            throw new InvalidOperationException(L.T("UDPspeeder اجرا نشد: ") + ProcLog("speeder"));
    }

    private void FecOn()
    {
        SpeederUp();
        Awg.SetPath(AwgIf, _cfg!, SpeederLocal, true);
    }

    private void FecOff()
    {
        if (Alive("amneziawg"))
        {
            try { Awg.SetPath(AwgIf, _cfg!, DirectEp, false); }
            catch (Exception) { }
        }
        Stop("speeder");
    }

    /// <summary>Whether the AmneziaWG endpoint points at the running UDP speeder.</summary>
    private bool FecActive()
    {
        if (!Alive("speeder") || !Alive("amneziawg")) return false;
        try { return Awg.Show(AwgIf).Endpoint.Contains(SpeederLocal); }
        catch (Exception) { return false; }
    }

    // =====================================================================
    // sing-box configuration
    // =====================================================================

    private JsonObject SingboxConfig()
    {
        _sessionSharing = Sharing;
        var plan = new SingboxPlan(_gate == null ? _cfg : null, _gate, Uplink?.Ipv6 ?? false,
                                   _clash!.Value.Port, _clash.Value.Secret, _probePort, Path.Combine(Paths.Run, "sing-box.log"))
        {
            Via = Uplink,
            SteamVia = _steamVia,
            SteamOnDownload = _steamOnDownload,
            GameOnDownload = _gameOnDownload,
            GameExes = GameExes,
            Sharing = _sessionSharing,
            GameNamespaces = GameNamespaces,
            UplinkDns = _sessionSharing ? UplinkDnsServer() : Engine.ShareFallbackDns,
            FecVia = _gate == null ? LineFec.Via()?.Ip : null,
            FecOutside = _gate == null && _cfg?.Ways.Count > 0
                ? LineFec.WayHosts(LineFec.WithTestWays(_cfg.Ways)) : null,
        };
        return BuildSingbox(plan);
    }

    public GateConfig? SteamVia => _steamVia;
    public bool SteamOnDownload => State.Up && _steamVia != null && _steamOnDownload;
    public bool GameOnDownload => State.Up && _steamVia != null && _gameOnDownload;

    /// <summary>IPv4 DNS server of the uplink card, for clients of the shared network.</summary>
    private string? UplinkDnsServer()
    {
        try
        {
            var upIf = Uplink?.IfIndex;
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                var ip = ni.GetIPProperties();
                if (upIf is { } upIfIndex && (!ni.Supports(NetworkInterfaceComponent.IPv4) || ip.GetIPv4Properties()?.Index != upIfIndex)) continue;
                foreach (var a in ip.DnsAddresses)
                {
                    var s = a.ToString();
                    if (a.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a)
                        && !s.StartsWith("10.66.", StringComparison.Ordinal)
                        && !s.StartsWith("172.19.0.", StringComparison.Ordinal)) return s;
                }
            }
        }
        catch (Exception e) when (e is NetworkInformationException or InvalidOperationException) { }
        return ShareFallbackDns;
    }

    public static JsonObject BuildSingbox(SingboxPlan p)
    {
        static JsonArray Consoles() => new(Plan.ConsoleDomains.Concat(Plan.KonamiDomains).Select(d => (JsonNode)d).ToArray());
        JsonArray White() => new(ShareSuffixes(p.GameNamespaces).Select(d => (JsonNode)d).ToArray());

        var gate = p.Gate;
        var cfg = p.Awg;
        if (gate == null && cfg == null) throw new ArgumentException("a session needs a config or a gate");
        var routing = gate?.Routing ?? cfg!.Routing;
        if (gate != null) routing = "game";
        var steam = gate != null && gate.Download ? null : p.SteamVia;
        if (routing == "all") steam = null;   // Everything already goes through the tunnel
        var tunOut = gate == null
            ? new JsonObject
              {
                  ["type"] = DirectMode,
                  ["tag"] = TunnelTag,
                  ["bind_interface"] = AwgIf,
                  ["inet4_bind_address"] = cfg!.Address,
              }
            : gate.TunnelOutbound(p.Via, TunnelTag);
        var address = new JsonArray("172.19.0.1/30");
        if (p.Ipv6) address.Add("fdfe:dcba:9876::1/126");
        var rules = new JsonArray(new JsonObject { ["inbound"] = new JsonArray("probe-in"), ["outbound"] = TunnelTag });
        if (gate == null)
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray("10.66.0.0/16"), ["outbound"] = TunnelTag });
        else
        {
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray("10.66.0.1/32"), ["port"] = 53, ["action"] = "hijack-dns" });
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray("10.66.0.0/16"), ["action"] = "reject" });
        }
        var sharing = p.Sharing && routing == "game";
        if (sharing)
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray("172.19.0.2/32"), ["port"] = 53, ["action"] = "hijack-dns" });
        var serverIp = gate != null ? gate.Ip : cfg!.Host;
        if (routing == "all")
        {
            rules.Add(new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray(Engine.FakeIpNet), ["outbound"] = DirectMode });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectMode });
        }
        else
        {
            var gameRegex = GameRegexFor(p.GameExes);
            JsonArray Procs() => new(gameRegex);
            rules.Add(new JsonObject { ["process_path_regex"] = Procs(), ["ip_version"] = 6, ["action"] = "reject" });
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray(Engine.FakeIpNet), ["outbound"] = DirectMode });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectMode });
            if (steam != null)
            {
                rules.Add(new JsonObject { ["process_path_regex"] = new JsonArray(Engine.SteamProcessRegex), ["outbound"] = SteamTag });
                rules.Add(new JsonObject { ["process_path_regex"] = Procs(), ["network"] = "tcp", ["port"] = new JsonArray(Engine.GameDownloadPorts.Select(x => (JsonNode)x).ToArray()), ["outbound"] = GameDlTag });
            }
            rules.Add(new JsonObject { ["process_path_regex"] = Procs(), ["outbound"] = TunnelTag });
            rules.Add(new JsonObject { ["network"] = new JsonArray("tcp", "udp"), ["port"] = new JsonArray(80, 443), ["action"] = "sniff" });
            rules.Add(new JsonObject { ["domain_suffix"] = Consoles(), ["ip_version"] = 6, ["action"] = "reject" });
            rules.Add(new JsonObject { ["domain_suffix"] = Consoles(), ["outbound"] = TunnelTag });
            if (sharing)
            {
                rules.Add(new JsonObject { ["domain_suffix"] = White(), ["ip_version"] = 6, ["action"] = "reject" });
                rules.Add(new JsonObject { ["domain_suffix"] = White(), ["outbound"] = TunnelTag });
                rules.Add(new JsonObject { ["port_range"] = new JsonArray($"{Engine.MatchPortMin}:{Engine.MatchPortMax}"), ["outbound"] = TunnelTag });
            }
        }

        var dns = new JsonObject
        {
            ["servers"] = new JsonArray(new JsonObject
            { ["type"] = "local", ["tag"] = "local" }),
        };
        if (gate != null)
        {
            ((JsonArray)dns["servers"]!).Add(new JsonObject { ["type"] = "tcp", ["tag"] = "remote",
                ["server"] = GateDns, ["detour"] = TunnelTag });
            dns["final"] = "remote";
        }
        if (sharing)
        {
            var game = "remote";
            if (gate == null)
            {
                game = "games";
                ((JsonArray)dns["servers"]!).Add(new JsonObject { ["type"] = "udp", ["tag"] = "games",
                    ["server"] = "10.66.0.1", ["detour"] = TunnelTag });
            }
            ((JsonArray)dns["servers"]!).Add(new JsonObject { ["type"] = "udp", ["tag"] = "plain", ["server"] = p.UplinkDns });
            dns["rules"] = new JsonArray(new JsonObject
            { ["domain_suffix"] = new JsonArray(ShareSuffixes(p.GameNamespaces).Select(d => (JsonNode)d).ToArray()), ["server"] = game });
            dns["final"] = "plain";
            dns["reverse_mapping"] = true;
        }
        var tun = new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["interface_name"] = Engine.TunIf,
            ["address"] = address,
            ["mtu"] = 9000,
            ["auto_route"] = true,
            ["strict_route"] = false,
            ["stack"] = "gvisor",
            ["dns_mode"] = "disabled",
        };
        // The server itself and the FEC hosts stay outside the tunnel.
        if (serverIp != null && AwgConfFormat.IsIPv4(serverIp))
            tun["route_exclude_address"] = new JsonArray(serverIp + "/32");
        if (p.FecVia is { } fecVia && tun["route_exclude_address"] is JsonArray excl && fecVia != serverIp)
            excl.Add(fecVia + "/32");
        if (p.FecOutside != null && tun["route_exclude_address"] is JsonArray outside)
            foreach (var ip in p.FecOutside)
                if (ip != serverIp && ip != p.FecVia && AwgConfFormat.IsIPv4(ip)) outside.Add(ip + "/32");
        var outbounds = new JsonArray
        {
            tunOut,
            new JsonObject { ["type"] = "direct", ["tag"] = "direct",},
        };
        if (steam != null)
        {
            outbounds.Add(steam.TunnelOutbound(p.Via, DownloadTag));
            // The selectors are switched later through the Clash API without rebuilding the configuration.
            outbounds.Add(new JsonObject { ["type"] = "selector", ["tag"] = SteamTag,
                ["outbounds"] = new JsonArray(DownloadTag, TunnelTag),
                ["default"] = p.SteamOnDownload ? DownloadTag : TunnelTag,
                ["interrupt_exist_connections"] = true });
            outbounds.Add(new JsonObject { ["type"] = "selector", ["tag"] = GameDlTag,
                ["outbounds"] = new JsonArray(TunnelTag, DownloadTag),
                ["default"] = p.GameOnDownload ? DownloadTag : TunnelTag,
                ["interrupt_exist_connections"] = true });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true, ["output"] = p.LogPath },
            ["dns"] = dns,
            ["inbounds"] = new JsonArray(tun, new JsonObject
            {
                ["type"] = "mixed", ["tag"] = "probe-in",
                ["listen"] = "127.0.0.1", ["listen_port"] = p.ProbePort,
            }),
            ["outbounds"] = outbounds,
            ["route"] = new JsonObject
            {
                ["find_process"] = true,
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local",
                ["rules"] = rules,
                ["final"] = routing == "all" ? TunnelTag : DirectMode,
            },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = $"127.0.0.1:{p.ClashPort}",
                    ["secret"] = p.ClashSecret,
                },
            },
        };
    }

    // =====================================================================
    // sing-box process
    // =====================================================================

    private void SingboxUp()
    {
        _clash = (FreePort(), Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
        _probePort = FreePort(); // Port of the mixed inbound used for probes through the tunnel.
        var cfg = Path.Combine(Paths.Run, "sing-box.json");
        JsonFile.Write(cfg, SingboxConfig());
        Spawn("singbox", Paths.Binary("sing-box.exe"), ["run", "-c", cfg, "-D", Paths.Run, "--disable-color"]);
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 15)
        {
            if (!Alive("singbox")) break;
            try { ClashGet("/version", 2); Thread.Sleep(500); return; }
            catch (Exception) { Thread.Sleep(200); }
        }
        var e = Tail(Path.Combine(Paths.Run, "sing-box.log"));
        throw new InvalidOperationException(L.T("sing-box اجرا نشد: ") + (string.IsNullOrEmpty(e) ? ProcLog("singbox") : e));
    }

    public JsonNode? ClashGet(string path, double timeout = 2)
        => ClashSend(HttpMethod.Get, path, null, timeout);

    private JsonNode? ClashSend(HttpMethod method, string path, JsonNode? body, double timeout)
    {
        var cl = _clash ?? throw new InvalidOperationException("sing-box is not running");
        using var req = new HttpRequestMessage(method, $"http://127.0.0.1:{cl.Port}{path}");
        req.Headers.Add("Authorization", "Bearer " + cl.Secret);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
        using var resp = Direct.Send(req, cts.Token);
        resp.EnsureSuccessStatusCode();
        var text = new StreamReader(resp.Content.ReadAsStream(cts.Token)).ReadToEnd();
        return JsonNode.Parse(string.IsNullOrEmpty(text) ? "{}" : text);
    }

    private bool _sessionSharing;

    /// <summary>The busiest programs or hosts over one second, in Mbps, from the Clash API connection list.</summary>
    public List<(string Name, double AvgMbps)> TopTraffic(int top = 3)
    {
        static Dictionary<string, (string Name, double Bytes)> snap(JsonArray conns)
        {
            var d = new Dictionary<string, (string, double)>();
            foreach (var x in conns)
            {
                if (x == null) continue;
                var id = JsonFile.Str(x, "id"); if (string.IsNullOrEmpty(id)) continue;
                var meta = x["metadata"];
                var path = JsonFile.Str(meta, "processPath");
                var name = !string.IsNullOrEmpty(path) ? Path.GetFileName(path)
                         : (JsonFile.Str(meta, "host") is { Length: > 0 } h ? h : JsonFile.Str(meta, "destinationIP") ?? "?");
                d[id] = (name, (JsonFile.Num(x, "upload") ?? 0) + (JsonFile.Num(x, "download") ?? 0));
            }
            return d;
        }
        var first = snap(Connections());
        if (first.Count == 0) return [];
        Thread.Sleep(1000);
        var second = snap(Connections());
        var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, (name, now)) in second)
        {
            var before = first.TryGetValue(id, out var e) ? e.Bytes : 0;
            var d = Math.Max(0, now - before);
            totals[name] = totals.GetValueOrDefault(name) + d;
        }
        return [.. totals.OrderByDescending(kv => kv.Value).Take(top).Where(kv => kv.Value > 0)
                         .Select(kv => (kv.Key, Math.Round(kv.Value * 8 / 1e6, 1)))];
    }

    /// <summary>Clash API: list of all open connections.</summary>
    public JsonArray Connections()
    {
        try
        {
            return (ClashGet("/connections")?["connections"] as JsonArray) ?? new JsonArray();
        }
        catch (Exception) { return new JsonArray(); }
    }

    private void Teardown()
    {
        Interlocked.Increment(ref _rotateGen); // Stops the port rotation loop.
        Interlocked.Increment(ref _multiGen);  // Stops the two-internet loop.
        Interlocked.Increment(ref _weakGen);   // Stops the weak-link loop.
        _multiCard = null;
        _multiViaIran = false;
        Stop("singbox");
        Stop("speeder");
        Stop("amneziawg");
        _clash = null;
    }

    /// <summary>Whether a flow answered and was then cut during this connection attempt.</summary>
    private bool _sawCut;

    // ---------------------------------------------------------------------
    // Tunnel

    private ConnectResult BringUp(bool quick = false)
    {
        var errs = new Dictionary<string, string>();
        var ok = false;
        var noAnswer = false;
        string? detail = null;
        _awgPort = _cfg!.AwgPort;
        _open = FlowMode.Order(RememberedOpen())[0];
        _sawCut = false;
        // Keep the start time on reconnect.
        var since = State.Up ? State.Since : Now();
        try
        {
            var fecWanted = _cfg.HasFec && (FecSetting || (_cfg.Via == "transit" && _cfg.Ways.Count > 0 && FecAllowed(_cfg.Routing)));
            if (_cfg.HasFec && !FecAllowed(_cfg.Routing))
                _log("حالت DNS: ضد گم\u200Cشدن بسته (FEC) خاموش ماند؛ بازی از اینترنت خودت می\u200Cرود و فقط DNS، Steam و تبلیغات از سرور می\u200Cگذرند");
            var amneziaStarted = false;
            if (AwgUp(fecWanted && !quick))
            {
                amneziaStarted = true;
                var res = FlowCheck(8);
                if (res == FlowResult.Ok) ok = true;
                else
                {
                    errs["awg+fec"] = res == FlowResult.Cut
                        ? $"UDPspeeder ({FlowMode.Name(_open)}) answered, then was cut"
                        : "no reply through UDPspeeder within 8s";
                    FecOff();
                }
            }
            else if (fecWanted && !quick) errs["awg+fec"] = "UDPspeeder did not start";
            if (!ok)
            {
                if (!DirectAlive(quick, fresh: !amneziaStarted))
                {
                    noAnswer = true;
                    detail = $"udp {_cfg.AwgPort}{(quick ? "" : string.Concat(_cfg.AltPorts.Select(p => "/" + p)))}; fec " +
                             (_cfg.HasFec ? (fecWanted ? (quick ? "skipped (quick)" : errs.GetValueOrDefault("awg+fec") ?? "tried") : "off") : "none") +
                             "; stun+plain" + (_sawCut ? "; answered then cut" : "") + (quick ? "; quick try" : "");
                    throw new InvalidOperationException(
                        !_sawCut ? $"no reply on UDP {_cfg.AwgPort}{(quick ? "" : " / " + string.Join(" / ", _cfg.AltPorts))}, with STUN and direct (AmneziaWG " +
                                   "blocked, the server is down, or this device's access is not on the server yet?)"
                                 : $"UDP {_cfg.AwgPort}{(quick ? "" : " / " + string.Join(" / ", _cfg.AltPorts))}: answered, then cut within seconds, with STUN " +
                                   "and direct (this internet closes the way to this server)");
                }
                // A quick try skipped FEC at start: turn it on now that the tunnel answers.
                if (quick && fecWanted)
                {
                    try
                    {
                        FecOn();
                        ok = FlowCheck(6) == FlowResult.Ok;
                        if (!ok) FecOff();
                    }
                    catch (Exception e) { errs["awg+fec"] = e.Message; FecOff(); }
                }
            }
            SingboxUp();
            Nrpt(true);
            State = new Session
            {
                Up = true, Mode = "awg", Fec = ok, Since = since,
                ServerId = _cfg.ChoiceId, ServerIp = _cfg.Host, ServerName = _cfg.Name, Via = _cfg.Via, Node = _cfg.ServerName,
                Port = _awgPort, FecPort = _cfg.FecPort ?? 0, Routing = _cfg.Routing, ClientIp = _cfg.Address,
                Open = _open, Sharing = _sessionSharing,
            };
            // FEC was wanted but did not work: connect without it and try again later.
            if (fecWanted && !ok && FecAllowed(_cfg.Routing))
            {
                State.FecSuspended = true;
                _fecRetryAt = DateTime.UtcNow.AddSeconds(90);
                _fecRetryStep = 0;
            }
            StartRotation();
            StartMultiLink();
            StartWeakLink();
            return new ConnectResult(true, "awg", ok, _awgPort != _cfg.AwgPort, errs, null) { Open = _open };
        }
        catch (Exception e)
        {
            errs["awg"] = e.Message;
            Teardown();
        }
        return new ConnectResult(false, null, false, false, errs, "could not connect")
        { NoAnswer = noAnswer, Detail = detail, Cut = _sawCut && noAnswer };
    }

    public ConnectResult Connect(TunnelConfig cfg) => Connect([cfg], 300);

    public ConnectResult Connect(IReadOnlyList<TunnelConfig> candidates, int primaryRetrySeconds, GateConfig? steamVia = null)
    {
        lock (_lock)
        {
            if (State.Up) Down();
            if (candidates.Count == 0)
                return new ConnectResult(false, null, false, false, null, L.T("سروری برای اتصال نیست"));
            _gate = null;
            Uplink = FindUplink();
            if (Uplink == null)
                return new ConnectResult(false, null, false, false, null, L.T("اتصال اینترنت (کارت شبکه\u200Cی فیزیکی با gateway) پیدا نشد"));
            UseSteamVia(steamVia);
            _cands = PickPaths(candidates);
            _retryEvery = _retryDelay = TimeSpan.FromSeconds(Math.Clamp(primaryRetrySeconds, 30, 3600));
            _fails = 0;
            _healed = DateTime.MinValue;
            ResetProbe();
            var all = new Dictionary<string, string>();
            var cut = false;
            foreach (var i in TryOrder())
            {
                var r = UseCandidate(i);
                if (r.Ok)
                {
                    foreach (var kv in r.Errors ?? new Dictionary<string, string>()) all[kv.Key] = kv.Value;
                    return r with { Errors = all };
                }
                cut |= r.Cut;
                foreach (var kv in r.Errors ?? new Dictionary<string, string>())
                    all[_cands.Count > 1 ? _cands[i].Label + ": " + kv.Key : kv.Key] = kv.Value;
            }
            State = Session.Down;
            return new ConnectResult(false, null, false, false, all, "could not connect") { Cut = cut };
        }
    }

    /// <summary>Fetches the server list of a location again (by choice id) when all of its servers fail.</summary>
    public Func<string, IReadOnlyList<TunnelConfig>>? Refetch { get; set; }
    public string? PreferredServer { get; set; }

    /// <summary>Measures the candidate paths and orders them when there is a choice.</summary>
    private List<TunnelConfig> PickPaths(IReadOnlyList<TunnelConfig> servers)
    {
        if (PathPicker.HasChoice(servers))
        {
            var busy = L.T("در حال جستجو برای بهترین مسیر…");
            var old = Busy;
            if (old != AppService.Disconnecting) Busy = busy;
            try
            {
                var meas = PathPicker.Measure(servers.SelectMany(s => s.Expand()).Select(c => c.Host), Uplink?.Src);
                var ranked = PathPicker.Rank(servers, meas, PathPref, PreferredServer);
                _log("بهترین مسیرها: " + PathPicker.Describe(ranked, meas));
                return ranked;
            }
            finally
            {
                if (Busy == busy) Busy = old;
            }
        }
        return [.. servers];
    }

    /// <summary>Order of candidates to try: recently failed ones last; skip is left out.</summary>
    private List<int> TryOrder(int? skip = null) => TryOrder(_cands, _failedAt, DateTime.UtcNow, skip);

    public static List<int> TryOrder(IReadOnlyList<TunnelConfig> cands,
        IReadOnlyDictionary<string, DateTime> failedAt, DateTime now, int? skip = null)
    {
        bool failed(int i) => failedAt.TryGetValue(cands[i].PathKey, out var t) && now - t < FailedFor;
        var main = Enumerable.Range(0, cands.Count).Where(i => i != skip).ToList();
        var order = new List<int>();
        order.AddRange(main.Where(i => !failed(i)));
        order.AddRange(main.Where(failed));
        return order;
    }

    private ConnectResult UseCandidate(int i, bool quick = false)
    {
        var c = _cands[i];
        if (!c.Imported)
        {
            ConnectingServerId = c.Id;
            try { BringingUp?.Invoke(c.Id); } catch (Exception e) { _log("تست لوکیشن: " + e.Message); }
        }
        var prev = _cfg?.Host;
        _cfg = WithDnsMode(c, Prefs.DnsMode);
        if (prev != null && prev != c.Host) WinNet.HostRouteDel(prev);
        WinNet.HostRouteAdd(c.Host, Uplink!.Gateway, Uplink.IfIndex);
        Prefs.LastHost = c.Host;
        Prefs.Save();
        ConnectResult r;
        try { r = BringUp(quick); }
        finally { ConnectingServerId = null; }
        if (r.Ok)
        {
            _candIdx = i;
            _failedAt.Remove(c.PathKey);
            ResetProbe();
            if (i == 0) { _retryDelay = _retryEvery; _retryAt = DateTime.MaxValue; }
            else if (_retryAt == DateTime.MaxValue) _retryAt = DateTime.UtcNow + _retryDelay;
            if (_cands.Count > 1)
                _log("سرور در حال استفاده: " + c.Label + (c.Via == "transit" ? $" از راه سرور ایران ({c.Host})" : "") +
                     (c.Role == "backup" ? " (پشتیبان)" : "") + (i > 0 ? " — بهترین مسیر این لوکیشن جواب نداد" : ""));
        }
        else
        {
            _failedAt[c.PathKey] = DateTime.UtcNow;
            WinNet.HostRouteDel(c.Host);
            if (r.NoAnswer && !quick) ReportProblem(c, "connect", r.Detail);
        }
        return r;
    }

    public Action<TunnelConfig, string, string?>? Problem { get; set; }

    private void ReportProblem(TunnelConfig c, string kind, string? detail)
    {
        if (_closed || _stopping) return;
        try { Problem?.Invoke(c, kind, detail); }
        catch (Exception e) { _log("گزارش قطعی: " + e.Message); }
    }

    /// <summary>Failover: the current server does not answer, so try the other candidates; after one round the list is fetched again.</summary>
    private bool Failover()
    {
        if (_cfg == null) return false;
        var dead = _cfg;
        _failedAt[dead.PathKey] = DateTime.UtcNow;
        for (var pass = 0; pass < 2; pass++)
        {
            var deadIdx = _cands.FindIndex(c => c.PathKey == dead.PathKey);
            var others = TryOrder(deadIdx).Where(i => !_failedAt.ContainsKey(_cands[i].PathKey) || pass == 1).ToList();
            foreach (var i in others)
            {
                _log("سرور " + dead.Label + " جواب نمی\u200Cدهد ← امتحان " + _cands[i].Label);
                Recorder?.Event("failover", dead.ServerName + " -> " + _cands[i].ServerName);
                Teardown();
                if (UseCandidate(i).Ok)
                {
                    _log("جابه\u200Cجا شد به " + _cands[i].Label);
                    return true;
                }
            }
            if (pass == 0)
            {
                IReadOnlyList<TunnelConfig>? fresh = null;
                try { fresh = Refetch?.Invoke(dead.ChoiceId); }
                catch (Exception e) { _log("فهرست سرورها از سایت گرفته نشد: " + e.Message); }
                if (fresh is { Count: > 0 }) { _cands = PickPaths(fresh); _log("فهرست سرورهای این لوکیشن دوباره از سایت گرفته شد"); }
            }
        }
        return false;
    }

    /// <summary>Tries to go back to the first candidate when no match is running; waits longer after each failed try.</summary>
    private void MaybeReturnToFirst()
    {
        void later()
        {
            _retryDelay = TimeSpan.FromTicks(Math.Min(_retryDelay.Ticks * 2, RetryMax.Ticks));
            _retryAt = DateTime.UtcNow + _retryDelay;
        }
        if (_candIdx == 0 || _cands.Count < 2 || DateTime.UtcNow < _retryAt || State.Mode != "awg") return;
        if (Recorder?.Live.Active ?? false) return;
        if ((Recorder?.GameIdleSeconds ?? double.MaxValue) < 60) return;
        var first = _cands[0];
        var busy = _candIdx;
        if (WinNet.PingStats(first.Host, 2, Uplink?.Src, 0.2).Avg == null)
        {
            _log($"سرور اول ({first.Label}) هنوز جواب پینگ نمی\u200Cدهد؛ تلاش بعدی {(int)(_retryDelay.TotalMinutes * 2)} دقیقه\u200Cی دیگر");
            later();
            return;
        }
        _log("تلاش برای برگشت به سرور اول (" + first.Label + ")…");
        Teardown();
        if (UseCandidate(0, quick: true).Ok)
        {
            _log("برگشت به سرور اول (" + first.Label + ")");
            return;
        }
        _log("سرور اول هنوز در دسترس نیست؛ برگشت به " + _cands[busy].Label);
        later();
        var keep = _retryAt;
        if (!UseCandidate(busy).Ok && !Failover()) State = Session.Down;
        _retryAt = keep;
    }

    private void ResetProbe()
    {
        _probeAt = DateTime.UtcNow;
        _probeMisses = 0;
    }

    // =====================================================================
    // Internet gate
    // =====================================================================

    public ConnectResult ConnectGate(GateConfig gate, GateConfig? steamVia = null)
    {
        lock (_lock)
        {
            if (State.Up) Down();
            Uplink = FindUplink();
            if (Uplink == null)
                return new ConnectResult(false, null, false, false, null, L.T("اتصال اینترنت (کارت شبکه\u200Cی فیزیکی با gateway) پیدا نشد"));
            var ip = gate.Ip ?? GateNet.ResolveIPv4(gate.Host, Uplink, 4000);
            if (ip == null)
                return new ConnectResult(false, null, false, false, null, L.F("نشانی گیت ({0}) پیدا نشد", gate.Host));
            _cfg = null;
            _gate = gate with { Ip = ip };
            UseSteamVia(gate.Download ? null : steamVia);
            WinNet.HostRouteAdd(ip, Uplink.Gateway, Uplink.IfIndex);
            Prefs.LastHost = ip;
            Prefs.Save();
            _fails = 0;
            var r = BringUpGate();
            if (!r.Ok) { WinNet.HostRouteDel(ip); State = Session.Down; }
            return r;
        }
    }

    private ConnectResult BringUpGate()
    {
        var gate = _gate!;
        var errs = new Dictionary<string, string>();
        try
        {
            SingboxUp();
            var (p, e) = ProbeThrough(_probePort, TimeSpan.FromSeconds(12));
            if (p == null) throw new InvalidOperationException($"no answer through the gate {gate.Host}:{gate.Port} ({e})");
            Nrpt(true);
            State = new Session
            {
                Up = true, Mode = GateMode, Since = Now(), ServerId = gate.Id, ServerIp = gate.Ip ?? gate.Host,
                ServerName = gate.Name, Port = gate.Port, Routing = gate.Routing,
                Proto = gate.ProtocolName, Sharing = _sessionSharing,
            };
            return new ConnectResult(true, GateMode, false, false, errs, null);
        }
        catch (Exception e)
        {
            errs[GateMode] = e.Message;
            Teardown();
        }
        return new ConnectResult(false, null, false, false, errs, "could not connect");
    }

    /// <summary>HTTP probe through the local proxy port: milliseconds to the first answer, or the last error.</summary>
    public static (double? Ms, string? Error) ProbeThrough(int proxyPort, TimeSpan timeout)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy($"http://127.0.0.1:{proxyPort}"),
            UseProxy = true,
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
        })
        { Timeout = timeout };
        string? err = null;
        foreach (var url in GateProbeUrls)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                using var resp = http.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead);
                return (Math.Round(sw.Elapsed.TotalMilliseconds), null);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
            {
                err = e is TaskCanceledException ? "timed out" : e.InnerException?.Message ?? e.Message;
            }
        }
        return (null, err);
    }

    // =====================================================================
    // Direct internet
    // =====================================================================

    public ConnectResult ConnectDirect()
    {
        lock (_lock)
        {
            if (State.Up) Down();
            _cfg = null;
            _gate = null;
            UseSteamVia(null);
            Uplink = FindUplink();
            if (Uplink == null)
                return new ConnectResult(false, null, false, false, null, L.T("اتصال اینترنت (کارت شبکه\u200Cی فیزیکی با gateway) پیدا نشد"));
            if (!EtwNet.Start(_log))
                _log("دیدن ترافیک UDP بازی ممکن نشد؛ فقط مسابقه\u200Cهای TCP ثبت می\u200Cشوند");
            State = new Session
            {
                Up = true, Mode = DirectMode, Since = Now(), ServerName = DirectName,
            };
            return new ConnectResult(true, DirectMode, false, false, null, null);
        }
    }

    private void Down()
    {
        Recorder?.StopMatch();
        var wasDirect = State.Mode == DirectMode;
        var host = _gate != null ? _gate.Ip : _cfg?.Host;
        Teardown();
        if (wasDirect) EtwNet.Stop();
        else Nrpt(false);
        if (host != null) WinNet.HostRouteDel(host);
        State = Session.Down;
        Geo = null;
        _candIdx = 0;
        _retryAt = DateTime.MaxValue;
        UseSteamVia(null);
    }

    // =====================================================================
    // Fast download route (Steam and game downloads)
    // =====================================================================

    private void UseSteamVia(GateConfig? g)
    {
        _steamOnDownload = false;
        _gameOnDownload = false;
        if (g == null || !g.Download)
        {
            _steamVia = null;
            return;
        }
        var ip = g.Ip ?? GateNet.ResolveIPv4(g.Host, Uplink, 4000);
        if (ip == null)
            _log("نشانی دانلود سریع (" + g.Host + ") پیدا نشد؛ Steam و دانلود بازی از همان مسیر بازی می\u200Cروند");
        _steamVia = ip != null ? g with { Ip = ip } : null;
    }

    public bool SetSteamRoute(bool download)
    {
        if (_steamVia == null || !State.Up) return false;
        _steamOnDownload = download;
        return SetRoute(SteamTag, download, "مسیر Steam");
    }

    public bool SetGameRoute(bool download)
    {
        if (_steamVia == null || !State.Up) return false;
        _gameOnDownload = download;
        return SetRoute(GameDlTag, download, "مسیر دانلود بازی");
    }

    private bool SetRoute(string tag, bool download, string what)
    {
        try
        {
            ClashSend(HttpMethod.Put, "/proxies/" + tag, new JsonObject { ["name"] = download ? DownloadTag : TunnelTag }, 3);
            return true;
        }
        catch (Exception e)
        {
            _log(what + " عوض نشد: " + e.Message);
            return false;
        }
    }

    public bool? SteamRouteNow() => RouteNow(SteamTag);

    public bool? GameRouteNow() => RouteNow(GameDlTag);

    private bool? RouteNow(string tag)
    {
        if (_steamVia == null || !State.Up) return null;
        try
        {
            return JsonFile.Str(ClashGet("/proxies/" + tag), "now") switch
            {
                DownloadTag => true,
                TunnelTag => false,
                _ => null,
            };
        }
        catch (Exception) { return null; }
    }

    public double? ProbeDownload(int timeoutMs = 6000)
    {
        if (_steamVia == null || !State.Up) return null;
        try
        {
            var url = Uri.EscapeDataString(GateProbeUrls[0]);
            return JsonFile.Num(ClashGet($"/proxies/{DownloadTag}/delay?timeout={timeoutMs}&url={url}", timeoutMs / 1000d + 2), "delay");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Rebuilds sing-box with a new download route while the session stays up.</summary>
    public bool ReloadSteamRoute(GateConfig? steamVia)
    {
        lock (_lock)
        {
            var s = State;
            if (!s.Up || Busy != null || s.Mode is not ("awg" or GateMode)) return false;
            if (_gate is { Download: true } || _clash == null) return false;
            UseSteamVia(steamVia);
            Stop("singbox");
            try
            {
                SingboxUp();
                return true;
            }
            catch (Exception e)
            {
                _log(e.Message);
                return false;
            }
        }
    }

    public void Disconnect()
    {
        _stopping = true;
        try
        {
            lock (_lock) Down();
        }
        finally { _stopping = false; }
    }

    public void Shutdown()
    {
        _closed = true;
        lock (_lock) Down();
    }

    // =====================================================================
    // FEC switch
    // =====================================================================

    public (bool Ok, bool Fec, bool Applied) SetFec(bool on)
    {
        lock (_lock)
        {
            Prefs.Fec = on;
            Prefs.Save();
            var s = State;
            if (!s.Up || s.Mode != "awg") return (true, false, false);
            if (!FecAllowed(s.Routing)) return (true, false, false);
            if (on && _cfg?.HasFec != true) return (true, false, true);
            try
            {
                if (on) FecOn();
                else FecOff();
            }
            catch (Exception e) { _log("FEC: " + e.Message); }
            var ok = on ? FlowCheck(8) == FlowResult.Ok : TunnelAlive(8);
            if (!ok && on)
            {
                FecOff();
                ok = TunnelAlive(8);
            }
            s.Fec = on && FecActive();
            s.FecSuspended = false;
            return (ok, s.Fec, true);
        }
    }

    public void SetMode(string mode)
    {
        Prefs.Mode = mode;
        Prefs.Save();
    }

    public static AwgInfo AwgInfo()
    {
        try { return Awg.Show(AwgIf); }
        catch (Exception) { return TelroVia.Core.AwgInfo.Empty; }
    }

    // =====================================================================
    // Health and repair
    // =====================================================================

    private bool Healthy()
    {
        var s = State;
        if (!s.Up) return false;
        if (s.Mode == DirectMode) return true;
        if (!Alive("singbox")) return false;
        if (s.Mode == "awg")
        {
            var age = AwgInfo().HandshakeAge;
            return Alive("amneziawg") && age is < 180 && ProbeOk();
        }
        return true;
    }

    /// <summary>An HTTP answer through the local proxy within five seconds.</summary>
    private bool ProbeOk() => ProbeThrough(_probePort, TimeSpan.FromSeconds(5)).Ms != null;

    private bool HandshakeFresh(double timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < timeout)
        {
            if (AwgInfo().HandshakeAge is < 10 && TunnelAlive(1)) return true;
            WinNet.IcmpPing(TunGw, ClientIp, 1);
        }
        return false;
    }

    /// <summary>Soft repair: restart the speeder, then suspend FEC or set the endpoint again.</summary>
    private (bool Ok, List<string> Steps) Heal()
    {
        var s = State;
        var steps = new List<string>();
        if (!s.Up || s.Mode != "awg" || !Alive("amneziawg")) return (false, steps);
        if (s.Fec && Alive("speeder"))
        {
            Stop("speeder");
            try
            {
                SpeederUp();
                steps.Add("speeder restarted");
                Recorder?.Event("heal", "speeder restarted");
                if (HandshakeFresh(6)) return (true, steps);
            }
            catch (Exception e) { _log("FEC: " + e.Message); }
        }
        if (s.Fec)
        {
            FecOff();
            s.Fec = false;
            s.FecSuspended = true;
            steps.Add("FEC suspended (direct AmneziaWG)");
            Recorder?.Event("fec-off", "suspended by the repair");
        }
        else
        {
            Awg.SetEndpoint(AwgIf, _cfg!, DirectEp);
            steps.Add("endpoint re-set");
        }
        return (HandshakeFresh(8), steps);
    }

    private void ResumeFec()
    {
        var s = State;
        if (!s.Up || s.Mode != "awg" || !s.FecSuspended) return;
        var ok = false;
        _fecRetrying = true;
        try
        {
            LineFec.AskNow("ways " + _cfg!.Host);
            FecOn();
            ok = FlowCheck(8) == FlowResult.Ok;
        }
        catch (Exception e) { _log("FEC: " + e.Message); }
        finally { _fecRetrying = false; }
        if (!ok && Alive("speeder")) FecOff();
        s.Fec = ok;
        s.FecSuspended = !ok;
        _fecRetryStep = ok ? 0 : _fecRetryStep + 1;
        if (!ok) _fecRetryAt = DateTime.UtcNow.AddMinutes(_fecRetryStep == 1 ? 3 : 5);
        _log("مسابقه\u200Cای در جریان نیست؛ FEC دوباره " +
             (ok ? "روشن شد" : $"روشن نشد (دوباره {(_fecRetryStep == 1 ? 3 : 5)} دقیقه\u200Cی دیگر)"));
        if (ok) Recorder?.Event("fec-on", null);
    }

    private ConnectResult Reconnect()
    {
        Recorder?.Event("reconnect", null);
        Teardown();
        var r = State.Mode == GateMode && _gate != null ? BringUpGate() : BringUp();
        if (!r.Ok)
        {
            Nrpt(false);
            State = Session.Down;
        }
        return r;
    }

    public void Watchdog()
    {
        if (_closed || !State.Up || State.Mode == DirectMode || Busy != null)
        {
            _fails = 0;
            return;
        }
        lock (_lock)
        {
            var s = State;
            if (!s.Up) return;
            var awg = s.Mode == "awg";
            long? age = awg ? AwgInfo().HandshakeAge : null;
            var fresh = Now() - s.Since < 40;
            var healthy = Healthy();
            var receiving = awg && (Recorder?.Live.Active ?? false) && Receiving(MatchAliveSeconds);
            // The key exchange is late: repair softly, unless a match is receiving data.
            if (awg && !fresh && age is >= 150 and < 180 && (DateTime.UtcNow - _healed).TotalSeconds > 20)
            {
                _healed = DateTime.UtcNow;
                if (receiving)
                {
                    _log($"تعویض کلید عقب افتاد (handshake {age}s) ولی وسط مسابقه بسته\u200Cها می\u200Cرسند ← بدون ترمیم");
                    return;
                }
                var (healedOk, healSteps) = Heal();
                _log($"تعویض کلید عقب افتاد (handshake {age}s) ← ترمیم نرم: {(healedOk ? "موفق" : "ناموفق")} [{string.Join(", ", healSteps)}]");
                return;
            }
            if (healthy || fresh)
            {
                if (healthy)
                {
                    _fails = 0;
                    var live = Recorder?.Live ?? LiveInfo.Idle;
                    var searching = Recorder?.Searching ?? false;
                    if (s.FecSuspended && !live.Active && !searching && DateTime.UtcNow >= _fecRetryAt
                        && (DateTime.UtcNow - _healed).TotalSeconds > 60)
                        ResumeFec();
                    if (s.Fec) MaybeRemeasure(!live.Active && !searching);
                    if (awg && !fresh) MaybeReturnToFirst();
                }
                return;
            }
            if (receiving)
            {
                _fails = 0;
                if ((DateTime.UtcNow - _keptLog).TotalSeconds > 30)
                {
                    _keptLog = DateTime.UtcNow;
                    _log("آزمون زنده\u200Cبودن جواب نداد ولی وسط مسابقه بسته\u200Cها می\u200Cرسند ← اتصال دست نخورد");
                }
                return;
            }
            _fails++;
            if (awg && _fails == 1 && Alive("amneziawg") && Alive("singbox"))
            {
                var misses = _probeMisses;
                var path = s.Fec ? "fec on" : $"udp {s.Port}";
                var (ok, steps) = Heal();
                _log("تونل سالم نیست (handshake " + (age?.ToString() ?? "None") + ") ← ترمیم نرم: " + (ok ? "موفق" : "ناموفق"));
                if (ok)
                {
                    _fails = 0;
                    ResetProbe();
                    return;
                }
                if (_cfg is { } cfg)
                    ReportProblem(cfg, "lost", ProblemReport.Cut(
                        $"probe misses {misses}; handshake {age?.ToString() ?? "none"}s; {path}; repair: {(steps.Count == 0 ? "-" : string.Join(", ", steps))}"));
            }
            _log($"تونل سالم نیست (مسیر {s.Mode}، تلاش {_fails}) ← اتصال دوباره");
            if (Reconnect().Ok)
            {
                _fails = 0;
                ResetProbe();
                _log("دوباره وصل شد");
                return;
            }
            if (awg && (_cands.Count > 1 || Refetch != null) && Failover())
                _fails = 0;
        }
    }

    // =====================================================================
    // Second internet card (two internets at the same time)
    // =====================================================================

    private string MultiDst(MultiLink.Card c) => _multiDst.TryGetValue(c.IfIndex, out var dst) ? dst : DirectEp;

    public MultiLink.Card? MultiCard => _multiCard;

    public MultiLink.Status MultiNow => State is { Up: true, Mode: "awg" } ? _multiStatus : MultiLink.Status.Nothing;

    public long MultiBytesTotal => _multiUsage.Total;

    public void SetTwoNet(bool on)
    {
        Prefs.TwoNet = on;
        Prefs.Save();
        MultiLink.Enabled = on;
        _log("دو اینترنت هم\u200Cزمان: " + (on ? "روشن" : "خاموش"));
        if (State is { Up: true, Mode: "awg" })
            UpdateMultiStatus();
    }

    private void UpdateMultiStatus()
    {
        try
        {
            var on = MultiLink.On;
            List<MultiLink.Card> cards = on ? MultiLink.Cards() : [];
            var now = DateTime.UtcNow;
            var refused = cards.FirstOrDefault(c => _multiRefused.TryGetValue(c.IfIndex, out var until) && until > now);
            var card = _multiCard;
            _multiStatus = MultiLink.Describe(true, on, cards, Uplink?.IfIndex, card, refused, card != null && _multiDst.ContainsKey(card.IfIndex))
                with { UsedBytes = _multiUsage.Session };
        }
        catch (Exception) { }
    }

    private void PollMultiUsage()
    {
        if (_multiCard == null) return;
        try
        {
            var st = Awg.MultiStats(AwgIf);
            if (st != null) _multiUsage.Feed(st.SentBytes + st.RecvBytes);
        }
        catch (Exception) { }
    }

    private void StartMultiLink()
    {
        var gen = Interlocked.Increment(ref _multiGen);
        _multiCard = null;
        _multiViaIran = false;
        _multiStatus = MultiLink.Status.Nothing;
        _multiUsage.Restarted();
        if (State.Since != _multiSince)
        {
            _multiSince = State.Since;
            _multiUsage.NewSession();
        }
        new Thread(() => MultiLinkLoop(gen)) { IsBackground = true, Name = "multi-link" }.Start();
    }

    private bool GameRunning()
    {
        var r = Recorder;
        return r != null && (r.Live.Active || r.Searching) || WinNet.PidsByName(Games.PlayExes(GameExes)).Count > 0;
    }

    private void MultiLinkLoop(int gen)
    {
        var lastReport = DateTime.UtcNow;
        var lastSet = DateTime.UtcNow;
        long sentAt = 0;
        UpdateMultiStatus();
        while (!_closed && gen == Volatile.Read(ref _multiGen))
        {
            Thread.Sleep(3000);
            if (gen != Volatile.Read(ref _multiGen)) return;
            PollMultiUsage();
            UpdateMultiStatus();
            var s = State;
            if (!s.Up || s.Mode != "awg" || _cfg == null) return;
            MultiLink.Card? card = null;
            bool? running = null;
            bool Playing() => running ??= GameRunning();
            if (MultiLink.On && AwgConfFormat.IsIPv4(_cfg.Host))
            {
                MultiLink.KeepPhoneSecond();
                if (Playing()) card = MultiLink.FindSecond(Uplink?.IfIndex);
            }
            // No second card: send the second copies over the same internet through a relay.
            if (card == null && MultiLink.On && !MultiLink.OneNetOff && s.Fec
                && Uplink is { } up && !string.IsNullOrEmpty(up.Src) && _cfg.Ways.Count == 0
                && MultiLink.RelayFor(_cfg.Host) is (var relayIp, var relayPort) && Playing())
            {
                card = new MultiLink.Card(up.IfIndex, up.Src, up.Alias, "route");
                _multiDst[up.IfIndex] = $"{relayIp}:{relayPort}";
            }
            var viaIran = false;
            if (card != null && card.Kind != "route") viaIran = PhoneViaIran(card);
            else PhoneViaIranOff();
            if (card != null && !viaIran && card.Kind != "route"
                && (card.IfIndex != _multiCard?.IfIndex || _multiViaIran))
            {
                if (_multiRefused.TryGetValue(card.IfIndex, out var refusedUntil) && DateTime.UtcNow < refusedUntil)
                    card = null;
                else
                {
                    var why = MultiLink.Reach(_cfg.Host, card.Src, Uplink?.Src, null, null);
                    if (why != null)
                    {
                        if (MultiLink.RelayFor(_cfg.Host) is (var rIp, var rPort)
                            && MultiLink.Reach(_cfg.Host, card.Src, Uplink?.Src, null, rIp) == null)
                        {
                            _multiDst[card.IfIndex] = $"{rIp}:{rPort}";
                            _log($"دو اینترنت هم\u200Cزمان: «{card.Name}» به این سرور نمی\u200Cرسد؛ نسخه\u200Cهای دوم از راه سرور {rIp} به آن می\u200Cرسند");
                        }
                        else
                        {
                            _multiRefused[card.IfIndex] = DateTime.UtcNow.AddMinutes(5);
                            _log($"دو اینترنت هم\u200Cزمان روشن نشد: «{card.Name}» ({MultiLink.FaName(card.Kind)}) {why}");
                            card = null;
                        }
                    }
                    else _multiDst.TryRemove(card.IfIndex, out _);
                }
            }
            var prev = _multiCard;
            if (prev != null && card != null && !viaIran && !_multiViaIran && DateTime.UtcNow - lastSet >= TimeSpan.FromSeconds(30))
            {
                lastSet = DateTime.UtcNow;
                try { Awg.SetMulti(AwgIf, card.IfIndex, MultiDst(card), 500, 15); }
                catch (Exception) { }
            }
            if (card?.IfIndex != prev?.IfIndex || (card != null && card.Src != prev?.Src) || (card != null && viaIran != _multiViaIran))
            {
                lastSet = DateTime.UtcNow;
                if (card == null || viaIran) PollMultiUsage();
                if (!Monitor.TryEnter(_lock, 2000)) continue;
                try
                {
                    if (gen != Volatile.Read(ref _multiGen) || !Alive("amneziawg")) break;
                    Awg.SetMulti(AwgIf, viaIran ? 0 : card?.IfIndex ?? 0, card == null || viaIran ? null : MultiDst(card), 500, 15);
                    _multiCard = card;
                    _multiViaIran = card != null && viaIran;
                    if (card != null)
                    {
                        _log(card.Kind == "route"
                            ? "دو مسیر روی یک اینترنت روشن شد: بسته\u200Cهای بازی هم از راه معمول و هم از راه " + MultiDst(card) + " به همین سرور می\u200Cروند"
                            : viaIran
                                ? $"دو اینترنت هم\u200Cزمان روشن شد: بسته\u200Cهای بازی از «{Uplink?.Alias}» و هم\u200Cزمان از «{card.Name}» ({MultiLink.FaName(card.Kind)}) از راه سرور ایران می\u200Cروند"
                                : $"دو اینترنت هم\u200Cزمان روشن شد: بسته\u200Cهای بازی از «{Uplink?.Alias}» و هم\u200Cزمان از «{card.Name}» ({MultiLink.FaName(card.Kind)}) می\u200Cروند");
                        Recorder?.Event("multi", "on " + card.Kind);
                        lastReport = DateTime.UtcNow;
                        sentAt = Awg.MultiStats(AwgIf)?.SentBytes ?? 0;
                    }
                    else if (prev != null)
                    {
                        _log((prev.Kind == "route" ? "دو مسیر روی یک اینترنت" : "دو اینترنت هم\u200Cزمان") + " خاموش شد" +
                             (MultiLink.On ? "" : MultiLink.TestOff ? " (خاموش با فایل no-multi-link)" : " (خاموش از تنظیمات)"));
                        Recorder?.Event("multi", "off");
                    }
                    continue;
                }
                catch (Exception e)
                {
                    _log("دو اینترنت هم\u200Cزمان: " + e.Message);
                    continue;
                }
                finally { Monitor.Exit(_lock); }
            }
            if (prev != null && DateTime.UtcNow - lastReport >= TimeSpan.FromMinutes(5))
            {
                try
                {
                    if (_multiViaIran)
                        _log("دو اینترنت هم\u200Cزمان از راه سرور ایران: " + (LineFec.LastStats(ProcLog("speeder")) ?? "هنوز آماری نیست"));
                    else
                    {
                        var st = Awg.MultiStats(AwgIf);
                        if (st != null)
                        {
                            _log($"دو اینترنت هم\u200Cزمان: از «{prev.Name}» در ۵ دقیقه\u200Cی گذشته {(st.SentBytes - sentAt) / 1.048576e+06:0.0} مگابایت فرستاده شد؛ " +
                                 $"جواب\u200Cهای رسیده از آن: {st.RecvPackets} بسته");
                            sentAt = st.SentBytes;
                        }
                    }
                }
                catch (Exception) { }
                lastReport = DateTime.UtcNow;
            }
        }
    }

    // =====================================================================
    // Source port rotation
    // =====================================================================

    private void StartRotation()
    {
        var gen = Interlocked.Increment(ref _rotateGen);
        new Thread(() => RotationLoop(gen)) { IsBackground = true, Name = "port-rotation" }.Start();
    }

    private void RotationLoop(int gen)
    {
        var rnd = new Random();
        var port = 0;
        var announced = false;
        while (!_closed && gen == Volatile.Read(ref _rotateGen))
        {
            Thread.Sleep(PortRotation.NextDelayMs(rnd));
            if (_closed || gen != Volatile.Read(ref _rotateGen)) return;
            var s = State;
            if (!PortRotation.ShouldRotate(s.Up, s.Mode, s.Fec, Busy != null) || !Monitor.TryEnter(_lock)) continue;
            try
            {
                s = State;
                if (gen != Volatile.Read(ref _rotateGen) || !PortRotation.ShouldRotate(s.Up, s.Mode, s.Fec, Busy != null) || !Alive("amneziawg"))
                    continue;
                if (Recorder is { } rec && PortRotation.HoldInMatch(rec.Live.Active, rec.TunnelLossRecently(10, 3), _cfg?.Via))
                    continue;
                var done = false;
                var from = port;
                for (var t = 0; t < 3 && !done; t++)
                {
                    var next = PortRotation.NextPort(rnd, port);
                    try
                    {
                        if (!Plain) FlowOpener.Open(_cfg!.Host, _awgPort, next);
                        Awg.SetListenPort(AwgIf, next);
                        port = next;
                        done = true;
                        var gw = TunGw;
                        var src = State.ClientIp;
                        Task.Run(() => WinNet.IcmpPing(gw, src, 0.5));
                        Recorder?.Event("rotate", $"{from}->{next}");
                        if (!announced)
                        {
                            _log("چرخش پورت مبدأ فعال است (هر ۱۲ تا ۱۷ ثانیه یک پورت تازه، ضد افت بسته\u200Cی بعد از ۲۰ ثانیه)");
                            announced = true;
                        }
                    }
                    catch (Exception) { }
                }
                if (!done)
                {
                    try
                    {
                        Awg.SetListenPort(AwgIf, 0);
                        port = 0;
                    }
                    catch (Exception e) { _log("چرخش پورت مبدأ ناموفق بود: " + e.Message); }
                }
            }
            finally { Monitor.Exit(_lock); }
        }
    }

    public static string FormatErrors(Dictionary<string, string>? errors)
        => errors == null ? "" : "{" + string.Join(", ", errors.Select(kv => $"\"{kv.Key}\": \"{kv.Value}\"")) + "}";

    // =====================================================================
    // Location and pings
    // =====================================================================

    public Geo? FetchGeo()
    {
        var direct = State.Mode == DirectMode;
        if (!State.Up || (!direct && _probePort == 0)) return null;
        var handler = direct
            ? new SocketsHttpHandler { UseProxy = false }
            : new SocketsHttpHandler { Proxy = new WebProxy($"http://127.0.0.1:{_probePort}"), UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        foreach (var url in new[] { "http://ip-api.com/json/?fields=status,country,countryCode,city,query,isp", "https://ipinfo.io/json" })
        {
            try
            {
                var j = JsonNode.Parse(http.GetStringAsync(url).GetAwaiter().GetResult());
                var code = JsonFile.Str(j, "countryCode") ?? JsonFile.Str(j, "country");
                if (string.IsNullOrEmpty(code)) continue;
                Geo = new Geo(code, JsonFile.Str(j, "country") ?? code, JsonFile.Str(j, "city") ?? "",
                              JsonFile.Str(j, "query") ?? JsonFile.Str(j, "ip") ?? "");
                return Geo;
            }
            catch (Exception) { }
        }
        return null;
    }

    public int? SpeedProxyPort => State.Up && _probePort != 0 && _clash != null ? _probePort : null;

    /// <summary>Game servers ("ip", port) of the most recent recorded matches.</summary>
    private static List<(string Ip, int Port)> RecentMatchServers(int max = 4)
    {
        var list = new List<(string Ip, int Port)>();
        foreach (var item in Matches.List().Take(20))
        {
            var peers = Matches.Load(item.Name)?.Item1.Peers ?? new List<string>();
            foreach (var peer in peers)
            {
                var ep = peer.Split('/')[0];
                var colon = ep.LastIndexOf(':');
                if (colon > 0 && int.TryParse(ep[(colon + 1)..], out var port))
                {
                    var server = (ep[..colon], port);
                    if (!list.Contains(server)) list.Add(server);
                }
            }
            if (list.Count >= max) break;
        }
        return [.. list.Take(max)];
    }

    private static (double Ms, string Ip)? GamePing(string? src)
    {
        foreach (var (ip, port) in RecentMatchServers())
        {
            var st = WinNet.ProbeStats(() => WinNet.TcpPing(ip, port, src, 1), 5, 0.2);
            if (st.Avg == null && !ip.Contains(':')) st = WinNet.PingStats(ip, 5, src, 0.2);
            if (st.Avg is { } ms) return (ms, ip);
        }
        return null;
    }

    public PingResult PingTestDirect()
    {
        var uplink = Uplink ?? FindUplink();
        if (GamePing(uplink?.Src) is (var g, var gIp))
            return new PingResult(g, false, Now(), Target: gIp);
        return new PingResult(WinNet.PingStats(DirectPingFallback, 5, uplink?.Src).Avg, false, Now(), Target: DirectPingFallback);
    }

    public PingResult PingGate(string host, int port)
    {
        var u = Uplink ?? WinNet.FallbackUplink();
        var ip = GateNet.ResolveIPv4(host, u, 4000);
        return new PingResult(ip == null ? null : WinNet.ProbeStats(() => WinNet.TcpPing(ip, port, u?.Src, 2), 5).Avg, false, Now());
    }

    public PingResult PingTest(string serverIp)
    {
        var s = State;
        if (s.Up && s.Mode == GateMode)
            return PingGate(s.ServerIp!, s.Port);   // TCP to the gate itself
        if (s.Up && s.Mode == "awg")
        {
            // A recent game server through the tunnel; otherwise the tunnel gateway.
            if (GamePing(ClientIp) is (var g, var gIp))
                return new PingResult(g, true, Now(), Target: gIp);
            return new PingResult(WinNet.PingStats(TunGw, 5, ClientIp).Avg, true, Now());
        }
        var ul = Uplink ?? WinNet.FallbackUplink();
        return new PingResult(WinNet.PingStats(serverIp, 5, ul?.Src).Avg, false, Now());
    }

    /// <summary>Number of running game processes and their TCP connections that bypass the tunnel.</summary>
    private (int Game, int Bypass) GameStatus()
    {
        var pids = WinNet.PidsByName(GameExes).Select(p => p.Item1).ToHashSet();
        var bypass = 0;
        if (pids.Count > 0 && State.Up && State.Mode != DirectMode && State.Routing != "dns")
        {
            foreach (var (pid, local, remote, _) in WinNet.TcpConnections())
            {
                if (pids.Contains(pid) && !local.StartsWith("172.19.0.") && local != State.ClientIp
                    && !WinNet.IsPrivateOrLoopback(remote) && !WinNet.InNet(remote, FakeIpNet))
                    bypass++;
            }
        }
        return (pids.Count, bypass);
    }

    public Status Status()
    {
        var (at, cached) = _statusCache;
        if ((DateTime.UtcNow - at).TotalSeconds < 0.9) return cached;
        var s = State;
        var st = new Status
        {
            Up = s.Up,
            Busy = Busy,
            Mode = s.Up ? s.Mode : null,
            Since = s.Up ? s.Since : null,
            ServerId = s.Up ? s.ServerId : null,
            ServerIp = s.Up ? s.ServerIp : null,
            ServerName = s.Up ? s.ServerName : null,
            ServerNode = s.Up ? s.Node : null,
            Port = s.Up ? s.Port : 0,
            FecPort = s.FecPort,
            Routing = s.Up ? s.Routing : null,
            Sharing = s.Up && s.Sharing,
            FecSuspended = s.FecSuspended,
            Geo = Geo,
            Proto = s.Up ? s.Proto : null,
            Via = s.Up ? s.Via : null,
        };
        if (s.Up)
        {
            if (s.Mode == DirectMode)
                st = st with { Healthy = true };
            else if (s.Mode == "awg")
            {
                var info = AwgInfo();
                st = st with
                {
                    HandshakeAge = info.HandshakeAge,
                    Rx = info.Rx,
                    Tx = info.Tx,
                    Fec = s.Fec && info.Endpoint.Contains(SpeederLocal) && Alive("speeder"),
                    Healthy = Alive("amneziawg") && Alive("singbox") && info.HandshakeAge is < 180,
                };
            }
            else if (s.Mode == GateMode)
            {
                long rx = 0, tx = 0;
                try
                {
                    var conns = ClashGet("/connections", 1);
                    rx = (long)(JsonFile.Num(conns, "downloadTotal") ?? 0);
                    tx = (long)(JsonFile.Num(conns, "uploadTotal") ?? 0);
                }
                catch (Exception) { }
                st = st with { Rx = rx, Tx = tx, Healthy = Alive("singbox") };
            }
        }
        var (game, bypass) = GameStatus();
        st = st with { Game = game, Bypass = bypass };
        _statusCache = (DateTime.UtcNow, st);
        return st;
    }

    // =====================================================================
    // Packet-loss protection through the app's own line FEC
    // =====================================================================

    private bool LineFecUp()
    {
        if (LineFec.Off) return false;
        if (LineFec.Via() is { } v) return LineFecStart($"{v.Ip}:{v.Port}", LineFec.Args(SpeederLocal, $"{v.Ip}:{v.Port}"), 4.5);
        var target = $"{_cfg!.Host}:{LineFec.Port}";
        return LineFecStart(target, LineFec.Args(SpeederLocal, target), 4.5);
    }

    private bool LineFecWays()
    {
        if (LineFec.Off) return false;
        if (LineFec.Via() != null) return LineFecUp();
        if (LineFec.IranMain)
            _log("کلید آزمایشی iran-main: راه اصلی سرور ایران است (اگر خوب جواب بدهد)");
        if (!LineFecStart("ways " + _cfg!.Host, LineFec.WaysArgs(SpeederLocal, LineFec.WithTestWays(_cfg.Ways), _cfg.WaysAtOnce), 9))
            return false;
        var log = ProcLog("speeder");
        if (LineFec.Chosen(log) != null)
        {
            ApplyChosen(log, false);
            _log(log.Trim());
            if (_procs.TryGetValue("speeder", out var sp))
            {
                if (_helperProc != null) _helperState = HelperOn;
                _waysProc = sp.P;
                _remeasureAt = DateTime.UtcNow.AddMinutes(2);
            }
        }
        return true;
    }

    private void ApplyChosen(string log, bool again)
    {
        if (LineFec.Chosen(log) is not (var main, var helper)) return;
        _chosenLine = LineFec.LastLine(log, "linefec chosen ");
        var extras = LineFec.Extras(log);
        LineFec.WayWords = helper == null ? main : string.Join(" + ", new[] { main, helper }.Concat(extras));
        _log((again ? "راه\u200Cها دوباره سنجیده شد و عوض شد" : "راه\u200Cها سنجیده شد") + "؛ اصلی: " + main +
             " · کمکی: " + (helper ?? "هیچ\u200Cکدام جواب نداد") +
             (extras.Count > 0 ? " · کمکی دیگر: " + string.Join("، ", extras) : ""));
        if (helper != null && _procs.TryGetValue("speeder", out var sp))
        {
            if (_helperProc == null) _helperState = again ? HelperUnknown : HelperOn;
            _helperProc = sp.P;
            _helperIran = _chosenLine?.Contains(" helper=i=", StringComparison.Ordinal) ?? false;
        }
        if (again) Recorder?.Event("reways", LineFec.WayWords);
    }

    private void MaybeRemeasure(bool idle)
    {
        var ways = _waysProc;
        if (ways == null) return;
        var log = ProcLog("speeder");
        var chosen = LineFec.LastLine(log, "linefec chosen ");
        if (chosen != null && chosen != _chosenLine) ApplyChosen(log, true);
        if (!idle || DateTime.UtcNow < _remeasureAt) return;
        _remeasureAt = DateTime.UtcNow + RemeasureEvery;
        if (!LineFec.Tell(ways, "remeasure")) _waysProc = null;
    }

    /// <summary>Sends the second internet card's copies through the ways of the line FEC.</summary>
    private bool PhoneViaIran(MultiLink.Card card)
    {
        var proc = _helperProc ?? _waysProc;
        if (proc == null || LineFec.PhoneIranOff || (_waysProc == null && !_helperIran))
        {
            PhoneViaIranOff();
            return false;
        }
        if (_phoneIf == card.IfIndex) return true;
        if (_phoneIranRefused.TryGetValue(card.IfIndex, out var until) && DateTime.UtcNow < until) return false;
        PhoneViaIranOff();
        var before = LineFec.Count(ProcLog("speeder"), "linefec second ");
        if (!LineFec.Tell(proc, $"second {card.IfIndex}")) return false;
        string? answer = null;
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 12 && answer == null)
        {
            var log = ProcLog("speeder");
            if (LineFec.Count(log, "linefec second ") > before && LineFec.SecondAnswer(log) is { } a)
                answer = a;
            Thread.Sleep(100);
        }
        var way = LineFec.SecondWay(ProcLog("speeder"));
        if (answer == "linefec second up")
        {
            _phoneIf = card.IfIndex;
            _log("اینترنت دوم («" + card.Name + "») جدا سنجیده شد؛ راه آن: " + (way ?? "کمکی اول"));
            return true;
        }
        LineFec.Tell(proc, "second 0");
        _phoneIranRefused[card.IfIndex] = DateTime.UtcNow.AddMinutes(5);
        _log($"اینترنت دوم («{card.Name}») به هیچ\u200Cکدام از راه\u200Cها نرسید ({answer ?? "بی\u200Cجواب"})؛ نسخه\u200Cهای آن مثل قبل مستقیم می\u200Cروند");
        return false;
    }

    private void PhoneViaIranOff()
    {
        if (_phoneIf == 0) return;
        _phoneIf = 0;
        var proc = _helperProc ?? _waysProc;
        if (proc != null) LineFec.Tell(proc, "second 0");
    }

    public void HelperForMatch(bool inMatch)
    {
        var proc = _helperProc;
        if (proc == null) return;
        var want = inMatch || LineFec.HelperAlways ? HelperOn : HelperOff;
        if (_helperState == want) return;
        if (!LineFec.Tell(proc, want == HelperOn ? "both" : "solo"))
        {
            _helperProc = null;
            return;
        }
        _helperState = want;
        LineFec.HelperWaiting = want == HelperOff;
        _log(want == HelperOn ? "مسیر کمکی روشن شد (مسابقه)" : "مسیر کمکی تا شروع مسابقه کنار رفت (جست\u200Cوجو فقط از مسیر اصلی)");
    }

    private bool LineFecStart(string asked, string[] args, double seconds)
    {
        if (!LineFec.WorthAsking(asked, DateTime.UtcNow)) return false;
        try
        {
            Spawn("speeder", Paths.Binary("amneziawg-go.exe"), args, _cfg!.FecKey);
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                if (ProcLog("speeder").Contains("linefec ready", StringComparison.Ordinal))
                {
                    _log("ضد گم\u200Cشدن بسته\u200Cی eBooster روشن شد (" + asked + ")");
                    return true;
                }
                if (!Alive("speeder")) break;
                Thread.Sleep(50);
            }
            _log("ضد گم\u200Cشدن بسته\u200Cی eBooster روشن نشد (" + asked + "): " + ProcLog("speeder"));
            LineFec.NoAnswer(asked, DateTime.UtcNow);
        }
        catch (Exception e)
        {
            _log("ضد گم\u200Cشدن بسته\u200Cی eBooster روشن نشد: " + e.Message);
        }
        Stop("speeder");
        return false;
    }

    public bool OnGate => _gate != null;

    // =====================================================================
    // Weak link: spaced resend and keeping the phone's radio warm
    // =====================================================================

    private void StartWeakLink()
    {
        var gen = Interlocked.Increment(ref _weakGen);
        new Thread(() => WeakLinkLoop(gen)) { IsBackground = true, Name = "weak-link" }.Start();
    }

    private void WeakLinkLoop(int gen)
    {
        var spacedUntil = DateTime.MinValue;
        var warm = false;
        var warmDone = false;
        var errLogged = false;
        var warmSince = DateTime.MinValue;
        var warmSent = DateTime.MinValue;
        string? phone = null;
        var phoneAt = DateTime.MinValue;
        while (!_closed && gen == Volatile.Read(ref _weakGen))
        {
            Thread.Sleep(1000);
            if (gen != Volatile.Read(ref _weakGen)) return;
            var s = State;
            if (!s.Up || s.Mode != "awg" || _cfg == null) return;
            var rec = Recorder;
            var now = DateTime.UtcNow;
            try
            {
                var trouble = !s.Fec && WeakLink.SpacedAllowed && rec != null && rec.Live is { Active: true }
                    ? WeakLink.Trouble(rec.TunnelPings(), 10) : null;
                if (trouble != null)
                {
                    var first = now >= spacedUntil;
                    Awg.SetSpaced(AwgIf, 15, 20);
                    spacedUntil = now.AddSeconds(20);
                    if (first)
                    {
                        _log($"ارسال دوباره با فاصله روشن شد ({WeakLink.FaReason(trouble)}): هر بسته\u200Cی بازی 15 میلی\u200Cثانیه بعد دوباره می\u200Cرود " +
                             "و سرور هم جواب\u200Cها را دو بار می\u200Cفرستد");
                        rec!.Event("spaced", "on " + trouble);
                    }
                }
                else if (spacedUntil != DateTime.MinValue && (now >= spacedUntil || s.Fec))
                {
                    if (now < spacedUntil) Awg.SetSpaced(AwgIf, 15, 0);
                    spacedUntil = DateTime.MinValue;
                    rec?.Event("spaced", "off");
                }
                if (now - phoneAt > TimeSpan.FromSeconds(15))
                {
                    phone = WeakLink.PhoneOf(Uplink);
                    phoneAt = now;
                }
                var searching = rec is { Searching: true, Live: { Active: false } };
                if (!searching) warmDone = false;
                var wantWarm = WeakLink.WarmAllowed && phone != null && searching && !warmDone
                               && Uplink is { IfIndex: > 0 } && AwgConfFormat.IsIPv4(_cfg.Host);
                // Keep the radio warm for at most three minutes per search.
                if (wantWarm && warm && (now - warmSince).TotalSeconds >= 180)
                {
                    wantWarm = false;
                    warmDone = true;
                }
                if (wantWarm)
                {
                    if (!warm || now - warmSent > TimeSpan.FromSeconds(3))
                    {
                        Awg.SetWarm(AwgIf, Uplink!.IfIndex, DirectEp, 60, 10);
                        warmSent = now;
                    }
                    if (!warm)
                    {
                        warm = true;
                        warmSince = now;
                        _log("گرم نگه داشتن آنتن گوشی روشن شد (جست\u200Cوجوی حریف از اینترنت گوشی، " + (phone == "usb" ? "کابل" : "هات\u200Cاسپات") + ")");
                        rec?.Event("warm", "on " + phone);
                    }
                }
                else if (warm)
                {
                    warm = false;
                    Awg.SetWarm(AwgIf, 0, null, 60, 0);
                    rec?.Event("warm", rec.Live.Active ? "off match" : "off");
                }
            }
            catch (Exception e)
            {
                if (!errLogged) _log("ارسال با فاصله / گرم نگه داشتن آنتن: " + e.Message);
                errLogged = true;
            }
        }
    }

    public static readonly string[] GateProbeUrls = ["https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204"];

    public static readonly string GameProcessRegex = ProcessRegex(Plan.GameProcesses);

    /// <summary>Store and launcher processes: the game processes other than the game itself.</summary>
    public static readonly string[] SteamProcesses = [.. Plan.GameProcesses
        .Where(p => !p.Equals(Engine.GameExe, StringComparison.OrdinalIgnoreCase))];
    public static readonly string SteamProcessRegex = ProcessRegex(SteamProcesses);

    /// <summary>TCP ports of game downloads.</summary>
    public static readonly int[] GameDownloadPorts = [80, 443];

    private static readonly HttpClient Direct = new(new SocketsHttpHandler { UseProxy = false });

    private static readonly TimeSpan FailedFor = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RemeasureEvery = TimeSpan.FromMinutes(4);
}
