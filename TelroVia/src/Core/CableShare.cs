/*
 * Runs Windows Internet Connection Sharing between the tunnel adapter and one wired port, driven
 * by a once-a-second Tick. Tick reads a cached port list, refreshed in the background by a
 * PowerShell scan, plus live link states, and asks the pure Decide what to do. It hands any start,
 * stop or DNS recheck to a background task guarded by a busy flag and a lock. Start and stop are
 * PowerShell scripts built from text templates, and their "KEY:value" output is read back by
 * ParseStart. What a start changes (the port, its earlier DHCP state, the other connections it
 * unshared) is kept in fields and in a marker file written before each change, so DoStop, StopNow
 * on quit and CleanupLeftover at startup can put it back.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// Shares the tunnel with one device over a network cable, through Windows Internet Connection Sharing (HNetCfg.HNetShare).
///
/// It switches sharing on only for the tunnel and the chosen wired port. Any other connection found shared is switched off
/// and remembered, together with the port's DHCP state. This is written to a marker file before anything is done and put
/// back on stop, also after a crash (see CleanupLeftover).
///
/// It never stops the tunnel. A failure leaves the PC's internet working.
/// </summary>
public sealed class CableShare
{
    /// <summary>
    /// Starting is set only inside DoStart while its scripts run; Failed carries an error text and
    /// is retried by Decide once HotspotShare.RetryAfter has passed since _failedAt.
    /// </summary>
    public enum Phase { Off, Starting, On, Failed }

    /// <summary>State of the share. Plugged says whether the port has a link.</summary>
    public sealed record Info(Phase Phase, string? Port = null, bool Plugged = false, string? Error = null);

    /// <summary>
    /// One wired network port of this PC. Index is the Windows adapter's IfIndex and goes into the scripts as @LAN@.
    /// Plugged is whether the port currently has a link.
    /// </summary>
    public sealed record Port(int Index, string Name, string Description, bool Plugged);

    /// <summary>
    /// Lists physical 802.3 adapters that are present, skipping any interface holding an IPv4
    /// default route with a real next hop, so the PC's own uplink is not offered; each prints one
    /// PORT row for ParsePorts.
    /// </summary>
    public const string PortsScript = """
$ErrorActionPreference = 'SilentlyContinue'
$gw = @(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' | Where-Object { $_.NextHop -ne '0.0.0.0' } | ForEach-Object { $_.InterfaceIndex })
Get-NetAdapter -Physical | Where-Object { $_.MediaType -eq '802.3' -and $_.Status -ne 'Not Present' -and $_.InterfaceIndex -notin $gw } |
  ForEach-Object { 'PORT:' + $_.ifIndex + '|' + [int]($_.Status -eq 'Up') + '|' + $_.Name + '|' + $_.InterfaceDescription }
""";

    /// <summary>
    /// Receives every user-facing log line, including those from background tasks.
    /// </summary>
    private readonly System.Action<string> _log;
    /// <summary>
    /// Asked once per start script; its result is written into the script as the tunnel's DNS
    /// server, with single quotes doubled for PowerShell.
    /// </summary>
    private readonly System.Func<string?> _dns;

    /// <summary>
    /// Serialises start, stop and recheck work from Run with StopNow and CleanupLeftover, so two
    /// scripts never change sharing at once.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Written by background tasks and read by Tick and by callers of State; volatile so the
    /// one-second loop sees each new record.
    /// </summary>
    private volatile Info _state = new(Phase.Off);

    private bool _dhcp = true;                              // captured per start; restored on stop
    private List<string> _prev = new();                     // <NetConnectionProps.Guid>|<SharingType>, to put back
    private DateTime _failedAt = DateTime.MinValue;         // do not re-ask in every second after a failure

    /// <summary>
    /// _startedOn is set only when a start succeeds; Decide compares it with the current TUN index
    /// to restart after the tunnel is recreated.
    /// </summary>
    private int _busy, _startedOn;                          // 1 = a start or stop is running (we do not pile one on top of another); TUN index the share was started on
    private int _startedPort;                               // IfIndex of the shared port, also written to the marker
    /// <summary>
    /// While false, the next DoStart captures the port's DHCP state and the other shared
    /// connections; once true, later starts keep those originals.
    /// </summary>
    private bool _owned;                                    // we enabled things this process

    /// <summary>The wired ports last found. Refreshed in the background so the caller never waits on PowerShell.</summary>
    private IReadOnlyList<Port> _ports = Array.Empty<Port>();
    /// <summary>
    /// Together with _portsBusy this makes at most one scan run at a time and at most one start per
    /// minute unless RefreshPorts resets it.
    /// </summary>
    private DateTime _portsAt = DateTime.MinValue;
    private int _portsBusy;

    /// <summary>
    /// log receives messages; dns supplies the DNS server address for the tunnel at each start.
    /// </summary>
    public CableShare(System.Action<string> log, System.Func<string?> dns) { _log = log; _dns = dns; }

    /// <summary>
    /// A snapshot record; the fields are replaced as a whole, never edited in place.
    /// </summary>
    public Info State => _state;

    /// <summary>The ports worth offering: physical wired ports that do not carry the PC's own default route.
    /// Plugged is taken live, while the adapter list is cached for a minute.</summary>
    public IReadOnlyList<Port> Ports()
    {
        // _portsAt starts at MinValue, so the first call starts a scan at once but returns the
        // empty list; the result appears on a later call.
        if (DateTime.UtcNow - _portsAt > TimeSpan.FromSeconds(60) && Interlocked.CompareExchange(ref _portsBusy, 1, 0) == 0)
        {
            // Stamped before the scan starts, so calls in the next minute do not queue another
            // even if this one is slow.
            _portsAt = DateTime.UtcNow;
            // A failed scan is swallowed and leaves the previous list; the busy flag is cleared in
            // finally so the next due call can scan again.
            Task.Run(() => { try { _ports = ParsePorts(WinNet.PowerShell(PortsScript, 30).Out); } catch (Exception) { } finally { Volatile.Write(ref _portsBusy, 0); } });
        }
        // The Plugged value from the scan is ignored; each call replaces it with this live
        // reading, keyed by IPv4 interface index.
        var plugged = PluggedNow();
        // For example, a cached Port(7, ...) with 7 in the live set comes back with Plugged true.
        return _ports.Select(p => p with { Plugged = plugged.Contains(p.Index) }).ToArray();
    }

    /// <summary>Forces a fresh port scan on the next call to Ports.</summary>
    public void RefreshPorts() => _portsAt = DateTime.MinValue;

    /// <summary>Which interfaces are up, from .NET's own reading, without PowerShell.</summary>
    private static HashSet<int> PluggedNow()
    {
        try
        {
            // Interfaces without IPv4 are skipped before their properties are read, and an index
            // of 0 is dropped by the filter below.
            var up = new HashSet<int>();
            foreach (var idx in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up && n.Supports(NetworkInterfaceComponent.IPv4))
                         .Select(n => n.GetIPProperties().GetIPv4Properties()?.Index ?? 0)
                         .Where(i => i > 0))
                up.Add(idx);
            // On an error reading the interfaces the empty set is returned, which reports every
            // port as unplugged.
            return up;
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException) { return new(); }
    }

    /// <summary>The port to prefer when offering one: a cable in it, else the first worth offering.</summary>
    public static Port? Pick(IReadOnlyList<Port> ports) =>
        ports.FirstOrDefault(p => p.Plugged) ?? ports.FirstOrDefault();

    /// <summary>
    /// What this second should do, given the wish, the phase, the TUN (0 = down), the TUN the share was started on,
    /// the port now wanted (0 = none) and the port last shared.
    /// Not wanted or no port: stop unless already off. TUN down: stop when on or failed.
    /// Otherwise start from off, retry a failure after HotspotShare.RetryAfter, and restart when the TUN or the port changed.
    /// </summary>
    public static HotspotShare.Step Decide(bool want, Phase phase, int tunIndex, int startedOn, int port, int startedPort, TimeSpan sinceFailure)
    {
        // For example, want=false while On gives Stop, and want=true with no port while Off gives
        // None, which leaves Tick's NoPort state unchanged.
        if (!want || port == 0) return phase != Phase.Off ? HotspotShare.Step.Stop : HotspotShare.Step.None;
        // A Starting share with the TUN down is left alone; only On or Failed are stopped.
        if (tunIndex == 0) return phase is Phase.On or Phase.Failed ? HotspotShare.Step.Stop : HotspotShare.Step.None;
        // For example, On with startedOn 12, startedPort 7, tun 12 and port 7 gives None; a cable
        // moved to port 9 gives Start, which restarts on the new port.
        return phase switch
        {
            Phase.Off => HotspotShare.Step.Start,
            Phase.Failed => sinceFailure >= HotspotShare.RetryAfter ? HotspotShare.Step.Start : HotspotShare.Step.None,
            Phase.On => tunIndex != startedOn || port != startedPort ? HotspotShare.Step.Start : HotspotShare.Step.None,
            _ => HotspotShare.Step.None,
        };
    }

    // No sleeps here: the waits live inside the PowerShell scripts, which run off this loop.

    /// <summary>The side-effecting step. Ticked once a second, but never blocks that loop for a PowerShell run.</summary>
    public void Tick(bool want)
    {
        // Skipping the whole tick while a task runs keeps decisions from being made on a
        // half-changed state.
        if (Volatile.Read(ref _busy) != 0) return;          // a start/stop is in flight
        // The port scan is only asked for when sharing is wanted or something may need stopping;
        // otherwise the empty list yields no port and Decide returns None.
        var ports = want || _state.Phase != Phase.Off ? Ports() : Array.Empty<Port>();
        var port = ports.FirstOrDefault(p => p.Plugged) ?? ports.FirstOrDefault(p => p.Index == _startedPort) ?? Pick(ports);

        // A failure this process owns nothing from is cleared when the share is no longer wanted or there is no port.
        if (!_owned && _state.Phase == Phase.Failed && (!want || port is null)) { _state = want ? new(Phase.Failed, Error: NoPort) : new(Phase.Off); return; }

        // Wanted with no free port while off is shown as Failed with NoPort, without stamping
        // _failedAt, so a port appearing later can start at once unless an earlier failure is
        // recent.
        if (want && port is null && _state.Phase == Phase.Off) { _state = new(Phase.Failed, Error: NoPort); return; }

        // 0 means the tunnel is down, which Decide treats as a reason to stop an On or Failed
        // share.
        var tun = HotspotShare.TunIndex();
        // _failedAt starts at MinValue, so before any failure the time since it is huge and a
        // Failed phase is retried immediately.
        switch (Decide(want, _state.Phase, tun, _startedOn, port?.Index ?? 0, _startedPort, DateTime.UtcNow - _failedAt))
        {
            // Decide returns Start only when the port index is non-zero, so port is not null here.
            case HotspotShare.Step.Start: Run(() => DoStart(tun, port!, false)); break;
            case HotspotShare.Step.Stop: Run(DoStop); break;
            // While on, follow the port's link: a cable just plugged in gets a DNS recheck.
            default:
                // Runs only while On with no start or stop due, following the port's link state
                // between scans.
                if (_state is { Phase: Phase.On } s && port is not null && ((port.Plugged && !s.Plugged) || port.Plugged != s.Plugged))
                {
                    // A cable just plugged in triggers Recheck in the background, which probes
                    // DHCP for DNS and may restart the share.
                    if (port.Plugged && !s.Plugged) { Run(() => Recheck(tun, port)); break; }
                    // An unplugged cable only updates the recorded link state; sharing stays on
                    // for when it returns.
                    _state = s with { Plugged = port.Plugged };
                }
                break;
        }
    }

    /// <summary>
    /// The localized error shown when sharing is wanted but no free wired port was found.
    /// </summary>
    public static string? NoPort => L.T("پورت شبکه‌ی آزاد پیدا نشد");

    /// <summary>
    /// Stops exactly what was owned and removes the marker. Called on quit; the work is waited for, up to 20 seconds.
    /// </summary>
    public void StopNow()
    {
        // Nothing to do when off and no marker remains from this or an earlier run.
        if (_state.Phase == Phase.Off && !File.Exists(Marker)) return;
        // Returns without stopping when a start still holds the lock after 20 seconds; the marker
        // it wrote is put back by CleanupLeftover at the next startup.
        if (!Monitor.TryEnter(_lock, TimeSpan.FromSeconds(20))) return;    // a start still running: the marker cleans up next time
        try { DoStop(); } finally { Monitor.Exit(_lock); }
    }

    /// <summary>
    /// Startup: a previous process may have died with the share on or half way. What the marker recorded is put back
    /// without turning anything on, then the marker goes.
    /// </summary>
    public void CleanupLeftover()
    {
        // No marker means the last process stopped cleanly or never started a share.
        if (!File.Exists(Marker)) return;
        try
        {
            // The marker's values replace the fields so DoStop undoes exactly what the dead
            // process changed.
            var m = ParseMarker(File.ReadAllText(Marker));
            // With an unreadable marker the fields keep their startup values (port 0, DHCP on,
            // nothing to restore); the stop script then skips the port and only unshares the
            // tunnel.
            _startedPort = m.Port;
            _dhcp = m.Dhcp;
            _prev = m.Prev.ToList();
        }
        catch (IOException) { }
        _log("اشتراک با کابل مانده از اجرای قبلی جمع می‌شود");
        // Runs under the same lock as background work, so a Tick that starts meanwhile cannot
        // interleave with this cleanup.
        lock (_lock) DoStop();
    }

    private void Run(Action a)
    {
        // Only one action runs at a time; a call while another is in flight is dropped rather than
        // queued.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        // Any exception is logged and turns the state into Failed with a generic message; _busy is
        // cleared in finally so the next tick can act again.
        _ = Task.Run(() => { try { lock (_lock) a(); } catch (Exception ex) { _log("اشتراک با کابل: " + ex.Message); Fail(L.T("خطای ناشناخته")); } finally { Volatile.Write(ref _busy, 0); } });
    }

    /// <summary>
    /// Lives in the run folder and exists only between the first change of a start and the end of a
    /// stop.
    /// </summary>
    private static string Marker => Path.Combine(Paths.Run, "cable-share.txt");

    /// <summary>What is written before anything is done: the port, its DHCP state and the other shared connections as guid|type.</summary>
    public static string MarkerText(int port, bool dhcp, IEnumerable<string> prev) =>
        $"port={port}\ndhcp={(dhcp ? 1 : 0)}\n" + string.Concat(prev.Select(p => "prev=" + p + "\n"));

    /// <summary>
    /// Parsed marker contents: the shared port's IfIndex, whether DHCP was on before, and the
    /// guid|type pairs to re-share.
    /// </summary>
    public sealed record MarkerData(int Port, bool Dhcp, IReadOnlyList<string> Prev);

    /// <summary>
    /// Example: "port=7\ndhcp=0\nprev=&lt;guid&gt;|0\n" gives Port 7, Dhcp false and one pair,
    /// where &lt;guid&gt; is 36 characters.
    /// </summary>
    public static MarkerData ParseMarker(string text)
    {
        // Defaults match a fresh process: no port, DHCP on, nothing to restore.
        int port = 0; bool dhcp = true; var prev = new List<string>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An unparsable port leaves 0, which the stop script treats as no port; any dhcp value
            // other than "0" counts as on; prev lines failing IsPair and unknown lines are
            // dropped.
            if (line.StartsWith("port=", StringComparison.Ordinal)) int.TryParse(line[5..], out port);
            else if (line.StartsWith("dhcp=", StringComparison.Ordinal)) dhcp = line[5..] != "0";
            else if (line.StartsWith("prev=", StringComparison.Ordinal) && IsPair(line[5..])) prev.Add(line[5..]);
        }
        // Repeated port or dhcp lines keep the last value, while prev lines accumulate.
        return new MarkerData(port, dhcp, prev);
    }

    private void Mark()
    {
        // Rewritten after every step of a start, so the file matches the fields at each point a
        // crash could occur.
        try { Directory.CreateDirectory(Paths.Run); File.WriteAllText(Marker, MarkerText(_startedPort, _dhcp, _prev)); }
        catch (IOException) { /* no marker, no undo after a crash */ }
    }

    /// <summary>
    /// The stamp is what Decide measures the retry delay from.
    /// </summary>
    private void Fail(string why) { _failedAt = DateTime.UtcNow; _state = new(Phase.Failed, Error: why); }

    // ---- Start / stop ------------------------------------------------------

    private void DoStart(int tunIndex, Port port, bool cycle)
    {
        // A share owned on another port is put back first, so that port gets its own DHCP state back.
        if (_owned && _startedPort != 0 && _startedPort != port.Index) DoStop();
        // Read before _owned is set below, so it stays true for both passes of a first start.
        var first = !_owned;                                // the first start of this share: what was found is captured on its first pass
        // Starting takes the port's link state from the Port passed in, which Tick has already
        // refreshed live.
        _state = new(Phase.Starting, port.Name, port.Plugged);
        _log($"اشتراک با کابل روی «{port.Name}» روشن می‌شود");
        // Recorded before the marker so a crash during the first script still undoes this port.
        if (first) _startedPort = port.Index;
        // Nothing has been changed yet, so a crash from here on leaves a marker that
        // CleanupLeftover can act on.
        Mark();                                             // the marker is written before anything is changed

        // Stays null only if the loop body never ran, which Reason reports as no answer.
        StartResult? r = null;
        // At most two passes: the second cycles the sharing services and runs the start again.
        for (var pass = 0; pass < 2; pass++)
        {
            // cycle is true on the second pass and when Recheck calls in after finding no DNS.
            r = ParseStart(WinNet.PowerShell(StartScript(Engine.TunIf, _dns(), port.Index, cycle || pass > 0), 150).Out);
            _log("اشتراک با کابل: " + ForLog(r));
            // Only the first pass of a first start captures originals; a later pass sees
            // connections this class already unshared and would overwrite the list with nothing to
            // restore.
            if (first && pass == 0) { if (r.Dhcp is { } dh) _dhcp = dh; _prev = r.Prev.ToList(); }
            // Set even when this pass reported an error, so a partly applied start is still undone
            // by DoStop.
            _owned = true;                                  // ownership starts with the first touch, so a half-done start is still undone on stop
            _startedPort = port.Index;
            Mark();
            // These errors come from checks on the adapters themselves; cycling the services would
            // not change them.
            if (r.Error is "uplink" or "no-lan" or "no-tun") break;   // a second pass would not help

            // Success also covers a probe that was skipped or got no offer (DnsOffered null); only
            // an explicit offer without DNS leads to a second pass.
            if (r.Error is null && r.DnsOffered != false) break;
            if (r.DnsOffered == false) _log("اشتراک با کابل DNS نمی‌داد؛ سرویس‌های اشتراک ویندوز دوباره راه می‌افتند");
        }

        // Example: pass 0 reports DNS:no, pass 1 with cycling reports DNS:yes and no error, so the
        // share turns On with _startedOn recorded; if pass 1 still reports DNS:no, Reason gives
        // the no-DNS message.
        if (r is not (null or { Error: not null }) && r.DnsOffered != false)
        { _startedOn = tunIndex; _state = new(Phase.On, port.Name, r.Up); _log($"اشتراک با کابل روشن است{(r.Up ? " (کابل وصل است)" : " (کابل هنوز وصل نیست)")}"); return; }
        // Reason maps the last pass's error or missing DNS to a localized text that becomes the
        // Failed state's Error.
        var why = Reason(r);
        _log("اشتراک با کابل روشن نشد: " + why); Fail(why);
    }

    /// <summary>
    /// A cable has just been plugged into the shared port. A DHCP probe checks whether the sharing service offers DNS;
    /// if it does not, the share is started again with the sharing services cycled.
    /// </summary>
    private void Recheck(int tunIndex, Port port)
    {
        // The script waits 4 seconds and probes up to 3 times, printing only a DNS line;
        // ParseStart reads it, and empty output leaves DnsOffered null, which counts as fine.
        var r = ParseStart(WinNet.PowerShell("""
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
function Say($k, $v) { Write-Output ($k + ':' + $v) }
Add-Type -AssemblyName System.Runtime.WindowsRuntime
[void][Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
$resT = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult]
function Await($op) { $t = $asTask.MakeGenericMethod($resT).Invoke($null, @($op)); [void]$t.Wait(60000); $t.Result }
function Mgr($p) { [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::CreateFromConnectionProfile($p) }
function ProfileOf($guid) { [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.NetworkAdapter.NetworkAdapterId -eq $guid } | Select-Object -First 1 }
function CycleIcs {
  foreach ($n in 'icssvc', 'SharedAccess') {
    try { $s = Get-Service $n; $s.Stop(); try { $s.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(12)) } catch { } } catch { }
  }
  Start-Sleep -Seconds 3
  foreach ($n in 'SharedAccess', 'icssvc') {
    try { $s = Get-Service $n; $s.Refresh(); if ($s.Status -ne 'Running') { $s.Start(); try { $s.WaitForStatus('Running', [TimeSpan]::FromSeconds(12)) } catch { } } } catch { }
  }
  Start-Sleep -Seconds 2
}
# a DHCP DISCOVER to the hotspot's own server: 'yes' = the offer has a DNS address (option 6), 'no' = it has none, 'none' = no offer
function Probe {
  $rnd = New-Object System.Random; $xid = New-Object byte[] 4; $rnd.NextBytes($xid)
  $p = New-Object byte[] 300; $p[0] = 1; $p[1] = 1; $p[2] = 6; [Array]::Copy($xid, 0, $p, 4, 4); $p[10] = 0x80
  $mac = [byte[]](2, 17, 34, 51, 68, $rnd.Next(1, 250)); [Array]::Copy($mac, 0, $p, 28, 6)
  $p[236] = 99; $p[237] = 130; $p[238] = 83; $p[239] = 99
  $o = 240; $p[$o++] = 53; $p[$o++] = 1; $p[$o++] = 1; $p[$o++] = 55; $p[$o++] = 4; foreach ($c in 1, 3, 6, 15) { $p[$o++] = $c }; $p[$o++] = 255
  $u = New-Object System.Net.Sockets.UdpClient
  try {
    $u.ExclusiveAddressUse = $false
    $u.Client.SetSocketOption('Socket', 'ReuseAddress', $true)
    $u.EnableBroadcast = $true
    $u.Client.Bind((New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 68))
    $u.Client.ReceiveTimeout = 3000
    [void]$u.Send($p, $o, (New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Parse('@PREFIX@255')), 67))
    $ep = New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 0
    for ($k = 0; $k -lt 8; $k++) {
      $r = $u.Receive([ref]$ep)
      if ($r.Length -lt 241 -or $r[0] -ne 2 -or $r[4] -ne $xid[0] -or $r[5] -ne $xid[1] -or $r[6] -ne $xid[2] -or $r[7] -ne $xid[3]) { continue }
      $i = 240; $dns = 'no'
      while ($i -lt $r.Length - 1 -and $r[$i] -ne 255) { if ($r[$i] -eq 0) { $i++; continue }; if ($r[$i] -eq 6) { $dns = 'yes' }; $i += 2 + $r[$i + 1] }
      return $dns
    }
    return 'none'
  } catch { return 'none' } finally { $u.Close() }
}
$d = 'none'; Start-Sleep -Seconds 4; for ($k = 0; $k -lt 3 -and $d -eq 'none'; $k++) { $d = Probe }; Say 'DNS' $d

""".Replace("@PREFIX@", AppService.HotspotPrefix), 60).Out);
        // Dns is "yes", "no" or "none" from the probe, or "-" when the script printed nothing.
        _log("اشتراک با کابل: کابل وصل شد، DNS=" + (r.Dns ?? "-"));
        // Called while Run still holds the lock; since _owned is already true, this restart keeps
        // the original DHCP state and the list to restore.
        if (r.DnsOffered == false) DoStart(tunIndex, port, true);   // no DNS offered: start again with the sharing services cycled
        else _state = _state with { Plugged = true };
    }

    /// <summary>
    /// Run under _lock by every caller, and used both for a normal stop and for undoing a crashed
    /// or failed start.
    /// </summary>
    private void DoStop()
    {
        // Uses what was captured at start or read from the marker: the port, whether to turn its
        // DHCP back on, and the pairs to re-share.
        var r = WinNet.PowerShell(StopScript(Engine.TunIf, _startedPort, _dhcp, _prev), 150);
        // The marker goes even when the script reports an error, so a failed stop is not retried
        // at the next startup.
        try { File.Delete(Marker); } catch (IOException) { }
        // Counted before the reset below, to choose between the two log messages.
        var restored = _prev.Count;
        // Back to a fresh process's values, so the next start captures originals again.
        _owned = false; _startedOn = 0; _startedPort = 0; _dhcp = true; _prev = new();
        _state = new(Phase.Off);
        _log(restored > 0 ? "اشتراک با کابل خاموش شد و اشتراک قبلی خودت برگشت" : "اشتراک با کابل خاموش شد");
        // Only the first ERR line is logged; the state is Off whatever the script reported.
        if (r.Out.Contains("ERR:", StringComparison.Ordinal))
            _log("اشتراک با کابل: " + r.Out.Split('\n').FirstOrDefault(l => l.StartsWith("ERR:", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Matched top to bottom: the three named errors, any exception-... text, any other error, then
    /// a missing result, a probe that found no DNS, and anything else.
    /// </summary>
    public static string Reason(StartResult? r) => r?.Error switch
    {
        "uplink" => L.T("این پورت، اینترنت خود کامپیوتر است و نمی‌شود آن را به اشتراک گذاشت"),
        "no-lan" => L.T("ویندوز این پورت شبکه را پیدا نکرد"),
        "no-tun" => L.T("ویندوز اتصال ای بوستر را هنوز آماده نمی‌بیند؛ چند لحظه‌ی دیگر خودش دوباره تلاش می‌کند"),
        { } e when e.StartsWith("exception-", StringComparison.Ordinal) => L.T("ویندوز اشتراک را روشن نکرد"),
        { } => L.T("خطای ویندوز"),
        null when r is null => L.T("جوابی از ویندوز نیامد"),
        null when r?.DnsOffered == false => L.T("ویندوز به دستگاه روی کابل آدرس DNS نمی‌دهد"),
        null => L.T("نامشخص"),
    };

    // ---- Port scan & script building & read-back (pure) --------------------

    /// <summary>One row per physical wired port: "PORT:&lt;IfIndex&gt;|&lt;Up 0|1&gt;|&lt;Name&gt;|&lt;Description&gt;", as the scan script prints it.</summary>
    public static IReadOnlyList<Port> ParsePorts(string? output)
    {
        var ports = new List<Port>();
        // Null output gives an empty list; only lines starting with "PORT:" are considered.
        foreach (var raw in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (raw.StartsWith("PORT:", StringComparison.Ordinal))
            {
                // Split into at most 4 fields so a description containing '|' stays whole.
                var f = raw[5..].Split('|', 4);
                // Rows need at least an index, a link flag and a name, with a positive index; a
                // repeated index keeps the first row. Example: "PORT:7|1|Ethernet|Some NIC" gives
                // Port(7, "Ethernet", "Some NIC", true).
                if (f.Length >= 3 && int.TryParse(f[0], out var idx) && idx > 0 && !ports.Any(p => p.Index == idx))
                    ports.Add(new Port(idx, f[2].Trim(), f.Length > 3 ? f[3].Trim() : "", f[1] == "1"));
            }
        return ports;
    }

    /// <summary>
    /// Accepts a guid of 36 hex digits and dashes, with optional braces, then '|' and 0 or 1, the
    /// two sharing types the start script uses for the public and private sides.
    /// </summary>
    private static bool IsPair(string s) => Regex.IsMatch(s, @"^\{?[0-9A-Fa-f-]{36}\}?\|[01]$");

    /// <summary>
    /// Turns sharing on: the TUN (by alias) as the public side, the port (by IfIndex) as the private side. Any other shared
    /// connection is switched off and reported as PREV. Reports DHCP (the port's DHCP state before), UP (link) and, when the
    /// link is up, DNS from a DHCP probe. With cycle the sharing services are restarted first.
    /// </summary>
    public static string StartScript(string tunAlias, string dns, int lan, bool cycle) => """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
function Say($k, $v) { Write-Output ($k + ':' + $v) }
Add-Type -AssemblyName System.Runtime.WindowsRuntime
[void][Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
$resT = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult]
function Await($op) { $t = $asTask.MakeGenericMethod($resT).Invoke($null, @($op)); [void]$t.Wait(60000); $t.Result }
function Mgr($p) { [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::CreateFromConnectionProfile($p) }
function ProfileOf($guid) { [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.NetworkAdapter.NetworkAdapterId -eq $guid } | Select-Object -First 1 }
function CycleIcs {
  foreach ($n in 'icssvc', 'SharedAccess') {
    try { $s = Get-Service $n; $s.Stop(); try { $s.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(12)) } catch { } } catch { }
  }
  Start-Sleep -Seconds 3
  foreach ($n in 'SharedAccess', 'icssvc') {
    try { $s = Get-Service $n; $s.Refresh(); if ($s.Status -ne 'Running') { $s.Start(); try { $s.WaitForStatus('Running', [TimeSpan]::FromSeconds(12)) } catch { } } } catch { }
  }
  Start-Sleep -Seconds 2
}
# a DHCP DISCOVER to the hotspot's own server: 'yes' = the offer has a DNS address (option 6), 'no' = it has none, 'none' = no offer
function Probe {
  $rnd = New-Object System.Random; $xid = New-Object byte[] 4; $rnd.NextBytes($xid)
  $p = New-Object byte[] 300; $p[0] = 1; $p[1] = 1; $p[2] = 6; [Array]::Copy($xid, 0, $p, 4, 4); $p[10] = 0x80
  $mac = [byte[]](2, 17, 34, 51, 68, $rnd.Next(1, 250)); [Array]::Copy($mac, 0, $p, 28, 6)
  $p[236] = 99; $p[237] = 130; $p[238] = 83; $p[239] = 99
  $o = 240; $p[$o++] = 53; $p[$o++] = 1; $p[$o++] = 1; $p[$o++] = 55; $p[$o++] = 4; foreach ($c in 1, 3, 6, 15) { $p[$o++] = $c }; $p[$o++] = 255
  $u = New-Object System.Net.Sockets.UdpClient
  try {
    $u.ExclusiveAddressUse = $false
    $u.Client.SetSocketOption('Socket', 'ReuseAddress', $true)
    $u.EnableBroadcast = $true
    $u.Client.Bind((New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 68))
    $u.Client.ReceiveTimeout = 3000
    [void]$u.Send($p, $o, (New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Parse('@PREFIX@255')), 67))
    $ep = New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 0
    for ($k = 0; $k -lt 8; $k++) {
      $r = $u.Receive([ref]$ep)
      if ($r.Length -lt 241 -or $r[0] -ne 2 -or $r[4] -ne $xid[0] -or $r[5] -ne $xid[1] -or $r[6] -ne $xid[2] -or $r[7] -ne $xid[3]) { continue }
      $i = 240; $dns = 'no'
      while ($i -lt $r.Length - 1 -and $r[$i] -ne 255) { if ($r[$i] -eq 0) { $i++; continue }; if ($r[$i] -eq 6) { $dns = 'yes' }; $i += 2 + $r[$i + 1] }
      return $dns
    }
    return 'none'
  } catch { return 'none' } finally { $u.Close() }
}
try {
  $tun = Get-NetAdapter -Name '@TUN@' -ErrorAction Stop
  $lan = Get-NetAdapter -InterfaceIndex @LAN@ -ErrorAction Stop
  if (Get-NetRoute -AddressFamily IPv4 -InterfaceIndex @LAN@ -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Where-Object { $_.NextHop -ne '0.0.0.0' }) { Say 'ERR' 'uplink'; return }
  $ipi = Get-NetIPInterface -InterfaceIndex @LAN@ -AddressFamily IPv4 -ErrorAction SilentlyContinue
  Say 'DHCP' ([int]($ipi.Dhcp -eq 'Enabled'))
  Set-DnsClientServerAddress -InterfaceIndex $tun.ifIndex -ServerAddresses '@DNS@'
  if (@CYCLE@ -eq 1) { CycleIcs }
  $m = New-Object -ComObject HNetCfg.HNetShare
  $pub = $null; $priv = $null
  foreach ($c in @($m.EnumEveryConnection)) {
    $p = $m.NetConnectionProps.Invoke($c)
    $cfg = $m.INetSharingConfigurationForINetConnection.Invoke($c)
    $g = [guid]$p.Guid
    if ($g -eq [guid]$tun.InterfaceGuid) { $pub = $cfg }
    elseif ($g -eq [guid]$lan.InterfaceGuid) { $priv = $cfg }
    elseif ($cfg.SharingEnabled) { Say 'PREV' ($p.Guid + '|' + $cfg.SharingConnectionType); $cfg.DisableSharing() }
  }
  if (-not $pub) { Say 'ERR' 'no-tun'; return }
  if (-not $priv) { Say 'ERR' 'no-lan'; return }
  if ($pub.SharingEnabled) { $pub.DisableSharing() }
  if ($priv.SharingEnabled) { $priv.DisableSharing() }
  $pub.EnableSharing(0)
  $priv.EnableSharing(1)
  $up = ((Get-NetAdapter -InterfaceIndex @LAN@).Status -eq 'Up')
  Say 'UP' ([int]$up)
  if ($up) { Start-Sleep -Seconds 3; $d = 'none'; for ($k = 0; $k -lt 3 -and $d -eq 'none'; $k++) { $d = Probe }; Say 'DNS' $d }
  Say 'OK' '1'
} catch { Say 'ERR' ('exception-' + ($_.Exception.Message -replace '\s+', ' ')) }
""".Replace("@TUN@", tunAlias).Replace("@DNS@", dns?.Replace("'", "''")).Replace("@LAN@", lan.ToString(CultureInfo.InvariantCulture))
    .Replace("@CYCLE@", cycle ? "1" : "0").Replace("@PREFIX@", AppService.HotspotPrefix);

    /// <summary>
    /// Unshares only the tunnel and the port; when dhcp is 1 and the port still exists, it removes
    /// the sharing address from the port, turns DHCP back on and resets its DNS; then it re-shares
    /// each saved pair not already shared, printing RESTORE or NORESTORE. Pairs failing IsPair are
    /// left out, and an empty list gives an empty array.
    /// </summary>
    public static string StopScript(string tunAlias, int lan, bool dhcp, IReadOnlyList<string> prev) => """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
function Say($k, $v) { Write-Output ($k + ':' + $v) }
Add-Type -AssemblyName System.Runtime.WindowsRuntime
[void][Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
[void][Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]
$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
$resT = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult]
function Await($op) { $t = $asTask.MakeGenericMethod($resT).Invoke($null, @($op)); [void]$t.Wait(60000); $t.Result }
function Mgr($p) { [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::CreateFromConnectionProfile($p) }
function ProfileOf($guid) { [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.NetworkAdapter.NetworkAdapterId -eq $guid } | Select-Object -First 1 }
function CycleIcs {
  foreach ($n in 'icssvc', 'SharedAccess') {
    try { $s = Get-Service $n; $s.Stop(); try { $s.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(12)) } catch { } } catch { }
  }
  Start-Sleep -Seconds 3
  foreach ($n in 'SharedAccess', 'icssvc') {
    try { $s = Get-Service $n; $s.Refresh(); if ($s.Status -ne 'Running') { $s.Start(); try { $s.WaitForStatus('Running', [TimeSpan]::FromSeconds(12)) } catch { } } } catch { }
  }
  Start-Sleep -Seconds 2
}
# a DHCP DISCOVER to the hotspot's own server: 'yes' = the offer has a DNS address (option 6), 'no' = it has none, 'none' = no offer
function Probe {
  $rnd = New-Object System.Random; $xid = New-Object byte[] 4; $rnd.NextBytes($xid)
  $p = New-Object byte[] 300; $p[0] = 1; $p[1] = 1; $p[2] = 6; [Array]::Copy($xid, 0, $p, 4, 4); $p[10] = 0x80
  $mac = [byte[]](2, 17, 34, 51, 68, $rnd.Next(1, 250)); [Array]::Copy($mac, 0, $p, 28, 6)
  $p[236] = 99; $p[237] = 130; $p[238] = 83; $p[239] = 99
  $o = 240; $p[$o++] = 53; $p[$o++] = 1; $p[$o++] = 1; $p[$o++] = 55; $p[$o++] = 4; foreach ($c in 1, 3, 6, 15) { $p[$o++] = $c }; $p[$o++] = 255
  $u = New-Object System.Net.Sockets.UdpClient
  try {
    $u.ExclusiveAddressUse = $false
    $u.Client.SetSocketOption('Socket', 'ReuseAddress', $true)
    $u.EnableBroadcast = $true
    $u.Client.Bind((New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 68))
    $u.Client.ReceiveTimeout = 3000
    [void]$u.Send($p, $o, (New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Parse('@PREFIX@255')), 67))
    $ep = New-Object System.Net.IPEndPoint ([System.Net.IPAddress]::Any), 0
    for ($k = 0; $k -lt 8; $k++) {
      $r = $u.Receive([ref]$ep)
      if ($r.Length -lt 241 -or $r[0] -ne 2 -or $r[4] -ne $xid[0] -or $r[5] -ne $xid[1] -or $r[6] -ne $xid[2] -or $r[7] -ne $xid[3]) { continue }
      $i = 240; $dns = 'no'
      while ($i -lt $r.Length - 1 -and $r[$i] -ne 255) { if ($r[$i] -eq 0) { $i++; continue }; if ($r[$i] -eq 6) { $dns = 'yes' }; $i += 2 + $r[$i + 1] }
      return $dns
    }
    return 'none'
  } catch { return 'none' } finally { $u.Close() }
}
try {
  $m = New-Object -ComObject HNetCfg.HNetShare
  $tun = Get-NetAdapter -Name '@TUN@' -ErrorAction SilentlyContinue
  $lan = $null
  if (@LAN@ -gt 0) { $lan = Get-NetAdapter -InterfaceIndex @LAN@ -ErrorAction SilentlyContinue }
  foreach ($c in @($m.EnumEveryConnection)) {
    $p = $m.NetConnectionProps.Invoke($c)
    $cfg = $m.INetSharingConfigurationForINetConnection.Invoke($c)
    $g = [guid]$p.Guid
    if ((($lan -and $g -eq [guid]$lan.InterfaceGuid) -or ($tun -and $g -eq [guid]$tun.InterfaceGuid)) -and $cfg.SharingEnabled) { $cfg.DisableSharing() }
  }
  if ($lan -and @DHCP@ -eq 1) {
    Remove-NetIPAddress -InterfaceIndex @LAN@ -AddressFamily IPv4 -IPAddress '@PREFIX@1' -Confirm:$false -ErrorAction SilentlyContinue
    Set-NetIPInterface -InterfaceIndex @LAN@ -AddressFamily IPv4 -Dhcp Enabled -ErrorAction SilentlyContinue
    Set-DnsClientServerAddress -InterfaceIndex @LAN@ -ResetServerAddresses -ErrorAction SilentlyContinue
  }
  foreach ($x in @(@PREV@)) {
    $g, $t = $x.Split('|')
    foreach ($c in @($m.EnumEveryConnection)) {
      $p = $m.NetConnectionProps.Invoke($c)
      if ([guid]$p.Guid -eq [guid]$g) {
        $cfg = $m.INetSharingConfigurationForINetConnection.Invoke($c)
        if (-not $cfg.SharingEnabled) { try { $cfg.EnableSharing([int]$t); Say 'RESTORE' $g } catch { Say 'NORESTORE' $g } }
      }
    }
  }
  Say 'OK' '1'
} catch { Say 'ERR' ('exception-' + ($_.Exception.Message -replace '\s+', ' ')) }
""".Replace("@TUN@", tunAlias).Replace("@LAN@", lan.ToString(CultureInfo.InvariantCulture))
    .Replace("@DHCP@", dhcp ? "1" : "0").Replace("@PREFIX@", AppService.HotspotPrefix)
    .Replace("@PREV@", string.Join(",", prev.Where(IsPair).Select(p => "'" + p + "'")));

    /// <summary>
    /// Reads the start script's "KEY:value" lines: ERR, DHCP, PREV, UP and DNS. DHCP and DNS are optional.
    /// An empty answer counts as the error "no-answer".
    /// </summary>
    public static StartResult ParseStart(string? output)
    {
        // A missing DHCP line leaves Dhcp null, which DoStart reads as keeping the DHCP state it
        // already holds.
        string? error = null, dns = null;
        bool? dhcp = null;
        var prev = new List<string>();
        bool up = false;
        foreach (var line in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            // Lines without a key before a colon, such as PowerShell noise, are skipped.
            if (colon <= 0) continue;
            var key = line[..colon]; var val = line[(colon + 1)..].Trim();
            switch (key)
            {
                // A later key overwrites an earlier one, except PREV, which accumulates; an ERR
                // with no text becomes "unknown".
                case "ERR": error = val.Length > 0 ? val : "unknown"; break;
                case "DHCP": dhcp = val == "1"; break;
                case "PREV": if (IsPair(val)) prev.Add(val); break;
                case "UP": up = val == "1"; break;
                case "DNS": dns = val; break;
            }
        }
        // Whitespace-only output counts as no answer. Example: "DHCP:1\nUP:0\nOK:1" gives no
        // error, Dhcp true, no pairs, Up false and Dns null.
        if (output is null || output.Trim().Length == 0) error ??= "no-answer";
        return new StartResult(error, dhcp, prev, up, dns);
    }

    /// <summary>
    /// Prev holds the guid|type pairs the start unshared; Up is the port's link after sharing was
    /// enabled.
    /// </summary>
    public sealed record StartResult(string? Error, bool? Dhcp, IReadOnlyList<string> Prev, bool Up, string? Dns)
    {
        /// <summary>null = not probed, true/false = whether the DHCP offer carried a DNS server (option 6).</summary>
        public bool? DnsOffered => Dns switch { "yes" => true, "no" => false, _ => null };
    }

    /// <summary>
    /// Example: an empty answer logs "err=no-answer dhcp=- prev=0 up=False dns=-".
    /// </summary>
    public static string ForLog(StartResult r) => $"err={r.Error ?? "-"} dhcp={r.Dhcp?.ToString() ?? "-"} prev={r.Prev.Count} up={r.Up} dns={r.Dns ?? "-"}";
}
