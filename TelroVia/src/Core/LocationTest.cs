/*
 * Turns the attempts of a location test into one verdict and renders that verdict, and each
 * attempt, as text for the row and the log. ProbeResult.Parse reads the JSON line a probe prints
 * into a result: Flow maps its result word onto FlowResult, and Median gives the row's latency.
 * Choose ranks ProbeTry records, each holding a FlowResult and an optional latency, into a
 * LocationTestOutcome. The outcome's Text and LogLine draw on the same shared texts in
 * LocationTest, so the row and the log word each kind the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>One way a location test run ends.</summary>
public enum LocationTestKind { Pass, Cut, NoAnswer, Subscription, Failed, TierLocked, Locked, Forbidden, Unavailable, NotRun }

/// <summary>One attempt of one way: which choice, which way, and what came of it.</summary>
public sealed record ProbeTry(string Server, string Host, string Mode, FlowResult? Result, double? Ms = null, string? Error = null);

/// <summary>The verdict of a location test run on one user of the server.</summary>
public sealed record LocationTestOutcome(
    LocationTestKind Kind, string? Mode = null, double? Ms = null, string? Server = null)
{
    /// <summary>
    /// Only LogLine reads this, and only in its fallback arm for Failed, where a non-empty value is
    /// appended in parentheses; Text ignores it.
    /// </summary>
    public string? Why { get; init; }

    /// <summary>What the row shows — exactly what a call through the tunnel finds.</summary>
    public string Text => Kind switch
    {
        LocationTestKind.Pass => LocationTest.PassText(Mode ?? "stun", Ms ?? 0),
        LocationTestKind.Cut => LocationTest.CutText,
        LocationTestKind.NoAnswer => LocationTest.NoAnswerText,
        LocationTestKind.Subscription => LocationTest.SubscriptionText,
        LocationTestKind.TierLocked => LocationTest.NotTestedText,
        _ => LocationTest.FailedText,
    };
}

/// <summary>What every path that examines a location says — the full app's log and the GUI's row.</summary>
public static class LocationTest
{
    public static string Button => L.T("تست");
    public static string Running => L.T("در حال تست…");

    public const int FetchesPerHour = 20;

    public static string CutText => L.T("بعد از چند لحظه بسته می\u200Cشود");
    public static string NoAnswerText => L.T("جواب نمی\u200Cدهد");
    public static string SubscriptionText => L.T("اشتراک لازم است");
    public static string FailedText => L.T("تست انجام نشد");

    /// <summary>
    /// Shown for the TierLocked kind, both in the row and as the start of its log line.
    /// </summary>
    public static string NotTestedText => L.T("تست نشد");

    /// <summary>
    /// Any mode other than "plain", null included, gets the STUN word; Text also falls back to
    /// "stun" when Mode is null.
    /// </summary>
    public static string ModeWord(string mode) => L.T(mode == "plain" ? "مستقیم" : "با STUN");

    public static string PassText(string mode, double ms) =>
        L.F("پایدار · {0}{1}{2}", ModeWord(mode), Fmt.Sep, Fmt.Ms(ms));

    /// <summary>Whether the test measures this row: a real choice, not an automatic, gate, download or imported one.</summary>
    public static bool Testable(ServerChoice c) =>
        !c.Auto && !c.Gate && !c.Download && !c.Imported
        && !GateInfo.IsOwnerChoice(c.Id) && !GateInfo.IsDownloadChoice(c.Id);

    /// <summary>The middle one of the given values, or null when there are none.</summary>
    public static double? Median(IEnumerable<double> values)
    {
        // Sorted first, so {5,1,3} gives 3 and {4,1,3,2} gives (2+3)/2 = 2.5; an empty input gives
        // null rather than throwing.
        double[] a = values.Order().ToArray();
        return a.Length == 0 ? null : a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }

    /// <summary>The latency the GUI row shows, from a probe's returned pings: the median of the hold's pings, drops discounted.</summary>
    public static double? HoldMedian(IEnumerable<ProbePing> pings) => Median(pings.Where(p => p.Ms is not null).Select(p => p.Ms!.Value));

    /// <summary>
    /// The verdict of a run: the first way that answered and held, else the cut, else no answer, else failed.
    /// </summary>
    public static LocationTestOutcome Choose(IEnumerable<ProbeTry> tries)
    {
        // Materialized once because up to three scans below walk the same tries.
        var all = tries.ToList();
        // The first Ok in input order wins, so the caller's order of tries decides which mode and
        // server are reported; a missing Ms becomes 0.
        if (all.FirstOrDefault(t => t.Result == FlowResult.Ok) is { } ok)
            return new LocationTestOutcome(LocationTestKind.Pass, ok.Mode, ok.Ms ?? 0, ok.Server);
        // Priority falls through as Cut, then NoAnswer, then Failed. An empty list, or one whose
        // results are all null, yields Failed. This method never produces Subscription or
        // TierLocked.
        if (all.Any(t => t.Result == FlowResult.Cut)) return new LocationTestOutcome(LocationTestKind.Cut);
        if (all.Any(t => t.Result == FlowResult.NoAnswer)) return new LocationTestOutcome(LocationTestKind.NoAnswer);
        return new LocationTestOutcome(LocationTestKind.Failed);
    }

    /// <summary>The location test line in the log — the outcome and where it was made.</summary>
    public static string LogLine(string name, LocationTestOutcome o)
    {
        // Latency is rounded half away from zero, so 12.5 shows as 13ms. The server is appended
        // only when it is non-empty, and a null Mode reaches ModeWord as the STUN word.
        string r = o.Kind switch
        {
            LocationTestKind.Pass => $"پایدار، {ModeWord(o.Mode!)}، {Math.Round(o.Ms ?? 0, MidpointRounding.AwayFromZero):0}ms" + (o.Server is { Length: > 0 } s ? $" ({s})" : ""),
            LocationTestKind.Cut => CutText,
            LocationTestKind.NoAnswer => NoAnswerText,
            LocationTestKind.Subscription => SubscriptionText,
            LocationTestKind.TierLocked => NotTestedText + " (برای اشتراک این حساب باز نیست)",
            _ => FailedText + (o.Why is { Length: > 0 } w ? $" ({w})" : ""),
        };
        return $"تست لوکیشن {name}: {r}";
    }

    /// <summary>One attempt of one way in the log's per-user detail lines.</summary>
    public static string TryLine(string name, ProbeTry t)
    {
        // A null Result lands in the last arm, which appends the try's error only when it is
        // non-empty.
        string r = t.Result switch
        {
            FlowResult.Cut => "جواب داد و بعد از چند ثانیه قطع شد",
            FlowResult.NoAnswer => "جواب نداد",
            FlowResult.Ok => "پایدار",
            _ => "اجرا نشد" + (t.Error is { Length: > 0 } e ? ": " + e : ""),
        };
        return $"تست لوکیشن {name}، {t.Server} ({t.Host}) {FlowMode.Name(t.Mode)}: {r}";
    }
}

/// <summary>One ping's result: when it was measured (Unix seconds), or `(t, null)` for a drop.</summary>
public sealed record ProbePing(double At, double? Ms)
{
    public bool Ok => Ms != null;
}

/// <summary>The result of one `probe-line` call — one sample of one host, under one setting.</summary>
public sealed record ProbeResult(string Result, double? FirstMs, int Port, IReadOnlyList<ProbePing> Pings, string? Error = null)
{
    /// <summary>The way the answer went, as the runs know it.</summary>
    public FlowResult? Flow => Result switch { "ok" => FlowResult.Ok, "cut" => FlowResult.Cut, "none" => FlowResult.NoAnswer, _ => null };

    /// <summary>The latency the GUI row shows, from the returned pings: the median of the hold's pings.</summary>
    public double? Median => LocationTest.HoldMedian(Pings);

    /// <summary>
    /// Because its result word is "error", Flow is null; with no pings, Median is null too.
    /// </summary>
    public static ProbeResult Failed(string why) => new("error", null, 0, [], why);

    /// <summary>The `probe-line` stdout, parsed: the first line that holds a JSON object.</summary>
    public static ProbeResult Parse(string output)
    {
        // Null output gives a null line and so the "printed nothing" result. Trimming drops a
        // trailing \r. Only the first line starting with '{' is parsed, so an object spread over
        // several lines fails below as "bad result".
        string? line = output?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith('{'));
        if (line is null) return Failed("the probe printed nothing");
        try
        {
            JsonNode doc = JsonNode.Parse(line)!;
            string? result = JsonFile.Str(doc, "result");
            // A missing result word, or any word outside these four, is rejected.
            if (result is not ("ok" or "cut" or "none" or "error")) return Failed("bad result");
            var pings = new List<ProbePing>();
            if (doc["pings"] is JsonArray arr)
                foreach (JsonNode? p in arr)
                {
                    // A ping without a numeric "at" is skipped, while a missing or negative "ms"
                    // records a drop, so {"at":10,"ms":-1} becomes (10, null).
                    if (JsonFile.Num(p, "at") is not { } at) continue;
                    double? ms = JsonFile.Num(p, "ms") is { } m && m >= 0 ? m : null;
                    pings.Add(new ProbePing(at, ms));
                }
            // A missing port becomes 0, and a fractional one is truncated by the cast. Error text
            // is kept only for "error" results, falling back to the word "error".
            return new ProbeResult(result, JsonFile.Num(doc, "firstMs"), (int)(JsonFile.Num(doc, "port") ?? 0), pings,
                result == "error" ? JsonFile.Str(doc, "error") ?? "error" : null);
        }
        catch (JsonException) { return Failed("bad result"); }
    }
}
