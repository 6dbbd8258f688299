/*
 * Supplies the localized texts, progress-bar math and choice logic for a search for the best
 * server location. During a search, callers pass the phase, done and total counts and elapsed
 * seconds to ProgressText, WaitLine and Fraction to drive the progress window. Decide turns test
 * scores and candidate pings into one AutoFindResult: a usable top score first, otherwise the
 * lowest ping, otherwise a no-answer result. ToJson and PingsOf save and read scores together with
 * pings. CanReuse accepts a saved result only from the same network, less than 15 minutes old, and
 * from a clock that has gone back by at most a minute. Reuse reruns Decide on the saved data,
 * limited to the locations online now.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>گفت‌وگوی «پیدا کردن بهترین لوکیشن همین حالا».</summary>
public static class BestLocation
{
    /// <summary>
    /// WaitLine compares with &gt;=, so at exactly 75 elapsed seconds the Slow line already
    /// replaces Calm.
    /// </summary>
    public const double SlowAfterSeconds = 75;
    // اندازه‌ی نشانگر پیشرفت تا حد «کمتر از ۶۴ ثانیه» باید کم‌وبیش با زمان واقعی
    // پیدا کردن لوکیشن هماهنگ باشد؛ هر دو را هم‌زمان تنظیم کنید.
    // پایان نشانگر بر ۶۰ ثانیه است؛ ۷۵ مرز «کند بودن» در متن بالاست.
    public const double ExpectedSeconds = 60;

    /// <summary>مقدار مجاز عقب رفتن ساعت (میلی‌ثانیه) برای استفاده‌ی دوباره از نتیجه‌ی ذخیره‌شده.</summary>
    public const long ClockSlackMs = 60_000;

    /// <summary>متن‌های همیشگی در پنجره‌ی پیشرفت</summary>
    public static string Title => Ui.L.T("در حال پیدا کردن بهترین لوکیشن برای اینترنت تو");
    /// <summary>
    /// WaitLine shows this line while elapsed time is under SlowAfterSeconds.
    /// </summary>
    public static string Calm => Ui.L.T("حدود یک دقیقه طول می‌کشد؛ صبر کن و برنامه را نبند");
    public static string Slow => Ui.L.T("هنوز در حال بررسی است؛ کمی بیشتر از معمول طول کشیده، کمی دیگر صبر کن");

    /// <summary>پس از گذشت SlowAfterSeconds خط «کند بودن»، وگرنه خط آرام‌کننده</summary>
    public static string WaitLine(double elapsedSeconds) => elapsedSeconds >= SlowAfterSeconds ? Slow : Calm;
    public static string Cancel => Ui.L.T("انصراف");

    public static string PingPhase => Ui.L.T("در حال سنجش پینگ لوکیشن‌ها…");
    public static string Checking(int total) => Ui.L.F("در حال بررسی {0} لوکیشن…", Fa(total));
    /// <summary>
    /// ProgressText caps done at total before calling Checked, so 7 of 6 shows as 6 of 6; with done
    /// at 0 it shows Checking instead.
    /// </summary>
    public static string Checked(int done, int total) => Ui.L.F("{0} از {1} لوکیشن بررسی شد", Fa(done), Fa(total));

    /// <summary>متن نوار در هر خبر از فرایند: در مرحله‌ی «sim» شمار لوکیشن‌های بررسی‌شده، وگرنه مرحله‌ی سنجش پینگ.</summary>
    public static string ProgressText(string phase, int done, int total)
        => phase == "sim" ? (done > 0 ? Checked(Math.Min(done, total), total) : Checking(total)) : PingPhase;
    public static string ReadyTitle => Ui.L.T("بهترین لوکیشن برای اینترنت تو");
    public static string ReadySub => Ui.L.T("برای وصل شدن دکمه‌ی پایین را بزن");
    public static string ConnectTo(string name) => Ui.L.F("اتصال به {0}", name);
    public static string Again => Ui.L.T("تست دوباره");
    /// <summary>
    /// Reuse puts this in the Note of each result it returns.
    /// </summary>
    public static string OldNote => Ui.L.T("نتیجه‌ی چند دقیقه پیش");
    /// <summary>
    /// Decide puts this in the Note of its lowest-ping fallback.
    /// </summary>
    public static string PingOnlyNote => Ui.L.T("فقط پینگ سنجیده شد؛ تست شبیه مسابقه انجام نشد");
    /// <summary>
    /// Decide's last resort uses this as the reason and NoneHint as the note, with a null choice
    /// id.
    /// </summary>
    public static string NoneAnswered => Ui.L.T("هیچ لوکیشنی جواب نداد؛ اینترنت را بررسی کن و دوباره امتحان کن");
    public static string NoneHint => Ui.L.T("اگر می‌خواهی، خودت یک لوکیشن را از فهرست انتخاب کن");
    public static string Cancelled => Ui.L.T("جستجو متوقف شد؛ هر وقت خواستی دوباره دکمه‌ی اتصال را بزن");
    public static string Stuck => Ui.L.T("جستجو بیشتر از حد معمول طول کشید و متوقف شد؛ دوباره دکمه‌ی اتصال را بزن");
    public static string Broke => Ui.L.T("پیدا کردن بهترین لوکیشن انجام نشد؛ دوباره امتحان کن");
    public static string Gone => Ui.L.T("این لوکیشن الان در دسترس نیست؛ دوباره تست کن");
    public static string AutoWhileConnected => Ui.L.T("«خودکار» انتخاب شد و اتصال قطع شد؛ دکمه‌ی اتصال را بزن تا بهترین لوکیشن برای اینترنتت پیدا شود");
    public static string AutoIdle => Ui.L.T("وصل شو تا بهترین لوکیشن برای اینترنت تو پیدا شود");
    public static string AutoTip => Ui.L.T("پیشنهاد: لوکیشن را روی «خودکار» بگذار تا بهترین لوکیشن برای اینترنتت انتخاب شود");

    /// <summary>نوار نارنجی زیر ردیف وصل‌شدن — وقتی کاربر لوکیشن را دستی انتخاب کرده و بیش از یک لوکیشن در دسترس است</summary>
    public static bool ShowAutoTip(bool direct, bool connectedOrBusy, bool searchOrResult,
                                   bool chosenByHand, bool locked, int onlineLocations)
        => !direct && !connectedOrBusy && !searchOrResult && chosenByHand && !locked && onlineLocations >= 2;

    /// <summary>همه‌ی متن‌های ثابت گفت‌وگو</summary>
    public static IReadOnlyList<string> AllTexts(string name = "هلند") =>
        [ Title, Calm, Slow, Cancel, PingPhase, Checking(6), Checked(3, 6), ReadyTitle, ReadySub,
          ConnectTo(name), Again, OldNote, PingOnlyNote, NoneAnswered, NoneHint, Cancelled,
          Stuck, Broke, Gone, AutoWhileConnected, AutoIdle, AutoTip ];

    /// <summary>عدد فارسی — از همان جدول Ui.Fmt تا همه‌ی عددهای فارسی یکجا باشند</summary>
    static string Fa(int n) => Ui.Fmt.PersianDigits(n.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>کسر پیمودن نوار تا این لحظه: مرحله‌ی سنجش، یا زمان گذشته وقتی مرحله‌ها می‌دوند.</summary>
    public static double Fraction(string phase, int done, int total, double elapsedSeconds)
    {
        // Test progress counts only in the "sim" phase with a positive total, and is scaled so a
        // finished count gives 0.98; for example 3 of 6 gives 0.49.
        var byStep = total > 0 && phase == "sim" ? Math.Min(1.0, done / (double)total) * 0.98 : 0.0;
        // Time progress divides by 64.8 seconds (ExpectedSeconds times 1.08) and is capped at
        // 0.92, which it reaches after about 59.6 seconds; 32.4 seconds gives 0.5, and negative
        // elapsed time counts as zero.
        var byTime = Math.Min(0.92, Math.Max(0, elapsedSeconds) / (ExpectedSeconds * 1.08));
        // The larger of the two wins and is then held between 0.03 and 0.98, so the bar never
        // looks empty or full; at time 0 with no steps it shows 0.03.
        return Math.Max(0.03, Math.Min(0.98, Math.Max(byStep, byTime)));
    }

    /// <summary>بهترین گزینه بر پایه‌ی امتیاز تست؛ اگر هیچ لوکیشنی تست نشده باشد، کمترین پینگ.</summary>
    public static AutoFindResult Decide(IReadOnlyList<SimScore.Entry> sim, IReadOnlyList<FindCandidate> candidates)
    {
        // Returns the first candidate with that id, or null when the id is absent or its ping was
        // not measured.
        double? PingOf(string id) => candidates.FirstOrDefault(c => c.Id == id)?.PingMs;

        // Keeps only scores whose selection is among the candidates; a candidate without a ping
        // still counts here.
        var withPing = sim.Where(e => candidates.Any(c => c.Id == e.Selection)).ToList();
        var ranked = SimScore.Ranked(withPing);
        // The test result is used only when the top-ranked entry is Usable; otherwise the code
        // falls through to the ping checks.
        if (ranked.Count > 0 && ranked[0].Usable)
        {
            var winner = ranked[0];
            // وقتی دو جا تقریباً برابرند، آن که پینگ کمتر دارد را می‌دهیم
            var gap = SimScore.Gap(ranked);
            // With a gap from 0 up to just under 12, the second entry wins only when both pings
            // are known and its ping is strictly lower, for example 40 ms against 55 ms.
            if (gap >= 0 && gap < 12)
            {
                var a = PingOf(ranked[0].Selection);
                var b = PingOf(ranked[1].Selection);
                if (a != null && b != null && b < a) winner = ranked[1];
            }
            return new AutoFindResult(winner.Selection, winner.Name, winner.CountryCode,
                SimScore.Reason(winner), null, Reused: false, PingOnly: false);
        }

        // اگر هیچ لوکیشنی تست شبیه‌ساز را انجام نداده باشد، کمترین پینگ پیشنهاد می‌شود.
        if (!withPing.Any(e => e.Kind is not (LocationTestKind.NotRun or LocationTestKind.Failed)))
        {
            // This runs only when every matched score is NotRun or Failed, including when there
            // are none. Equal pings keep candidate order because OrderBy is stable, and the reason
            // shows the ping rounded away from zero, so 42.5 becomes 43.
            var lowPing = candidates.Where(c => c.PingMs != null).OrderBy(c => c.PingMs).FirstOrDefault();
            if (lowPing != null)
                return new AutoFindResult(lowPing.Id, lowPing.Name, lowPing.CountryCode,
                    Ui.L.T("پینگ ") + Fa((int)Math.Round(lowPing.PingMs!.Value, MidpointRounding.AwayFromZero)) + Ui.L.T(" میلی‌ثانیه"), PingOnlyNote, true, false);
        }
        // Reached when the top score is unusable but some location did run the test, or when no
        // candidate has a ping.
        return new AutoFindResult(null, "", "", NoneAnswered, NoneHint, false, false);
    }

    // ==================== نگه داشتن نتیجه بین دو بار کلیک ====================

    public static readonly TimeSpan ReuseFor = TimeSpan.FromMinutes(15);

    /// <summary>نتیجه‌ی قبلی هنوز مال همین نشست و تازه است؟</summary>
    public static bool CanReuse(SimScore.Saved? saved, string netNow, long nowMs)
        => saved != null && saved.Net != null && saved.Net == netNow
           && nowMs - saved.AtMs < (long)ReuseFor.TotalMilliseconds
           && nowMs >= saved.AtMs - ClockSlackMs; // ساعت برگشته → تکرار نمی‌شود، دوباره می‌سنجیم

    /// <summary>امتیازها همراه پینگ‌ها — تا لوکیشنی که هست بین دو بار بماند</summary>
    public static JsonObject ToJson(string net, long atMs, IEnumerable<SimScore.Entry> sim, IEnumerable<FindCandidate> candidates)
    {
        // SimScore.ToJson builds the base object, and the pings are added next to it under
        // "pings".
        var json = SimScore.ToJson(net, atMs, sim);
        var pings = new JsonObject();
        // Candidates without a ping are left out, and a repeated id keeps its last ping. Each
        // value is rounded to one decimal, so 37.46 is stored as 37.5.
        foreach (var c in candidates)
            if (c.PingMs != null) pings[c.Id] = Math.Round(c.PingMs.Value, 1);
        json["pings"] = pings;
        return json;
    }

    public static Dictionary<string, double> PingsOf(JsonNode? json)
    {
        // A null node, a missing "pings" key or a value that is not an object gives an empty
        // dictionary; entries for which JsonFile.Num returns null are skipped.
        var d = new Dictionary<string, double>();
        if (json?["pings"] is JsonObject o)
            foreach (var kv in o)
                if (JsonFile.Num(kv.Value) is { } v) d[kv.Key] = v;
        return d;
    }

    /// <summary>همان گزینه را از نو تصمیم می‌گیرد، اگر ذخیره هنوز تازه باشد؛ وگرنه null.</summary>
    public static AutoFindResult? Reuse(SimScore.Saved saved, IReadOnlyDictionary<string, double> pings, IReadOnlyCollection<string> onlineIds)
    {
        // Saved scores for locations no longer online are dropped, so an offline location cannot
        // be picked again.
        var sim = saved.Entries.Where(e => onlineIds.Contains(e.Selection)).ToList();
        // Candidates are rebuilt from the online ids with blank names and country codes. Ids with
        // no saved ping get null, so the tie-break needs both pings saved. A score-based pick
        // still takes its name from the saved entry.
        var candidates = onlineIds.Select(id => new FindCandidate(id, "", "",
            pings.TryGetValue(id, out var p) ? p : null)).ToList();
        var pick = Decide(sim, candidates);
        // Freshness is not checked here; CanReuse tests age and network. A null choice or a
        // PingOnly result gives null, so only a test-based choice is reused.
        if (pick.ChoiceId == null || pick.PingOnly) return null;
        // The copy keeps Decide's choice and reason, marks it as reused and sets OldNote.
        return pick with { Reused = true, Note = OldNote };
    }
}
