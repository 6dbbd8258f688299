/*
 * Applies and undoes the per-match network changes. Each engine tick goes to LineTick, which
 * compares the wanted mark and hold with _marked and _holding and queues a PowerShell script only
 * when one of them changes. Qos chains those scripts on _qos so they run in call order off the
 * caller's thread, and ClearQos queues its clear on that chain and waits for it. Wi-Fi
 * scanning stays off while a WlanScanGuard is held, until RestoreWifi disposes it, and
 * StartupRestore undoes what an earlier run left in place. WarnHeavy and Metered stand apart from
 * this state.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace TelroVia.Core;

/// <summary>The line's treatment during a match: QoS policies that mark the game's packets and hold back other
/// uploads, the Wi-Fi "do not scan" guard and its save file, the Wi-Fi power restore, heavy-traffic warnings and the
/// metered-connection check. All QoS changes run on one ordered PowerShell chain, so a mark never lands after its clear.</summary>
public sealed class Tweaks
{
    private const double WifiGuardAfter = 45; // match length (minutes) before Wi-Fi scans go away
    public Tweaks(Engine e, Action<string> log, Action<string, string> toast) { _e = e; _log = log; _toast = toast; }

    /// <summary>One engine tick: decide whether to mark and hold, and run a script only when that changes.
    /// Hold and mark move together: turning the mark off also drops the hold.</summary>
    private void LineTick(bool up, bool inMatch, DateTime now)
    {
        var off = LineQos.Off;
        if (inMatch) _matchSeen = now;
        // the last sighting of a match is kept until the tunnel goes down
        else if (!up) _matchSeen = null;
        var marking = up && !off;
        var forBroadcast = marking && _e.Prefs.QuietUpload && WinNet.PidsByName(LineQos.Broadcasters).Count > 0;
        var want = !off && LineQos.HoldWanted(up, _e.Prefs.QuietUpload, _e.OnGate, forBroadcast, _matchSeen, now);
        // The mark change is queued before the hold change. Dropping the mark also sets _holding
        // to false, so when the hold is no longer wanted no separate release script is queued
        // after the clear.
        if (marking != _marked) { _marked = marking; if (!marking) _holding = false;
            Qos(marking ? LineQos.MarkScript() : LineQos.ClearScript(), marking ? "بسته\u200Cهای تونل علامت اولویت بازی گرفتند" : "علامت اولویت برداشته شد"); }
        if (want != _holding) { _holding = want;
            Qos(want ? LineQos.HoldScript(1_000_000L) : LineQos.ReleaseScript(),
                want ? "وسط مسابقه: آپلود برنامه\u200Cهای دیگر مهار شد" : "مهار آپلود برداشته شد"); }
    }
    /// <summary>The watchdog's tick: the line treatment, and on Wi-Fi with the Wi-Fi guard switch on the power and scan
    /// changes for a match (scans go off once it has run WifiGuardAfter minutes); both come back when the match ends
    /// or the switch goes off.</summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        var live = _e.Recorder?.Live ?? LiveInfo.Idle;
        LineTick(_e.State.Up, live.Active, now);
        var guard = live.Active && _e.Prefs.WifiGuard;
        if (guard && _e.Uplink is { Wifi: true } u)
        {
            if (!_powerOn) _powerOn = WifiPower.Apply(_log);
            if (_scanGuard == null && live.Elapsed >= WifiGuardAfter * 60) WifiScan(u.Alias, false);
        }
        else if (!guard) { RestoreWifi(); if (_powerOn) RestoreWifiPower(); }
    }
    // Every QoS policy change is a PowerShell run, queued after the previous one and completed asynchronously;
    // its outcome is logged, errors included.
    private void Qos(string script, string done)
    {
        // ContinueWith runs once the previous step ends, faulted or not, so one failing script
        // does not block later ones. The log callback is called from a thread-pool thread.
        _qos = _qos.ContinueWith(_ =>
        {
            var r = WinNet.PowerShell(script, 30);
            _log(r.Code == 0 ? done : "سیاست شبکه اعمال نشد: " + r.Err.Trim());
        }, TaskScheduler.Default);
    }
    public void ClearQos()
    {
        // Both flags go false first, so a later tick queues the mark again if it is still wanted.
        // When neither flag was set no script ran, and the clear is skipped. After 20 seconds the
        // wait ends even if the chain is still busy; the clear still runs after the queued scripts.
        var marked = _marked || _holding; _marked = _holding = false;
        if (!marked) return;
        var clear = _qos.ContinueWith(_ => WinNet.PowerShell(LineQos.ClearScript(), 30), TaskScheduler.Default);
        _qos = clear; // the clear is queued after our last async commit, so it cannot race it
        clear.Wait(TimeSpan.FromSeconds(20));
    }
    /// <summary>Heavy traffic during a match: logs it, then names the programs moving the most bytes and tells the user
    /// whether the traffic comes from a program or from outside the tunnel (e.g. a file copy inside the home network).</summary>
    public void WarnHeavy(double mbps)
    {
        _log($"ترافیک سنگین وسط مسابقه: حدود {mbps:0} Mbps روی کارت شبکه");
        // Everything below runs on the thread pool. If TopTraffic throws, the list stays empty and
        // its sum is 0, so any positive rate takes the outside-the-tunnel branch.
        _ = Task.Run(() =>
        {
            List<(string Name, double Mbps)> top = [];
            try { top = _e.TopTraffic(100); } catch (Exception) { }
            // Drops the game itself and anything under 1 Mbps, and keeps the first three in the
            // order TopTraffic returned them.
            var culprits = top.Where(t => !t.Name.Equals("eFootball.exe", StringComparison.OrdinalIgnoreCase) && t.Mbps >= 1)
                .Take(3).ToList();
            if (culprits.Count > 0) _log("بیشترین ترافیک همین لحظه: "
                + string.Join("، ", culprits.Select(t => $"{t.Name} {t.Mbps:0.#} Mbps")));
            // the programs' own share of the traffic: if it is small, most of it never went through the tunnel
            if (top.Sum(t => t.Mbps) < mbps * 0.3)
            {
                // For example, 40 Mbps on the card with programs summing 10 Mbps gives 10 under
                // 12, so this branch runs. This sum includes the game's own traffic, which the
                // culprit list leaves out.
                _log("بیشتر این ترافیک از تونل و از sing-box رد نشده: یا داخل شبکه\u200Cی خانه است (Phone Link، کپی فایل، کامپیوتر یا گوشی دیگر)، یا برنامه\u200Cای مستقیم به کارت شبکه وصل است");
                _toast(TelroVia.Ui.L.F("وسط مسابقه حدود {0:0} Mbps ترافیک روی کارت شبکه است که از اینترنت بازی نیست: احتمالاً انتقال فایل داخل خانه (Phone Link، کپی از گوشی یا کامپیوتر دیگر). وای\u200Cفای را پر می\u200Cکند و لگ می\u200Cسازد", mbps), "warn");
            }
            else
            {
                var top1 = culprits.Count > 0 ? culprits[0] : ((string Name, double Mbps)?)null;
                _toast(top1 is not null
                    ? TelroVia.Ui.L.F("وسط مسابقه «{0}» حدود {1:0} Mbps دانلود یا آپلود می\u200Cکند؛ این ترافیک لگ می\u200Cسازد. تا آخر مسابقه ببندیدش", top1.Value.Name, top1.Value.Mbps)
                    : TelroVia.Ui.L.F("وسط مسابقه حدود {0:0} Mbps ترافیک روی این سیستم است (دانلود Steam، Windows Update یا…)؛ این ترافیک لگ می\u200Cسازد", mbps), "warn");
            }
        });
    }

    /// <summary>Restores the saved Wi-Fi power settings.</summary>
    public void RestoreWifiPower() { _powerOn = false; WifiPower.Restore(_log); }

    private static readonly string StateFile = Path.Combine(Paths.Run, "wifi-guard.txt");
    private readonly Engine _e;
    private readonly Action<string> _log;
    private readonly Action<string, string> _toast;
    private WlanScanGuard? _scanGuard; // disposing the guard turns scanning back on
    private bool _powerOn;   // Wi-Fi power was turned off while the match is on; comes back on at its end
    private DateTime? _matchSeen; // last time a match was seen (see LineTick)
    /// <summary>
    /// The last state queued through Qos. LineTick and ClearQos compare against these flags so that
    /// a script runs only on a change.
    /// </summary>
    private bool _marked, _holding;
    private readonly HashSet<int> _boosted = new();
    /// <summary>
    /// Class id of the COM object that Metered creates and queries through INetworkCostManager.
    /// </summary>
    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
    private Task _qos = Task.CompletedTask; // every QoS policy change is a PowerShell chain, and a match's change must queue, not race
    // Network cost flags of a fixed or variable (metered) plan.
    private const uint CostFixed = 2, CostVariable = 4;

    /// <summary>
    /// Returns true when the reported cost has either flag set: cost 4 gives 4 &amp; 6 = 4, which
    /// is true, and cost 1 gives 0, which is false. Any failure in creating or querying the COM
    /// object also returns false, and the object is released either way.
    /// </summary>
    public static bool Metered()
    {
        object? nlm = null;
        try
        {
            nlm = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClsid, true)!);
            ((INetworkCostManager)nlm!).GetCost(out var cost, 0);
            return (cost & (CostFixed | CostVariable)) != 0;
        }
        catch (Exception) { return false; }
        finally { if (nlm != null && Marshal.IsComObject(nlm)) Marshal.ReleaseComObject(nlm); }
    }

    /// <summary>Starting the launcher, or re-applying after an update: a level that stayed down through a crash comes back
    /// (the save file), Wi-Fi scanning left off is turned on again, and a QoS policy that survived it is removed.</summary>
    public static void StartupRestore(Action<string> log)
    {
        WifiPower.Restore(log);
        // Runs in the background and is not awaited, so the Wi-Fi restore below does not wait for
        // PowerShell.
        _ = Task.Run(() => WinNet.PowerShell(LineQos.ClearScript(), 30));
        try
        {
            if (!File.Exists(StateFile)) return;
            var w = File.ReadAllText(StateFile).Trim();
            // An empty file skips netsh. The file is deleted whether or not netsh succeeded, so a
            // failed restore is not tried again at the next start.
            if (w != "" && Netsh(w, true).Code == 0) log("جست\u200Cوجوی خودکار وای\u200Cفای (" + w + ") که از اجرای قبلی خاموش مانده بود روشن شد");
            File.Delete(StateFile);
        }
        catch (IOException) { }
    }
    public void RestoreWifi()
    {
        // Taking the field before disposing makes a second call do nothing.
        var g = _scanGuard; _scanGuard = null;
        if (g == null) return;
        g.Dispose();
        _log("جست\u200Cوجوی خودکار وای\u200Cفای (" + g.Alias + ") دوباره روشن شد");
    }
    private void WifiScan(string alias, bool enabled)
    {
        // Only the switch-off request acts here; turning scanning back on goes through
        // RestoreWifi.
        if (enabled) return;
        var (guard, err) = WlanScanGuard.Start(alias);
        if (guard != null)
        {
            _scanGuard = guard; // RestoreWifi's disposal is the restore
            _log("جست\u200Cوجوی خودکار وای\u200Cفای (" + alias + ") متوقف شد (تا بسته شدن بازی)");
            _e.Recorder?.Event("wifi-guard", "scans off");
        }
        else _log("توقف جست\u200Cوجوی وای\u200Cفای ناموفق بود: " + err);
    }
    /// <summary>Turns Wi-Fi auto-configuration on or off for one interface, through netsh.exe from the system folder.</summary>
    private static WinNet.RunResult Netsh(string alias, bool enabled) =>
        WinNet.RunHiddenRaw(Path.Combine(Environment.SystemDirectory, "netsh.exe"),
            $"wlan set autoconfig enabled={(enabled ? "yes" : "no")} interface=\"{alias.Replace("\"", "")}\"", 15);

    /// <summary>
    /// Declared with the IUnknown layout, so GetCost is called through the first slot after
    /// IUnknown's methods. A member placed before it would shift that slot.
    /// </summary>
    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint cost, nint destination);
    }
}
