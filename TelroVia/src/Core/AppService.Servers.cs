/*
 * Runs server location tests, measures internet quality before connecting, switches off a second
 * network adapter, shows account notifications as toasts and keeps the profile photo in sync.
 * TestLocation claims the single test slot under _testLock and runs RunLocationTest in the
 * background. That method walks each configured path and tries flow modes in order through Probe,
 * remembering the first mode that works for the current network key. Stored results belong to one
 * network key and are cleared when QueueNetCheck or a later test sees a different network. NetTick
 * gates MeasureBefore, which pings the site address and up to three servers in parallel. The photo
 * methods use _photoBusy, _photoSyncing and a token recheck so an upload and a background sync
 * never overwrite each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class AppService
{
    /// <summary>نتیجهٔ تست لوکیشن‌ها برای نمایش؛ سروری که همین حالا تست می‌شود «در حال تست» است.</summary>
    public IReadOnlyDictionary<string, LocationTestView> LocationTests()
    {
        // The snapshot is built under the lock, so the caller gets a dictionary that later test
        // writes do not touch.
        lock (_testLock)
        {
            var m = _tests.ToDictionary(kv => kv.Key,
                kv => new LocationTestView(kv.Value.Text, kv.Value.Kind));
            string? running = _testRunning;
            // The running entry replaces any stored result for the same id, so a re-test shows as
            // running instead of the old outcome.
            if (running != null)
                m[running] = new(LocationTest.Running, null);
            return m;
        }
    }

    /// <summary>تستِ سرور با id مشخص؛ فقط یکی در یک زمان.</summary>
    public bool TestLocation(string id)
    {
        if (_closing) return false;
        var c = Choices().FirstOrDefault(x => x.Id == id);
        if (c == null || !LocationTest.Testable(c) || !c.Online || c.TierLocked) return false;
        lock (_testLock)
        {
            // همزمان با تستی دیگر یا جست‌وجوی خودکار شروع نمی‌شود.
            if (_testRunning != null || _find != null) return false;
            _testRunning = id;
        }
        Bg(() =>
        {
            LocationTestOutcome product;
            string? net = null;
            // If RunLocationTest throws, net stays null, so a crash never clears results from
            // another network.
            try { (product, net) = RunLocationTest(c); }
            catch (Exception e) { product = Outcome(LocationTestKind.Failed, e.Message); }
            Log.Write(LocationTest.LogLine(c.Name, product));
            lock (_testLock)
            {
                // Results taken on a different network key are dropped before the new one is
                // stored, so the table never mixes networks.
                if (net != null && net != _testsNet) { _tests.Clear(); _testsNet = net; }
                _tests[c.Id] = product;
                _testRunning = null;
            }
        });
        return true;
    }

    static LocationTestOutcome Outcome(LocationTestKind kind, string? why = null)
        => new(kind, null, null, null) { Why = why };

    (LocationTestOutcome, string?) RunLocationTest(ServerChoice c)
    {
        Log.Write("تست لوکیشن " + c.Name + "…");

        // These early exits return a null network key because no network was read yet, so stored
        // results are left as they are.
        if (LockedChoice(c.Id) != null) return (Outcome(LocationTestKind.TierLocked), null);
        if (LockedNow(c)) return (Outcome(LocationTestKind.Subscription), null);
        Uplink? u = (Engine.State.Up ? Engine.Uplink : null) ?? Engine.FindUplink();
        if (u == null) return (Outcome(LocationTestKind.Failed,
            L.T("کارت شبکه‌ی فیزیکی با gateway پیدا نشد")), null);
        string netKey = FlowMode.NetKey(u);
        // تست همیشه واقعی است؛ سقفِ آن فشارِ روی سرور را پایین نگه می‌دارد.
        if (!TakeTestFetch(20)) return (Outcome(LocationTestKind.Failed,
            L.T("تست‌های این یک ساعت زیاد بود؛ کمی بعد دوباره امتحان کن")), netKey);

        int code;
        (LocationPlan? plan, string? why) = ResolvePlan(c, out code);
        if (plan == null && LockedChoice(c.Id) != null) return (Outcome(LocationTestKind.TierLocked), netKey);
        // A 403 code or a package lock is reported as Subscription, and any other failure as
        // Failed with the plan's reason.
        if (plan == null)
            return (code != 403 && !PackageLock.Locked(c, Account)
                ? Outcome(LocationTestKind.Failed, why)
                : Outcome(LocationTestKind.Subscription), netKey);

        var tries = new List<ProbeTry>();
        var askedRetry = new HashSet<string>();
        // True when all configs together expand to more than one path, for example one config with
        // a direct and a transit path gives 2. Only then does the outcome name the path that
        // worked.
        bool chain = plan.Configs.Sum(s => s.Expand().Count) > 1;

        foreach (TunnelConfig s in plan.Configs)
        {
            if (_closing) break;
            // سروری که همین حالا وصل است از روی اتصال فعلی سنجیده می‌شود
            if (Engine.HoldCheckInUse(s.Id) is { } held)
            {
                var (mode, pings) = held;
                ProbeTry inUse = InUseTry(s, mode, pings);
                tries.Add(inUse);
                // A working in-use connection ends the test. Otherwise the loop moves to the next
                // config without probing this config's expanded paths.
                if (inUse.Result == FlowResult.Ok)
                    return (LocationTest.Choose(tries) with { Server = chain ? inUse.Server : null }, netKey);
                Log.Write(LocationTest.TryLine(c.Name, inUse));
            }
            else
            {
                foreach (TunnelConfig v in s.Expand())
                {
                    string loc = s.Label + (v.Via == "transit" ? " از راه سرور ایران" : "");
                    foreach (string b in FlowMode.Order(Prefs.FlowModeFor(netKey, v.Host)))
                    {
                        // اولین سنجش هر سرور فرصت بیشتری دارد
                        double first = askedRetry.Add(s.Id) ? 15 : 7;
                        ProbeResult pr = Probe(s.Id, v, b, u.IfIndex, first);
                        // Once a connection to this server starts, the whole test stops instead of
                        // trying further modes.
                        if (pr.Error == SameServerConnecting)
                            return (Outcome(LocationTestKind.Failed, SameServerConnecting), netKey);
                        ProbeTry noway = new(loc, v.Host, b, pr.Flow, pr.Median, pr.Error);
                        tries.Add(noway);
                        // The first working mode wins. It is saved for this network and host, so
                        // the next test's order starts from it.
                        if (pr.Flow == FlowResult.Ok)
                        {
                            Prefs.RememberFlowMode(netKey, v.Host, b);
                            Prefs.Save();
                            return (LocationTest.Choose(tries) with { Server = chain ? loc : null }, netKey);
                        }
                        Log.Write(LocationTest.TryLine(c.Name, noway));
                    }
                }
            }
        }

        // When nothing worked and the verdict is Failed, the last try's error becomes the reason.
        // This is null if nothing was tried, for example because the app was closing.
        LocationTestOutcome done = LocationTest.Choose(tries);
        return (done.Kind != LocationTestKind.Failed ? done
            : done with { Why = tries.LastOrDefault()?.Error }, netKey);
    }

    static ProbeTry InUseTry(TunnelConfig server, string mode, List<ProbePing> pings)
    {
        // Ok when FlowTest.Holds accepts the pings with 4 as its threshold, Cut if at least one
        // ping answered, and NoAnswer if none did.
        var flow = FlowTest.Holds(pings.Select(p => (p.At, p.Ok)), 4)
                ? FlowResult.Ok
                : pings.Any(p => p.Ok) ? FlowResult.Cut : FlowResult.NoAnswer;
        return new(server.Label + " (اتصال فعلی)", server.Host, mode, flow, LocationTest.HoldMedian(pings), null);
    }

    ProbeResult Probe(string serverId, TunnelConfig path, string mode, int ifIndex, double firstSeconds, int simSeconds = 0)
    {
        var cts = new CancellationTokenSource();
        // The server and token source are registered before the same-server check, inside one
        // lock, so StopProbeOn sees the probe from the moment it can run.
        lock (_testLock)
        {
            _probeServer = serverId;
            _probeCts = cts;
            // اتصال به همین سرور در جریان است؛ تست نباید با آن تداخل کند
            if (Engine.ConnectingServerId == serverId || Engine.SiteServerId == serverId)
            {
                _probeServer = null; _probeCts = null; cts.Dispose();
                return ProbeResult.Failed(SameServerConnecting);
            }
        }
        try
        {
            ProbeResult result = AwgProbe.Run(path, mode, ifIndex, firstSeconds, cts.Token, simSeconds);
            // A cancelled probe is reported as SameServerConnecting, whatever AwgProbe returned.
            return cts.IsCancellationRequested ? ProbeResult.Failed(SameServerConnecting) : result;
        }
        finally
        {
            // The registration is cleared under the lock before Dispose, so StopProbeOn, which
            // also takes the lock, never cancels a disposed source.
            lock (_testLock) { _probeServer = null; _probeCts = null; }
            cts.Dispose();
        }
    }

    void StopProbeOn(string serverId)
    {
        // Starting a connection also cancels any automatic search, even when no probe matches.
        CancelAutoFind(null, "info");
        lock (_testLock)
        {
            if (_probeServer == serverId)
            {
                _probeCts?.Cancel();
                Log.Write("تست لوکیشن متوقف شد: اتصال به همان سرور شروع شد");
            }
        }
    }

    bool TakeTestFetch(int limit = 20)
    {
        lock (_testLock)
        {
            DateTime now = DateTime.UtcNow;
            // The queue holds the timestamp of each allowed test, oldest first. Entries older than
            // one hour are dropped, then the count is checked. With 20 entries inside the last
            // hour the call returns false and adds nothing.
            while (_testFetches.Count > 0 && now - _testFetches.Peek() > TimeSpan.FromHours(1))
                _testFetches.Dequeue();
            if (_testFetches.Count >= limit) return false;
            _testFetches.Enqueue(now);
            return true;
        }
    }

    void QueueNetCheck()
    {
        _netKeyCache = null;
        lock (_testLock)
            if ((_tests.Count == 0 && _ready == null && _find == null) || _closing) return;
        // حداکثر یک بررسی در صف
        if (Interlocked.Exchange(ref _netCheckQueued, 1) == 1) return;
        Bg(() =>
        {
            Thread.Sleep(3000);  // شبکه از Up یا قطع تا باز شدن سایت‌ها مدتی طول می‌کشد
            // The flag is cleared before the network is read, so a change during the read queues
            // another check.
            Interlocked.Exchange(ref _netCheckQueued, 0);
            Uplink? u = (Engine.State.Up ? Engine.Uplink : null) ?? Engine.FindUplink();
            string network = FlowMode.NetKey(u);
            bool changed = false;
            lock (_testLock)
                if (_testsNet != null && network != _testsNet)
                {
                    _tests.Clear(); _testsNet = null;
                    changed = true;
                }
            if (changed) Log.Write("شبکه عوض شد؛ نتیجه‌ی تست لوکیشن‌ها پاک شد");
            FindNetChanged(network);
        });
    }

    NetView NetNow()
    {
        NetTick();
        // Reading the view can itself start a measurement through NetTick.
        return new(Volatile.Read(ref _netBusy) == 1, _netBefore);
    }

    /// <summary>«تلاش مجدد»: سنجش کیفیت اینترنت را بدون انتظار برای فاصلهٔ معمول از نو انجام می‌دهد.</summary>
    public void NetCheckAgain()
    {
        // The force flag only skips the interval. The busy, connected and offline checks in
        // NetTick still apply.
        _netForce = true;
        NetTick();
    }

    void NetTick()
    {
        if (_closing || Volatile.Read(ref _netBusy) == 1 || Engine.Busy != null || _dnsOnlyBusy || Recorder.Live.Active)
            return;
        if (Engine.State.Up) return;
        if (_inet.Now != InternetState.Kind.Ok) return;
        NetRaw? before = _netBefore;
        if (before != null
            && DateTime.UtcNow - before.At < (before.Dead ? TimeSpan.FromSeconds(20) : NetBeforeEvery)
            && !_netForce)
            return;
        bool hasServers;
        // Before an account is loaded, servers count as present.
        lock (_acctLock) hasServers = _acct == null || _acct.Servers.Count > 0;
        // With no servers or no site address, measuring waits until _netSince has run for one
        // minute.
        if ((!hasServers || Recorder.SiteIp == null) && _netSince.Elapsed < TimeSpan.FromMinutes(1))
            return;
        // Only the caller that flips the flag from 0 to 1 starts a run, and NetRun sets it back to
        // 0 in its finally block. The force flag is cleared only after this claim.
        if (Interlocked.CompareExchange(ref _netBusy, 1, 0) != 0) return;
        _netForce = false;
        Bg(() => NetRun(MeasureBefore));
    }

    void NetRun(Action run)
    {
        // Only the listed exception types are logged. Others leave the background action, but the
        // busy flag is still reset.
        try { run(); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or FormatException or ArgumentException)
        {
            Log.Write("سنجش کیفیت اینترنت انجام نشد: " + e.Message);
        }
        finally { Volatile.Write(ref _netBusy, 0); }
    }

    static NetSample Echoes(string ip, string? src, Func<bool> stop)
    {
        var times = new List<double>();
        int sent = 0;
        // Sends up to 30 pings, padding each round to 200 ms, so a full run takes about six
        // seconds. It stops after 5 sends with no reply, or when stop returns true.
        for (int i = 0; i < 30 && !stop(); i++)
        {
            var sw = Stopwatch.StartNew();
            sent++;
            if (WinNet.IcmpPing(ip, src, 1) is double ms) times.Add(ms);
            if (sent >= 5 && times.Count == 0) break;   // هیچ پاسخی نیامد
            double rest = 200 - sw.Elapsed.TotalMilliseconds;
            if (rest > 0) Thread.Sleep((int)rest);
        }
        return new NetSample(sent, times);
    }

    string? Ipv4(string host, Uplink? via)
    {
        // An IPv4 literal is used as it is. Host names and other address families are resolved to
        // IPv4 through the uplink with a 4000 value, and the result may be null.
        if (!IPAddress.TryParse(host, out IPAddress? ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return GateNet.ResolveIPv4(host, via, 4000);
        return host;
    }

    void MeasureBefore()
    {
        Uplink? u = WinNet.FallbackUplink(null);
        string? src = u?.Src;
        // Connecting or closing ends the ping loops early.
        Func<bool> stop = () => _closing || Engine.State.Up;
        List<ApiServer> servers;
        lock (_acctLock) servers = _acct?.Servers.Where(LocationLocks.Open).ToList() ?? new();
        // Online servers come first, then lower load, and at most three are measured.
        var picks = servers.OrderBy(s => !s.Online ? 1 : 0).ThenBy(s => s.Load).Take(3).ToList();
        string? site = Recorder.SiteIp;
        // The site pings and each server's pings start at once and run in parallel. ToList makes
        // sure every task is started.
        Task<NetSample>? atSite = site == null ? null : Task.Run(() => Echoes(site, src, stop));
        var games = picks.Select(s => (Server: s, Ip: Ipv4(s.Host, u)))
            .Where(x => x.Ip != null)
            .Select(x => (x.Server, x.Ip, Task.Run(() => Echoes(x.Ip!, src, stop))))
            .ToList();
        if (atSite == null && games.Count == 0) return;
        // Result blocks until each ping run ends.
        NetSample? inside = atSite?.Result;
        (ApiServer, string?, NetSample)? best = games
            .Select(x => (x.Item1, x.Item2, x.Item3.Result))
            .OrderBy(x => !x.Item3.Answered ? 1 : 0)
            .ThenBy(x => x.Item3.Lost)
            .ThenBy(x => x.Item3.Jitter.GetValueOrDefault() * 2 + x.Item3.Avg.GetValueOrDefault())
            .Cast<(ApiServer, string?, NetSample)?>()
            .FirstOrDefault();
        // A measurement that finishes after the tunnel came up is discarded.
        if (Engine.State.Up) return;
        var raw = new NetRaw(inside, best?.Item3, best?.Item1.Location, DateTime.UtcNow);
        // Its timestamp drives the interval in NetTick.
        _netBefore = raw;
        Log.Write($"کیفیت اینترنت پیش از اتصال: امتیاز {raw.Score?.ToString() ?? "-"} · داخل ایران {inside?.ToString() ?? "-"} · سرور بازی {best?.Item3.ToString() ?? "-"} · پیشنهاد {PathPrefName(raw.Suggest)}");
    }

    IReadOnlyList<MultiLink.Card>? NetsNow()
    {
        long now = Environment.TickCount64;
        // The adapter list is reused for 3 seconds. A zero timestamp marks the cache as invalid.
        if (_netCardsAt != 0 && now - _netCardsAt < 3000) return _netCards;
        _netCardsAt = now;
        return _netCards = MultiLink.Cards();
    }

    public static MultiLink.Card? SecondToDrop(IReadOnlyList<MultiLink.Card> cards, int? mainIfIndex)
    {
        if (cards.Count < 2) return null;
        // Prefers a USB adapter that is not the main one, then any Wi-Fi adapter, then any USB
        // adapter. With a USB main adapter at index 5 and one Wi-Fi adapter, the Wi-Fi is chosen.
        return cards.FirstOrDefault(c => c.Kind == "usb" && c.IfIndex != mainIfIndex)
            ?? cards.FirstOrDefault(c => c.Kind == "wifi")
            ?? cards.FirstOrDefault(c => c.Kind == "usb");
    }

    public (bool, string) DropSecondNet(IReadOnlyList<MultiLink.Card> cards, int? mainIfIndex)
    {
        MultiLink.Card? card = SecondToDrop(cards, mainIfIndex);
        if (card == null) return (false, L.T("فقط یک اینترنت وصل است"));
        // Clears the cache so the next NetsNow reads the adapters again.
        _netCardsAt = 0;
        if (card.Kind == "wifi")
        {
            // A null result counts as failure.
            if (!Wlan.TurnOff().GetValueOrDefault())
                return (false, L.T("وای‌فای از اینجا خاموش نشد؛ از تنظیمات ویندوز خاموشش کن"));
            return (true, L.T("وای‌فای خاموش شد"));
        }
        // Single quotes are doubled to fit the PowerShell single-quoted name. A nonzero exit code
        // counts as failure. Only this path records the adapter, so RestorePhoneNet never turns
        // Wi-Fi back on.
        if (WinNet.PowerShell("Disable-NetAdapter -Name '" + card.Name.Replace("'", "''")
                + "' -Confirm:$false -ErrorAction Stop", 20).Code != 0)
            return (false, L.T("اینترنت دوم از اینجا قطع نشد؛ کابلش را بکش"));
        Prefs.PhoneNetOff = card.Name;
        Prefs.Save();
        Log.Write("دو اینترنت خاموش شد: کارت «" + card.Name + "» غیرفعال شد");
        return (true, L.T("اینترنت گوشی روی این کامپیوتر قطع شد"));
    }

    public bool RestorePhoneNet()
    {
        string name = Prefs.PhoneNetOff;
        // An empty name means nothing was switched off. Without Admin nothing happens and the
        // stored name is kept.
        if (name.Length == 0 || !Admin) return false;
        // The Enable result is not checked, and the stored name is cleared anyway.
        WinNet.PowerShell("Enable-NetAdapter -Name '" + name.Replace("'", "''")
            + "' -Confirm:$false -ErrorAction SilentlyContinue", 20);
        Prefs.PhoneNetOff = "";
        Prefs.Save();
        _netCardsAt = 0;
        Log.Write("کارت «" + name + "» دوباره فعال شد");
        return true;
    }

    public void SetNotifications(bool on)
    {
        Prefs.Notifications = on;
        Prefs.Save();
        if (!on) return;
        // Turning notifications on deletes the stored notification state and resets the check
        // time. IO and access errors are ignored.
        try { File.Delete(Notify.StateFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _notifyAt = DateTime.MinValue;
    }

    void CheckNotifications()
    {
        // The time is stamped first, so a failed fetch still counts as a check.
        _notifyAt = DateTime.UtcNow;
        string? token; lock (_acctLock) token = _acct?.Token;
        var all = Notify.Fetch(Api.BaseUrl, token, Paths.Version).GetAwaiter().GetResult();
        if (all == null) return;
        var state = NotifyState.Load(Notify.StateFile);
        var (toShow, changed) = Notify.Decide(all, state, WindowInFront,
            Recorder.Live.Active, null);
        if (toShow.Count > 0)
        {
            try
            {
                Toaster.Register(AppContext.BaseDirectory);
                // Each item is marked only after its toast is shown. An exception stops the rest,
                // but the state is still saved below.
                foreach (InboxItem it in toShow)
                {
                    Toaster.Show(Notify.ToastXml(it));
                    state.Mark(it.Id);
                }
            }
            catch (Exception ex) { Log.Write("اعلان: " + ex.Message); }
        }
        state.Save(Notify.StateFile);
        // A change resets the announcement, account and inbox timestamps to MinValue.
        if (changed) _announcementsAt = _accountAt = _inboxAt = DateTime.MinValue;
    }

    /// <summary>
    /// Goes up on every photo change, so readers compare it to tell when to call PhotoNow again.
    /// </summary>
    public long PhotoRev => Interlocked.Read(ref _photoRev);

    public (long Version, byte[] Jpeg)? PhotoNow()
    {
        lock (_photoLock) return _photo.Read();
    }

    void PhotoChanged() { Interlocked.Increment(ref _photoRev); }

    bool CurrentToken(string? token)
    {
        lock (_acctLock) return _acct?.Token == token;
    }

    void ClearPhoto()
    {
        lock (_photoLock) _photo.Clear();
        PhotoChanged();
    }

    void SyncPhoto(string token, AccountInfo info)
    {
        // در حین فرستادن عکس تازه، همگام‌سازی چیزی نمی‌نویسد
        if (Volatile.Read(ref _photoBusy) != 0) return;
        long? cached;
        lock (_photoLock) cached = _photo.Version();
        switch (ProfilePhoto.Decide(info.AvatarVersion, cached))
        {
            // The version is read before the background call and passed in as its value.
            case PhotoStep.Download: { long v = info.AvatarVersion!.Value; Bg(() => DownloadPhoto(token, v)); break; }
            case PhotoStep.Remove:
                lock (_photoLock)
                {
                    // The token and upload flag are checked again inside the photo lock, because
                    // they may have changed since the start of SyncPhoto.
                    if (!CurrentToken(token) || Volatile.Read(ref _photoBusy) != 0) return;
                    _photo.Clear();
                }
                PhotoChanged();
                break;
        }
    }

    void DownloadPhoto(string token, long version)
    {
        // Only one download runs at a time. A second call returns at once instead of waiting.
        if (Interlocked.Exchange(ref _photoSyncing, 1) == 1) return;
        try
        {
            byte[] bytes = Api.AvatarImage(token).GetAwaiter().GetResult();
            // Bad bytes leave the earlier photo and version in place, so a later sync tries again.
            if (!ProfilePhoto.LooksRight(bytes))
            {
                Log.Write("عکس پروفایل گرفته نشد؛ دفعه‌ی بعد دوباره امتحان می‌شود");
                return;   // نسخهٔ قبلی می‌ماند
            }
            lock (_photoLock)
            {
                // A photo for an account that is no longer current, or one that arrives during an
                // upload, is dropped.
                if (!CurrentToken(token) || Volatile.Read(ref _photoBusy) != 0) return;
                // A failed save keeps the earlier state and raises no change.
                if (!_photo.Save(version, bytes)) return;
            }
            PhotoChanged();
        }
        catch (Exception ex) { Log.Write("عکس پروفایل: " + ex.GetType().Name); }
        finally { Volatile.Write(ref _photoSyncing, 0); }
    }

    /// <summary>عکس پروفایل تازه را برای حساب می‌فرستد و پس از موفقیت در حافظهٔ محلی نگه می‌دارد.</summary>
    public async Task<ApiException?> SetPhoto(byte[] jpeg)
    {
        // The token is kept so it can be compared after the upload.
        string? token; lock (_acctLock) token = _acct?.Token;
        if (token == null) return new ApiException(401, "unauthorized", L.T("اول وارد حسابت شو"), null);
        // This counter makes SyncPhoto and DownloadPhoto skip their writes until the upload
        // finishes. It is decremented in finally.
        Interlocked.Increment(ref _photoBusy);
        try
        {
            var (version, e) = await WithToken(tok => Api.SetAvatar(tok, jpeg)).ConfigureAwait(false);
            if (e != null) { Log.Write("عکس پروفایل فرستاده نشد: " + e.Code); return e; }
            lock (_photoLock)
            {
                // If the account changed meanwhile, nothing is stored and the call still reports
                // success.
                if (!CurrentToken(token)) return null;   // در این فاصله حساب عوض شده است
                // If the new photo cannot be saved, the cache is cleared so the old image is not
                // kept with the new version.
                if (!_photo.Save(version, jpeg)) _photo.Clear();
            }
            PhotoChanged();
            Log.Write("عکس پروفایل عوض شد");
            return null;
        }
        finally { Interlocked.Decrement(ref _photoBusy); }
    }
}
