/*
 * Runs the app's background work: it builds the engine, sharing, tweaks, recorder, site client and
 * the three reporters, then links them together through callbacks. The constructor must run before
 * Start. Start loads the account and starts the site polling thread for every user. Only with
 * administrator rights does it also run startup cleanup, start the recorder and reporters, and
 * launch the site-IP, watchdog and auto-route threads, and only then can it autoconnect. Every
 * loop stops once `_closing` is set by Shutdown. The account in `_acct` is shared across threads
 * and read under `_acctLock`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class AppService
{
    public Tweaks Tweaks { get; }
    public Usage Usage { get; } = new Usage();
    public Log Log { get; } = new Log();
    public bool Admin { get; }
    public Engine Engine { get; }
    public HotspotShare Hotspot { get; }
    public CableShare Cable { get; }
    public Recorder Recorder { get; }
    public ClientApi Api { get; }
    /// <summary>
    /// Prefs comes from Engine, so Engine must be built in the constructor before anything reads
    /// Prefs, including StartVersion.
    /// </summary>
    public Prefs Prefs => Engine.Prefs;

    /// <summary>
    /// Plain concatenation: no separator is added, so the path is joined to Api.BaseUrl exactly as
    /// given.
    /// </summary>
    public string SiteUrl(string path) => Api.BaseUrl + path;

    public AppService()
    {
        Admin = WinNet.IsAdmin();
        // Engine is created first because Prefs and StartVersion both go through it.
        Engine = new Engine(Log.Write);
        Hotspot = new HotspotShare(Log.Write, () => Engine.ShareDns);
        Cable = new CableShare(Log.Write, () => Engine.ShareDns);
        Cable.Ports();
        HostnameLookup.Install();
        // Marks an existing install: saved prefs, an account file or a usage file all count as
        // data from an earlier run, which WhatsNew.ShouldShow uses to decide whether to show the
        // notes.
        bool beta = Prefs.HadData || File.Exists(AccountStore.AccountFile)
            || File.Exists(Path.Combine(Paths.Data, "usage.json"));
        // Runs data migrations and sets Engine's game lists from saved prefs before the recorder,
        // tweaks or site client exist.
        StartVersion(beta);
        Recorder = new Recorder(Engine, Log.Write);
        // Engine calls back into this class for the recorder, location refetches and problem
        // reports, so these links are set before Start begins any loop.
        Engine.Recorder = Recorder;
        Engine.Refetch = RefetchLocation;
        Engine.Problem = OnProblem;
        InitLocationTests();
        Tweaks = new Tweaks(Engine, Log.Write, Toast);
        string apiBase = ClientApi.DefaultBase();
        // If the configured site address fails the URL check, the fallback base is used and the
        // rejected value is logged.
        if (!JsonApi.AcceptableUrl(apiBase, ClientApi.AllowHttp))
        {
            Log.Write($"آدرس سایت نامعتبر است ({apiBase}); از https://booster.example استفاده می‌شود");
            apiBase = "https://booster.example";
        }
        Api = new ClientApi(apiBase);
        WatchBlocks();
        // Each reporter gets a token getter that reads `_acct` under the lock on every call, so a
        // sign-in or sign-out is seen without rebuilding the reporter. The getter returns null
        // while signed out.
        _problems = new ProblemReporter(
            () => { lock (_acctLock) { return _acct?.Token; } },
            (batch, token) => Api.ReportProblems(token, batch),
            Log.Write);
        _matchReports = new MatchReporter(Paths.Matches,
            () => { lock (_acctLock) { return _acct?.Token; } },
            (body, token) => Api.ReportMatches(token, body),
            Log.Write);
        // The search reporter also gets a check for whether a match is live, in addition to the
        // queue file, token and send function.
        _searches = new SearchReporter(
            new SearchQueue(Path.Combine(Paths.Data, "searches.json")),
            () => { lock (_acctLock) { return _acct?.Token; } },
            (body, token) => Api.ReportSearches(token, body),
            () => Recorder.Live.Active,
            Log.Write);
    }

    public void Start()
    {
        Paths.EnsureDirs(Paths.Matches);
        // Runs on the thread pool so that restoring the phone network does not hold up the rest of
        // Start.
        Task.Run(RestorePhoneNet);
        MultiLink.Chosen = Prefs.FirstNet;
        // File.Delete does not throw for a missing file, so only I/O or permission failures can
        // occur here, and those are ignored.
        try { File.Delete(Path.Combine(Paths.Data, "tutorials.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Log.Write($"eBooster {Paths.Version} برای ویندوز{(Admin ? "" : " — بدون دسترسی Administrator!")}");
        // The account is loaded under the lock because the site thread, reporters and UI read it
        // from other threads.
        lock (_acctLock) _acct = AccountStore.Load();
        if (_acct == null) ClearPhoto();     // عکس ماند: حساب دیگر نیست
        if (_acct != null) Log.Write($"حساب: {_acct.Identifier}");
        DropLockedChoice();
        // The site loop runs even without administrator rights, so sign-in, announcements and
        // update checks still work.
        new Thread(SiteLoop) { IsBackground = true, Name = "site" }.Start();
        _problems.Start();
        // InstalledGames is read only for the getter's effect; the value is discarded.
        _ = InstalledGames;
        // Without administrator rights Start ends here: no cleanup, recorder, reporters, watchdog,
        // auto-route loop or autoconnect.
        if (!Admin) return;
        Engine.StartupCleanup();
        Hotspot.CleanupLeftover();
        Cable.CleanupLeftover();
        Tweaks.StartupRestore(Log.Write);
        // The recorder callbacks are assigned before Recorder.Start, so the first finished match
        // or search already wakes the reporters.
        Recorder.Finished = _ =>
        {
            // هر مسابقه و هر جستار تازه را همان لحظه می‌فرستد، نه در ضربآهنگ
            // کند خود.
            _matchReports.Wake();
            _searches.Wake();
        };
        Recorder.HeavyStarted = Tweaks.WarnHeavy;
        Recorder.Searched = _searches.Add;
        Recorder.Start();
        _matchReports.Start();
        _searches.Start();
        new Thread(SiteIpLoop) { IsBackground = true, Name = "site-ip" }.Start();
        new Thread(WatchLoop) { IsBackground = true, Name = "watchdog" }.Start();
        new Thread(AutoLoop) { IsBackground = true, Name = "auto" }.Start();
        Bg(WarmNetKey);
        // Autoconnect needs the preference plus either direct mode or a usable choice. An account
        // limited to the download package is not connected automatically outside direct mode.
        if (Prefs.Autoconnect && (Direct || ActiveChoice() != null))
        {
            if (!Direct && DownloadServer.DownloadOnly(Account))
            {
                Log.Write("اتصال خودکار انجام نشد: فقط بسته‌ی دانلود فعال است؛ دکمه‌ی اتصال را خودت بزن");
                return;
            }
            Bg(Connect);
        }
    }

    // ---------------------------------------------------------------
    // نگهبان
    // ---------------------------------------------------------------

    private void WatchLoop()
    {
        // Each step has its own try, so a failure in the watchdog does not skip sharing or tweaks.
        // The sleep comes first, so the first tick is 5 seconds after start, and the loop exits
        // within about 5 seconds of `_closing` being set.
        while (!_closing)
        {
            Thread.Sleep(5000);
            try { Engine.Watchdog(); }
            catch (Exception ex) { Log.Write("نگهبان: " + ex.Message); }
            try { ShareTick(); }
            catch (Exception ex) { Log.Write("اشتراک: " + ex.Message); }
            try { Tweaks.Tick(); }
            catch (Exception ex) { Log.Write("بهینه‌سازی‌ها: " + ex.Message); }
        }
    }

    // ---------------------------------------------------------------
    // سایت
    // ---------------------------------------------------------------

    private void SiteLoop()
    {
        // Announcements and the latest version are fetched once at thread start. After that, each
        // refresh runs only when its own timestamp is older than its interval.
        RefreshAnnouncements();
        CheckLatest();
        while (!_closing)
        {
            try
            {
                if (DateTime.UtcNow - _announcementsAt >= AnnouncementsEvery) RefreshAnnouncements();
                if (DateTime.UtcNow - _latestAt >= LatestEvery) CheckLatest();
                // Notifications are polled only while no Block is active.
                if (Prefs.Notifications && Block == null
                    && DateTime.UtcNow - _notifyAt >= Notify.Every) CheckNotifications();
                // While blocked, only the account is refreshed. Servers, policy, games, videos and
                // inbox are skipped.
                if (SignedIn && Block != null)
                {
                    if (DateTime.UtcNow - _accountAt >= AccountEvery) RefreshAccount();
                }
                else if (SignedIn)
                {
                    if (DateTime.UtcNow - _serversAt >= ServersEvery) RefreshServers();
                    // The account is polled at the download-server rate while any route goes
                    // through the download server, and at the normal rate otherwise.
                    if (DateTime.UtcNow - _accountAt
                        >= (OnDownloadServer || Engine.SteamOnDownload || Engine.GameOnDownload ? DownloadServer.AccountEvery : AccountEvery))
                        RefreshAccount();
                    // A MinValue `_policyAt` means no fetch yet, so the policy is read once after
                    // sign-in. Later fetches happen only while the tunnel is up.
                    if (_policyAt == DateTime.MinValue || (Engine.State.Up && DateTime.UtcNow - _policyAt >= PolicyEvery))
                        RefreshPolicy();
                    if (DateTime.UtcNow - _gamesAt >= GamesEvery) RefreshGames();
                    if (DateTime.UtcNow - _videosAt >= VideosEvery) RefreshVideos();
                    if (DateTime.UtcNow - _inboxAt >= Inbox.Every) RefreshInbox();
                }
            }
            catch (Exception ex) { Log.Write("سایت: " + ex.Message); }
            // Any exception is logged and the loop keeps going after the 2-second pause.
            Thread.Sleep(2000);
        }
    }

    /// <summary>
    /// تحولاتی که فقط روی داده (نه فرم) باید اعمال شوند. پیش از ساخت
    /// پنجره اجرا می‌شود.
    /// </summary>
    private void StartVersion(bool olderData)
    {
        // The saved policy, or the default, is in effect until RefreshPolicy gets one from the
        // site.
        _policy = Prefs.AutoPolicy ?? AutoPolicy.Default;
        Engine.GameExes = TelroVia.Core.Games.WindowsExes(Prefs.Games);
        Engine.GameNamespaces = TelroVia.Core.Games.NrptNamespaces(Prefs.Games);
        Engine.PathPref = Prefs.PathPref;
        Bg(DnsOnlyRecover);
        bool migrated = false;
        // Happens once per install: AutoDefaultDone stops the switch to auto from overriding later
        // manual choices.
        if (!Prefs.AutoDefaultDone)
        {
            // یک‌بار، برای همه: سرورها روی «خودکار» می‌روند. هر
            // انتخابِ از اینجا به بعد کاربر برای خودش می‌کند، نه برنامه.
            var (server, auto) = AutoMode.Migrate(Prefs.ActiveServer, false);
            Prefs.ActiveServer = server;
            Prefs.AutoDefaultDone = true;
            migrated = true;
            if (auto) Log.Write("سرور روی «خودکار» گذاشته شد (پیش‌فرض همه از این نسخه؛ انتخاب دستی از این به بعد می‌ماند)");
        }
        // MigrateSaved returns the same value when nothing needs to change, so a difference means
        // the saved choice was rewritten.
        string moved = DownloadServer.MigrateSaved(Prefs.ActiveServer);
        if (moved != Prefs.ActiveServer)
        {
            Prefs.ActiveServer = moved;
            migrated = true;
            Log.Write("انتخاب دستی دانلود سریع برداشته شد؛ سرور روی «خودکار» است");
        }
        // Saved "direct" mode is rewritten to "awg", so Direct becomes false for these prefs from
        // now on.
        if (Prefs.Mode == "direct")
        {
            Prefs.Mode = "awg";
            migrated = true;
            Log.Write("«بدون سرور» دیگر در برنامه نیست؛ اتصال از این به بعد با «حالت اتصال» انجام می‌شود");
        }
        _whatsNewDue = WhatsNew.ShouldShow(Prefs.WhatsNewShown, Paths.Version, olderData);
        // When the notes are not due but the recorded version is old, the current version is
        // recorded so it is not evaluated again.
        if (!_whatsNewDue && Prefs.WhatsNewShown != Paths.Version)
        {
            Prefs.WhatsNewShown = Paths.Version;
            migrated = true;
        }
        // All migrations share one Save, which runs only if at least one of them changed prefs.
        if (migrated) Prefs.Save();
    }

    /// <summary>نمایش «چه چیزی تازه است» از زمان آماده شدن پنجره.</summary>
    public bool WhatsNewDue => _whatsNewDue;

    /// <summary>
    /// Clears the flag for this run and records the version so the notes are not shown again.
    /// </summary>
    public void WhatsNewShown()
    {
        _whatsNewDue = false;
        Prefs.WhatsNewShown = Paths.Version;
        Prefs.Save();
    }

    private bool? OpenNatNow()
    {
        // Caches the firewall state for 30 seconds. For example, calls at 0 s and 10 s query once,
        // and a call at 31 s queries again.
        if (DateTime.UtcNow - _openNatAt < TimeSpan.FromSeconds(30)) return _openNat;
        _openNatAt = DateTime.UtcNow;
        // A null from Allowed means the state is unknown, so the last known value is kept.
        _openNat = OpenNat.Allowed() ?? _openNat;
        return _openNat;
    }

    /// <summary>آیا وقتش رسیده که از کاربر بپرسیم؟</summary>
    public bool OpenNatDue => OpenNat.ShouldAsk(Prefs.OpenNatAsked, _openNat, Admin);

    public void OpenNatAsked()
    {
        Prefs.OpenNatAsked = true;
        Prefs.Save();
    }

    public bool SetOpenNat(bool allow)
    {
        // Changing the firewall rule needs administrator rights. Without them the user gets a
        // warning toast and false is returned.
        if (!Admin) { Toast(L.T("برای این کار برنامه باید با دسترسی Administrator اجرا شود"), "warn"); return false; }
        bool ok = OpenNat.Set(allow);
        // Resetting the timestamp forces the next OpenNatNow to query the system again.
        _openNatAt = DateTime.MinValue;
        // After a failed change, the previous known state is kept instead of the requested one.
        _openNat = ok ? allow : _openNat;
        Log.Write(ok ? allow ? "اجازه‌ی فایروال برای تونل داده شد (NAT باز)" : "اجازه‌ی فایروال برای تونل پس گرفته شد"
                     : allow ? L.T("اجازه‌ی فایروال داده نشد: ویندوز قاعده را نساخت") : L.T("اجازه‌ی فایروال پس گرفته نشد"));
        Toast(ok ? allow ? L.T("اجازه‌ی فایروال داده شد") : L.T("اجازه‌ی فایروال پس گرفته شد")
                 : L.T("ویندوز این تغییر را انجام نداد؛ دوباره امتحان کن"), ok ? "ok" : "warn");
        return ok;
    }

    /// <summary>
    /// آیا پیشنهاد به‌روزرسانی باید نمایش داده شود؟ هر نسخه یک بار، و فقط وقتی
    /// از نسخه اجرایی جدیدتر باشد. چیزی دانلود نمی‌شود.
    /// </summary>
    public bool UpdateDue(LatestInfo latest) =>
        UpdateOffer.ShouldOffer(latest, Paths.Version, Prefs.UpdateOffered);

    /// <summary>کاربر پیشنهاد را دید: نسخه دیگر پرسیده نمی‌شود.</summary>
    public void UpdateOffered(string version)
    {
        // Saves the offered version, which UpdateOffer.ShouldOffer reads so the same version is
        // not offered again.
        Prefs.UpdateOffered = version;
        Prefs.Save();
    }

    /// <summary>صفحهٔ دریافت نسخه جدید را در مرورگر باز می‌کند؛ نصب نمی‌دهد.</summary>
    public void OpenUpdate(LatestInfo up) =>
        OpenUrl(up.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? up.Url : SiteUrl(up.Url));

    private void CheckLatest()
    {
        // The timestamp is set before the request, so a failing or throwing call still waits a
        // full LatestEvery before retrying.
        _latestAt = DateTime.UtcNow;
        try
        {
            LatestInfo? info = Api.Latest().GetAwaiter().GetResult();
            if (info == null) return;
            // Only a strictly newer version is kept. Otherwise `_update` is cleared on the next
            // line.
            LatestInfo? upd = ClientApi.Newer(info.Version, Paths.Version) ? info : null;
            // Logs only when the offered version changes, so repeated checks for the same release
            // log once.
            if (upd != null && upd.Version != _update?.Version) Log.Write("نسخه‌ی جدید eBooster آماده است: " + upd.Version);
            _update = upd;
        }
        catch (Exception) { }
    }

    /// <summary>حالت خودکار سایت را می‌خواند.</summary>
    private void RefreshPolicy()
    {
        string token;
        // The token is copied under the lock and the network call runs outside it, so other
        // threads are not held up.
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        _policyAt = DateTime.UtcNow;
        AutoPolicy policy;
        AutoPolicy? fresh;
        // A 404 means the site has no policy: the default applies and the saved one is cleared.
        // Any other API error leaves both the saved and the live policy unchanged.
        try { policy = fresh = Api.Auto(token).GetAwaiter().GetResult(); }
        catch (ApiException ex) when (ex.Status == 404) { policy = AutoPolicy.Default; fresh = null; }
        catch (ApiException) { return; }
        // Saves only on a real change: the saved policy is cleared when the site returned none, or
        // replaced when it is missing or differs from the fresh one.
        if (fresh == null ? Prefs.AutoPolicy != null : Prefs.AutoPolicy == null || !fresh.Same(Prefs.AutoPolicy))
        {
            Prefs.AutoPolicy = fresh;
            Prefs.Save();
        }
        // Logs only when the policy in use actually changes.
        if (!policy.Same(_policy))
            Log.Write("حالت خودکار: دانلود سریع " + (policy.DownloadEnabled ? "روشن" : "خاموش")
                      + "، مسیرهای بازی: " + string.Join("، ", policy.KnownKinds()));
        _policy = policy;
    }

    /// <summary>بازی‌های شناخته‌شده از آخرین همگام‌سازی.</summary>
    public IReadOnlyList<GameInfo> Games
    {
        // A null or empty saved list falls back to the built-in defaults.
        get { var g = Prefs.Games; return g is { Count: > 0 } ? g : TelroVia.Core.Games.Default; }
    }

    /// <summary>پیکربندی بازی‌ها را می‌خواند.</summary>
    public void RefreshGames()
    {
        string token;
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        _gamesAt = DateTime.UtcNow;
        List<GameInfo>? server;
        // A 404 becomes a null list, which is saved, so Games falls back to the defaults. A 401
        // hands off to TokenRejected, and any other API error keeps the old configuration.
        try { server = Api.Games(token).GetAwaiter().GetResult(); }
        catch (ApiException ex) when (ex.Status == 404) { server = null; }
        catch (ApiException ex) when (ex.Status == 401) { TokenRejected(); return; }
        catch (ApiException) { return; }
        // The old process names and namespaces are captured before prefs and Engine are
        // overwritten, so the change can be detected.
        var old = TelroVia.Core.Games.WindowsExes(Prefs.Games);
        Prefs.Games = server;
        Prefs.Save();
        var now = TelroVia.Core.Games.WindowsExes(server);
        var oldNrpt = Engine.GameNamespaces;
        Engine.GameExes = now;
        Engine.GameNamespaces = TelroVia.Core.Games.NrptNamespaces(server);
        // Process names are compared case-insensitively and namespaces with the default comparer.
        // If the tunnel is up, the log notes that the change applies from the next connection.
        if (!old.SequenceEqual(now, StringComparer.OrdinalIgnoreCase)
            || !oldNrpt.SequenceEqual(Engine.GameNamespaces))
            Log.Write($"{TelroVia.Core.Games.Supported(server)} ({string.Join("، ", now)}؛ {Engine.GameNamespaces.Count} نام دامنه از DNS سرور)" + (Engine.State.Up ? "؛ از اتصال بعدی" : ""));
    }

    // ---------------------------------------------------------------
    // انتخاب خودکار سرور
    // ---------------------------------------------------------------

    /// <summary>آیا تونل باز، همان نشست خودکاری است که انتخاب را روی پا زده.</summary>
    private bool AutoSessionNow()
    {
        var st = Engine.State;
        // True only when the tunnel is up, its Since stamp matches the one stored by NewSession,
        // and the choice is still "auto". Interlocked is used because other threads write the
        // stamp.
        return st is { Up: true } && st.Since == Interlocked.Read(ref _autoSince)
            && Prefs.ActiveServer == "auto";
    }

    private void NewSession(bool auto) =>
        Interlocked.Exchange(ref _autoSince, auto ? Engine.State.Since : -1);


    /// <summary>تونل دانلود سریع که به همان مرکز وصل است، یا <c>null</c>.</summary>
    private GateConfig? DownloadGate(string gameHost)
    {
        // Returns the download gate that DownloadServer.Prefer matches to the given game host, or
        // null when none matches.
        var g = DownloadServer.Prefer(_gates, gameHost);
        return g == null ? null : GateFor(g.ChoiceId);
    }

    /// <summary>همان جدول <see cref="AutoMode.Pick"/> که اتصال خودکار هم استفاده می‌کند.</summary>
    private ServerChoice? Effective(ServerChoice? c)
    {
        // Null and manual choices pass through unchanged; only the auto choice is resolved through
        // the pick table.
        if (c == null || !c.Auto) return c;
        return AutoMode.Pick(AllChoices(), Account, _policy).Choice;
    }

    /// <summary>تصمیم خودکار.</summary>
    private AutoDecision AutoDecide()
    {
        // Fetches servers and account on first use, so the first decision is not made from empty
        // lists.
        if (_serversAt == DateTime.MinValue) RefreshServers();
        if (_accountAt == DateTime.MinValue) RefreshAccount();
        PingUnmeasuredServers();
        var d = AutoMode.Pick(AllChoices(), Account, _policy);
        // A decision that would connect somewhere is re-made when the account data is more than 15
        // seconds old.
        if (d.Target != AutoTarget.None
            && DateTime.UtcNow - _accountAt > TimeSpan.FromSeconds(15))
        {
            RefreshAccount();
            d = AutoMode.Pick(AllChoices(), Account, _policy);
        }
        if (d.Target == AutoTarget.LocationLocked
            && DateTime.UtcNow - _serversAt > TimeSpan.FromSeconds(15))
        {
            // قفل روی حساب است ولی فهرست مرکز هنوز نیامده؛ پیش از تصمیم بیاور
            RefreshServers();
            d = AutoMode.Pick(AllChoices(), Account, _policy);
        }
        return d;
    }

    /// <summary>تصمیم دوره‌ای انتخاب خودکار سرور.</summary>
    private void AutoLoop()
    {
        // Sleeps first, so the first tick runs 5 seconds after start. Exceptions are logged and
        // the loop continues.
        while (!_closing)
        {
            Thread.Sleep(5000);
            try { AutoTick(); }
            catch (Exception ex) { Log.Write("حالت خودکار: " + ex.Message); }
        }
    }

    private static bool SiteGameSession(Session st) =>
        st.Mode == "awg" && st.ServerId != "imported"
        || st.Mode == "gate" && GateInfo.IsSiteChoice(st.ServerId) && !GateInfo.IsDownloadChoice(st.ServerId);

    /// <summary>انتخابی که در دسترس خود کاربر است و برای بازی است، نه برای دانلود.</summary>
    private static bool SiteGameChoice(ServerChoice c) =>
        !c.Download && !c.Imported && !c.Auto && !GateInfo.IsOwnerChoice(c.Id);

    /// <summary>
    /// تونل دانلود سریع را همراه اتصال نگه می‌دارد و حالت Steam را به آن می‌دهد.
    /// انتخاب اصلی همچنان روی سرور بازیست و بازی‌ها همیشه به همان مسیر
    /// می‌روند؛ فقط ترافیکی که سنجیده بازی نیست به تونل می‌رود.
    /// </summary>
    private void AutoTick()
    {
        var st = Engine.State;
        // Does nothing while the tunnel is down, the engine is busy, or the mode is direct.
        if (!st.Up || Engine.Busy != null || st.Mode == "direct") return;

        // A new tunnel session resets both route state machines and the traffic meter, so state
        // from the last session does not carry over.
        if (st.Since != _routeSession)
        {
            _routeSession = st.Since;
            _steamRoute.Reset();
            _gameRoute.Reset();
            _meter.Reset();
        }

        // A download gate is looked for only in site game sessions, and it is matched to the
        // current game server's IP.
        GateConfig? gate = SiteGameSession(st) ? DownloadGate(st.ServerIp) : null;
        bool auto = gate != null && AutoMode.SteamWanted(_policy, Account, true);
        GateConfig? via = Engine.SteamVia;
        DateTime now = DateTime.UtcNow;

        // Swapping to a different gate reconnects the launcher. It is allowed only when no match
        // is live, no game process is running, and ReloadEvery has passed since the last swap.
        // After a swap the tick returns, and the next tick evaluates the new gate.
        if (auto && !gate!.SameAs(via))
        {
            if (!Recorder.Live.Active && now - _reloadAt >= ReloadEvery
                && !WinNet.PidsByName(Engine.GameExes).Any())
            {
                _reloadAt = now;
                bool added = Engine.ReloadSteamRoute(gate);
                _steamRoute.Reset();
                _gameRoute.Reset();
                _meter.Reset();
                Log.Write(added
                    ? "دانلود سریع به اتصال اضافه شد (Steam یک لحظه دوباره وصل می‌شود)"
                    : "اضافه کردن دانلود سریع ناموفق بود");
                return;
            }
            // بازی باز است یا مسابقه جریان دارد؛ همان جدول بعدا خودش انجام می‌دهد
            if (via == null) return;
        }

        // Moving the launcher route is wanted only when the policy allows it and a gate is
        // actually attached.
        bool steamWant = auto && via != null;
        SteamTick(steamWant, via, st, now);
        GameTick(steamWant, st, now);
        // Every VerifyEvery, the engine's actual routes are checked against the recorded flags,
        // and any that drifted are applied again.
        if (via != null && now - _verifyAt >= VerifyEvery)
        {
            _verifyAt = now;
            if (Engine.SteamRouteNow() is { } onGate && onGate != Engine.SteamOnDownload)
                Engine.SetSteamRoute(Engine.SteamOnDownload);
            if (Engine.GameRouteNow() is { } gameOnGate && gameOnGate != Engine.GameOnDownload)
                Engine.SetGameRoute(Engine.GameOnDownload);
        }
    }

    private void SteamTick(bool want, GateConfig? via, Session st, DateTime now)
    {
        bool onGate = Engine.SteamOnDownload;
        bool live = Recorder.Live.Active;
        (bool probe, bool? decision) = _steamRoute.Decide(want, onGate, live, now);

        if (probe)
        {
            bool? before = _steamRoute.LastOk;
            // Probes the download path with a 6000 limit. The result feeds the state machine
            // before it decides again.
            bool ok = Engine.ProbeDownload(6000).HasValue;
            _steamRoute.Probed(ok, DateTime.UtcNow);

            // Logs only on a change: a failure when the last result was not already a failure, and
            // a recovery only after a failure.
            if (!ok && before != false) Log.Write("دانلود سریع از مسیر Steam جواب نداد");
            else if (ok && before == false) Log.Write("دانلود سریع دوباره جواب داد");

            decision = _steamRoute.Decide(want, onGate, live, DateTime.UtcNow).Item2;
        }

        // With no decision, or when the engine refuses the change, nothing is logged.
        if (decision is not { } target || !Engine.SetSteamRoute(target)) return;

        // Resetting the verify timer keeps the periodic check from reapplying the route right
        // after this change.
        _verifyAt = DateTime.UtcNow;
        if (target)
        {
            Log.Write($"دانلودهای Steam از راه دانلود سریع ({via!.ProtocolName} {via.Host}:{via.Port})؛ بازی از سرور بازی");
            // The toast is shown once per tunnel session, keyed by its Since stamp.
            if (_toastedSession != st.Since)
            {
                _toastedSession = st.Since;
                Toast(AutoMode.SteamToastFor(Account), "ok");
            }
        }
        else
        {
            Log.Write("Steam دوباره همراه بازی از سرور بازی می‌رود" + (want ? " (دانلود سریع جواب نمی‌دهد)" : ""));
        }
    }

    private void GameTick(bool want, Session st, DateTime now)
    {
        bool onGate = Engine.GameOnDownload;
        // When the route is neither wanted nor active, the meter is reset so old samples do not
        // affect a later decision.
        if (!want && !onGate)
        {
            _meter.Reset();
            return;
        }
        (double kbps, double mbps) = _meter.Sample(Engine.Connections(), Engine.GameExes, now);
        bool live = Recorder.Live.Active;
        bool? decision = _gameRoute.Decide(want, onGate, live, kbps, mbps, _policy, now);
        // Before moving game downloads, the gate is probed. If it does not answer, the miss is
        // recorded and the route stays on the game server.
        if (decision is true && Engine.ProbeDownload(6000) == null)
        {
            _gameRoute.Missed(DateTime.UtcNow);
            Log.Write($"دانلود سنگین بازی ({kbps:0} kbps) دیده شد ولی دانلود سریع جواب نداد؛ از همان مسیر بازی می‌ماند");
            return;
        }
        if (decision is not { } apply || !Engine.SetGameRoute(apply)) return;

        _verifyAt = DateTime.UtcNow;
        if (apply)
        {
            Log.Write($"دانلود سنگین بازی ({kbps:0} kbps)؛ دانلودهای وب بازی از راه دانلود سریع (بقیه‌ی بازی از سرور بازی)");
            if (_gameToastedSession != st.Since)
            {
                _gameToastedSession = st.Since;
                Toast(AutoMode.GameToast, "ok");
            }
        }
        else
        {
            // The reason in the log depends on why the route ended. If moving is still wanted, it
            // notes that the game started when a match is live or mbps is at least 64. If moving
            // is no longer wanted, it notes that download access ended.
            Log.Write("دانلود بازی تمام شد" + (want ? Recorder.Live.Active || mbps >= 64 ? " (بازی شروع شد)" : "" : " (دسترسی دانلود تمام شد)") + "؛ همه‌ی بازی دوباره از سرور بازی");
        }
    }

    private void SiteIpLoop()
    {
        while (!_closing)
        {
            bool ok = false;
            try
            {
                // Resolves the site host through the current uplink, or the fallback uplink when
                // there is none, with a 4000 limit.
                var ip = GateNet.ResolveIPv4(new Uri(Api.BaseUrl).Host, Engine.Uplink ?? WinNet.FallbackUplink(), 4000);
                if (ip != null) { Recorder.SiteIp = ip; ok = true; }
            }
            catch (Exception ex) when (ex is SocketException or ArgumentException or UriFormatException) { }
            // Retries after an hour on success and after 5 minutes on failure.
            Thread.Sleep(ok ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5));
        }
    }

    // ---------------------------------------------------------------
    // پاکسازی و پنجره
    // ---------------------------------------------------------------

    public void Shutdown()
    {
        // Calling this again does nothing. Setting `_closing` stops every loop after its current
        // sleep.
        if (_closing) return;
        _closing = true;
        CancelAutoFind();
        _problems.Stop();
        _matchReports.Stop();
        _searches.Stop();
        DnsOnlyShutdown();
        RestorePhoneNet();
        Usage.Save();
        // Hotspot, cable and engine teardown runs only with administrator rights. Each try block
        // is separate, so one failure does not skip the Wi-Fi and QoS restores.
        try { if (Admin) { Hotspot.StopNow(); Cable.StopNow(); Engine.Shutdown(); } } catch (Exception) { }
        try { Tweaks.RestoreWifi(); } catch (Exception) { }
        try { Tweaks.RestoreWifiPower(); Tweaks.ClearQos(); } catch (Exception) { }
    }

    /// <summary>
    /// Toasts are queued here rather than shown directly.
    /// </summary>
    private void Toast(string msg, string kind = "info") => _toasts.Enqueue(new Toast(msg, kind));

    // ---------------------------------------------------------------
    // کمکی‌ها
    // ---------------------------------------------------------------

    public bool Direct => Prefs.Mode == "direct";
    public bool AutoChosen => Prefs.ActiveServer == "auto";

    /// <summary>
    /// Background threads do not keep the process alive after the last foreground thread ends.
    /// </summary>
    private static void Bg(Action fn) =>
        new Thread(() => fn()) { IsBackground = true }.Start();

    /// <summary>
    /// Both reads take `_acctLock` because `_acct` is replaced from other threads.
    /// </summary>
    public bool SignedIn { get { lock (_acctLock) return _acct != null; } }
    public AccountInfo? Account { get { lock (_acctLock) return _acct?.Info; } }
}
