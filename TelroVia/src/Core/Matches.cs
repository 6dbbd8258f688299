/*
 * Turns saved per-match JSON sample files into summaries (average, min, max, jitter, 95th
 * percentile, loss and ping spikes), caching each summary with the file's last-write time so an
 * unchanged file is parsed only once. Listing, counting and deleting work on the *.json files of
 * the matches folder, and deleting also drops the cache entry. Separately, finished and unreported
 * matches from recent files are packed into report bodies and grouped by count and size. A
 * background thread sends these groups, running a cycle after waiting up to two minutes or when
 * woken. A match's own file is marked reported once the site accepts or permanently rejects it,
 * and Pending skips marked files in later cycles.
 */
namespace TelroVia.Core;

using System.IO;
using System.Text.Json.Nodes;

/// <summary>
/// خلاصهٔ مسابقه‌های ذخیره‌شده: هر مسابقه یک بار خلاصه می‌شود و خلاصه
/// تا وقتی پرونده تغییر نکرده در حافظه نگه داشته می‌شود.
/// </summary>
public static class Matches
{
    /// <summary>
    /// Rounds to one decimal place, e.g. 42.36 → 42.4, and is used for the displayed figures such
    /// as Avg, Loss, Jitter and P95.
    /// </summary>
    private static double R1(double v) => Math.Round(v, 1);

    /// <summary>
    /// خلاصهٔ مسابقه: سری بازی ICMP است اگر دست‌کم ۳۰٪ نمونه‌ها ICMP دارند،
    /// وگرنه TCP؛ بی‌دادهٔ بازی، سری تونل مبناست. جهش‌های پینگ (`Spikes`): هر جا
    /// پینگ از میانه بسیار بالاتر می‌رود یا نمونه گم می‌شود.
    /// </summary>
    public static MatchSummary Summarize(MatchData d)
    {
        List<Sample> samples = d.Samples;
        int n = samples.Count;
        // مبنا: نمونهٔ ICMP «زنده» دارد یا TCP (همان قاعدهٔ حکم)
        bool useIcmp = n > 0 && samples.Count(x => x.MatchIcmp.HasValue) >= n * 0.3;
        // In ICMP mode a sample lacking ICMP falls back to its TCP value, so the game series can
        // mix both; in TCP mode the ICMP values are ignored.
        double?[] game = samples.Select(x => useIcmp && x.MatchIcmp.HasValue ? x.MatchIcmp : x.MatchTcp).ToArray();
        bool hasGame = game.Any(v => v.HasValue);
        double?[] tun = samples.Select(x => x.Tunnel).ToArray();
        // Loss is measured against the game series only in ICMP mode; in TCP mode or with no game
        // data it is measured against the tunnel series, so a missing TCP value alone is not
        // counted as lost.
        double?[] reference = hasGame ? (useIcmp ? game : tun) : tun;
        List<double> speedSeries = (hasGame ? game : tun).OfType<double>().ToList();
        List<int> lost = Enumerable.Range(0, n).Where(i => !reference[i].HasValue).ToList();
        // Percent of samples lost, e.g. 3 lost out of 200 → 1.5.
        double loss = n > 0 ? R1(lost.Count * 100.0 / n) : 0;
        // The stored End is used when positive; otherwise Start plus the last sample's T, so
        // Duration becomes that T, or 0 with no samples.
        double dur = d.End is > 0 ? d.End.Value : d.Start + (n > 0 ? samples[n - 1].T : 0);
        var sm = new MatchSummary
        {
            N = n, UseIcmp = useIcmp, HasGame = hasGame,
            Game = game, Tun = tun, Lost = lost, Loss = loss, Duration = dur - d.Start,
        };
        List<double> tunVals = tun.OfType<double>().ToList();
        // TunAvg is set whenever any tunnel value exists, even when the method returns early
        // below.
        if (tunVals.Count > 0) sm = sm with { TunAvg = R1(tunVals.Average()) };
        // Statistics use the game series with nulls dropped, or the tunnel series when no game
        // value exists; with neither, only count, loss, duration and TunAvg are filled.
        List<double> vals = speedSeries;
        if (vals.Count == 0) return sm;
        var sorted = vals.Order().ToList();
        // Jitter is the mean absolute step between consecutive non-null values, so gaps are
        // skipped: 50, 60, 55 gives (10+5)/2 = 7.5. P95 takes sorted index floor(count×0.95)−1: 40
        // values → index 37; one value → index 0.
        sm = sm with
        {
            Avg = R1(vals.Average()), Min = R1(vals.Min()), Max = R1(vals.Max()),
            // لرزش = میانگین قدرِ مطلقِ پرش گام به گام
            Jitter = vals.Count > 1 ? R1(vals.Zip(vals.Skip(1), (a, b) => Math.Abs(a - b)).Average()) : 0,
            P95 = R1(sorted[vals.Count > 1 ? (int)(vals.Count * 0.95) - 1 : 0]),
        };
        // جهش: پینگ بالاتر از آستانهٔ میانه، یا نمونهٔ گم‌شده
        double median = sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
        // The threshold is the larger of 1.5× the median and the median plus 40: a median of 60
        // gives max(90, 100) = 100, and a median of 100 gives max(150, 140) = 150.
        double spikeAt = Math.Max(median * 1.5, median + 40);
        // Spikes scan the same series the statistics used, while lost indices come from the
        // reference series; in TCP mode a null game value whose tunnel value exists is neither
        // lost nor a spike.
        double?[] series = hasGame ? game : tun;
        HashSet<int> lostSet = lost.ToHashSet();
        var spikes = new List<Spike>();
        Spike? cur = null;
        for (int i = 0; i < n; i++)
        {
            double? ping = series[i];
            double t = samples[i].T;
            // A sample qualifies when it is lost (null and in the lost set) or above the
            // threshold; comparing null yields false, so a null ping qualifies only through the
            // lost test.
            if (!(ping is null && lostSet.Contains(i)) && !(ping > spikeAt)) continue;
            // A qualifying sample within 3 units of T after the current spike's end extends it:
            // samples at T=10, 12 and 15 form one spike from 10 to 15, while a gap of 4 starts a
            // new one.
            if (cur is not null && t - cur.End <= 3)  // فاصلهٔ پشتِ سر هم: یک جهش
            {
                // Spike is immutable, so the extended copy replaces the last list entry; a lost
                // sample adds to Lost and counts as 0 toward Peak.
                cur = cur with { End = t, Peak = Math.Max(cur.Peak, ping ?? 0), Lost = cur.Lost + (ping is null ? 1 : 0) };
                spikes[^1] = cur;
            }
            else
            {
                // A spike that starts on a lost sample has Peak 0 until a real ping joins it.
                cur = new Spike(t, t, ping ?? 0, ping is null ? 1 : 0);
                spikes.Add(cur);
            }
        }
        return sm with { Spikes = spikes };
    }

    /// <summary>
    /// خلاصهٔ یک مسابقهٔ ذخیره‌شده، از حافظه تا وقتی پرونده تغییر نکرده.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, MatchData D, MatchSummary S)> Cache = new();
    /// <summary>
    /// Serialises the cache lookups, updates and removals done by Load and Delete.
    /// </summary>
    private static readonly object CacheLock = new();

    public static (MatchData D, MatchSummary S)? Load(string name)
    {
        var p = Path.Combine(Paths.Matches, name);
        DateTime at;
        // A missing file, or an IOException while reading its write time, yields null instead of
        // throwing.
        try { if (!File.Exists(p)) return null; at = File.GetLastWriteTimeUtc(p); }
        catch (IOException) { return null; }
        lock (CacheLock)
        {
            // The cached entry is reused only while its stored last-write time equals the file's
            // current one; any rewrite forces a fresh parse and summary.
            if (!Cache.TryGetValue(name, out var hit) || hit.At != at)
            {
                var d = MatchData.FromJson(JsonFile.Read(p));
                // A file that does not parse into MatchData is not cached, so every later Load
                // parses it again.
                if (d is null) return null;
                hit = (at, d, Summarize(d));
                Cache[name] = hit;
            }
            return (hit.D, hit.S);
        }
    }

    /// <summary>فهرستِ مسابقه‌های ذخیره‌شده، جدیدترین نخست.</summary>
    public static List<MatchListItem> List()
    {
        var outp = new List<MatchListItem>();
        if (!Directory.Exists(Paths.Matches)) return outp;
        // Names are sorted in descending ordinal order and each goes through Load, so an unchanged
        // file costs only a cache lookup; files that fail to load are left out.
        foreach (var f in Directory.GetFiles(Paths.Matches, "*.json").Select(Path.GetFileName).OrderDescending(StringComparer.Ordinal)!)
        {
            var m = Load(f!);
            if (!m.HasValue) continue;
            var (d, sm) = m.Value;
            outp.Add(new(f!, d.Start, sm.Duration, sm.Avg, sm.Max, sm.Loss, sm.Spikes.Count, d.Mode, d.Fec));
        }
        return outp;
    }

    /// <summary>
    /// Counts files without parsing them, so unreadable files are included here but not in List.
    /// </summary>
    public static int Count() => Directory.Exists(Paths.Matches) ? Directory.GetFiles(Paths.Matches, "*.json").Length : 0;

    public static void Delete(string name)
    {
        // Only exactly ten ASCII digits followed by ".json" (15 characters) pass; any other name,
        // including one with directory parts, throws before the disk is touched.
        if (!name.EndsWith(".json") || name.Length != 15 || !name[..10].All(char.IsAsciiDigit))
            throw new ArgumentException("bad match name");
        // The cache entry is dropped only after the delete succeeds; if File.Delete throws, the
        // entry stays.
        File.Delete(Path.Combine(Paths.Matches, name));
        lock (CacheLock) Cache.Remove(name);
    }
}

/// <summary>
/// ارسالِ کیفیتِ مسابقه به سایت برای تشخیصِ از دوردست: مسابقه‌های پایان‌یافته و
/// گزارش‌نشدهٔ ۲۴ ساعتِ اخیر، در دسته‌های کوچک.
/// </summary>
public static class MatchReports
{
    /// <summary>مسابقه‌های قدیمی‌تر از این چند ساعت دیگر فرستاده نمی‌شوند.</summary>
    public const int KeepHours = 24;
    /// <summary>سقفِ مسابقه‌های یک چرخهٔ ارسال.</summary>
    public const int MaxPending = 20;
    /// <summary>هر درخواست حداکثر این اندازه می‌شود — مسابقه‌های حجیم تأخیر نمی‌اندازند.</summary>
    public const int BatchMax = 5;
    /// <summary>
    /// Compared against the compact JSON string length in characters, not encoded bytes.
    /// </summary>
    public const int BatchBytes = 300 * 1024;
    /// <summary>مسابقه با نمونه‌هایی کمتر از این فرستاده نمی‌شود.</summary>
    public const int MinSamples = 30;

    /// <summary>
    /// Clamps to [-1, 5000] and rounds to an integer with ties to even: 5234.7 → 5000, -3 → -1,
    /// 12.5 → 12; null stays JSON null.
    /// </summary>
    private static JsonNode? Ms(double? v) => v is null ? null :
        JsonValue.Create((int)Math.Round(Math.Clamp(v.Value, -1, 5000)));
    /// <summary>
    /// Null or negative gives null; otherwise the value is capped at max and rounded.
    /// </summary>
    private static JsonNode? Level(double? v, double max) => v is null or < 0 ? null :
        JsonValue.Create((int)Math.Round(Math.Min(max, v.Value)));

    /// <summary>
    /// کارت لینک مسابقه؛ اگر هیچ‌کدام معلوم نیست null.
    /// </summary>
    public static JsonObject? Link(MatchData m) => m.Band is null && m.Tether is null && m.Saver is null && m.Port is null && m.Via is null ? null : new()
    {
        ["band"] = m.Band, ["tether"] = m.Tether, ["saver"] = m.Saver,
        ["port"] = m.Port, ["via"] = m.Via,
    };

    /// <summary>
    /// بستهٔ گزارشِ یک مسابقه برای سایت؛ مسابقهٔ ناقص یا کوتاه null می‌دهد.
    /// </summary>
    public static JsonObject? Build(MatchData m)
    {
        bool dns = m.Mode == "dns";
        // DNS-mode matches need no ServerId; every match needs an End and at least MinSamples
        // samples, otherwise no report is built.
        if ((!dns && string.IsNullOrEmpty(m.ServerId)) || m.End is null || m.Samples.Count < MinSamples) return null;
        var series = m.Samples;
        // کانال‌ها: تونل و بازی با -1 برای نامعلوم؛ سرور، ایران و روتر فقط اگر
        // داده‌ای دارند، با null برای نامعلوم.
        var series2 = new JsonObject();
        // The tunnel channel (outside DNS mode) and the game channel go through Ch and have a
        // value per sample; server, iran and router go through Opt and appear only when some
        // sample has a value.
        if (!dns) series2["tunnel"] = Ch(x => x.Tunnel);
        if (!dns && series.Any(x => x.Server is not null)) series2["server"] = Opt(x => x.Server);
        if (series.Any(x => x.Iran is not null)) series2["iran"] = Opt(x => x.Iran);
        if (series.Any(x => x.Router is not null)) series2["router"] = Opt(x => x.Router);
        // The game channel reports MatchPing, not the ICMP/TCP series that Summarize picks.
        series2["game"] = Ch(x => x.MatchPing);

        if (series.Any(x => x.Signal is not null))
            series2["signal"] = new JsonArray(series.Select(x => Level(x.Signal, 100)).ToArray());
        if (series.Any(x => x.Load is not null))    // نرخِ کُل بایت/ثانیه
            series2["load"] = new JsonArray(series.Select(x => Level(x.Load, 1_000_000)).ToArray());

        // These local functions are declared after their use, which C# allows; Ch maps null to -1
        // before clamping, while Opt keeps null.
        JsonArray Ch(Func<Sample, double?> f) => new(series.Select(x => Ms(f(x) ?? -1)).ToArray());
        JsonArray Opt(Func<Sample, double?> f) => new(series.Select(x => Ms(f(x))).ToArray());

        // Null fields, such as serverId in DNS mode and carrier, are still written as JSON null.
        return new()
        {
            ["serverId"] = dns ? null : m.ServerId,
            ["start"] = Iso(m.Start),
            ["end"] = Iso(m.End!.Value),
            ["mode"] = dns ? "dns" : (m.Fec ? "fec" : "direct"),
            ["network"] = m.Network,
            ["carrier"] = null,
            ["link"] = Link(m),
            ["series"] = series2,
            ["events"] = new JsonArray(m.Events.Take(200).Select(e => (JsonNode?)new JsonObject
            {
                // Only the first 200 events are sent, each T rounded to a whole number.
                ["t"] = (int)Math.Round(e.T), ["kind"] = e.Kind, ["detail"] = e.Detail,
            }).ToArray()),
        };
    }

    /// <summary>ثانیه → ISO 8601 UTC (با میلی‌ثانیه).</summary>
    private static string Iso(double unix) => DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(unix * 1000))
        .UtcDateTime.ToString(@"yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// مسابقه‌های واجدِ ارسال، جدیدترین نخست — علامت زدن با تأیید/شکستِ ارسال است.
    /// حداکثر <see cref="MaxPending"/> مسابقه از <see cref="KeepHours"/> ساعتِ اخیر.
    /// </summary>
    public static List<(string File, JsonObject Payload)> Pending(string dir, DateTime nowUtc)
    {
        var outp = new List<(string, JsonObject)>();
        if (!Directory.Exists(dir)) return outp;
        foreach (var f in Directory.GetFiles(dir, "*.json").OrderByDescending(x => x, StringComparer.Ordinal))
        {
            // MaxPending counts accepted matches, not files examined. The scan stops at the first
            // file last written more than KeepHours before nowUtc, which relies on name order
            // following write-time order.
            if (outp.Count >= MaxPending) break;
            // جدیدترین نخست — یک پروندهٔ قدیمی یعنی بقیه هم قدیمی‌اند
            if (File.GetLastWriteTimeUtc(f) < nowUtc.AddHours(-KeepHours)) break;
            // A file that fails to parse is skipped without being marked, so it is read again in
            // every cycle.
            if (MatchData.FromJson(JsonFile.Read(f)) is not { } m) continue;   // پروندهٔ خراب — می‌ماند
            if (m.Reported) continue;
            if (m.End is null) continue;                   // زنده: هنوز پایان ندارد
            // A finished match that cannot be reported, because it lacks a ServerId outside DNS
            // mode or has under MinSamples samples, is marked so later cycles skip it.
            if (Build(m) is not { } body) { MarkReported(f); continue; }  // ارسال‌نشدنی: دیگر بررسی نمی‌شود
            outp.Add((f, body));
        }
        return outp;
    }

    public static void MarkReported(string file)
    {
        // Only a file holding a JSON object is updated; anything else is left as it is.
        if (JsonFile.Read(file) is not JsonObject o) return;
        o["reported"] = true;
        JsonFile.Write(file, o, false);
    }

    /// <summary>
    /// تقسیم به درخواست‌ها: سقفِ تعداد و سقفِ حجم برای هر ارسال.
    /// </summary>
    public static List<List<(string File, JsonObject Body)>> Batches(List<(string File, JsonObject Body)> pending)
    {
        var outp = new List<List<(string, JsonObject)>>();
        var cur = new List<(string, JsonObject)>();
        int size = 0;
        foreach (var p in pending)
        {
            int len = p.Body.ToJsonString().Length;
            // A new batch starts when the current one already holds BatchMax bodies or the next
            // body would push it past BatchBytes. An empty batch always takes the body, so an
            // oversized body forms a batch by itself. Sizes of 200, 150 and 50 KiB give [200] and
            // [150, 50].
            if (cur.Count > 0 && (cur.Count >= BatchMax || size + len > BatchBytes))
            { outp.Add(cur); cur = new(); size = 0; }
            cur.Add(p); size += len;
        }
        if (cur.Count > 0) outp.Add(cur);
        return outp;
    }
}

/// <summary>پس‌زمینهٔ ارسال: هر ۲ دقیقه یا با بیدار شدن یک چرخه.</summary>
public sealed class MatchReporter
{
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(2);
    private readonly string _dir;
    private readonly Func<string?> _token;
    private readonly Func<JsonObject, string, Task<JsonNode?>> _send;
    private readonly Action<string> _log;
    /// <summary>
    /// Wake and Stop set this event; it releases one wait and resets, so several wakes before a
    /// wait collapse into a single early cycle.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    /// <summary>
    /// Volatile because Stop may write it from another thread while Loop reads it on the worker
    /// thread.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Once a 404 sets this, every SendDue call on this instance returns at once.
    /// </summary>
    private bool _siteLacksPath;   // سایت این مسیر را ندارد (404) — تا ری‌استارت ارسال نمی‌شود

    public MatchReporter(string dir, Func<string?> token, Func<JsonObject, string, Task<JsonNode?>> send, Action<string> log)
    { _dir = dir; _token = token; _send = send; _log = log; }

    public void Start()
    {
        // The worker starts at most once per instance; after Stop, _thread stays set, so Start
        // does not restart it.
        if (_thread is not null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "match-reports" };
        _thread.Start();
    }

    /// <summary>
    /// Setting the event lets a sleeping loop exit without waiting out RetryEvery; Stop does not
    /// wait for a send in progress.
    /// </summary>
    public void Stop() { _stop = true; _wake.Set(); }

    /// <summary>مسابقهٔ تازه ثبت شد — چرخهٔ بعد بی‌درنگ اجرا می‌شود.</summary>
    public void Wake() => _wake.Set();

    private void Loop()
    {
        while (!_stop)
        {
            // Any exception escaping a cycle, including send failures other than ApiException, is
            // logged and the loop carries on.
            try { SendDue(); } catch (Exception e) { _log($"ارسال گزارش کیفیت مسابقه: {e.Message}"); }
            _wake.WaitOne(RetryEvery);
        }
    }

    public void SendDue()
    {
        if (_siteLacksPath || _stop) return;
        // Without a token the cycle sends nothing and changes no files.
        if (_token() is not { } token) return;
        // همهٔ صف در دسته‌ها فرستاده می‌شود (دسته‌ها مستقل از هم تأیید می‌شوند)
        foreach (var group in MatchReports.Batches(MatchReports.Pending(_dir, DateTime.UtcNow)))
        {
            if (_stop) return;
            // The request holds deep copies, so each pending body stays detached from the request
            // array.
            var body = new JsonObject { ["matches"] = new JsonArray(group.Select(p => (JsonNode?)p.Body.DeepClone()).ToArray()) };
            // Any ApiException other than 404, 400 or 413 ends the cycle, leaving this batch and
            // all later ones unmarked for the next cycle.
            try
            {
                // GetAwaiter().GetResult() blocks the worker and rethrows the task's own exception
                // rather than an AggregateException, so the ApiException filters below can match
                // it; the response is ignored.
                _ = _send(body, token).GetAwaiter().GetResult();
                // Files are marked only after the send returns, so a failed send leaves them
                // pending.
                foreach (var (file, _) in group) MatchReports.MarkReported(file);
                _log($"گزارش کیفیت {group.Count} مسابقه برای سایت فرستاده شد");
            }
            catch (ApiException e) when (e.Status == 404)
            {
                // The batch's files stay unmarked, and no later batch is sent by this instance.
                _siteLacksPath = true;    // نسخهٔ قدیمیِ سایت — تا ری‌استارت
                return;
            }
            catch (ApiException e) when (e.Status is 400 or 413)
            {
                // سند رد شده — تلاشِ دوباره بی‌نتیجه است
                foreach (var (file, _) in group) MatchReports.MarkReported(file);
                // 400 and 413 mark the batch's files as reported so they are not resent, and the
                // remaining batches are still sent.
                _log($"گزارش کیفیت مسابقه را سایت نپذیرفت ({e.Status} {e.Code}); کنار گذاشته شد");
            }
            catch (ApiException) { return; }   // خطای دیگر: چرخهٔ بعد
        }
    }
}
