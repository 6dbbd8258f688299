/*
 * Connects the UI to the server API, the network adapters and the saved preferences. Server calls
 * for the profile photo, videos, comments and tickets go through WithToken, which hands each call
 * the current token and returns its result or an ApiException. Fresh lists are stored under
 * _inboxLock, and toasts are shown only for entries not seen before. Adapter helpers order the
 * cards, look up each card's provider in a background task whose result is cached, and change
 * interface metrics through PowerShell. A pending health run is fetched, its targets are probed
 * with ICMP and TCP, and the results are reported back. Sharing code picks hotspot or cable and
 * polls the neighbour table to notice devices that join.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class AppService
{
    /// <summary>
    /// پاک‌کردن عکس پروفایل — اول سرور: اگر فرستادن نشد، عکس روی همین دستگاه هم پاک نمی‌شود.
    /// </summary>
    public async Task<ApiException?> RemovePhoto()
    {
        // _photoBusy stays raised for the whole call and is lowered in finally, so an exception
        // cannot leave it stuck.
        Interlocked.Increment(ref _photoBusy);
        try
        {
            var err = (await WithToken(async t =>
            {
                await Api.RemoveAvatar(t).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false)).Error;
            // A 404 counts as success, so a photo that is already gone on the server is still
            // cleared on this device.
            if (err is { Status: 404 }) err = null;
            if (err != null)
            {
                Log.Write($"حذف عکس پروفایل ناموفق: {err.Code}");
                return err;
            }
            // This point is reached only on success or 404. Any other error returns above and
            // leaves the local photo in place.
            ClearPhoto();
            Log.Write("عکس پروفایل حذف شد");
            return null;
        }
        finally { Interlocked.Decrement(ref _photoBusy); }
    }

    public static int? MainIfIndexNow()
    {
        // GetBestInterface returns 0 on success and fills idx with the interface that routes to
        // the fixed address. Any other return value gives null, meaning the main interface is
        // unknown.
        return GetBestInterface(0x08080808, out var idx) == 0 ? (int)idx : null;
    }

    /// <summary>
    /// ترتیب نمایش: کارت اصلی اول، بعد USB، وای‌فای و اترنت.
    /// </summary>
    public static IReadOnlyList<MultiLink.Card> InOrder(IReadOnlyList<MultiLink.Card> cards, int? mainIfIndex)
    {
        // Sorts on two keys, and the sort is stable. The card matching mainIfIndex comes first,
        // then the rest by kind: usb, then wifi, then ethernet, then anything else. Example:
        // wifi(7), usb(12), ethernet(3) with main 3 gives ethernet, usb, wifi.
        return cards.OrderBy(c => c.IfIndex == mainIfIndex ? 0 : 1)
            .ThenBy(c => c.Kind switch { "usb" => 0, "wifi" => 1, "ethernet" => 2, _ => 3 }).ToList();
    }

    public string IspOf(MultiLink.Card card, bool connected)
    {
        // The key joins the name and the source address, so a card that gets a new address is
        // looked up again.
        var key = card.Name + "|" + card.Src;
        lock (_isp)
        {
            // A provider that was found is reused for good. A miss stored as null is reused, as
            // "", only until IspRetryMs has passed since it was recorded.
            if (_isp.TryGetValue(key, out var d) && (d.Item1 != null || Environment.TickCount64 - d.Item2 < IspRetryMs))
                return d.Item1 ?? "";
            string? token;
            lock (_acctLock) token = _acct?.Token;
            // Nothing is looked up while connected, when signed out, or when Src does not parse as
            // an IP. In these cases "" is returned and the cache is left alone.
            if (connected || token == null || !IPAddress.TryParse(card.Src, out var source)) return "";
            // A null placeholder is stored before the task starts. Calls made in the next
            // IspRetryMs then return "" without starting a duplicate lookup.
            _isp[key] = (null, Environment.TickCount64);
            // The caller gets "" this time and sees the provider on a later call. A null answer
            // leaves the placeholder, so a retry can happen after IspRetryMs.
            _ = Task.Run(async () =>
            {
                var isp = await Api.IspOver(token, source).ConfigureAwait(false);
                if (isp == null) return;
                lock (_isp) _isp[key] = (isp, Environment.TickCount64);
            });
            return "";
        }
    }

    public (bool Ok, string Message) MakeFirst(IReadOnlyList<MultiLink.Card> cards, MultiLink.Card first)
    {
        // Changing interface metrics needs administrator rights, so without them a localized
        // failure is returned and nothing runs.
        if (!Admin) return (false, L.T("برای این کار برنامه باید با دسترسی Administrator باز شود"));
        var script = string.Join(";", cards.Select(c =>
        {
            // The chosen card gets metric 10 and every other card gets 500, so Windows prefers the
            // chosen one. Example: cards 3, 7 and 12 with card 7 first give 7=10, 3=500, 12=500.
            var metric = c.IfIndex == first.IfIndex ? 10 : 500;
            // IPv4 errors stop the script, but IPv6 errors are ignored, so a card without IPv6
            // does not make the change fail.
            return $"Set-NetIPInterface -InterfaceIndex {c.IfIndex} -AddressFamily IPv4 -InterfaceMetric {metric} -ErrorAction Stop;" +
                   $"Set-NetIPInterface -InterfaceIndex {c.IfIndex} -AddressFamily IPv6 -InterfaceMetric {metric} -ErrorAction SilentlyContinue";
        }));
        // Preferences and MultiLink.Chosen are updated only after the script reports code 0.
        if (WinNet.PowerShell(script, 30).Code != 0) return (false, L.T("ترتیب از اینجا عوض نشد"));
        Prefs.FirstNet = first.Name;
        Prefs.Save();
        MultiLink.Chosen = first.Name;
        _netCardsAt = 0;
        Log.Write($"اولویت اینترنت: «{first.Name}» اول شد");
        return (true, L.T("ترتیب اینترنت\u200Cها عوض شد"));
    }

    private void HealthAfterAccount(string token, AccountInfo info)
    {
        var run = info.HealthPending;
        // Skips when no run is pending, when this run id has already finished, or while
        // Recorder.Live is active.
        if (run == null || run == _healthDone || Recorder.Live.Active) return;
        // Only the call that swaps 0 to 1 starts a run, and any other call returns at once. The
        // finally block below resets the flag to 0.
        if (Interlocked.CompareExchange(ref _healthBusy, 1, 0) != 0) return;
        Bg(() =>
        {
            try { RunHealth(token, run); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException or AggregateException)
            { Log.Write($"تست سلامت سرورها انجام نشد: {ex.Message}"); }
            finally { Volatile.Write(ref _healthBusy, 0); }
        });
    }

    private void RunHealth(string token, string run)
    {
        var task = Api.Health(token).GetAwaiter().GetResult();
        // If the server gives no run id or no targets, the run is marked done so it is not asked
        // for again.
        if (task.RunId == null || task.Targets.Count == 0) { _healthDone = run; return; } // دستور تمام است

        // Both sources may be null, in which case src is null too.
        var u = Engine.Uplink ?? WinNet.FallbackUplink();
        var src = u?.Src;
        // Each target writes only its own slot, so the parallel writes never collide and the
        // report keeps the server's order.
        var results = new JsonObject[task.Targets.Count];
        // At most 6 targets are probed at once. Each reachable target takes at least 2 seconds,
        // from 10 pings with a 200 ms sleep after each.
        Parallel.For(0, task.Targets.Count, new ParallelOptions { MaxDegreeOfParallelism = 6 }, i =>
        {
            var t = task.Targets[i];
            var r = new JsonObject { ["key"] = t.Key };
            var ip = Ipv4(t.Host, u);
            // A host with no IPv4 address is reported as 1 sent, 0 received and every port failed,
            // without probing.
            if (ip == null)
            {
                r["icmp"] = new JsonObject { ["sent"] = 1, ["recv"] = 0 };
                r["tcp"] = new JsonArray(t.Tcp.Select(p => (JsonNode)new JsonObject { ["port"] = p, ["ok"] = false }).ToArray());
                results[i] = r;
                return;
            }
            var rtts = new List<double>();
            for (var n = 0; n < 10; n++)
            {
                if (WinNet.IcmpPing(ip, src, 1) is { } ms) rtts.Add(ms);
                Thread.Sleep(200);
            }
            var icmp = new JsonObject { ["sent"] = 10, ["recv"] = rtts.Count };
            // Statistics are added only when a reply came back. Example: replies of 20, 30 and 40
            // ms give avg 30, min 20 and max 40.
            if (rtts.Count > 0)
            {
                icmp["avgMs"] = Math.Round(rtts.Average());
                icmp["minMs"] = Math.Round(rtts.Min());
                icmp["maxMs"] = Math.Round(rtts.Max());
            }
            r["icmp"] = icmp;
            r["tcp"] = new JsonArray(t.Tcp.Select(p =>
            {
                var ms = WinNet.TcpPing(ip, p, src, 4);
                var o = new JsonObject { ["port"] = p, ["ok"] = ms != null };
                // The time is added only for ports that answered.
                if (ms is { } v) o["ms"] = Math.Round(v);
                return (JsonNode)o;
            }).ToArray());
            results[i] = r;
        });

        var body = new JsonObject
        {
            ["runId"] = task.RunId,
            ["network"] = u is { Wifi: true } ? "wifi" : "ethernet",
            ["results"] = new JsonArray(results.Select(r => (JsonNode)r).ToArray()),
        };
        // If the report throws, the exception skips setting _healthDone and reaches the catch in
        // HealthAfterAccount, so the run stays pending.
        Api.HealthReport(token, body).GetAwaiter().GetResult();
        _healthDone = run;
        // A target counts as reachable if any ICMP reply arrived or any TCP port answered.
        var reach = results.Count(r => r["icmp"]?["recv"]?.GetValue<int>() is > 0 || r["tcp"] is JsonArray a && a.Any(p => p?["ok"]?.GetValue<bool>() == true));
        Log.Write($"تست سلامت سرورها برای پنل فرستاده شد: {results.Length} مقصد، {reach} در دسترس");
        Toast(L.T("تست سلامت سرورها انجام و برای پنل فرستاده شد"), "info");
    }

    // ===================== اشتراک با دستگاه‌های خودمان (v4.12) =====================
    public bool Sharing => Engine.Sharing;

    public void SetSharing(bool on)
    {
        if (Engine.Sharing == on) return;
        Engine.Sharing = on;
        // Clearing the baseline makes the next device poll treat every non-self device as newly
        // joined.
        lock (_sharedLock) _sharedKnown = null;
        // While connected, the log notes that the change takes effect from the next connection.
        Log.Write(on ? $"اشتراک اتصال روشن شد{(Engine.State.Up ? " (از اتصال بعدی)" : "")} ({ShareMethodNow()})" : $"اشتراک اتصال خاموش شد{(Engine.State.Up ? " (از اتصال بعدی)" : "")}");
    }

    public void SetShareDevice(string kind)
    {
        // Unknown kinds, for which Kind returns null, and unchanged values return without saving.
        if (ShareDevices.Kind(kind) == null || Prefs.ShareDevice == kind) return;
        Prefs.ShareDevice = kind;
        Prefs.Save();
        Log.Write($"اشتراک با: {kind}");
    }

    public void SetShareMethod(string method)
    {
        if (!ShareDevices.IsMethod(method) || Prefs.ShareMethod == method) return;
        Prefs.ShareMethod = method;
        Prefs.Save();
        Log.Write($"راه اشتراک: {method}");
    }

    /// <summary>راه اشتراک اتصال همین حالا.</summary>
    public string ShareMethodNow()
    {
        // An unrecognized saved device falls back to the last kind. Cable counts as available when
        // any cable port exists.
        var kind = ShareDevices.Kind(Prefs.ShareDevice) ?? ShareDevices.Kinds[^1];
        return ShareDevices.MethodFor(kind, Cable.Ports().Count > 0, Prefs.ShareMethod);
    }

    public bool ApplySharingNow()
    {
        // Reconnects only with admin rights, with the engine idle and connected, and when the live
        // sharing state differs from the wanted one. Returns true only when the reconnect was
        // scheduled.
        if (!Admin || Engine.Busy != null || !Engine.State.Up || Engine.State.Sharing == Engine.Sharing) return false;
        Log.Write("اشتراک: اتصال برای اعمال دوباره برقرار می\u200Cشود");
        Bg(() =>
        {
            // Up is checked again because the state may change before the background work runs.
            if (Engine.State.Up) Disconnect();
            Connect();
        });
        return true;
    }

    private void ShareTick()
    {
        var on = Engine.Sharing && Engine.State.Up && Engine.State.Sharing;
        var cable = ShareMethodNow() == "cable";
        // Each method starts only once the other is fully Off, so a switch waits for the old share
        // to wind down.
        Hotspot.Tick(on && !cable && Cable.State.Phase == CableShare.Phase.Off);
        Cable.Tick(on && cable && Hotspot.State.Phase == HotspotShare.Phase.Off);
    }

    /// <summary>«چه چیزی دارد اشتراک می\u200Cبرد و کیست» — نزدیک به زمان واقعی.</summary>
    private IReadOnlyList<SharedDevice> SharedDevicesNow()
    {
        lock (_sharedLock)
        {
            // The result is reused for 5 seconds. The time is stamped before the slow query, so
            // callers inside that window get the cached list and do not run PowerShell again.
            if (DateTime.UtcNow - _sharedAt < TimeSpan.FromSeconds(5)) return _shared!;
            _sharedAt = DateTime.UtcNow;
        }

        List<SharedDevice> now;
        HashSet<string> reachable;
        try
        {
            const string ps = """
Get-NetNeighbor -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress -like '192.168.137.*' -and $_.State -in 'Reachable','Stale','Delay','Probe','Permanent' } | ForEach-Object { $_.IPAddress + '|' + $_.LinkLayerAddress + '|' + $_.State }
""";
            var r = WinNet.PowerShell(ps, 10);
            var names = ShareDevices.ParseHostsIcs(ReadHostsIcs());
            // Addresses from PermanentOnes are probed in parallel on port 139 and kept when Alive
            // accepts the result. LiveNeighbours uses this set as its filter.
            reachable = ShareDevices.PermanentOnes(r.Out, HotspotPrefix).AsParallel()
                .Where(ip => ShareDevices.Alive(WinNet.TuneProbe(ip, 139, 200)))
                .ToHashSet();
            var cable = Cable.State.Phase == CableShare.Phase.On;
            var pick = Prefs.ShareDevice;
            var live = ShareDevices.LiveNeighbours(r.Out, HotspotPrefix, reachable.Contains);
            now = live.Select(n => ShareDevices.ToDevice(n.Ip, n.Mac, n.Live, names, cable, pick)).ToList();
            var ok = new HashSet<string>();
            foreach (var (ip, _, _) in live.Where(n => n.Live)) ok.Add(ip);
            reachable = ok;
        }
        catch (Exception)
        {
            // Any failure gives an empty list, which is still stored and cached like a normal
            // result.
            now = new List<SharedDevice>();
            reachable = new HashSet<string>();
        }

        List<SharedDevice> fresh;
        lock (_sharedLock)
        {
            // With no baseline, every non-self device is fresh. Otherwise only addresses never
            // seen before are fresh. The known set only grows, so a device that leaves and rejoins
            // is not announced again.
            fresh = _sharedKnown == null ? now.Where(d => !d.Self).ToList() : now.Where(d => !_sharedKnown.Contains(d.Address) && !d.Self).ToList();
            _sharedKnown ??= new();
            foreach (var d in now) _sharedKnown.Add(d.Address);
            _shared = now;
        }
        // At most 3 toasts are shown per poll.
        foreach (var d in fresh.Take(3))
        {
            Toast(ShareDevices.Joined(d.Kind), "ok");
            Log.Write($"اشتراک: {ShareDevices.DeviceName(d.Kind)} وصل شد ({d.Address}{(d.Host != null ? ", " + d.Host : "")})");
        }
        return now;
    }

    private static string? ReadHostsIcs()
    {
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts.ics");
            // A missing file or an IO or permission error gives null.
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
    // ===================== ویدیوها + جعبه‌ی دریافتی =====================

    public IReadOnlyList<VideoInfo> VideoList { get { lock (_inboxLock) return _videos; } }

    private void RefreshVideos()
    {
        _videosAt = DateTime.UtcNow;
        // Blocks until the load ends. The result is dropped because LoadVideos stores the list
        // itself.
        _ = LoadVideos().GetAwaiter().GetResult();
    }

    public async Task<(IReadOnlyList<VideoInfo>? List, ApiException? Error)> LoadVideos()
    {
        var (list, err) = await WithToken(t => Api.Videos(t)).ConfigureAwait(false);
        // A 404 becomes a not_ready error carrying Videos.NotReady.
        if (err is { Status: 404 }) err = new ApiException(404, "not_ready", Videos.NotReady, null);
        if (list != null) lock (_inboxLock) _videos = list;
        // On failure the last stored list, which may be null, is returned together with the error.
        return (list ?? VideoList, err);
    }

    private int NewVideosNow() => Videos.Unseen(VideoList, Prefs.VideoSeen, DateTimeOffset.UtcNow);

    /// <summary>لیست که دیده شد — همه\u200Cشان دیگر تازه نیستند (مثل خبر).</summary>
    public void VideosListed(IEnumerable<VideoInfo> list)
    {
        Prefs.MarkVideosSeen(list.Select(v => v.Id));
        Prefs.Save();
    }

    public void VideoChanged(VideoInfo v)
    {
        lock (_inboxLock)
        {
            if (_videos is not { } list) return;
            var i = list.FindIndex(x => x.Id == v.Id);
            // A new list is built instead of changing the old one, so a list already read through
            // VideoList stays as it was. An unknown id changes nothing.
            if (i >= 0) _videos = [.. list[..i], v, .. list[(i + 1)..]];
        }
    }

    public Task<(VideoInfo? Video, ApiException? Error)> LikeVideo(VideoInfo v, bool on) => WithToken(async t =>
    {
        var (liked, likes) = await Api.LikeVideo(t, v.Id, on).ConfigureAwait(false);
        // The copy takes the liked state and count from the server, then replaces the stored
        // entry.
        var fresh = v with { Liked = liked, Likes = likes };
        VideoChanged(fresh);
        return fresh;
    });

    public string? VideoUrl(string src)
    {
        var absolute = Api.SiteUrl(src);
        if (absolute == null || !Uri.TryCreate(absolute, UriKind.Absolute, out var uri)) return null;
        // The relay is created on first use and gets only the URL's absolute path, so the host is
        // dropped.
        _videoRelay ??= new VideoRelay((path, range, ct) => Api.OpenMedia(path, range, ct));
        return _videoRelay.UrlFor(uri.AbsolutePath);
    }

    public Task<(( List<VideoComment> Comments, int CommentCount) Data, ApiException? Error)> VideoComments(string id) =>
        WithToken(t => Api.VideoComments(t, id));

    public Task<(VideoComment? Comment, ApiException? Error)> AddVideoComment(string id, string body, string? parentId) =>
        WithToken(t => Api.AddVideoComment(t, id, body.Trim(), parentId));

    public async Task<ApiException?> DeleteVideoComment(string id, string commentId) =>
        (await WithToken(async t => { await Api.DeleteVideoComment(t, id, commentId).ConfigureAwait(false); return true; }).ConfigureAwait(false)).Error;

    public Task<((bool Liked, int LikeCount) Value, ApiException? Error)> LikeVideoComment(string id, string commentId, bool on) =>
        WithToken(t => Api.LikeVideoComment(t, id, commentId, on));

    // --- جعبهٔ دریافتی: تیکت‌های پاسخ\u200Cشده.

    private void RefreshInbox()
    {
        _inboxAt = DateTime.UtcNow;
        // If the call fails, the stored tickets are left as they were.
        var (list, err) = WithToken(t => Api.Tickets(t)).GetAwaiter().GetResult();
        if (list != null) TicketsLoaded(list.Tickets);
    }

    public void TicketsLoaded(IReadOnlyList<TicketInfo> tickets)
    {
        var unread = Inbox.Unread(tickets, Prefs.AnswerSeen, DateTimeOffset.UtcNow);
        List<TicketInfo> fresh;
        lock (_inboxLock)
        {
            _inboxTickets = tickets.ToList();
            // فقط آنچه الان می\u200Cآید نو است — دیده\u200Cهای قبلی را دوباره نو نمی\u200Cکنیم
            fresh = _inboxKnown == null ? [] : Inbox.Fresh(unread, _inboxKnown);
            // The known set is replaced, not merged. Example: known {a,b} and unread {b,c} leave
            // known as {b,c}, so a ticket that is read and later becomes unread again can be fresh
            // again.
            var known = new HashSet<string>();
            foreach (var k in unread.Select(Inbox.Key)) known.Add(k);
            _inboxKnown = known;
        }
        // At most 3 toasts are shown per load.
        foreach (var t in fresh.Take(3)) Toast(Inbox.Toast(t), "ok");
    }

    public void AnswerOpened(TicketInfo t)
    {
        var key = Inbox.Key(t);
        // Only answered tickets are marked, and each one only once, which avoids needless saves.
        if (t.Status != "answered" || Prefs.AnswerSeen(key)) return;
        Prefs.MarkAnswerSeen(key);
        Prefs.Save();
    }

    public bool AnswerUnread(TicketInfo t) =>
        Inbox.IsUnread(t, Prefs.AnswerSeen, DateTimeOffset.UtcNow);

    private int NewAnswersNow()
    {
        List<TicketInfo>? tickets;
        lock (_inboxLock) tickets = _inboxTickets;
        return Inbox.Unread(tickets, Prefs.AnswerSeen, DateTimeOffset.UtcNow).Count;
    }

    private void InboxSignedOut()
    {
        // Clears the cached lists and baselines so another account starts empty.
        lock (_inboxLock) { _videos = null; _inboxTickets = null; _inboxKnown = null; }
        _videosAt = DateTime.MinValue;
        // MinValue sets both refresh times as far back as possible.
        _inboxAt = DateTime.MinValue;
        Prefs.ClearAnswersSeen();
        Prefs.Save();
    }

    public static readonly TimeSpan FindWatchdog = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan PingMax = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SpeedDuration = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan AccountEvery = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ServersEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AnnouncementsEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MatchGraceCheck = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LatestEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan PolicyEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan GamesEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ReloadEvery = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan VerifyEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InstalledFindAgain = TimeSpan.FromMinutes(10);
    private static readonly string[] AlwaysAnswer = [ClientApi.Probe("8.8.8.8"), ClientApi.Probe("1.1.1.1"), ClientApi.Probe("4.2.2.4")];
    private static readonly TimeSpan NetBeforeEvery = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan VideosEvery = TimeSpan.FromMinutes(10);

    private string? TokenNow()
    {
        // Reads the token under the same lock that IspOf uses.
        lock (_acctLock) return _acct?.Token;
    }
}
