/*
 * Handles the account side of the app: sign-in, sign-up, password reset, payments, device
 * management, sign-out and the refresh of account, server and gate lists. A successful sign-in or
 * registration goes through Adopt, which makes a fresh key pair, installs the account under
 * _acctLock, persists it and loads the server list. RefreshAccount, RefreshServers and
 * RefreshGates block on their API calls. A 401 from any of them leads to TokenRejected, which
 * wipes the local account. RefreshAccount also drops the connection when the game package lapses,
 * but waits while Recorder.Live reports a match in progress.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class AppService
{
    /// <summary>
    /// Validation errors come back as a result, not an exception. An empty identifier is checked
    /// after trimming, so input of only spaces is refused. The password is not trimmed.
    /// </summary>
    public async Task<SignInResult> Login(string identifier, string password, string? replaceDeviceId = null)
    {
        identifier = identifier.Trim();
        if (identifier.Length == 0) return new SignInResult(L.T("شماره موبایل، ایمیل یا نام کاربری‌ات را بنویس"), null);
        if (password.Length == 0) return new SignInResult(L.T("رمز عبور را بنویس"), null);
        try
        {
            // A non-null replaceDeviceId is sent along, so the site signs out that device to make
            // room for this one. The caller gets that id from the device list returned on a
            // device_limit failure.
            var (token, info) = await Api.Login(identifier, password, Prefs.InstallId, DeviceName(), replaceDeviceId).ConfigureAwait(false);
            if (replaceDeviceId != null) Log.Write("یک دستگاه دیگر از حساب خارج شد تا این کامپیوتر وارد شود");
            Adopt(token, info, identifier);
            return new SignInResult(null, null);
        }
        catch (ApiException ex)
        {
            Log.Write($"ورود ناموفق: {ex.Code}");
            var block = AccountBlock.From(ex);
            if (block != null) BlockedAtSignIn(block);
            // Only a device_limit error with a body is parsed into devices. A parsed list with no
            // entries becomes null, so a non-null list always has something the user can pick to
            // replace.
            DeviceList? devices = ex.Code == "device_limit" && ex.Body is { } body ? DeviceList.Parse(body) : null;
            return new SignInResult(ex.Message, devices is { Devices.Count: > 0 } found ? found : null);
        }
    }

    /// <summary>
    /// Shared by Login and RegisterVerify. Block and photo state are cleared before the new account
    /// is installed under the lock and saved. RefreshServers then blocks the caller until the
    /// server list arrives.
    /// </summary>
    private void Adopt(string token, AccountInfo info, string identifier)
    {
        Prefs.Save();
        // Each sign-in gets its own new key pair, stored with the account. A previous account's
        // keys are never reused.
        var (priv, pub) = Keys.NewKeyPair();
        var acct = new AccountData { Token = token, Identifier = identifier, PrivateKey = priv, PublicKey = pub, Info = info };
        ClearBlock();
        ClearPhoto();
        lock (_acctLock) _acct = acct;
        AccountStore.Save(acct);
        SyncPhoto(token, info);
        // _accountAt is stamped with the current time because the sign-in response already carries
        // fresh AccountInfo. Announcements and policy are set to MinValue, so any age check on
        // them treats them as stale.
        _accountAt = DateTime.UtcNow;
        _announcementsAt = DateTime.MinValue;
        _policyAt = DateTime.MinValue;
        Log.Write($"وارد حساب شدی: {info.FullName} ({identifier})");
        RefreshServers();
    }

    // ===== سایت این برنامه: ثبت‌نام، رمز، پرداخت، دستگاه‌ها =====

    private static async Task<(T?, ApiException?)> Call<T>(Func<Task<T>> call)
    {
        // Only ApiException is turned into the error half of the tuple. Any other exception still
        // propagates to the caller.
        try { return (await call().ConfigureAwait(false), null); }
        catch (ApiException ex) { return (default, ex); }
    }

    public Task<(CaptchaInfo?, ApiException?)> Captcha() => Call(() => Api.Captcha());

    public Task<(RegisterStarted?, ApiException?)> RegisterStart(SignUpForm form, string captchaId, string captcha)
        => Call(() => Api.RegisterStart(form, captchaId, captcha));

    public Task<(int, ApiException?)> RegisterResend(string pendingId) => Call(() => Api.RegisterResend(pendingId));

    /// <summary>کد پیامک را می‌فرستد و با جواب سایت ورود را یکسره می‌کند.</summary>
    public async Task<ApiException?> RegisterVerify(string pendingId, string code, string phone)
    {
        try
        {
            // The phone number is stored as the account identifier, the same field Login fills
            // with whatever the user typed.
            var (token, info) = await Api.RegisterVerify(pendingId, code, Prefs.InstallId, DeviceName()).ConfigureAwait(false);
            Log.Write("حساب تازه ساخته شد");
            Adopt(token, info, phone);
            return null;
        }
        catch (ApiException ex)
        {
            Log.Write($"ثبت‌نام ناموفق: {ex.Code}");
            return ex;
        }
    }

    public Task<(ForgotSent?, ApiException?)> ForgotPassword(string identifier, string captchaId, string captcha)
        => Call(() => Api.ForgotPassword(identifier, captchaId, captcha));

    public async Task<ApiException?> ResetPassword(string identifier, string code, string password)
    {
        // ResetPassword returns no value, so the lambda returns a dummy true to fit Call<T>. Only
        // the exception half is used.
        var (_, ex) = await Call(async () => { await Api.ResetPassword(identifier, code, password).ConfigureAwait(false); return true; }).ConfigureAwait(false);
        Log.Write(ex == null ? "رمز حساب عوض شد" : $"تغییر رمز ناموفق: {ex.Code}");
        return ex;
    }

    /// <summary>هزینه‌ی یک پلن، با کد تخفیف اگر داده شود.</summary>
    public Task<(PayQuote?, ApiException?)> PayQuote(string planId, string? code = null)
        => WithToken(t => Api.PayQuote(t, planId, default, code));

    /// <summary>پرداخت را می‌سازد و نسخه‌ی قوانینی را که کاربر پذیرفته هم می‌فرستد.</summary>
    public async Task<(PayStarted?, ApiException?)> PayStart(string planId, int? termsVersion = null, string? code = null)
    {
        var (started, ex) = await WithToken(t => Api.PayStart(t, planId, termsVersion, default, code)).ConfigureAwait(false);
        // The log records the accepted version. For example, termsVersion 3 logs that version 3
        // was accepted, and null logs that the terms text was never opened in the app.
        var accepted = termsVersion is int v ? $" (قوانین نسخه‌ی {v} پذیرفته شد)" : " (متن قوانین در برنامه باز نشده بود)";
        Log.Write(ex == null ? $"پرداخت آغاز شد؛ صفحه‌ی درگاه در مرورگر{accepted}" : $"شروع پرداخت ناموفق: {ex.Code}");
        return (started, ex);
    }

    /// <summary>The Terms text and version, fetched when a payment is about to start so the
    ///   acceptance binds to the text the user is shown. Returns null when the site did not
    ///   give them: the invoice then links to the site's terms page.</summary>
    public async Task<TermsInfo?> Terms()
    {
        // The terms fetch is given at most ten seconds, so a slow site cannot hold up starting a
        // payment indefinitely.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var terms = await Api.Terms(cts.Token).ConfigureAwait(false);
        if (terms == null) Log.Write("متن قوانین از سایت گرفته نشد؛ پیش‌فاکتور لینک صفحه‌ی قوانین سایت را نشان می‌دهد");
        return terms;
    }

    /// <summary>وضعیت پرداختی که با این دستگاه آغاز شده.</summary>
    public Task<(PaymentInfo?, ApiException?)> Payment(string paymentId)
        => WithToken(t => Api.Payment(t, paymentId));

    /// <summary>دستگاه‌هایی که حساب روی آن‌ها وارد شده است.</summary>
    public Task<(DeviceList?, ApiException?)> Devices() => WithToken(t => Api.Devices(t));

    /// <summary>یک دستگاه دیگر را از حساب خارج می‌کند.</summary>
    public async Task<ApiException?> RemoveDevice(string id)
    {
        // Same dummy-true wrapping as ResetPassword, since removing a device returns nothing.
        var (_, ex) = await WithToken(async t => { await Api.RemoveDevice(t, id).ConfigureAwait(false); return true; }).ConfigureAwait(false);
        Log.Write(ex == null ? "یک دستگاه دیگر از حساب خارج شد" : $"خروج دستگاه دیگر ناموفق: {ex.Code}");
        return ex;
    }

    public async Task Logout()
    {
        AccountData? old;
        // The account is swapped out under the lock first, so any refresh running concurrently
        // sees null and stops. If no one was signed in, only the block state is cleared.
        lock (_acctLock) { old = _acct; _acct = null; }
        ClearBlock();
        if (old == null) return;
        var s = Engine.State;
        // Only a connection that depends on the account is torn down. That means awg mode on a
        // site server (not "imported") or gate mode on a site gate. Imported configs and owner
        // gates stay connected.
        if (s.Up && ((s.Mode == "awg" && s.ServerId != "imported") ||
                     (s.Mode == "gate" && GateInfo.IsSiteChoice(s.ServerId))))
            await Task.Run(Disconnect).ConfigureAwait(false);
        AccountStore.Delete();
        ClearPhoto();
        _pings.Clear();
        _gates = [];
        _problems.Queue.Clear();
        _searches.Queue.Clear();
        InboxSignedOut();
        // "imported", owner-gate choices and "auto" survive sign-out because they do not depend on
        // the account. Any other saved server is cleared.
        if (Prefs.ActiveServer is { } a && a != "imported" && !GateInfo.IsOwnerChoice(a) && a != "auto")
        { Prefs.ActiveServer = null; Prefs.Save(); }
        // The site is told last, after local state is already gone. A failure here is only logged,
        // and the local sign-out still stands.
        try { await Api.Logout(old.Token).ConfigureAwait(false); }
        catch (ApiException ex)
        {
            Log.Write($"خروج روی سایت ثبت نشد ({ex.Code}); این دستگاه را می‌توانی از داشبورد سایت هم حذف کنی");
        }
        Log.Write("از حساب خارج شدی");
    }

    private static string DeviceName()
    {
        var n = Environment.MachineName;
        // A blank machine name becomes "Windows PC". A longer name is cut to its first 60
        // characters, so a 75-character name keeps characters 0 to 59.
        return string.IsNullOrWhiteSpace(n) ? "Windows PC" : n.Length <= 60 ? n : n[..60];
    }

    /// <summary>سایت توکن این دستگاه را دیگر نمی‌پذیرد: حساب این‌جا پاک می‌شود و به کاربر
    /// گفته می‌شود که دوباره وارد شود.</summary>
    private void TokenRejected()
    {
        // Unlike Logout, this makes no site call, does not disconnect, and leaves pings, the
        // problem and search queues and the saved server choice as they are.
        lock (_acctLock) _acct = null;
        ClearBlock();
        _gates = [];
        AccountStore.Delete();
        ClearPhoto();
        InboxSignedOut();
        Toast(L.T("این دستگاه از حسابت خارج شده؛ دوباره وارد شو"), "warn");
        Log.Write("توکن این دستگاه دیگر معتبر نیست (خروج از جای دیگر یا تغییر رمز)");
    }

    public void RefreshAccount()
    {
        string token;
        // The token is copied under the lock and the network call runs without it. _accountAt is
        // stamped before the call, so a failed read still counts as a read for timing.
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        _accountAt = DateTime.UtcNow;
        try
        {
            var info = Api.Account(token).GetAwaiter().GetResult();
            AccountInfo? old;
            lock (_acctLock)
            {
                // The account may have been signed out during the call. In that case the result is
                // dropped instead of being saved into a null account.
                if (_acct == null) return;
                old = _acct.Info;
                _acct.Info = info;
                AccountStore.Save(_acct);
            }
            // A change in plan tier, subscription state, traffic status or expiry resets
            // _serversAt to MinValue, so the server list counts as stale. The first read after
            // sign-in has old info and compares normally.
            if (old != null &&
                (old.Subscription.PlanTier != info.Subscription.PlanTier ||
                 old.Subscription.Active != info.Subscription.Active ||
                 old.Traffic.Status != info.Traffic.Status ||
                 old.Traffic.ExpiresAt != info.Traffic.ExpiresAt))
            {
                _serversAt = DateTime.MinValue; // فهرست سرور تازه بگیرد (پلن ارتقا یافت یا پاک شد)
            }
            SyncPhoto(token, info);
            HealthAfterAccount(token, info);
            var s = Engine.State;
            // The fast-download gate is judged by the Download status, not by traffic. Busy being
            // null keeps this from acting while the engine is in the middle of an operation.
            if (s.Up && Engine.Busy == null && s.Mode == "gate" && GateInfo.IsDownloadChoice(s.ServerId))
            {
                _matchGrace = false;
                if (info.Download is { Active: false } d) EndSession(s.Since, DownloadServer.Message(d), $"اتصال دانلود سریع قطع شد: {DownloadServer.Message(d)}");
            }
            else if (!info.Traffic.Active && s.Up && Engine.Busy == null &&
                     ((s.Mode == "awg" && s.ServerId != "imported") ||
                      (s.Mode == "gate" && GateInfo.IsSiteChoice(s.ServerId))))
            {
                // While a match is live, the connection is kept and _matchGrace is set. The log
                // line is written only on the first pass of the grace period.
                if (Recorder.Live.Active)
                {
                    if (!_matchGrace) Log.Write("بسته تمام شده ولی مسابقه در جریان است؛ اتصال تا پایان مسابقه می‌ماند");
                    _matchGrace = true;
                    // حساب را زودتر دوباره بخوان تا پس از پایان مسابقه اتصال قطع شود
                    _accountAt = DateTime.UtcNow - AccountEvery + MatchGraceCheck;
                    return;
                }
                // Reached when no match is running, including right after one ends during grace.
                // The user gets the status-specific message and the disconnect runs in the
                // background.
                _matchGrace = false;
                Toast(TrafficMessage(info.Traffic.Status), "warn");
                Log.Write($"اتصال قطع شد: {TrafficMessage(info.Traffic.Status)}");
                Bg(Disconnect);
            }
            else _matchGrace = false;
        }
        catch (ApiException ex) when (ex.Status == 401) { TokenRejected(); }
        catch (ApiException) { }
    }

    /// <summary>The fast-download server is connected right now.</summary>
    private bool OnDownloadServer
    {
        // Unlike the other state reads in this class, this one tolerates a null Engine.State.
        get { var s = Engine.State; return s != null && s.Up && s.Mode == "gate" && GateInfo.IsDownloadChoice(s.ServerId); }
    }

    /// <summary>Whether the account's package locks <paramref name="c"/>; an account read more than
    ///   15 seconds ago is refreshed once before saying yes.</summary>
    private bool LockedNow(ServerChoice c)
    {
        // An unlocked answer is trusted as is. Only a locked answer on an account read more than
        // 15 seconds ago triggers a blocking RefreshAccount, and then the lock is checked again on
        // the fresh data.
        if (!PackageLock.Locked(c, Account)) return false;
        if (DateTime.UtcNow - _accountAt > TimeSpan.FromSeconds(15)) RefreshAccount();
        return PackageLock.Locked(c, Account);
    }

    /// <summary>The account has no active game package; an account read more than 15 seconds ago
    ///   is refreshed once before saying so.</summary>
    private bool NoGamePackageNow()
    {
        // A missing account or missing traffic info counts as not lacking a package, so this
        // returns false.
        if (Account?.Traffic is not { Active: false }) return false;
        if (DateTime.UtcNow - _accountAt > TimeSpan.FromSeconds(15)) RefreshAccount();
        return Account?.Traffic is { Active: false };
    }

    private void AskSubscription(ServerChoice c) => AskSubscription(c.Name);

    /// <summary>اتصال بدون اشتراک بازی فعال انجام نشد: هشدار اشتراک آماده و درخواستش شمرده می‌شود.</summary>
    private void AskSubscription(string name)
    {
        Log.Write($"اتصال به {name} انجام نشد: اشتراک بازی فعالی نیست");
        // The alert is rebuilt from the account's package alert and _refusedAlert. The ask counter
        // rises by one for each refused connection.
        _subscriptionAlert = PackageAlert.ForPower(Account?.PackageAlert, _refusedAlert);
        Interlocked.Increment(ref _subscriptionAsks);
    }

    private void EndSession(long since, string toast, string log)
    {
        // Once per session: a second end for the same session does nothing.
        if (Interlocked.Exchange(ref _endedSession, since) == since) return;
        Toast(toast, "warn");
        Log.Write(log);
        Bg(Disconnect);
    }

    /// <summary>
    /// Any status other than exhausted, expired or none yields an empty string.
    /// </summary>
    public static string TrafficMessage(string status) => status switch
    {
        "exhausted" => L.T("حجم بسته‌ات تمام شد؛ برای ادامه‌ی بازی از بخش «اشتراک‌ها» اشتراکت را تمدید کن"),
        "expired" => L.T("مهلت بسته‌ات تمام شد؛ برای ادامه‌ی بازی از بخش «اشتراک‌ها» اشتراکت را تمدید کن"),
        "none" => L.T("هنوز اشتراکی نداری؛ از بخش «اشتراک‌ها» یک اشتراک انتخاب کن"),
        _ => "",
    };

    public void RefreshServers()
    {
        string token;
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        _serversAt = DateTime.UtcNow;
        try
        {
            var list = Api.Servers(token).GetAwaiter().GetResult();
            // The list is saved only if the account still exists after the unlocked network call.
            lock (_acctLock) { if (_acct == null) return; _acct.Servers = list; AccountStore.Save(_acct); }
            var chosen = Prefs.ActiveServer;
            // سروری که از فهرست رفته ولی عضو یک مکان است، جایش را به همان مکان می‌دهد
            if (chosen != null && list.All(s => s.Id != chosen))
                if (list.FirstOrDefault(s => s.IsLocation && s.Members.Contains(chosen)) is { } loc)
                { Prefs.ActiveServer = loc.Id; Prefs.Save(); }
            // Servers in locked locations lose their ping entries, so they show no ping.
            foreach (var gone in list.Where(s => !LocationLocks.Open(s))) _pings.TryRemove(gone.Id, out _);
            // فهرست گیت‌ها هم بازخوانی می‌شود؛ اگر نشد، گیت سایتی که انتخاب شده نگه داشته می‌شود
            if (RefreshGates() || !GateInfo.IsSiteChoice(Prefs.ActiveServer))
            {
                // انتخاب ذخیره‌شده دیگر در فهرست نیست: حساب عوض شده یا سرور حذف شده است
                var active = Prefs.ActiveServer;
                if (active == null || Choices().All(c => c.Id != active))
                {
                    if (list.Count > 0)
                    {
                        // The fallback is the first server that is open and not manual, otherwise
                        // "auto". An empty server list leaves the saved choice as it is.
                        Prefs.ActiveServer = list.FirstOrDefault(s => LocationLocks.Open(s) && !s.Manual)?.Id ?? "auto";
                        Prefs.Save();
                    }
                }
            }
            DropLockedChoice();
        }
        catch (ApiException ex) when (ex.Status == 401) { TokenRejected(); return; }
        catch (ApiException ex) { Log.Write($"فهرست سرورها گرفته نشد: {ex.Message}"); }
        // Pinging starts in the background even after a non-401 failure, using the last stored
        // list. A 401 returns earlier.
        Bg(PingServers);
    }

    /// <summary>Ping servers and gate addresses (background thread).</summary>
    public void PingServers()
    {
        List<ApiServer> servers;
        // Servers are copied out under the lock, so the slow pings run without holding it.
        lock (_acctLock) servers = _acct?.Servers.Where(LocationLocks.Open).ToList() ?? [];
        // Pings leave from the engine's uplink when it is up, otherwise from the Windows fallback.
        // src may be null.
        var src = (Engine.Uplink ?? WinNet.FallbackUplink())?.Src;
        // _pings is concurrent, so the parallel workers can write to it directly. Each server
        // stores its average.
        Parallel.ForEach(servers, s => _pings[s.Id] = WinNet.PingStats(s.Host, src: src).Avg);
        PingGates();
    }

    /// <summary>فقط سرورهای آنلاینی را می‌سنجد که هنوز پینگی برایشان نیست.</summary>
    private void PingUnmeasuredServers()
    {
        List<ApiServer> servers;
        // Only online, unlocked servers with no ping entry yet are measured. If there are none,
        // nothing starts.
        lock (_acctLock) servers = _acct?.Servers.Where(s => s.Online && LocationLocks.Open(s) && !_pings.ContainsKey(s.Id)).ToList() ?? [];
        if (servers.Count == 0) return;
        var src = (Engine.Uplink ?? WinNet.FallbackUplink())?.Src;
        Parallel.ForEach(servers, s => _pings[s.Id] = WinNet.PingStats(s.Host, src: src).Avg);
    }

    /// <summary>Ping the gates (background thread).</summary>
    public void PingGates()
    {
        // پینگ از مسیر موتور اگر بالا است، وگرنه از مسیر پایه‌ی ویندوز
        var via = Engine.Uplink ?? WinNet.FallbackUplink();
        // Only gate choices that GateFor can resolve are measured. Each stores the average of
        // three TCP connects to the gate's host and port.
        Parallel.ForEach(Choices().Where(c => c.Gate).Select(c => (c.Id, g: GateFor(c.Id)))
            .Where(x => x.g is not null).ToList(), g => _pings[g.Id] = GateNet.TcpPingAvg(g.g!.Host, g.g.Port, via, 3));
    }

    /// <summary>Gates as the site last listed them.</summary>
    public IReadOnlyList<GateInfo> SiteGates => _gates;

    /// <summary>Fetch the gate list from the site (background thread). Returns false when the
    /// fetch failed: a stale list keeps serving rather than everything vanishing at once.</summary>
    public bool RefreshGates()
    {
        // A 404 is treated as an empty gate list, which is still a successful refresh. A 401 or
        // any other error keeps the old _gates and returns false.
        string token;
        lock (_acctLock) { if (_acct == null) return false; token = _acct.Token; }
        IReadOnlyList<GateInfo> list;
        try { list = Api.Gates(token).GetAwaiter().GetResult(); }
        catch (ApiException ex) when (ex.Status == 404) { list = []; } // site predates the feature
        catch (ApiException ex) when (ex.Status == 401) { TokenRejected(); return false; }
        catch (ApiException ex) { Log.Write($"فهرست گیت‌ها گرفته نشد: {ex.Message}"); return false; }
        // The change is logged only when the id sequence differs. The same ids in a new order
        // count as a change.
        if (list.Count != _gates.Count || list.Zip(_gates).Any(p => p.First.Id != p.Second.Id))
            Log.Write(list.Count == 0 ? "گیتی در فهرست سایت نیست" :
                $"گیت‌های سایت: {string.Join("، ", list.Select(g => $"{(g.IsDownload ? DownloadServer.Name : g.Name)} ({g.ProtocolName()})"))}");
        _gates = list;
        // گیت سایتی که در حال استفاده است و دیگر در فهرست نیست نباید وصل بماند
        var s = Engine.State;
        // Disconnecting here needs all of these: the link is up on a site gate, that gate is no
        // longer listed, and the engine is idle.
        if (s.Up && s.Mode == "gate" && GateInfo.IsSiteChoice(s.ServerId)
                 && list.All(g => g.ChoiceId != s.ServerId) && Engine.Busy == null)
        {
            // گیت دانلود است: علت قطع از حساب خوانده می‌شود تا پیام درست باشد
            if (GateInfo.IsDownloadChoice(s.ServerId))
            {
                // The account is read first so the message can give the download's own status. If
                // that read already ended this same session, EndSession's once-per-session guard
                // turns the call below into a no-op.
                RefreshAccount();
                EndSession(s.Since, Account?.Download is { Active: false } d ? DownloadServer.Message(d) :
                    L.T("دانلود سریع فعلاً در دسترس نیست؛ اتصال قطع شد"), "دانلود سریع دیگر در فهرست سایت نیست؛ قطع اتصال");
            }
            else
            {
                Toast(L.T("این سرور دیگر در دسترس نیست؛ اتصال قطع شد"), "warn");
                Log.Write("گیت در حال استفاده دیگر در فهرست سایت نیست؛ قطع اتصال");
                Bg(Disconnect);
            }
        }
        return true;
    }

    /// <summary>How a site gate's traffic is routed: game traffic only.</summary>
    private string SiteGateRouting => "game";
    /// <summary>Build the gate's config from the site's provider info.</summary>
    public GateConfig? GateFor(string id) => GateInfo.IsSiteChoice(id) ? _gates.FirstOrDefault(g => g.ChoiceId == id) is { } g ? new GateConfig
    {
        Id = id, Name = g.IsDownload ? DownloadServer.Name : g.Name, Protocol = g.Protocol, Host = g.Host, Port = g.Port, Outbound = g.Outbound,
        Routing = SiteGateRouting, Download = g.IsDownload,
    } : null : null;
    public string? ImportedName => null;

    public List<ServerChoice> Choices()
        => DownloadServer.ForPicker(AllChoices());

    /// <summary>
    /// A signed-out state gives an empty list. Otherwise the order is: auto, site servers, ordinary
    /// gates, then the fast-download gate. Servers in locked locations carry a null ping.
    /// </summary>
    private List<ServerChoice> AllChoices()
    {
        var list = new List<ServerChoice>();
        lock (_acctLock)
        {
            if (_acct != null)
            {
                // گزینه‌ی خودکار
                list.Add(AutoMode.Choice());
                list.AddRange(_acct.Servers.Select(s => new ServerChoice(s.Id, s.Name, s.Location, s.Host, s.Online,
                    LocationLocks.Open(s) ? _pings.GetValueOrDefault(s.Id) : null, false, CountryCode: s.CountryCode)
                { Access = s.Access, Manual = s.Manual }));
                list.AddRange(_gates.Where(g => !g.IsDownload).Select(g => new ServerChoice(
                    g.ChoiceId, g.Name, "", g.Host, true, _pings.GetValueOrDefault(g.ChoiceId), false, CountryCode: g.CountryCode, Gate: true)));
                // گیت دانلود سریع جدا و با نام خودش می‌آید
                list.AddRange(_gates.Where(g => g.IsDownload).Select(g => new ServerChoice(
                    g.ChoiceId, DownloadServer.Name, "", g.Host, true, _pings.GetValueOrDefault(g.ChoiceId), false, CountryCode: g.CountryCode, Gate: true) { Download = true }));
                // گزینه‌هایی که بسته‌ی حساب قفلشان می‌کند علامت می‌خورند
                list = PackageLock.Mark(list, _acct.Info);
            }
        }
        return list;
    }

    /// <summary>Active choice with a fallback: the saved one if still listed, else the
    /// picker's default.</summary>
    public ServerChoice ActiveChoice()
    {
        // سرور دانلود سریع وقتی در جریان است هر انتخاب دیگری را کنار می‌زند
        if (DownloadPathChoice() is { } download) return download;
        // The list is built once and passed to both LocationLocks.Saved and DownloadServer.Pick,
        // so they work from the same snapshot.
        var choices = Choices();
        return DownloadServer.Pick(choices, LocationLocks.Saved(Prefs.ActiveServer, choices));
    }
}
