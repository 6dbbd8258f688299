/*
 * Runs Windows Mobile Hotspot tethering over the VPN adapter from a polling loop. Tick reads the
 * TUN's interface index, asks the pure Decide function for a step, and hands a start or stop to
 * one background task at a time. DoStart and DoStop run PowerShell scripts built from the shared
 * Prelude and read back the KEY:value lines those scripts print. A marker file under Paths.Run
 * records that this process owns the hotspot and whether the user's own hotspot was on, so StopNow
 * and CleanupLeftover can take it down and put theirs back, even after a crash. _busy and _lock
 * keep a start and a stop from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TelroVia.Core;

/// <summary>Shares the VPN with the rest of this computer's network through Windows' built-in
/// Mobile Hotspot. What stays here is starting it over the VPN's connection, reading what
/// tethering actually presents, and turning things off again without losing the user's own
/// hotspot.</summary>
public sealed class HotspotShare
{
    /// <summary>
    /// Receives every progress and error line, including the scripts' parsed results.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Called again for each start attempt, so the DNS server handed to the TUN is read fresh every
    /// time rather than fixed at construction.
    /// </summary>
    private readonly Func<string> _dns;
    /// <summary>
    /// Serialises DoStart and DoStop across Run's background task, StopNow and CleanupLeftover, so
    /// only one PowerShell tethering script changes Windows' state at a time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Only meaningful once Fail has set it. Decide only looks at the time since failure while the
    /// phase is Failed.
    /// </summary>
    private DateTime _failedAt = DateTime.MinValue;

    /// <summary>PowerShell shared by the start and stop scripts: the WinRT tethering types,
    /// an awaiter for their async operations, a restart of Windows' sharing services and a
    /// DHCP probe of the hotspot's own server.</summary>
    internal const string Prelude = """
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
        """;

    /// <summary>
    /// The dns callback is not invoked here, only inside DoStart.
    /// </summary>
    public HotspotShare(Action<string> log, Func<string> dns)
    {
        _log = log;
        _dns = dns;
    }

    /// <summary>
    /// Starting is set only inside DoStart while its scripts run, and Failed only by Fail.
    /// </summary>
    public enum Phase { Off, Starting, On, Failed }
    public enum Step { None, Start, Stop }
    /// <summary>
    /// Ssid and Password are filled only for On, and Error only for Failed. The other phases use
    /// the bare record.
    /// </summary>
    public sealed record Info(Phase Phase, string? Ssid = null, string? Password = null, string? Error = null);

    public Info State => _state;
    /// <summary>
    /// Replaced whole rather than mutated, and volatile, so Tick and State on other threads see a
    /// complete record written by the background task.
    /// </summary>
    private volatile Info _state = new(Phase.Off);

    /// <summary>
    /// 0 when idle and 1 while a Run task is active. Run claims it with CompareExchange and its
    /// finally block releases it.
    /// </summary>
    private int _busy;
    private int _startedOn;      // the TUN index the hotspot is currently being offered over
    private bool _owned;         // this process turned it on and must turn it off
    private bool _wasOn;         // the user's own hotspot was on when we turned it on

    /// <summary>Don't retry every tick when Windows refuses. A failure will not fix
    /// itself in a few seconds, and hammering Windows' tethering service that often
    /// could get in the way of whatever else it is doing.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(90);

    /// <summary>The whole state machine as a pure function. <paramref name="tunIndex"/> is
    /// the VPN's adapter index — 0 when there is no TUN.</summary>
    public static Step Decide(bool want, Phase phase, int tunIndex, int startedOn, TimeSpan sinceFailure)
    {
        // Not wanting the hotspot stops from any non-Off phase. Failed then goes through DoStop
        // and ends as Off, which also clears ownership and the marker.
        if (!want) return phase != Phase.Off ? Step.Stop : Step.None;
        // With no TUN, On and Failed are torn down, while Off and Starting wait. For example,
        // (want, On, 0) gives Stop, and (want, Off, 0) gives None.
        if (tunIndex == 0)
            return phase is Phase.On or Phase.Failed ? Step.Stop : Step.None;
        // Worked cases: Failed with 60s since failure gives None and with 90s gives Start. On with
        // tunIndex 12 and startedOn 9 gives Stop; the next tick then sees Off and gives Start on
        // 12.
        return phase switch
        {
            Phase.Off => Step.Start,
            Phase.Failed => sinceFailure >= RetryAfter ? Step.Start : Step.None,
            // The TUN was rebuilt under a new index: stop now, start again on a later tick.
            Phase.On => tunIndex != startedOn ? Step.Stop : Step.None,
            _ => Step.None
        };
    }

    /// <summary>
    /// Meant to be called repeatedly. It does nothing while a step is running, so Decide never sees
    /// a phase that a running task is about to change.
    /// </summary>
    public void Tick(bool want)
    {
        if (Volatile.Read(ref _busy) != 0) return;
        // Read once and passed into DoStart, so _startedOn records the same index that Decide
        // judged.
        var tun = TunIndex();
        switch (Decide(want, _state.Phase, tun, _startedOn, DateTime.UtcNow - _failedAt))
        {
            case Step.Start:
                Run(() => DoStart(tun));
                break;
            case Step.Stop:
                Run(DoStop);
                break;
        }
    }

    /// <summary>Stop whatever is ours, synchronously, and wait. Used when the VPN
    /// stops — a hotspot being handed out over a dead connection is exactly what this
    /// feature must not leave behind. Waits for any in-flight Start/Stop to finish
    /// rather than racing it.</summary>
    public void StopNow()
    {
        // A marker left by a crashed run still forces a stop even though this process's phase is
        // Off.
        if (_state.Phase == Phase.Off && !File.Exists(Marker)) return;
        // Waits up to 20s for a running start or stop to release the lock. If it is still held
        // after that, this returns without stopping anything.
        if (!Monitor.TryEnter(_lock, TimeSpan.FromSeconds(20))) return;
        try { DoStop(); }
        finally { Monitor.Exit(_lock); }
    }

    /// <summary>On start: if a previous run died without being stopped, the hotspot is
    /// still exported over an adapter that no longer routes anything. Take it back down
    /// from that run's own record of what it did. The record also remembers whether the
    /// user's own hotspot was on — which by then we have already turned off, so asking now
    /// would answer "no" and silently strip them of theirs.</summary>
    public void CleanupLeftover()
    {
        if (!File.Exists(Marker)) return;
        // Restores the crashed run's record of the user's hotspot before DoStop reads _wasOn. Any
        // content other than "was=1" means no restore, and an unreadable file leaves _wasOn
        // unchanged.
        try { _wasOn = File.ReadAllText(Marker).Contains("was=1", StringComparison.Ordinal); } catch (IOException) { }
        _log("هات‌اسپات مانده از اجرای قبلی جمع می‌شود");
        // Runs synchronously on the caller's thread under the same lock as background steps.
        lock (_lock) DoStop();
    }

    private void Run(Action a)
    {
        // A second request that arrives while a step runs is dropped rather than queued. Tick then
        // re-decides on a later call.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        Task.Run(() =>
        {
            // Any exception turns into Failed with a fresh timestamp, so Decide waits RetryAfter
            // before trying to start again.
            try { lock (_lock) a(); }
            catch (Exception ex)
            {
                _log("هات‌اسپات: " + ex.Message);
                Fail(Ui.L.T("خطای ناشناخته"));
            }
            finally { Volatile.Write(ref _busy, 0); }
        });
    }

    private static string Marker => Path.Combine(Paths.Run, "hotspot-owned.txt");
    private void Mark()
    {
        try
        {
            Directory.CreateDirectory(Paths.Run);
            // The content is exactly "was=1" or "was=0", which is the only format CleanupLeftover
            // checks.
            File.WriteAllText(Marker, "was=" + (_wasOn ? "1" : "0"));
        }
        catch (IOException) { }
    }

    private void Fail(string why)
    {
        // Set before the volatile state write, so a thread that sees Phase.Failed also sees this
        // timestamp when Tick computes the time since failure.
        _failedAt = DateTime.UtcNow;
        _state = new Info(Phase.Failed, Error: why);
    }

    private void DoStart(int tunIndex)
    {
        // False when a retry follows an earlier start by this process. In that case the hotspot
        // already on is ours, and its WAS report must not overwrite the user's saved state.
        var firstOwn = !_owned;
        _state = new Info(Phase.Starting);
        _log("هات‌اسپات از اتصال ای بوستر روشن می‌شود");
        // Written BEFORE the command runs: a process that dies between handing Windows
        // an order and learning the answer must not leave the machine sharing a VPN
        // connection nobody is managing.
        Mark();
        StartResult? r = null;
        var wasRead = false;
        // Up to three attempts. Every attempt after the first passes cycle: true, so the script
        // restarts Windows' sharing services before starting tethering.
        for (var i = 0; i < 3; i++)
        {
            r = ParseStart(WinNet.PowerShell(StartScript(Engine.TunIf, _dns(), cycle: i > 0), 150).Out);
            _log("هات‌اسپات: " + ForLog(r));
            // the state this feature changed belongs in the marker from the moment it
            // changed it — if we abort mid-way, stopping needs to know what to put back
            if (firstOwn && !wasRead && r.WasOn is { } w) { _wasOn = w; wasRead = true; }
            // Set after every attempt, even one that failed, so a later DoStop still stops
            // whatever the script may have started and restores the user's hotspot.
            _owned = true;
            Mark();
            // Errors that the loop retries include "no-answer" from empty output and "exception-…"
            // from the script's catch. "no-profile" ends the loop because the script already
            // waited for the profile.
            if (r.Error is { } e)
            {
                // Windows refused to start tethering: retrying only races the same
                // service it just rejected.
                if (e.StartsWith("start-", StringComparison.Ordinal)) break;
                if (e != "no-profile") continue; // any other error — retry
                break;
            }
            // A missing DHCP offer (null) is accepted as success. Only an explicit "no" retries.
            // For example, DNS "none" on attempt 1 ends the loop with the hotspot On.
            if (r.DnsOffered != false) break;
            // Windows brought the hotspot up without telling its clients where DNS is;
            // the next attempt restarts Windows' sharing services first.
            _log($"هات‌اسپات DNS نمی‌داد (تلاش {i + 1})؛ سرویس‌های اشتراک ویندوز دوباره راه می‌افتند");
        }
        // Example: three attempts that all print DNS:no end here as Failed with the DNS reason.
        // _owned and the marker stay set for the next stop.
        if (r is null || r.Error is not null || r.DnsOffered == false)
        {
            var why = Reason(r);
            _log("هات‌اسپات روشن نشد: " + why);
            Fail(why);
            return;
        }
        // Recorded only on success. Decide compares it to later TUN indexes to notice a rebuilt
        // adapter.
        _startedOn = tunIndex;
        _state = new Info(Phase.On, r.Ssid, r.Password);
        _log("هات‌اسپات روشن است" + (r.Ssid is { Length: > 0 } s ? " (" + s + ")" : ""));
    }

    private void DoStop()
    {
        // Captured before the reset below, because the log line after the script still needs to
        // know whether a restore was asked for.
        var restore = _wasOn;
        var o = WinNet.PowerShell(StopScript(Engine.TunIf, restore), 150);
        // The marker is removed whatever the script printed, so a stop is attempted only once per
        // ownership.
        try { File.Delete(Marker); } catch (IOException) { }
        _wasOn = false;
        _owned = false;
        _startedOn = 0;
        _state = new Info(Phase.Off);
        _log(restore ? "هات‌اسپات خاموش شد و هات‌اسپات خودت برگشت" : "هات‌اسپات خاموش شد");
        // Logs only the first ERR line. The state is already Off either way.
        if (o.Out.Contains("ERR:", StringComparison.Ordinal))
            _log("هات‌اسپات: " + o.Out.Split('\n').FirstOrDefault(l => l.StartsWith("ERR:", StringComparison.Ordinal)));
    }

    /// <summary>The host-visible interface index of the TUN, or 0. Read from the
    /// adapter's own properties — no PowerShell round-trip per tick.</summary>
    public static int TunIndex()
    {
        try
        {
            // Takes the first adapter named Engine.TunIf whose status is Up. A missing, down or
            // non-IPv4 adapter all yield 0, which Decide treats as no TUN.
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(i => i.Name == Engine.TunIf && i.OperationalStatus == OperationalStatus.Up)
                ?.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException) { return 0; }
    }

    /// <summary>A short, user-facing reason why the hotspot could not be started.</summary>
    public static string Reason(StartResult? r)
    {
        // Checks run in this order: no answer, no profile, a refused start, any other error, then
        // missing DNS. For example, Error "start-WiFiDeviceOff" matches the third check.
        if (r is null) return Ui.L.T("جوابی از ویندوز نیامد");
        if (r.Error == "no-profile") return Ui.L.T("ویندوز اتصال ای بوستر را هنوز به‌عنوان اینترنت نشناخته");
        // Strips the "start-" prefix and maps the status name. An unrecognised status is appended
        // in parentheses to a generic refusal message.
        if (r.Error is { } e && e.StartsWith("start-", StringComparison.Ordinal))
            return e["start-".Length..] switch
            {
                "WiFiDeviceOff" => Ui.L.T("وای‌فای کامپیوتر خاموش است"),
                "MobileBroadbandDeviceOff" => Ui.L.T("کارت شبکه‌ی همراه خاموش است"),
                "BluetoothDeviceOff" => Ui.L.T("بلوتوث کامپیوتر خاموش است"),
                "OperationInProgress" => Ui.L.T("ویندوز هنوز کار قبلی هات‌اسپات را تمام نکرده"),
                "NetworkLimitedConnectivity" => Ui.L.T("ویندوز اینترنت را محدود می‌بیند"),
                var code => Ui.L.T("ویندوز هات‌اسپات را روشن نکرد (") + code + ")"
            };
        if (r.Error is not null) return Ui.L.T("خطای ویندوز");
        if (r.DnsOffered == false) return Ui.L.T("هات‌اسپات روشن شد ولی ویندوز آدرس DNS به دستگاه‌ها نمی‌دهد");
        // Reached only when there is no error and the probe did not report "no". DoStart calls
        // this only on failure, so that should not happen there.
        return Ui.L.T("نامشخص");
    }

    /// <summary>
    /// Escapes the value for a PowerShell single-quoted literal by doubling each quote, for example
    /// a'b becomes a''b, and turns null into an empty string.
    /// </summary>
    private static string PsQuoted(string? value) => (value ?? "").Replace("'", "''");

    /// <summary>Turn Windows' own Mobile Hotspot on over the VPN's connection: point the
    /// TUN's DNS at the given server, stop a hotspot that was already on, optionally restart
    /// Windows' sharing services, start tethering, report its SSID and passphrase, and probe
    /// the hotspot's DHCP server for a DNS address.</summary>
    public static string StartScript(string tunAlias, string dns, bool cycle) =>
        (Prelude + """

try {
  $nic = Get-NetAdapter -Name '@TUN@' -ErrorAction Stop
  $guid = [guid]$nic.InterfaceGuid
  $tun = $null
  for ($i = 0; $i -lt 40 -and -not $tun; $i++) { $tun = ProfileOf $guid; if (-not $tun) { Start-Sleep -Milliseconds 500 } }
  if (-not $tun) { Say 'ERR' 'no-profile'; return }
  Set-DnsClientServerAddress -InterfaceIndex $nic.ifIndex -ServerAddresses '@DNS@'
  $m = Mgr $tun
  $was = ($m.TetheringOperationalState -eq 'On')
  Say 'WAS' ([int]$was)
  if ($was) { [void](Await $m.StopTetheringAsync()); Start-Sleep -Seconds 2 }
  if (@CYCLE@ -eq 1) { CycleIcs }
  $r = Await ((Mgr $tun).StartTetheringAsync())
  if ($r.Status -ne 'Success') { Say 'ERR' ('start-' + $r.Status); return }
  Start-Sleep -Seconds 3
  $cfg = (Mgr $tun).GetCurrentAccessPointConfiguration()
  Say 'SSID' $cfg.Ssid
  Say 'PASS' $cfg.Passphrase
  $d = 'none'
  for ($k = 0; $k -lt 3 -and $d -eq 'none'; $k++) { $d = Probe }
  Say 'DNS' $d
} catch { Say 'ERR' ('exception-' + ($_.Exception.Message -replace '\s+', ' ')) }
""").Replace("@TUN@", PsQuoted(tunAlias)).Replace("@DNS@", PsQuoted(dns))
            .Replace("@CYCLE@", cycle ? "1" : "0").Replace("@PREFIX@", AppService.HotspotPrefix);

    /// <summary>Turn the hotspot off and, only if it was on before we turned it on, put
    /// the user's one back on. On the restore path this waits a moment, starts tethering on
    /// a connection that has internet access, and if its DHCP offer carries no DNS address,
    /// restarts Windows' sharing services and starts it once more.</summary>
    public static string StopScript(string tunAlias, bool restore) =>
        (Prelude + """

try {
  $nic = Get-NetAdapter -Name '@TUN@' -ErrorAction SilentlyContinue
  $prof = $null
  if ($nic) { $prof = ProfileOf ([guid]$nic.InterfaceGuid) }
  if (-not $prof) { $prof = [Windows.Networking.Connectivity.NetworkInformation]::GetInternetConnectionProfile() }
  if ($prof) { $m = Mgr $prof; if ($m.TetheringOperationalState -eq 'On') { [void](Await $m.StopTetheringAsync()) } }
  if (@RESTORE@ -eq 1) {
    Start-Sleep -Seconds 2
    $p = [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.GetNetworkConnectivityLevel() -eq 'InternetAccess' -and ($_.NetworkAdapter.IanaInterfaceType -in 6, 71, 243, 244) } | Select-Object -First 1
    if ($p) {
      $r = Await ((Mgr $p).StartTetheringAsync())
      Say 'RESTORE' $r.Status
      Start-Sleep -Seconds 3
      if ((Probe) -eq 'no') {
        [void](Await ((Mgr $p).StopTetheringAsync()))
        CycleIcs
        $r = Await ((Mgr $p).StartTetheringAsync())
        Say 'RESTORE' $r.Status
      }
    }
  }
  Say 'OK' '1'
} catch { Say 'ERR' ('exception-' + ($_.Exception.Message -replace '\s+', ' ')) }
""").Replace("@TUN@", PsQuoted(tunAlias)).Replace("@RESTORE@", restore ? "1" : "0")
            .Replace("@PREFIX@", AppService.HotspotPrefix);

    // --- parsing, kept free of I/O ---

    public sealed record StartResult(string? Error, bool? WasOn, string? Ssid, string? Password, string? Dns)
    {
        /// <summary>What the DHCP probe saw: true = the offer carried a DNS address,
        /// false = it carried none, null = no offer came back.</summary>
        public bool? DnsOffered => Dns switch
        {
            "yes" => true,
            "no" => false,
            _ => null
        };
    }

    /// <summary>Reads the KEY:value lines the start script writes.</summary>
    public static StartResult ParseStart(string output)
    {
        // Fields that never appear stay null. WAS stays null as well, so DoStart leaves _wasOn
        // untouched when the script failed before reporting it.
        string? err = null, ssid = null, pass = null, dns = null;
        bool? was = null;
        // TrimEntries also removes the carriage return that may end each line of the PowerShell
        // output.
        foreach (var line in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.IndexOf(':');
            // Skips lines without a colon and lines that start with one, such as stray script
            // output.
            if (i <= 0) continue;
            // Splits at the first colon only, so an exception message or passphrase that contains
            // colons keeps them.
            var k = line[..i]; var v = line[(i + 1)..].Trim();
            switch (k)
            {
                // A bare "ERR:" still counts as an error, so DoStart cannot mistake it for
                // success.
                case "ERR": err = v.Length > 0 ? v : "unknown"; break;
                // Any value other than "1" reads as false.
                case "WAS": was = v == "1"; break;
                case "SSID": ssid = v.Length > 0 ? v : null; break;
                case "PASS": pass = v.Length > 0 ? v : null; break;
                // Kept raw. DnsOffered maps "yes" and "no", and anything else means no offer came
                // back.
                case "DNS": dns = v; break;
            }
        }
        // Whitespace-only or null output becomes "no-answer", which DoStart retries like any other
        // non-start error.
        if (output is null || output.Trim().Length == 0) err ??= "no-answer";
        return new StartResult(err, was, ssid, pass, dns);
    }

    /// <summary>
    /// The passphrase is left out, so it never reaches the log.
    /// </summary>
    public static string ForLog(StartResult r) => $"err={r.Error ?? "-"} was={r.WasOn?.ToString() ?? "-"} ssid={r.Ssid ?? "-"} dns={r.Dns ?? "-"}";
}
