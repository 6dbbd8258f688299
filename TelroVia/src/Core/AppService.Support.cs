/*
 * Holds the part of the app's central service that the UI calls for support tickets, outage
 * reports, the path preference, "DNS only" mode, health tips, other apps' traffic, installed games
 * and the internet-versus-server check. "DNS only" reads the card's resolvers, writes a backup
 * file, then plants new ones. It restores them on stop, or on the next start after a crash. Slow
 * work (game search, Steam sign-in wait, internet test) runs through Bg behind an Interlocked flag
 * each, so only one job of each kind runs while callers get the last cached answer. _dnsOnlyLock
 * keeps the in-memory backup, the file and the card's DNS changing together.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using TelroVia.Ui;
using L = TelroVia.Ui.L;

namespace TelroVia.Core;

/// <summary>The whole app, as one object the UI asks things of: play a game, start/stop the
/// connection, sign in, send a ticket. The UI never touches live engine state, files, or the network.</summary>
public sealed partial class AppService
{
    /// <summary>
    /// Fetches one ticket thread through WithToken, which hands the account token to the API call;
    /// the caller gets back a pair holding either the value or the ApiException.
    /// </summary>
    public Task<(TicketThread? Value, ApiException? Error)> Ticket(string id)
        => WithToken(t => Api.Ticket(t, id));

    /// <summary>
    /// Sends a new report as a ticket through the same token wrapper as the other ticket calls.
    /// </summary>
    public Task<(TicketThread? Value, ApiException? Error)> CreateTicket(NewReport report)
        => WithToken(t => Api.CreateTicket(t, report));

    /// <summary>
    /// The reply text is trimmed before sending; images are optional raw byte arrays, passed on
    /// unchanged.
    /// </summary>
    public Task<(TicketInfo? Value, ApiException? Error)> ReplyTicket(
        string id, string message, IReadOnlyList<byte[]>? images = null)
        => WithToken(t => Api.Reply(t, id, message.Trim(), images));

    /// <summary>
    /// Unlike the other ticket calls this one skips WithToken: when no account is signed in it
    /// returns null without calling the API.
    /// </summary>
    public async Task<byte[]?> TicketImage(string ticketId, string imageId)
    {
        string? token;
        // The token is copied out under the lock so the await below runs without holding
        // _acctLock, which a lock block could not span anyway.
        lock (_acctLock) token = _acct?.Token;
        return token == null
            ? null : await Api.TicketImage(token, ticketId, imageId).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues an outage report for the site; the three guards drop it when the app is closing, the
    /// config was imported, nobody is signed in, or the machine has no uplink at all.
    /// </summary>
    private void OnProblem(TunnelConfig cfg, string kind, string detail)
    {
        if (_closing || cfg.Imported || !SignedIn) return;   // nobody (signed in) to send it to
        // No internet at all: nothing to report.
        if (WinNet.FallbackUplink() == null) return;

        // The network field comes from the engine's current uplink, the carrier is left empty, the
        // detail is shortened by ProblemReport.Cut, and the time is UTC.
        var p = new ProblemReport(
            ServerId: cfg.Id,
            Kind: kind,
            At: DateTime.UtcNow,
            Network: ProblemReport.NetworkOf(Engine.Uplink),
            Carrier: null,
            Detail: ProblemReport.Cut(detail));
        // The log line is written only when the queue accepts the report, so a report Add turns
        // away leaves no trace.
        if (_problems.Add(p)) Log.Write($"گزارش قطعی برای سایت در صف ارسال: سرور {cfg.Label}، نوع {kind}، شبکه {p.Network ?? "نامشخص"}");
    }

    /// <summary>
    /// Closes a ticket through the same token wrapper; the reply is the ticket's summary info, not
    /// the full thread.
    /// </summary>
    public Task<(TicketInfo? Value, ApiException? Error)> CloseTicket(string id)
        => WithToken(t => Api.CloseTicket(t, id));
    /// <summary>Whether this archive is the one being written to right now.</summary>
    public bool IsLive(string name) => Recorder.Live is { Active: true } live && live.File == name;

    /// <summary>Open an address a location reported, without trusting the text: only a web
    /// address is opened, so a path or a program cannot be started through it.</summary>
    public static void OpenUrl(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        // Shell execute hands the address to whatever the system has registered for web links.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    // ---- DNS only ----

    /// <summary>"DNS only" keeps the network card's own internet and changes only the DNS addresses.</summary>
    private static string DnsOnlyFile => Path.Combine(Paths.Data, "dns-only-backup.json");
    /// <summary>
    /// The mode counts as on exactly while the in-memory backup record exists; DnsOnlyStart sets it
    /// and DnsOnlyStop clears it.
    /// </summary>
    public bool DnsOnlyOn => _dnsOnly != null;
    public long DnsOnlySince => _dnsOnlySince;     // Unix seconds; 0 while off
    /// <summary>
    /// True only while DnsOnlyStart is probing, registering or planting, so the UI can show it
    /// working and repeat starts are refused.
    /// </summary>
    public bool DnsOnlyBusy => _dnsOnlyBusy;

    /// <summary>Set the download-path preference from the UI. It takes effect now when the
    /// connection is up, and otherwise on the next connection.</summary>
    public void SetPathPref(string pref)
    {
        // The old value is kept to decide below whether the live connection must switch now.
        var prev = Prefs.PathPref;
        Prefs.PathPref = pref;
        Prefs.Save();
        Engine.PathPref = Prefs.PathPref;
        // A reconnect is needed only when an idle non-direct connection is up and the choice
        // crosses into or out of "download". For example, "auto"→"download" reconnects, but
        // "download"→"dns" does not, because that case is handled by dnsOn.
        var changed = Engine.State is { Up: true } s && s.Mode != "direct" && Engine.Busy == null
                      && ((prev == "download") != (pref == "download"))
                      && pref != "dns";
        // Moving from download to DNS only while connected through a server means tearing the
        // connection down and starting "DNS only", but only if that mode is neither on nor
        // starting.
        var dnsOn = prev == "download" && pref == "dns" && !Direct
                    && Engine.State is { Up: true } st1 && st1.Mode != "direct" && Engine.Busy == null
                    && _dnsOnly == null && !_dnsOnlyBusy;
        // The log suffix tells whether the change applies now, turns into DNS only, or waits for
        // the next connection; with nothing up and no switch it is left empty.
        Log.Write("مسیر اتصال: " + PathPrefName(Prefs.PathPref) +
                  (changed ? " (اتصال همین حالا عوض می\u200Cشود)"
                   : dnsOn ? " (اتصال دانلود قطع و «فقط DNS» روشن می\u200Cشود)"
                   : Engine.State.Up ? " (از اتصال بعدی)" : ""));
        // Leaving the "dns" choice while the mode is on turns it off in the background and shows
        // the result as a toast.
        if (_dnsOnly != null && Prefs.PathPref != "dns")
            Bg(() => Toast(DnsOnlyStop().Msg, "info"));
        if (changed)
        {
            Toast(pref == "download"
                ? L.T("به سرور دانلود وصل می\u200Cشود…")
                : L.T("به سرور بازی برمی\u200Cگردد…"), "info");
            // Connect runs in the background so the UI thread does not block while the path
            // switches.
            Bg(Connect);
        }
        if (dnsOn)
        {
            Toast(L.T("اتصال دانلود قطع می\u200Cشود و «فقط DNS» روشن می\u200Cشود…"), "info");
            Bg(DownloadToDnsOnly);
        }
    }

    /// <summary>Download changed to DNS only: disconnect, then turn "DNS only" on, unless there is
    /// no package for it.</summary>
    private void DownloadToDnsOnly()
    {
        // DnsOnlyStart refuses while a connection is up or busy, so the disconnect must finish
        // first.
        Disconnect();
        // Rechecked after the disconnect because the preference may have changed again, or another
        // start may have begun, while it ran.
        if (Prefs.PathPref != "dns" || _dnsOnly != null || _dnsOnlyBusy) return;
        // Without a game package the mode is not started; the user is asked to subscribe instead.
        if (NoGamePackageNow())
        {
            AskSubscription(L.T("فقط DNS"));
            return;
        }
        var (ok, msg) = DnsOnlyStart();
        Toast(msg, ok ? "info" : "warn");
    }

    /// <summary>Save manual addresses and turn off the use of our own addresses, so the typed
    /// addresses are what is used next time.</summary>
    public void SetDnsOnlyAddresses(string text)
    {
        // Turning off our own addresses before storing the text makes the typed list the one
        // DnsOnlyStart parses next.
        Prefs.UseOurDns(false);
        Prefs.DnsOnlyAddresses = text;
        Prefs.Save();
    }

    /// <summary>Go back to our own DNS addresses.</summary>
    public void UseOurDns()
    {
        Prefs.UseOurDns(true);
        Prefs.Save();
    }

    /// <summary>
    /// Any value not matched below, including "auto" or an empty string, gets the label for
    /// automatic.
    /// </summary>
    public static string PathPrefName(string pref) => pref switch
    {
        "direct" => "مستقیم",
        "iran" => "از راه سرور ایران",
        "dns" => L.T("فقط DNS"),
        "download" => "دانلود",
        _ => "خودکار",
    };

    /// <summary>Check the addresses, change the card's DNS, and record it together with the old
    /// addresses so a later stop, or the next start after a crash, can put them back.</summary>
    public (bool Ok, string Msg) DnsOnlyStart()
    {
        // Calling start while the mode is already on succeeds without touching the card.
        if (_dnsOnly != null) return (true, L.T("فقط DNS روشن است"));
        if (Engine.State.Up || Engine.Busy != null)
            return (false, L.T("اول اتصال را قطع کن؛ «فقط DNS» بدون اتصال است"));
        // Nothing typed in: use our own addresses.
        if (Prefs.DnsBoxes.Length == 0) UseOurDns();
        // A non-null note is a message about unparsable input, returned as is without changing
        // anything.
        var (ours, note) = LabDns.ParseAddresses(Prefs.DnsOnlyAddresses);
        if (note != null) return (false, note);
        // True when LabDns.HasOurs finds none of the site's addresses in the list; such custom
        // addresses get no registration step and no fallback resolvers behind them.
        var oursNotRead = !LabDns.HasOurs(ours, [Prefs.SiteDnsAddresses, "203.0.113.10"]);
        // The card with the gateway is the one whose DNS is read, changed and later restored, by
        // its interface index.
        var up = Engine.FindUplink();
        if (up == null) return (false, L.T("کارت شبکه\u200Cی فعال (با gateway) پیدا نشد"));

        // Reset in the finally block, so every return below, early or not, clears the busy flag
        // and the progress note.
        _dnsOnlyBusy = true;
        try
        {
            // Each probe can take up to 20 seconds per address, and this whole method blocks the
            // calling thread.
            var probed = ProbeDns(ours);
            // Our DNS answers only internets the site knows: register this one, then keep
            // asking for a while.
            if (probed == null && !oursNotRead)
            {
                // A non-null result is a refusal the user can fix (no package, too many registered
                // addresses), shown instead of polling.
                var steps = RegisterThisInternet();
                if (steps != null) return (false, steps);
                _dnsOnlyNote = L.T("در حال فعال کردن DNS برای اینترنت تو…");
                // Up to nine more probes, five seconds apart, give the site about 45 seconds to
                // start answering for this internet.
                for (var i = 0; i < 9 && probed == null; i++)
                {
                    Thread.Sleep(5000);
                    probed = ProbeDns(ours);
                }
            }
            if (probed == null) return (false, L.T("این DNS جواب نداد؛ آدرس را بررسی کن یا با اینترنت دیگری امتحان کن"));

            // One lock around read → create the backup → set: Stop() and the recovery at start
            // run on other threads, and must never see the new DNS without the backup next to it.
            lock (_dnsOnlyLock)
            {
                // Yields whether the card's DNS is set by hand, the card's alias, its current
                // resolvers and its manual ones; a failed read returns before anything is written.
                var read = LabDns.ParseRead(WinNet.PowerShell(LabDns.ReadScript(up.IfIndex), 30).Out);
                if (read == null) return (false, L.T("DNS فعلی کارت خوانده نشد؛ چیزی تغییر نکرد"));
                var (manual, alias, current, manualDns) = read.Value;
                // The manual list is kept only when it is non-empty; otherwise the current,
                // automatically assigned resolvers are the source of the fallback.
                var keepManual = manual && manualDns.Count > 0;
                // Up to two of the card's own resolvers stay behind ours as a fallback.
                var rest = (keepManual ? manualDns : current)
                    .Where(s => !ours.Contains(s) && s != "127.0.0.1" && s != "0.0.0.0")
                    .Take(2).ToList();
                // For example, our [A, B] with card resolvers [A, R1, R2, R3] plants [A, B, R1,
                // R2]. With custom addresses nothing is appended, and with none left a fixed
                // public resolver is added.
                if (oursNotRead) rest.Clear();
                else if (rest.Count == 0) rest.Add("8.8.8.8");
                var planted = ours.Concat(rest).ToList();
                // The backup holds the interface, alias, manual flag, manual list and the planted
                // list, so a restore can rebuild the old setting and recovery can tell whether the
                // card still carries this change.
                var backup = new LabDnsBackup(up.IfIndex, alias, keepManual, manualDns, planted);
                // The file is written before the card is changed so a crash between the two still
                // leaves a record for DnsOnlyRecover.
                try { SaveDnsOnlyBackup(backup); }
                catch (IOException) { return (false, L.T("تغییر DNS ناموفق بود")); }
                if (WinNet.PowerShell(LabDns.SetScript(up.IfIndex, planted), 30).Code != 0)
                {
                    // When the set script fails the backup is removed, so the next start does not
                    // try to restore a change that never happened.
                    DeleteDnsOnlyBackup();
                    return (false, L.T("تغییر DNS ناموفق بود"));
                }
                _dnsOnly = backup;
                _dnsOnlySince = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            Log.Write("فقط DNS روشن شد: " + string.Join("، ", ours) +
                      (oursNotRead ? " (DNS دلخواه)" : " (DNS خود کارت پشت آن می\u200Cماند)"));
            // Traffic recording is switched on only after the new DNS is in place and recorded.
            DnsOnlyRecord(true);
            // The reply includes probed, the first answering address's response time in
            // milliseconds.
            return (true, L.F("فقط DNS روشن شد (جواب در {0} میلی\u200Cثانیه)", probed));
        }
        finally
        {
            _dnsOnlyBusy = false;
            _dnsOnlyNote = null;
        }
    }

    /// <summary>Turn the recording of game traffic on the card on or off while "فقط DNS" is on.</summary>
    private void DnsOnlyRecord(bool on)
    {
        // Observing card UDP needs the administrator-only ETW session.
        if (!Admin) return;
        // If the ETW session cannot start, the recorder is still put into DNS-only mode, and only
        // TCP matches are recorded.
        if (on)
        {
            if (!EtwNet.Start(Log.Write))
                Log.Write("دیدن ترافیک UDP بازی ممکن نشد؛ در «فقط DNS» فقط مسابقه\u200Cهای TCP ثبت می\u200Cشوند");
            Recorder.DnsOnly = true;
        }
        else
        {
            // The session is stopped unless a direct-mode connection is up and still needs it.
            Recorder.DnsOnly = false;
            // A direct connection that is up still uses the session.
            if (Engine.State is not { Up: true } || Engine.State.Mode != "direct") EtwNet.Stop();
        }
    }

    /// <summary>
    /// Set only during DnsOnlyStart's registration wait, so the UI can show progress; otherwise
    /// null.
    /// </summary>
    public string? DnsOnlyNote => _dnsOnlyNote;

    /// <summary>Ask each address for the probe host; the answer time in milliseconds of the first
    /// that resolves it, or null when none does.</summary>
    private static int? ProbeDns(IReadOnlyList<string> addresses)
    {
        // Addresses are tried in order, each with a 20-second script timeout, so a list of three
        // dead ones can take about a minute.
        foreach (var addr in addresses)
        {
            var p = LabDns.ParseProbe(WinNet.PowerShell(LabDns.ProbeScript(addr, "www.konami.com"), 20).Out);
            // An answer counts only when the probe resolved at least one target; an empty answer
            // moves on to the next address.
            if (p is { Targets: { Count: > 0 } }) return p.Value.Ms;
        }
        return null;
    }

    /// <summary>Ask the site to register this internet's address for DNS. Returns the line to
    /// show when that is refused for a reason the user can fix, otherwise null.</summary>
    private string? RegisterThisInternet()
    {
        string? token;
        lock (_acctLock)
        {
            // Signed out means there is nothing to register; null lets the caller go on polling.
            if (_acct == null) return null;
            token = _acct.Token;
        }
        try
        {
            // The async call is waited on synchronously, so this thread blocks until the site
            // replies.
            Api.RegisterDnsIp(token).GetAwaiter().GetResult();
            return null;
        }
        catch (ApiException e) when (e.Code == "no_package")
        { return L.T("برای استفاده از DNS اشتراک فعال لازم است"); }
        catch (ApiException e) when (e.Code == "dns_ip_limit")
        { return L.T("حداکثر دو آیپی ثبت شده؛ در بخش DNS سایت یکی را حذف کن"); }
        catch (ApiException) { return null; }
    }

    /// <summary>Put the card's DNS back from the copy recorded when this mode started.</summary>
    public (bool Ok, string Msg) DnsOnlyStop()
    {
        // The same lock as the start's read-backup-set block, so a stop never runs between the
        // backup being written and the card being changed.
        lock (_dnsOnlyLock)
        {
            var b = _dnsOnly;
            if (b == null) return (true, L.T("فقط DNS روشن نبود"));
            // On failure the backup stays both in memory and on disk, so a later stop, or recovery
            // at the next start, can try again.
            if (WinNet.PowerShell(LabDns.RestoreScript(b), 30).Code != 0)
                return (false, L.T("برگرداندن DNS ناموفق بود؛ DNS کارت را دستی به حالت خودکار بگذار"));
            // State is cleared and the file deleted only after the card was put back.
            _dnsOnly = null;
            _dnsOnlySince = 0;
            DeleteDnsOnlyBackup();
            DnsOnlyRecord(false);
            Log.Write("فقط DNS خاموش شد: DNS کارت " + b.Alias + " به حالت اول برگشت");
            return (true, L.T("فقط DNS خاموش شد"));
        }
    }

    /// <summary>A process killed while "DNS only" was on (force quit, crash, power off) left the
    /// card changed; put it back if it still carries that change.</summary>
    private void DnsOnlyRecover()
    {
        // A missing or unreadable backup gives null; the file is then deleted and nothing is
        // touched.
        var b = LabDnsBackup.FromJson(Core.JsonFile.Read(DnsOnlyFile));
        if (b == null) { DeleteDnsOnlyBackup(); return; }
        var done = false;
        try
        {
            var r = WinNet.PowerShell(LabDns.ReadScript(b.IfIndex), 30);
            var read = LabDns.ParseRead(r.Out);
            // Restores only when LabDns.ShouldRestore, given the card's current resolvers, says
            // the change is still present, so a card reset by hand or by the network is left
            // alone.
            if (read != null && LabDns.ShouldRestore(b, read.Value.Item3))
            {
                var set = WinNet.PowerShell(LabDns.RestoreScript(b), 30);
                Log.Write(set.Code == 0
                    ? "DNS کارت " + b.Alias + " که «فقط DNS» عوض کرده بود به حالت اول برگشت"
                    : "DNS کارت برگردانده نشد");
                done = set.Code == 0;
            }
            else done = read != null;
        }
        finally { if (done) DeleteDnsOnlyBackup(); }
    }

    /// <summary>
    /// For shutdown: any exception from the stop is logged instead of thrown, so closing goes on.
    /// </summary>
    private void DnsOnlyShutdown()
    {
        try { DnsOnlyStop(); }
        catch (Exception e)
        { Log.Write("DNS کارت برگردانده نشد: " + e.Message); }
    }

    /// <summary>
    /// Creates the data folder if needed and writes UTF-8 without a byte order mark; on an
    /// IOException any partial file is removed and the exception is passed on.
    /// </summary>
    private static void SaveDnsOnlyBackup(LabDnsBackup b)
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllText(DnsOnlyFile, b.ToJson().ToJsonString(), new UTF8Encoding(false));
        }
        catch (IOException) { DeleteDnsOnlyBackup(); throw; }
    }

    private static void DeleteDnsOnlyBackup()
    {
        // A missing file is not an error for File.Delete; only an IOException is swallowed here.
        try { File.Delete(DnsOnlyFile); }
        catch (IOException) { }
    }

    // ---- Health tips ----

    /// <summary>The tips that are on now, worked out at most once every five seconds because
    /// the window polls.</summary>
    private List<HealthTips.Tip> TipsDue()
    {
        // Within five seconds of the last run the cached list is returned, however often the
        // window asks.
        if (DateTime.UtcNow - _tipsAt < TimeSpan.FromSeconds(5)) return _tipsDue;
        // The timestamp is set before the work, so a throwing probe still waits five seconds
        // before the next try.
        _tipsAt = DateTime.UtcNow;
        // Bluetooth is checked only when the uplink is Wi‑Fi on the 2.4 GHz band; in every other
        // case it counts as off.
        var bt = false;
        try
        {
            // While connected the engine's uplink is preferred; otherwise, or when it has none,
            // the fallback uplink is used.
            var up = Engine.State.Up ? (Engine.Uplink ?? WinNet.FallbackUplink()) : WinNet.FallbackUplink();
            if (up is { Wifi: true })
            {
                var adapter = Permissions.WifiAdapterId(up.IfIndex);
                if (adapter != null && Wlan.BandOf(Wlan.Channel(adapter)) == "2.4")
                    bt = HealthProbe.BluetoothOn();
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { bt = false; }
        catch (NotSupportedException) { bt = false; }
        catch (InvalidOperationException) { bt = false; }
        // Probe failures above only set the Bluetooth flag to false; battery saver and power plan
        // are still read.
        return _tipsDue = HealthTips.Due(HealthProbe.BatterySaverOn(), HealthProbe.PowerSaverPlan(), bt);
    }

    private IReadOnlyList<HealthTips.Tip> TipsShown()
    {
        var due = TipsDue();
        // HealthTips.Showing compares the snooze time with the current time in seconds; while
        // snoozed the UI gets an empty list, but the due list stays cached.
        return HealthTips.Showing(due, Prefs.TipsSnoozeUntil, Now()) ? due : [];
    }
    /// <summary>
    /// The snooze end is worked out from the current time and saved at once, so it survives a
    /// restart.
    /// </summary>
    public void SnoozeTips() { Prefs.TipsSnoozeUntil = HealthTips.SnoozeUntil(Now()); Prefs.Save(); }
    /// <summary>The next read-through rediscovers, instead of reusing the last five seconds.</summary>
    public void RecheckTips() => _tipsAt = DateTime.MinValue;
    /// <summary>
    /// Unix time in seconds with a millisecond fraction, the unit used for the snooze time and the
    /// traffic samples.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // ---- The other app's share of the card's traffic ----

    /// <summary>Bytes received and sent so far on the card of this uplink; null when unknown.</summary>
    private long? CardBytes(Uplink? u)
    {
        if (u == null) return null;
        try
        {
            // The interface lookup is cached per interface index and redone only when the uplink's
            // index changes.
            if (_loadNic == null || _loadNicIndex != u.IfIndex)
            {
                _loadNicIndex = u.IfIndex;
                _loadNic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Supports(NetworkInterfaceComponent.IPv4) &&
                                         n.GetIPProperties().GetIPv4Properties()?.Index == u.IfIndex);
            }
            // The counters are cumulative totals since the card came up, received plus sent; the
            // rate comes from differences between calls.
            var s = _loadNic?.GetIPStatistics();
            return s == null ? null : s.BytesReceived + s.BytesSent;
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { _loadNic = null; return null; }
        catch (NotSupportedException) { _loadNic = null; return null; }
        catch (InvalidOperationException) { _loadNic = null; return null; }
    }

    /// <summary>How hard other apps are using the card right now: the card's bytes less this
    /// client's own tunnel traffic. Null when not heavy, or while our own traffic would be counted.</summary>
    private int? OtherMbpsNow()
    {
        var s = Engine.State;
        // In these states the card's bytes are mostly our own traffic, so the estimator is reset
        // and nothing is reported.
        if (Engine.Busy != null || (s.Up && s.Mode == "gate") || OnDownloadServer
            || Engine.SteamOnDownload || Engine.GameOnDownload)
        { _otherLoad.Reset(); return null; }
        var up = s.Up ? (Engine.Uplink ?? WinNet.FallbackUplink()) : WinNet.FallbackUplink();
        long ours = 0;
        if (s is { Up: true, Mode: "awg" })
        {
            var c = Engine.AwgInfo();
            // Tunnel bytes are tripled with FEC on, so 10 MB through the tunnel counts as 30 MB on
            // the card.
            ours = (c.Rx + c.Tx) * (s.Fec ? 3 : 1);
        }
        // Card bytes may be null; the estimator gets the time, the card total and our own total,
        // and decides when the load counts as heavy.
        _otherLoad.Feed(Now(), CardBytes(up), ours);
        return _otherLoad.Heavy ? _otherLoad.ShownMbps : null;
    }

    // ---- Games already on the computer ----

    /// <summary>Games already on the computer that this app knows how to launch. Served from a
    /// cached copy; looking for them touches the disk and the registry, so that happens in the
    /// background while the old copy keeps being shown.</summary>
    public IReadOnlyList<FoundGame> InstalledGames
    {
        get
        {
            var games = Games;
            // The signature joins each game id with its window names, for example
            // "a:x.exe,y.exe|b:z.exe", so any change to the catalogue triggers a new search.
            var sig = string.Join("|", games.Select(g => g.Id + ":" + string.Join(",", g.Windows)));
            // A search starts on a new signature, on the first read, or once InstalledFindAgain
            // has passed, but never while closing and never while one is already running.
            if ((sig != _installedSig || !_installedAt.IsRunning || _installedAt.Elapsed >= InstalledFindAgain)
                && !_closing && Interlocked.CompareExchange(ref _installedBusy, 1, 0) == 0)
            {
                // Signature and timer are set before the search starts, so reads during the search
                // do not start another.
                _installedSig = sig;
                _installedAt.Restart();
                Bg(() =>
                {
                    // The flag is cleared in finally, so a throwing search does not block later
                    // searches.
                    try { _installed = GameFinder.Find(games, g => Log.Write(g)); }
                    finally { Interlocked.Exchange(ref _installedBusy, 0); }
                });
            }
            // Until the first search finishes, callers get whatever _installed held before.
            return _installed;
        }
    }

    /// <summary>
    /// WaitingForSteam means the game will be launched later by the watcher, not that it failed.
    /// </summary>
    public enum LaunchResult { Started, WaitingForSteam, Failed }

    /// <summary>Start an installed game. Returns where we are: a game asking for a stopped or
    /// signed-out Steam gets Steam started first and is then launched by a background watcher.</summary>
    public LaunchResult LaunchGame(FoundGame f)
    {
        // Only Steam links are checked for Steam's state; other launch targets go straight to
        // Shell.
        if (f.Launch.StartsWith("steam://", StringComparison.OrdinalIgnoreCase))
        {
            var log = SteamReady.LogPath();
            // Without Steam's log the state cannot be told, so the link is opened directly.
            if (log != null)
            {
                var running = SteamReady.Running();
                // Running and not offline opens the game straight away.
                if (!running || SteamReady.Now(log, 0) == SteamReady.State.Offline)
                    return WaitForSteam(f, log, running);
            }
        }
        // Failed only when the shell could not be started; the game's own start is not checked.
        if (!Shell(f.Launch, f.Game.Name)) return LaunchResult.Failed;
        return Logged(f, LaunchResult.Started);
    }

    /// <summary>Start Steam (or bring it forward) and launch the game once Steam has signed in,
    /// on a background watcher. One watcher at a time; a second request while one is waiting
    /// gets the same state back. If the game never launches, the watcher says so.</summary>
    private LaunchResult WaitForSteam(FoundGame f, string log, bool running)
    {
        // A second request while a watcher waits gets WaitingForSteam without starting another.
        if (Interlocked.CompareExchange(ref _steamWait, 1, 0) != 0)
            return LaunchResult.WaitingForSteam;
        // With Steam stopped, only log lines written after this point count, so an old sign-in
        // line cannot pass as a new one; a running Steam is read from the start.
        var from = running ? 0 : SteamReady.Length(log);
        // Opening Steam's main window starts it; if that fails the flag is cleared so a later
        // launch can try again.
        if (!running && !Shell("steam://open/main", "Steam"))
        {
            Volatile.Write(ref _steamWait, 0);
            return LaunchResult.Failed;
        }
        Log.Write(running
            ? L.F("اجرای {0}: استیم هنوز وارد حساب نشده؛ بازی بعد از وصل شدن استیم اجرا می\u200Cشود", f.Game.Name)
            : L.F("اجرای {0}: استیم بسته بود؛ اول خود استیم باز شد و بازی بعد از وصل شدن آن اجرا می\u200Cشود", f.Game.Name));
        Bg(() =>
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // Polls the log once a second until SteamReady.WaitMax; app shutdown ends the wait
                // without launching.
                while (sw.Elapsed < SteamReady.WaitMax)
                {
                    Thread.Sleep(1000);
                    if (_closing) return;
                    // Any state other than Online, including offline, keeps waiting.
                    if (SteamReady.Now(log, from) != SteamReady.State.Online) continue;
                    Log.Write($"استیم بعد از {sw.Elapsed.TotalSeconds:0} ثانیه وارد حساب شد");
                    if (Shell(f.Launch, f.Game.Name))
                    {
                        Logged(f, LaunchResult.Started);
                        Toast(L.F("استیم وصل شد؛ {0} اجرا می\u200Cشود…", f.Game.Name), "success");
                    }
                    else Toast(L.T("اجرای بازی ممکن نشد؛ از خود بازی بازش کن."), "error");
                    return;
                }
                Log.Write($"استیم در {SteamReady.WaitMax.TotalSeconds:0} ثانیه وارد حساب نشد؛ {f.Game.Name} اجرا نشد");
                Toast(L.T("استیم هنوز به حسابت وصل نشده؛ وقتی استیم آنلاین شد، دوباره «اجرا» را بزن."), "warn");
            }
            finally { Volatile.Write(ref _steamWait, 0); }
        });
        return LaunchResult.WaitingForSteam;
    }

    /// <summary>
    /// Logs the game and the source it was found in, and passes the result through unchanged.
    /// </summary>
    private LaunchResult Logged(FoundGame f, LaunchResult r)
    {
        Log.Write($"اجرای بازی از ای بوستر: {f.Game.Name} ({f.Source})");
        return r;
    }

    /// <summary>
    /// Returns true as soon as Explorer starts; the game's own start and exit are not watched, and
    /// only the process handle is disposed.
    /// </summary>
    private bool Shell(string target, string what)
    {
        try
        {
            // Explorer opens the target the way a double-click would; it gets the target as one
            // quoted argument, so a path or address cannot add options.
            using var p = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target.Replace("\"", "") + "\"")
            { UseShellExecute = false });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Log.Write($"اجرای {what} ناموفق بود: {e.Message}"); return false; }
    }

    // ---- Telling a dead internet from a dead server ----

    private InternetView InternetNow()
    {
        InternetState.Kind k;
        TimeSpan next;
        // All reads and updates of the internet state go through this lock, shared with the
        // background test.
        lock (_inet)
        {
            // Cheap (a kernel table read), but no need to run it on every window paint.
            if (!_inetCards.IsRunning || _inetCards.Elapsed >= TimeSpan.FromSeconds(2))
            {
                _inetCards.Restart();
                _inet.Network(NetCheck.HasNetworkNow());
            }
            // The kind and the wait before the next test are read together under the lock, so they
            // match.
            k = _inet.Now;
            next = _inet.Next;
        }
        // No test is run while there is no network at all; otherwise one runs when the state's
        // interval has passed and no other test is in flight.
        if (!_closing && k != InternetState.Kind.NoNetwork &&
            (!_inetTest.IsRunning || _inetTest.Elapsed >= next) &&
            Interlocked.CompareExchange(ref _inetBusy, 1, 0) == 0)
        {
            _inetTest.Restart();   // after this test, not on the cheap cards check
            Bg(() =>
            {
                try
                {
                    var ok = InternetTest();
                    lock (_inet)
                    {
                        var prev = _inet.Now;
                        // Tested folds the result into the state and returns the new kind; the log
                        // line is written only when the kind changes.
                        var now = _inet.Tested(ok);
                        if (prev != now) Log.Write("وضعیت اینترنت: " + (now == InternetState.Kind.Ok ? "برقرار شد" : "اینترنت نمی\u200Cرسد") + (_inetWifi ? " (وای\u200Cفای)" : ""));
                    }
                }
                finally { _inetTest.Restart(); Volatile.Write(ref _inetBusy, 0); }
            });
        }
        // The Wi‑Fi flag comes from the last finished test, not from this call.
        return k != InternetState.Kind.Ok ? new InternetView(k, _inetWifi) : InternetView.Ok;
    }

    /// <summary>Whether the internet works: one of the always-answering addresses, or the site
    /// asked through our servers, answering within four seconds proves it.</summary>
    private bool InternetTest()
    {
        // The Wi‑Fi flag is set here, before the probes, and the probes are sent from the uplink's
        // source address.
        var up = Engine.Uplink ?? WinNet.FallbackUplink();
        _inetWifi = up != null && up.Wifi;
        var src = up?.Src;
        var site = Recorder.SiteIp;
        var tests = AlwaysAnswer.Select(a => Task.Run(() => NetCheck.TestAddressVia(a, src))).ToList();
        // The site check through our servers is added only when the recorder knows the site's
        // address.
        if (site != null) tests.Add(Task.Run(() => NetCheck.AskSiteViaServers(site, src)));
        try
        {
            var alive = Task.WhenAll(tests);
            var fuse = Task.Delay(TimeSpan.FromSeconds(4));
            while (true)
            {
                // One success is enough; a probe that threw does not count.
                if (tests.Any(t => t.IsCompletedSuccessfully)) return true;
                // False once every probe has ended without success or four seconds have passed.
                if (alive.IsCompleted || fuse.IsCompleted) return false;
                // Waits until a still-running probe or the four-second timer finishes, then checks
                // again.
                Task.WaitAny([.. tests.Where(t => !t.IsCompleted).Cast<Task>(), fuse]);
            }
        }
        catch (AggregateException)
        { return tests.Any(t => t.IsCompletedSuccessfully); }
    }

    /// <summary>Open the Windows network settings, because a dead provider line is not
    /// something this program has any way to fix on its own.</summary>
    public void OpenNetworkSettings()
    {
        // The settings URI opens the system's network status page through shell execute; failure
        // is logged, not thrown.
        try { Process.Start(new ProcessStartInfo("ms-settings:network-status") { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Log.Write("تنظیمات شبکه باز نشد: " + e.Message); }
    }

    /// <summary>
    /// A toast text for starting a connection to the server already in use.
    /// </summary>
    private static string SameServerConnecting => L.T("اتصال به همین سرور شروع شد");

    // ---- Path tests ----

    private void InitLocationTests()
    {
        // The moment a connection begins, the probing of another path stops.
        Engine.BringingUp = new Action<string>(StopProbeOn);
        // A network change queues a fresh check instead of waiting for the user.
        NetworkChange.NetworkAddressChanged += (_, _) => QueueNetCheck();
    }
}
