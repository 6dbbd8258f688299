/*
 * Turns a probe's ping list into loss, median, 95th-percentile, jitter and spike figures, folds
 * them into one cost and grade, and classifies each location's result as an Entry. Judge calls
 * StatsOf on the pings and picks the kind. Ranked, Best, Gap and Headline then order Entries by
 * cost and phrase the verdict, while Reason and Line render a single Entry with Persian digits.
 * ToJson and FromJson round-trip a network's Entries but store only the raw figures, so cost and
 * grade are recomputed on load. Saved.Fresh decides whether a loaded result may be reused.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public static class SimScore
{
    /// <summary>
    /// Test length in seconds, passed to FlowTest.Holds by Judge; JitterWord also uses it as its 20
    /// ms boundary between normal and high jitter.
    /// </summary>
    public const int Seconds = 20;
    public const int EveryMs = 50;
    /// <summary>
    /// An answered ping more than this many ms above the median counts toward BadPct; with a median
    /// of 60, a 161 ms reply counts and a 160 ms one does not.
    /// </summary>
    public const int SpikeExtraMs = 100;

    /// <summary>
    /// هزینه هر نقطه از کیفیت. گم شدن بسته از نوسان هم بدتر است چون
    /// یعنی پشت‌سرهم قطع و وصل دارید.
    /// </summary>
    public const double LossWeight = 10.0;
    public const double BadWeight = 2.0;
    public const double JitterWeight = 1.5;

    /// <summary>
    /// مرز هزینه برای هر درجه.
    /// </summary>
    public const double ExcellentCost = 110;
    public const double GoodCost = 160;
    public const double FairCost = 230;
    /// <summary>
    /// Loss at or above this percentage makes GradeOf return Poor whatever the cost.
    /// </summary>
    public const int PoorLossPct = 5;

    /// <summary>
    /// اگر هزینه جای دوم کمتر از این از جای اول بیشتر باشد، برتری جای اول روشن نیست.
    /// </summary>
    public const double ClearGap = 12;

    /// <summary>
    /// Any value not matched by the first three arms, Poor included, gets the poor text.
    /// </summary>
    public static string GradeName(Grade g) => g switch
    {
        Grade.Excellent => L.T("عالی"),
        Grade.Good => L.T("خوب"),
        Grade.Fair => L.T("متوسط"),
        _ => L.T("ضعیف"),
    };

    /// <summary>
    /// Each term is weighed in milliseconds of median delay; median 60, jitter 8, loss 1 and bad 3
    /// give 60 + 12 + 10 + 6 = 88.
    /// </summary>
    public static double CostOf(int medianMs, int jitterMs, int lossPct, int badPct) =>
        medianMs + JitterWeight * jitterMs + LossWeight * lossPct + BadWeight * badPct;

    /// <summary>
    /// Loss is checked before any cost threshold: cost 88 with 1% loss is Excellent, 150 is Good,
    /// 231 is Poor, and any cost with 5% loss is Poor.
    /// </summary>
    public static Grade GradeOf(double cost, int lossPct) =>
        lossPct >= PoorLossPct ? Grade.Poor
      : cost <= ExcellentCost ? Grade.Excellent
      : cost <= GoodCost ? Grade.Good
      : cost <= FairCost ? Grade.Fair
      : Grade.Poor;

    /// <summary>
    /// Halves round upward rather than to even, so 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    private static int Round(double v) => (int)Math.Floor(v + 0.5);

    /// <summary>
    /// Returns -1 for null or empty input. Sorting happens on a copy, so the caller's array keeps
    /// its order. An even count averages the two middle values, so {10, 21} gives 15.5, rounded to
    /// 16.
    /// </summary>
    public static int Median(int[] values)
    {
        if (values == null || values.Length == 0) return -1;
        var sorted = (int[])values.Clone();
        Array.Sort(sorted);
        int m = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[m] : Round((sorted[m - 1] + sorted[m]) / 2.0);
    }

    /// <summary>آمار یک تست که بسته‌هایش هر ۵۰ میلی‌ثانیه رفته است.</summary>
    public static Stats? StatsOf(int[] at, int[] rtt)
    {
        // Only the first n slots of both arrays are read, and a negative rtt marks an unanswered
        // ping.
        int n = Math.Min(at.Length, rtt.Length);
        if (n == 0) return null;

        int answered = 0;
        for (int i = 0; i < n; i++) if (rtt[i] >= 0) answered++;
        // With no answered ping there is no median, so null is returned; Judge turns that into Cut
        // or NoAnswer.
        if (answered == 0) return null;

        var oks = new int[answered];
        int k = 0;
        for (int i = 0; i < n; i++) if (rtt[i] >= 0) oks[k++] = rtt[i];

        int median = Median(oks);

        // در نمونه کم، صدک نود و پنجم تقریبا همان بیشینه است.
        var sorted = (int[])oks.Clone();
        Array.Sort(sorted);
        // Nearest-rank index: 400 answers give ceil(380) - 1 = 379, and 10 answers give ceil(9.5)
        // - 1 = 9, which is the maximum.
        int p95 = sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * 0.95) - 1)];

        // جیتر: تغییر پینگ از یک بسته به بعدی. فقط روی بسته‌های جواب‌داده.
        long diffSum = 0;
        int diffC = 0, prev = -1;
        // Unanswered pings are skipped without resetting prev, so replies of 40, lost, 70 yield
        // one step of 30 across the gap.
        for (int i = 0; i < n; i++)
        {
            if (rtt[i] < 0) continue;
            if (prev >= 0)
            {
                diffSum += Math.Abs(rtt[i] - prev);
                diffC++;
            }
            prev = rtt[i];
        }
        // A single answered ping gives no step, so jitter is 0.
        int jitter = diffC == 0 ? 0 : Round(diffSum / (double)diffC);

        // Loss is measured against n, the number of pings sent; 3 lost out of 400 is 0.75, which
        // rounds to 1.
        int lossPct = Round((n - answered) * 100.0 / n);

        // نیمه‌گم: جواب داده شده ولی اینقدر دیر که پینگش خبری نمی‌دهد.
        int half = n - answered;
        // Lost pings start the count, and their -1 values never pass this test, so each one is
        // counted once and BadPct is never below LossPct.
        for (int i = 0; i < n; i++) if (rtt[i] > median + SpikeExtraMs) half++;
        int badPct = Round(half * 100.0 / n);

        return new Stats(n, answered, lossPct, median, p95, jitter, badPct);
    }

    /// <summary>بسته‌ها را به آرایه زمان و پینگ تبدیل می‌کند؛ بسته بی‌جواب پینگ ۱- می‌گیرد.</summary>
    public static (int[] at, int[] rtt) Arrays(IReadOnlyList<ProbePing> pings)
    {
        // Times in seconds become whole milliseconds, and a missing Ms becomes -1, the unanswered
        // marker that StatsOf expects.
        var at = pings.Select(p => Round(p.At * 1000)).ToArray();
        var rtt = pings.Select(p => p.Ms is double m ? Round(m) : -1).ToArray();
        return (at, rtt);
    }

    public static Stats? StatsOf(IReadOnlyList<ProbePing> pings)
    {
        var (at, rtt) = Arrays(pings);
        return StatsOf(at, rtt);
    }

    public static Entry Judge(string selection, string name, string countryCode, ProbeResult p, string? mode)
    {
        Entry E(LocationTestKind k, Stats? st) => new(selection, name, countryCode, k, st, mode);

        // A NoAnswer flow is handled before the null check; a null Flow is reported as Failed.
        if (p.Flow == FlowResult.NoAnswer) return E(LocationTestKind.NoAnswer, null);
        if (p.Flow == null) return E(LocationTestKind.Failed, null);

        var stats = StatsOf(p.Pings);
        // The pings exist but none was answered: a Cut flow stays Cut, and any other flow becomes
        // NoAnswer.
        if (stats == null) return E(p.Flow == FlowResult.Cut ? LocationTestKind.Cut : LocationTestKind.NoAnswer, null);

        // Even when stats exist, the location is Cut if its flow says so or if FlowTest.Holds
        // rejects the answered timeline over Seconds; the stats are then dropped, so the entry is
        // not Usable.
        bool cut = p.Flow == FlowResult.Cut
                || !FlowTest.Holds(p.Pings.Select(q => (q.At, q.Ms is not null)), Seconds);

        return cut ? E(LocationTestKind.Cut, null) : E(LocationTestKind.Pass, stats);
    }

    /// <summary>
    /// Scans once for the lowest cost among usable entries. On equal cost the earlier entry is
    /// kept, and null is returned when none is usable.
    /// </summary>
    public static Entry? Best(IEnumerable<Entry> all)
    {
        Entry? best = null;
        foreach (var e in all)
            if (e.Usable && (best == null || e.Stats!.Cost < best.Stats!.Cost))
                best = e;
        return best;
    }

    /// <summary>بهترین اول، جای ناپایدار آخر.</summary>
    public static List<Entry> Ranked(IEnumerable<Entry> all)
    {
        // The input is materialised because it is enumerated twice. OrderBy is stable, so equal
        // costs keep their input order, and unusable entries follow in their original order.
        var list = all.ToList();
        var usable = list.Where(e => e.Usable).OrderBy(e => e.Stats!.Cost).ToList();
        usable.AddRange(list.Where(e => !e.Usable));
        return usable;
    }

    /// <summary>جای دوم چند امتیاز از جای اول عقب است؟</summary>
    public static double Gap(IReadOnlyList<Entry> ranked) =>
        ranked.Count < 2 || !ranked[0].Usable || !ranked[1].Usable
            ? -1
            : ranked[1].Stats!.Cost - ranked[0].Stats!.Cost;

    public static string Headline(IReadOnlyList<Entry> ranked)
    {
        // Expects output from Ranked, where usable entries come first, so an unusable head means
        // none passed.
        if (ranked.Count == 0 || !ranked[0].Usable) return L.T("هیچ لوکیشنی با این اینترنت جواب پایدار نداد");
        var first = ranked[0];
        double gap = Gap(ranked);
        // With Ranked input, a negative gap means exactly one location passed.
        if (gap < 0) return L.T("فقط «") + first.Name + L.T("» جواب پایدار داد");
        // Costs of 90 and 98 give a gap of 8, which is under ClearGap, so the lead is called
        // narrow; costs of 90 and 110 name a clear winner.
        if (gap < ClearGap) return L.T("«") + first.Name + L.T("» کمی بهتر است، ولی تفاوتش با بقیه کم است");
        return L.T("برای این اینترنت «") + first.Name + L.T("» بهترین است");
    }

    /// <summary>چرا این لوکیشن بد/خوب است، به زبانی که کاربر می‌فهمد.</summary>
    public static string Reason(Entry e)
    {
        // Unusable entries get an empty reason.
        if (!e.Usable) return "";
        var s = e.Stats!;
        var sb = new StringBuilder();
        sb.Append(L.T("پینگ ")).Append(Fa(s.MedianMs)).Append(L.T(" میلی‌ثانیه"));
        sb.Append(L.T("، نوسان ")).Append(JitterWord(s.JitterMs));
        sb.Append(s.LossPct == 0 ? L.T("، بدون گم‌شدن بسته") : L.T("، ") + Fa(s.LossPct) + L.T("٪ بسته گم شد"));
        return sb.ToString();
    }

    /// <summary>نوسان را به یک واژه ساده تبدیل می‌کند.</summary>
    public static string JitterWord(int jitterMs) =>
        jitterMs <= 10 ? L.T("کم") : jitterMs <= Seconds ? L.T("معمولی") : jitterMs <= 30 ? L.T("زیاد") : L.T("خیلی زیاد");

    /// <summary>یک سطر پاکیزه که به کاربر نشان داده می‌شود.</summary>
    public static string Line(Entry e) => e.Kind switch
    {
        LocationTestKind.Pass when e.Stats != null =>
            L.T("پینگ ") + Fa(e.Stats.MedianMs) + L.T(" · نوسان ") + Fa(e.Stats.JitterMs) + " (" + JitterWord(e.Stats.JitterMs) + L.T(") · گم‌شدن ") + Fa(e.Stats.LossPct) + L.T("٪"),
        LocationTestKind.Pass => L.T("تست انجام نشد"),
        LocationTestKind.Cut => LocationTest.CutText,
        LocationTestKind.NoAnswer => LocationTest.NoAnswerText,
        LocationTestKind.Subscription => LocationTest.SubscriptionText,
        LocationTestKind.TierLocked => LocationTest.NotTestedText,
        _ => LocationTest.FailedText,
    };

    /// <summary>
    /// The invariant culture fixes the text handed to Fmt.PersianDigits regardless of the user's
    /// culture settings.
    /// </summary>
    private static string Fa(int n) => TelroVia.Ui.Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// سالم می‌ماند تا وقتی اینترنت عوض شود و تا ۱۲ ساعت.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromHours(12);

    /// <summary>
    /// نتیجه ذخیره‌شده یک شبکه؛ روی شبکه دیگر به کار نمی‌رود.
    /// </summary>
    public sealed record Saved(string Net, long AtMs, IReadOnlyList<Entry> Entries)
    {
        public bool Fresh(string netNow, long nowMs, TimeSpan? keep = null)
        {
            // A null network key, or one from a different network, never matches.
            if (Net == null || Net != netNow) return false;
            long age = nowMs - AtMs;
            // The age must be within keep, 12 hours by default, and the save time may lie at most
            // a minute ahead; if saved at 100000 ms, a now of 30000 is rejected and 50000 passes.
            return age <= (long)(keep ?? KeepFor).TotalMilliseconds && nowMs >= AtMs - 60000;
        }
    }

    /// <summary>
    /// آمار تمیز، از روی بسته‌هایی که مستقیم می‌روند.
    /// پاسخ ندادن (تونل خاموش، قالب نرسیده) یعنی گم‌شدن، نه «تاخیر بسیار بالا».
    /// </summary>
    public sealed class Stats
    {
        public int Sent { get; }
        public int Answered { get; }
        public int LossPct { get; }
        public int MedianMs { get; }
        public int P95Ms { get; }
        public int JitterMs { get; }
        public int BadPct { get; }
        public double Cost { get; }
        public Grade Grade { get; }

        public Stats(int sent, int answered, int lossPct, int medianMs, int p95Ms, int jitterMs, int badPct)
        {
            Sent = sent; Answered = answered; LossPct = lossPct;
            MedianMs = medianMs; P95Ms = p95Ms; JitterMs = jitterMs; BadPct = badPct;
            // Cost and Grade are derived here, so Stats rebuilt from JSON get them recomputed from
            // the stored figures.
            Cost = CostOf(medianMs, jitterMs, lossPct, badPct);
            Grade = GradeOf(Cost, lossPct);
        }
    }

    public sealed record Entry(string Selection, string Name, string CountryCode,
                               LocationTestKind Kind, Stats? Stats = null, string? Mode = null)
    {
        /// <summary>
        /// Best, Ranked, Gap and Reason rely on this check before dereferencing Stats.
        /// </summary>
        public bool Usable => Kind == LocationTestKind.Pass && Stats != null;

        /// <summary>
        /// سرور خروجی؛ اگر معلوم نباشد خالی می‌ماند.
        /// </summary>
        public string? Server { get; init; }
    }

    public static JsonObject ToJson(string net, long atMs, IEnumerable<Entry> entries)
    {
        var arr = new JsonArray();
        foreach (var e in entries)
        {
            var o = new JsonObject
            {
                ["sel"] = e.Selection,
                ["name"] = e.Name,
                ["cc"] = e.CountryCode,
                ["kind"] = KindName(e.Kind),
            };
            if (e.Mode != null) o["mode"] = e.Mode;
            if (e.Server != null) o["srv"] = e.Server;
            // Cost and Grade are not written; FromJson rebuilds them through the Stats
            // constructor.
            if (e.Stats is { } s)
            {
                o["sent"] = s.Sent; o["ans"] = s.Answered; o["loss"] = s.LossPct;
                o["med"] = s.MedianMs; o["p95"] = s.P95Ms; o["jit"] = s.JitterMs; o["bad"] = s.BadPct;
            }
            arr.Add(o);
        }
        // The time is stored in whole seconds, so 1234567 ms is saved as 1234 and read back as
        // 1234000.
        return new JsonObject { ["net"] = net, ["at"] = atMs / 1000, ["entries"] = arr };
    }

    /// <summary>
    /// Subscription and TierLocked share LOCKED, which KindOf reads back as Subscription; Failed
    /// and any other kind write FAILED.
    /// </summary>
    private static string KindName(LocationTestKind k) => k switch
    {
        LocationTestKind.Pass => "OK",
        LocationTestKind.Cut => "CUT",
        LocationTestKind.NoAnswer => "NO_ANSWER",
        LocationTestKind.Subscription or LocationTestKind.TierLocked => "LOCKED",
        _ => "FAILED",
    };

    /// <summary>
    /// Unknown or missing names give null, and FromJson skips those entries.
    /// </summary>
    private static LocationTestKind? KindOf(string? name) => name switch
    {
        "OK" => LocationTestKind.Pass,
        "CUT" => LocationTestKind.Cut,
        "NO_ANSWER" => LocationTestKind.NoAnswer,
        "LOCKED" => LocationTestKind.Subscription,
        "FAILED" => LocationTestKind.Failed,
        _ => null,
    };

    public static Saved? FromJson(JsonNode json)
    {
        // A non-object root, a missing entries array or a non-numeric at rejects the whole input.
        if (json is not JsonObject o) return null;
        if (o["entries"] is not JsonArray arr) return null;
        if (JsonFile.Num(o, "at") is not double at) return null;

        var list = new List<Entry>();
        foreach (var n in arr)
        {
            // Faulty entries are skipped one by one rather than failing the load: non-objects,
            // unknown kinds and entries without sel.
            if (n is not JsonObject e) continue;
            if (KindOf(JsonFile.Str(e, "kind")) is not { } kind) continue;
            if (JsonFile.Str(e, "sel") is not { } sel) continue;

            Stats? st = null;
            // Stats are rebuilt only when med is present; any other missing figure defaults to 0
            // before the cost is recomputed.
            if (JsonFile.Num(e, "med") is { } med)
                st = new Stats((int)(JsonFile.Num(e, "sent") ?? 0), (int)(JsonFile.Num(e, "ans") ?? 0),
                               (int)(JsonFile.Num(e, "loss") ?? 0), (int)med,
                               (int)(JsonFile.Num(e, "p95") ?? 0), (int)(JsonFile.Num(e, "jit") ?? 0), (int)(JsonFile.Num(e, "bad") ?? 0));

            list.Add(new Entry(sel, JsonFile.Str(e, "name") ?? "", JsonFile.Str(e, "cc") ?? "",
                               kind, st, JsonFile.Str(e, "mode")) { Server = JsonFile.Str(e, "srv") });
        }
        // A null net here makes Fresh reject the result.
        return new Saved(JsonFile.Str(o, "net"), (long)at * 1000, list);
    }

    /// <summary>
    /// Declared from best to worst, in the same order as GradeOf's thresholds.
    /// </summary>
    public enum Grade
    {
        Excellent,
        Good,
        Fair,
        Poor,
    }
}
