/*
 * Runs the tray's connect, disconnect and server-pick flow, and then the settings toggles, the
 * ping and speed test, and the cached loaders for announcements, plans, images and token-scoped
 * lists. Connect checks the block, network and sign-in state, resolves an automatic pick through
 * AutoDecide, and either hands gate choices to ConnectGate or resolves a plan and calls
 * Engine.Connect with the simulated winner first. Each engine call runs with Engine.Busy set and
 * cleared in a finally, and thrown exceptions become a failed ConnectResult so one block logs and
 * toasts both outcomes. SelectServer saves a pick and, when a tunnel is up, disconnects or
 * reconnects it in the background. The API loaders keep the last good result on failure: the
 * in-memory bulletin, plans.json for the catalog, and hashed files under the media cache for
 * images.
 */
using System.Text;
using System.Threading;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>Server picking/connecting/mode logic working on the tray's shared state.
/// One instance per tray app; the UI just calls these and renders the result.</summary>
public sealed partial class AppService
{
    /// <summary>
    /// chosen only takes effect when the active choice is automatic: it skips AutoDecide and is
    /// connected as the game target. Null means use the active choice, and it also cancels any
    /// running auto-find. skips counts how many locked locations automatic mode has already passed
    /// over. Recursion happens at skips 0 to 3, so the fifth attempt (skips 4) asks the user
    /// instead of trying again.
    /// </summary>
    private void Connect(ServerChoice? chosen, int skips = 0)
    {
        // Direct mode returns here, ahead of the block, network and sign-in checks below.
        if (Direct) { ConnectDirect(); return; }
        // A block with BlockAtLogin false stops the connect unless the active choice is an
        // imported config.
        if (Block != null && !BlockAtLogin)
        {
            // A blocked account may still use an imported config.
            var held = ActiveChoice();
            if (held == null || !held.Imported)
            {
                Log.Write("اتصال انجام نشد: حساب مسدود است");
                Toast(Block.Message, "error");
                return;
            }
        }
        if (chosen == null) CancelAutoFind(null, "info");
        // The network check comes after the block check, so a blocked account sees the block
        // message even when offline.
        if (!NetCheck.HasNetworkNow())
        {
            Log.Write("اتصال انجام نشد: اینترنت کامپیوتر وصل نیست");
            Toast(NetCheck.NoInternet, "error");
            return;
        }
        // The 'download' path: find the fastest download route before connecting.
        if (chosen == null && Prefs.PathPref == "download")
        {
            Engine.Busy = L.T("در حال پیدا کردن سریع‌ترین مسیر دانلود…");
            try { FindBestDownload(false, null); }
            finally { Engine.Busy = null; }
        }
        // ActiveChoice is read only after the download search, so whatever that search leaves
        // active is what gets connected.
        var sel = ActiveChoice();
        if (sel == null)
        {
            Toast(SignedIn ? L.T("سروری برای اتصال نیست؛ کمی بعد دوباره امتحان کن") : L.T("اول وارد حسابت شو (یا کانفیگ وارد کن)"), "warn");
            return;
        }
        // A manual pick is honoured as is; 'automatic' goes through AutoDecide.
        var auto = sel.Auto;
        GateConfig? p2pForce = null;
        if (auto)
        {
            Engine.Busy = L.T("در حال اتصال…");
            AutoDecision decision;
            // An explicit chosen value bypasses AutoDecide and is always treated as a plain game
            // target.
            try { decision = chosen != null ? new AutoDecision(AutoTarget.Game, chosen) : AutoDecide(); }
            finally { Engine.Busy = null; }
            if (decision.Choice == null)
            {
                Toast(L.T("سروری برای اتصال نیست؛ کمی بعد دوباره امتحان کن"), "warn");
                return;
            }
            // The Subscription and LocationLocked targets end by asking the user; only the Game
            // target falls through to connect.
            if (decision.Target == AutoTarget.Subscription)
            {
                AskSubscription(decision.Choice);
                return;
            }
            if (decision.Target == AutoTarget.LocationLocked)
            {
                AskLocationLock(decision.Choice);
                return;
            }
            sel = decision.Choice;
            Log.Write("خودکار: " + sel.Name);
        }
        // This check runs after automatic resolution, so a tier-locked location that AutoDecide
        // picked is also caught here.
        if (sel.TierLocked) { AskLocationLock(sel); return; }
        // Site game picks can send heavy downloads over the fast download gate;
        // the engine tests that path first.
        if (SiteGameChoice(sel))
        {
            var siteGate = DownloadGate(sel.Host);
            // p2pForce is set only when the pick is a site game, a download gate exists for its
            // host, and the policy wants heavy downloads split off. It is passed to both
            // ConnectGate and Engine.Connect.
            if (siteGate != null && AutoMode.SteamWanted(_policy, Account, true))
            {
                p2pForce = siteGate;
                Log.Write("دانلودهای سنگین (Steam و دانلود بازی) از راه دانلود سریع، بعد از آزمون آن");
            }
        }
        if (LockedNow(sel)) { AskSubscription(sel); return; }
        // Gate choices return before Busy is set here; ConnectGate sets and clears Busy itself.
        if (sel.Gate) { ConnectGate(sel, p2pForce, auto); return; }
        Engine.Busy = L.T("در حال اتصال…");
        Log.Write("اتصال به " + sel.Name + "…");
        LocationPlan? plan;
        string? error;
        ConnectResult res;
        try
        {
            (plan, error) = ResolvePlan(sel);
            // A null plan has three outcomes: a location lock (skip ahead or ask), a package lock
            // (ask for a subscription), or a plain error toast.
            if (plan == null)
            {
                Log.Write("خطا: " + error);
                if (LockedChoice(sel.Id) is { } locked)
                {
                    // Automatic mode tries the next location a few times before asking.
                    if (auto && skips < 4)
                    {
                        Log.Write("خودکار: " + sel.Name + " برای اشتراک این حساب باز نیست؛ لوکیشن بعدی");
                        // Busy is cleared before the nested call so that call can set its own
                        // text. The outer finally clears it again when the recursion returns.
                        Engine.Busy = null;
                        Connect(null, skips + 1);
                        return;
                    }
                    AskLocationLock(locked);
                    return;
                }
                if (PackageLock.Locked(sel, Account)) { AskSubscription(sel); return; }
                Toast(NetCheck.FailureText(error ?? L.T("اتصال برقرار نشد"), NetCheck.HasNetworkNow()), "error");
                return;
            }
            var configs = plan.Configs;
            // The simulated contest winner goes first so its tunnel opens right away.
            var winner = SimWinner(sel.Id, configs);
            Engine.PreferredServer = winner;
            if (winner != null)
            {
                var first = new List<TunnelConfig>();
                first.AddRange(configs.Where(c => c.Id == winner));
                first.AddRange(configs.Where(c => c.Id != winner));
                configs = first;
                Log.Write("اول سرور " + configs[0].Label + ": در تست شبیه مسابقه روی همین اینترنت از بقیه‌ی سرورهای لوکیشن بهتر بود");
            }
            if (configs.Count > 1)
                Log.Write("سرورهای این لوکیشن به ترتیب: " + string.Join("، ", configs.Select(c => c.Label + (c.Role == "backup" ? " (پشتیبان)" : ""))));
            // Any exception from plan resolution or Engine.Connect is turned into a failed
            // ConnectResult by the catch below, so the result handling runs either way.
            res = Engine.Connect(configs, plan.PrimaryRetrySeconds, p2pForce);
        }
        catch (Exception ex) { res = new ConnectResult(false, null, false, false, null, ex.Message); }
        finally { Engine.Busy = null; }
        if (res.Ok)
        {
            NewSession(auto);
            var f = res.Fec ? "AmneziaWG + FEC" : "AmneziaWG";
            Log.Write($"متصل شد از مسیر {f}{(res.Fallback ? L.F(" (پورت اصلی بسته بود، پورت جایگزین {0})", Engine.State.Port) : "")}، {FlowMode.Name(res.Open)}");
            if (res.Errors is { Count: > 0 })
                Log.Write("جزئیات: " + Engine.FormatErrors(res.Errors));
            Toast(res.Fec ? L.T("متصل شدی (ضد گم‌شدن بسته روشن)؛ حالا بازی را باز کن") : L.T("متصل شدی؛ حالا بازی را باز کن"), "ok");
            var geo = Engine.FetchGeo();
            Log.Write("آیپی خروجی: " + (geo is not null ? $"{geo.Country} ({geo.Cc}) · {geo.Ip}" : "نامشخص"));
            // Setting _accountAt to MinValue marks the account data as stale, so its next timed
            // check refetches volume and plan state.
            _accountAt = DateTime.MinValue;
        }
        else
        {
            Log.Write("خطا: " + (res.Errors is { Count: > 0 } map ? Engine.FormatErrors(map) : res.Error));
            // A Cut result gets its own message; every other failure goes through
            // NetCheck.FailureText with the current network state.
            Toast(res.Cut ? CutMessage : NetCheck.FailureText(L.T("اتصال برقرار نشد؛ گزارش را ببین"), NetCheck.HasNetworkNow()), "error");
            // A failed manual pick drops the last simulated ranking.
            if (chosen != null && NetCheck.HasNetworkNow())
            {
                Prefs.SimLast = null;
                Prefs.Save();
            }
        }
    }

    public static string CutMessage => L.T("اینترنت تو راه این لوکیشن را بعد از چند لحظه می‌بندد، پس وصل نشد. کمی بعد دوباره امتحان کن یا لوکیشن دیگری انتخاب کن");

    /// <summary>
    /// Handles site, download and other gate choices. steamVia is forwarded to Engine.ConnectGate,
    /// and auto is forwarded to NewSession so the session is recorded as automatic or manual.
    /// </summary>
    private void ConnectGate(ServerChoice sel, GateConfig? steamVia = null, bool auto = false)
    {
        var isSite = GateInfo.IsSiteChoice(sel.Id);
        var isDownload = GateInfo.IsDownloadChoice(sel.Id);
        if (isDownload)
        {
            var expired = Account?.Download;
            // Only an account download record that is present and inactive stops the connect. A
            // null record passes through to GateFor. This check happens before Busy is set, so the
            // warning shows without a busy state.
            if (expired != null && !expired.Active)
            {
                Toast(DownloadServer.Message(expired), "warn");
                return;
            }
        }
        Engine.Busy = L.T("در حال اتصال…");
        GateConfig? gate;
        ConnectResult res;
        try
        {
            gate = GateFor(sel.Id);
            if (gate == null)
            {
                Toast(isSite ? L.T("این سرور دیگر در دسترس نیست")
                    : L.T("این گیت پیدا نشد"), "warn");
                return;
            }
            Log.Write(isDownload
                ? $"اتصال برای دانلود سریع ({gate.ProtocolName} {gate.Host}:{gate.Port})…"
                : $"اتصال از گیت {gate.Name} ({gate.ProtocolName} {gate.Host}:{gate.Port})…");
            res = Engine.ConnectGate(gate, steamVia);
        }
        catch (Exception ex) { gate = null; res = new ConnectResult(false, null, false, false, null, ex.Message); }
        finally { Engine.Busy = null; }
        if (res.Ok && gate != null)
        {
            NewSession(auto);
            // Which kind of session this turned out to be: fast download (charged to the
            // subscription or to the download package) or gate.
            Log.Write(!isDownload
                ? $"متصل شد از گیت {gate.Name} ({gate.ProtocolName}، فقط بازی و Steam؛ بدون FEC و چرخش پورت)"
                : $"متصل شد برای دانلود سریع ({gate.ProtocolName}، فقط بازی و Steam؛ " +
                  (Account?.Download is { Shared: true } ? "از همان حجم اشتراک کم می‌شود)" : "از حجم بسته‌ی دانلود کم می‌شود)"));
            Toast(isDownload ? DownloadServer.Connected
                : isSite ? L.T("متصل شدی؛ حالا بازی را باز کن")
                : L.F("از گیت «{0}» متصل شدی", gate.Name), "ok");
            var geo = Engine.FetchGeo();
            Log.Write("آیپی خروجی: " + (geo is not null ? $"{geo.Country} ({geo.Cc}) · {geo.Ip}" : "نامشخص"));
            // The download kind spends the account's volume — refresh at once.
            if (isDownload) _accountAt = DateTime.MinValue;
        }
        else
        {
            Log.Write("خطا: " + (res.Errors is { Count: > 0 } map ? Engine.FormatErrors(map) : res.Error));
            Toast(NetCheck.FailureText(isSite ? L.T("اتصال برقرار نشد؛ گزارش را ببین")
                : L.T("اتصال از گیت برقرار نشد؛ گزارش را ببین"), NetCheck.HasNetworkNow()), "error");
        }
    }

    /// <summary>
    /// Always starts a non-automatic session. Unlike the server paths, a success here does not
    /// reset _accountAt.
    /// </summary>
    private void ConnectDirect()
    {
        Engine.Busy = L.T("در حال فعال‌سازی…");
        Log.Write("حالت اینترنت مستقیم (بدون سرور)…");
        ConnectResult res;
        try { res = Engine.ConnectDirect(); }
        catch (Exception ex) { res = new ConnectResult(false, null, false, false, null, ex.Message); }
        finally { Engine.Busy = null; }
        if (res.Ok)
        {
            NewSession(false);
            Log.Write("فعال شد: بازی از اینترنت خودت می‌رود؛ ضدلگ‌های این سیستم و ثبت پینگ مسابقه روشن است");
            Toast(L.T("ضدلگ فعال شد (اینترنت مستقیم)"), "ok");
            var geo = Engine.FetchGeo();
            Log.Write("آیپی اینترنت: " + (geo is not null ? $"{geo.Country} ({geo.Cc}) · {geo.Ip}" : "نامشخص"));
        }
        else
        {
            Log.Write("خطا: " + res.Error);
            Toast(L.T("فعال نشد؛ گزارش را ببین"), "error");
        }
    }

    public static string Disconnecting => L.T("در حال قطع…");

    /// <summary>
    /// Busy is cleared even if Engine.Disconnect throws. In that case the exception reaches the
    /// caller, and the "disconnected" log line and the account reset are skipped.
    /// </summary>
    private void Disconnect()
    {
        Engine.Busy = Disconnecting;
        Log.Write("قطع اتصال…");
        try { Engine.Disconnect(); }
        finally { Engine.Busy = null; }
        Log.Write("قطع شد");
        _accountAt = DateTime.MinValue;
    }

    /// <summary>
    /// Returns false when the id is unknown, the engine is busy, an auto-find is running, or the
    /// pick is locked. Returns true once the pick is saved, whether or not a reconnect follows.
    /// </summary>
    public bool SelectServer(string id)
    {
        var c = Choices().FirstOrDefault(c => c.Id == id);
        // The busy and _find checks stop a pick from changing the active server in the middle of a
        // connect or a location search.
        if (c == null || Engine.Busy != null || _find != null) return false;
        if (c.TierLocked)
        {
            // Refresh the server list when it is older than 15 seconds.
            AskLocationLock(c);
            if (DateTime.UtcNow - _serversAt > TimeSpan.FromSeconds(15)) Bg(RefreshServers);
            return false;
        }
        if (LockedNow(c)) { AskSubscription(c); return false; }
        Prefs.ActiveServer = id;
        Prefs.Save();
        DropReady(); // the next Connect ranks from scratch for the new pick
        var st = Engine.State;
        // In 'download' mode connecting always goes through the fast download path,
        // so a non-download pick is only saved for the other modes.
        if (Prefs.PathPref == "download" && !c.Download)
        {
            Toast(L.F("«{0}» برای حالت‌های دیگر نگه داشته شد؛ در حالت دانلود اتصال همیشه از «دانلود سریع آپدیت‌ها» است", c.Name), "info");
            return true;
        }
        // autoNow is true when the selection already matches what is up: either the same server
        // id, or automatic picked while the current session is the automatic one, whose start time
        // was stored in _autoSince. Interlocked.Read reads that 64-bit value atomically, since
        // another thread writes it.
        bool autoNow = st.ServerId == id || (c.Auto && st.Up && st.Since == Interlocked.Read(ref _autoSince));
        // A direct-mode session and an already matching session are left running, and only a
        // confirmation toast is shown.
        if (st.Up && st.Mode != "direct" && !autoNow)
        {
            // Switching the server always disconnects and (except 'automatic', which simply
            // waits for the next manual connection) reconnects.
            if (c.Auto)
            {
                Log.Write("«خودکار» انتخاب شد؛ اتصال قطع می‌شود و دکمه‌ی اتصال بهترین لوکیشن را پیدا می‌کند");
                Bg(Disconnect);
                Toast(BestLocation.AutoWhileConnected, "info");
            }
            else
            {
                Log.Write("سرور: " + c.Name + " (اتصال دوباره)");
                Bg(Connect);
            }
        }
        else
        {
            // The confirmation text depends on the kind of pick: automatic adds the mode hint, an
            // owner choice shows just the name, and a download pick notes that it only serves game
            // updates.
            Toast(c.Auto ? L.F("«{0}» انتخاب شد؛ {1}", c.Name, AutoMode.Hint)
                : GateInfo.IsOwnerChoice(c.Id) ? L.F("«{0}» انتخاب شد", c.Name)
                : c.Download ? L.F("«{0}» انتخاب شد؛ فقط برای دانلود به‌روزرسانی بازی است", c.Name)
                : L.F("سرور {0} انتخاب شد", c.Name), "ok");
        }
        return true;
    }

    public void SetMode(string mode)
    {
        Engine.SetMode(mode);
        // The label comes from Prefs.Mode, read after the engine call, and is not taken from the
        // mode argument.
        var label = Prefs.Mode == "direct" ? "اینترنت مستقیم (بدون سرور)" : "با سرور (تونل AmneziaWG)";
        Log.Write("مسیر ترجیحی: " + label + (Engine.State.Up ? " (از اتصال بعدی)" : ""));
    }

    public void SetAutoconnect(bool on)
    {
        Prefs.Autoconnect = on;
        Prefs.Save();
    }

    public bool? WifiLocationAllowed()
    {
        // While connected, the engine's uplink is used, falling back to WinNet.FallbackUplink if
        // it is null. A null uplink passes a null interface index to the permission check.
        var up = Engine.State.Up ? Engine.Uplink ?? WinNet.FallbackUplink() : WinNet.FallbackUplink();
        return Permissions.WifiLocation(up?.IfIndex);
    }

    // The answer changes rarely, so ask at most every 5s.
    private bool? WifiLocationNow()
    {
        // For example, calls at 0 s and 3 s share one answer, and a call at 6 s queries again. The
        // timestamp is set before the query, so a query that throws is not retried within the
        // window.
        if (DateTime.UtcNow - _wifiLocationAt < TimeSpan.FromSeconds(5)) return _wifiLocation;
        _wifiLocationAt = DateTime.UtcNow;
        return _wifiLocation = WifiLocationAllowed();
    }

    /// <summary>
    /// Resetting the timestamp to MinValue makes the next WifiLocationNow call query again,
    /// whatever the 5 s window says.
    /// </summary>
    public void RecheckPermissions() => _wifiLocationAt = DateTime.MinValue;

    /// <summary>Flip the Wi‑Fi lag guard.</summary>
    public void SetWifiGuard(bool on)
    {
        Prefs.WifiGuard = on;
        Prefs.Save();
        Log.Write("جلوگیری از لگ وای‌فای در مسابقه: " + (on ? "روشن" : "خاموش"));
    }

    /// <summary>Flip the two-network monitor.</summary>
    public void SetTwoNet(bool on) => Engine.SetTwoNet(on);

    /// <summary>Flip raised process priority for games (applies from the next game
    /// launch — already-running games keep theirs).</summary>
    public void SetGamePriority(bool on)
    {
        Prefs.GamePriority = on;
        Prefs.Save();
        Log.Write("اولویت بالای بازی: " + (on ? "روشن (از اجرای بعدی بازی)" : "خاموش"));
    }

    /// <summary>Flip the foreign-upload squeeze.</summary>
    public void SetQuietUpload(bool on)
    {
        Prefs.QuietUpload = on;
        Prefs.Save();
        Log.Write("مهار آپلود برنامه‌های دیگر در مسابقه: " + (on ? "روشن" : "خاموش"));
    }

    /// <summary>Flip FEC without changing the server or path.</summary>
    public void SetFec(bool on)
    {
        Log.Write("FEC " + (on ? "روشن" : "خاموش") + "…");
        // Runs in the background so the caller is not blocked while the engine applies the change.
        // If attempted is false, nothing was tried and no toast is shown.
        Bg(() =>
        {
            var (ok, applied, attempted) = Engine.SetFec(on);
            if (!attempted) return;
            var real = ok && applied == on;
            Toast(real
                ? (on ? L.T("FEC فعال شد") : L.T("FEC خاموش شد"))
                : ((on && !applied) && ok
                    ? L.T("این سرور/کانفیگ FEC ندارد؛ اتصال بدون FEC ادامه دارد")
                    : L.T("تغییر FEC ناموفق بود؛ اتصال بدون FEC ادامه دارد")), real ? "ok" : "warn");
        });
    }

    /// <summary>
    /// Progress is reported as "ping", then repeated "down" values, "down-done", repeated "up"
    /// values and finally "done". Errors are returned only before the speed phase. Once the ping
    /// has run, the result is always saved to Prefs.LastPing and returned, with Down or Up left
    /// null when those tests fail.
    /// </summary>
    public (PingResult? Ping, string? Error) PingAndSpeed(Action<SpeedUpdate> progress)
    {
        // While connected, the live session mode decides whether the test is direct; otherwise the
        // Direct preference decides.
        var direct = Engine.State.Up ? Engine.State.Mode == "direct" : Direct;
        // Download-only: the test runs over the download path.
        if (!direct && Prefs.PathPref == "download" && DownloadPathChoice() != null) return DownloadTest(progress);
        // Outside the tunnel this tests the real, unprotected path to the connected server
        // (or to what would be used to connect).
        var sel = Engine.State.Up ? null : Effective(ActiveChoice());
        // While connected, the target is the engine's current server IP; otherwise it is the host
        // of the effective active choice.
        var ip = Engine.State.Up ? Engine.State.ServerIp : sel?.Host;
        if (!direct && string.IsNullOrEmpty(ip))
            return (null, SignedIn ? L.T("اول یک سرور انتخاب کن") : L.T("اول وارد حسابت شو یا مسیر «بدون سرور» را انتخاب کن"));
        // When not connected and the effective choice is a gate, the ping goes to that gate's host
        // and port instead of the choice host.
        var gateHost = !Engine.State.Up && !direct && sel is { Gate: true } hg ? GateFor(hg.Id) : null;
        PingResult r;
        try
        {
            r = direct ? Engine.PingTestDirect()
                : (gateHost != null ? Engine.PingGate(gateHost.Host, gateHost.Port)
                    : Engine.PingTest(ip!));
        }
        catch (Exception ex) { return (null, ex.Message); }
        progress(new SpeedUpdate("ping", r));
        Log.Write("پینگ " + (r.Tunnel ? "داخل تونل" : "بدون تونل") + (r.Target != null ? " تا " + r.Target : "") + ": " + (r.Ms != null ? $"{r.Ms} ms" : "بدون پاسخ"));
        // Imported and owner sessions run the speed test through the tunnel's proxy port.
        var testPort = Engine.State.ServerId == "imported" || GateInfo.IsOwnerChoice(Engine.State.ServerId)
            ? Engine.SpeedProxyPort : null;
        // SpeedTunnel records whether the speed test used the tunnel's proxy port, as distinct
        // from the ping's own Tunnel flag.
        r = r with { SpeedTunnel = testPort != null };
        using (var http = SpeedTest.Client(testPort))
        {
            var down = SpeedTest.Download(http, SpeedDuration, v => progress(new SpeedUpdate("down", r with { Down = v })));
            // Download and upload are rounded to one decimal, for example 23.47 becomes 23.5. A
            // failed test stays null.
            r = r with { Down = down != null ? Math.Round(down.Value, 1) : null };
            progress(new SpeedUpdate("down-done", r));
            var up = SpeedTest.Upload(http, SpeedDuration, v => progress(new SpeedUpdate("up", r with { Up = v })));
            r = r with { Up = up != null ? Math.Round(up.Value, 1) : null };
        }
        Log.Write($"سرعت {(testPort != null ? "داخل تونل" : "بدون تونل")}: دانلود {(r.Down != null ? $"{r.Down} Mbps" : "ناموفق")}، آپلود {(r.Up != null ? $"{r.Up} Mbps" : "ناموفق")}");
        Prefs.LastPing = r;
        Prefs.Save();
        progress(new SpeedUpdate("done", r));
        return (r, null);
    }

    // ---- messages & purchase -------------------------------------------

    // A stale list is kept on a failed refresh rather than erasing a tab that was
    // readable a second ago.
    public IReadOnlyList<AnnouncementInfo> Announcements => _announcements;

    /// <summary>Blocking refresh for the UI engine thread when its cache expires.
    /// Background work uses <see cref="LoadAnnouncements"/> instead.</summary>
    public void RefreshAnnouncements() => LoadAnnouncements().GetAwaiter().GetResult();

    /// <summary>Fetch the public bulletin without blocking callers.</summary>
    public async Task<IReadOnlyList<AnnouncementInfo>> LoadAnnouncements()
    {
        // The semaphore lets only one refresh run at a time. The timestamp is set before the
        // request, so a failed fetch still counts toward the cache interval and is not retried at
        // once.
        await _announcementsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _announcementsAt = DateTime.UtcNow;
            _announcements = await Api.Announcements().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Keep the previous bulletin rather than erasing a readable tab because
            // one later request failed. The next automatic interval tries again.
        }
        finally { _announcementsLock.Release(); }
        return _announcements;
    }

    private static string PlansCache => Path.Combine(Paths.Data, "plans.json");
    // The catalog's logos and plan icons are kept on disk so they download once.
    private static string MediaCache => Path.Combine(Paths.Local, "cache", "media");

    /// <summary>The catalog straight from the API; when that fails, the last saved copy
    /// is returned as stale together with the error.</summary>
    public async Task<(PlansInfo? Plans, bool Stale, string? Error)> LoadPlans()
    {
        try
        {
            // Api.Plans runs on the thread pool. Only an ApiException falls back to the saved
            // copy; any other exception reaches the caller.
            var plans = await Task.Run(() => Api.Plans()).ConfigureAwait(false);
            SaveCache(PlansCache, PlansToJson(plans));
            return (plans, Stale: false, Error: null);
        }
        catch (ApiException ex)
        {
            var cached = ReadCache(PlansCache);
            // With no saved copy, the result is null plans, not stale, plus the error. With a
            // saved copy, the parsed copy is returned marked stale along with the error.
            return cached == null ? (null, false, ex.Message) : (PlansInfo.Parse(cached), true, ex.Message);
        }
    }

    /// <summary>Naming mirrors <see cref="PlanInfo"/> exactly so one parser reads
    /// both the API and the saved copy.</summary>
    public static System.Text.Json.Nodes.JsonObject PlansToJson(PlansInfo p) => new()
    {
        ["purchaseEnabled"] = p.PurchaseEnabled,
        ["termsUrl"] = p.TermsUrl,
        ["vatPercent"] = p.VatPercent,
        ["plans"] = new System.Text.Json.Nodes.JsonArray(p.Plans.Select(x => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // Adding a field to PlanInfo needs a matching key here, otherwise the cached copy
            // comes back without it.
            ["id"] = x.Id,
            ["slug"] = x.Slug,
            ["name"] = x.Name,
            ["tier"] = x.Tier,
            ["priceToman"] = x.PriceToman,
            ["trafficBytes"] = x.TrafficBytes,
            ["days"] = x.Days,
            ["description"] = x.Description,
            ["imageUrl"] = x.ImageUrl,
            ["discountPercent"] = x.DiscountPercent,
            ["finalPriceToman"] = x.FinalPriceToman,
            ["discountEndsAt"] = x.DiscountEndsAt,
            ["kind"] = x.Kind,
            ["unlimited"] = x.Unlimited,
            ["color"] = x.Color,
        }).ToArray()),
    };

    /// <summary>One catalog image, fetched from the site (it needs no account) and
    /// kept locally; null when it cannot be had — the card then draws without it.</summary>
    public async Task<byte[]?> Image(string? url)
    {
        var abs = Api.SiteUrl(url);
        if (abs == null) return null;
        // The cache file name is the first 32 hex characters (128 bits) of the SHA-256 of the
        // absolute URL, so the same URL always maps to the same file.
        var file = Path.Combine(MediaCache, Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(abs)))[..32]);
        // A cached file that cannot be read is not treated as an error; the image is downloaded
        // again.
        try { if (File.Exists(file)) return await File.ReadAllBytesAsync(file).ConfigureAwait(false); }
        catch (IOException) { /* re-download */ }
        // The download is capped at 5L << 20 bytes, which is 5,242,880 (5 MiB). A null result
        // means the image is skipped.
        var data = await Api.Download(abs, 5L << 20).ConfigureAwait(false);
        if (data == null) return null;
        // A failed cache write still returns the downloaded bytes, and the next call simply
        // downloads again.
        try
        {
            Directory.CreateDirectory(MediaCache);
            await File.WriteAllBytesAsync(file, data).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* refetch */ }
        return data;
    }

    /// <summary>Absolute URL of a catalog-relative one.</summary>
    public string? MediaUrl(string? url) => Api.SiteUrl(url);

    /// <summary>
    /// Write errors are swallowed, so a read-only or locked data folder never breaks the catalog
    /// load that called this.
    /// </summary>
    private static void SaveCache(string path, System.Text.Json.Nodes.JsonNode data)
    {
        try
        {
            JsonFile.Write(path, data, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* shelf falls back to the live request */ }
    }
    /// <summary>
    /// LoadPlans treats a null result as having no saved copy.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? ReadCache(string path) => JsonFile.Read(path);

    /// <summary>Runs an access-token call: a 401 drops the session.</summary>
    private async Task<(T? Value, ApiException? Error)> WithToken<T>(Func<string, Task<T>> call)
    {
        string? token;
        lock (_acctLock) { token = _acct?.Token; }
        if (token == null) return (default, new ApiException(401, "unauthorized", L.T("اول وارد حسابت شو"), null));
        try { return (await call(token).ConfigureAwait(false), null); }
        catch (ApiException ex)
        {
            if (ex.Status == 401) TokenRejected();
            return (default, ex);
        }
    }

    /// <summary>The account's support tickets.</summary>
    public Task<(TicketList? List, ApiException? Error)> Tickets() =>
        WithToken(t => Api.Tickets(t));

    /// <summary>The caller's own game requests and what the team said.</summary>
    public Task<(List<GameRequest>? Requests, ApiException? Error)> GameRequests() =>
        WithToken(t => Api.GameRequests(t));

    /// <summary>Sends a new game request by name.</summary>
    public Task<(GameRequest? Received, ApiException? Error)> RequestGame(string name) =>
        WithToken(t => Api.RequestGame(t, name));
}
