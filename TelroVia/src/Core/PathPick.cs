/*
 * Ranks every path of every server by an estimated cost in milliseconds and describes the best
 * ones in Persian. Measure pings each distinct host concurrently and returns a per-host
 * dictionary. Rank expands the servers into paths, scores each with Score (which relies on
 * Expected) and orders them. Describe formats the ranked list using that same dictionary. A host
 * missing from the dictionary, or one without a delay, gets the dead penalty, so unmeasured paths
 * sink below measured ones on the same side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace TelroVia.Core;

public sealed record PathMeasure(double? Ms, double Loss);

/// <summary>انتخاب راه رسیدن به سرور، با امتیازی که هم ترانزیت و هم گم‌شدن بسته را جریمه می‌کند.</summary>
public static class PathPicker
{
    public const string Auto = "auto", Direct = "direct", Iran = "iran", DnsOnly = "dns", Download = "download";
    public const string DefaultDnsAddresses = "203.0.113.10";
    public const double TransitMarginMs = 20;
    /// <summary>
    /// Used as the delay beyond the transit hop when a transit path has no BeyondMs.
    /// </summary>
    public const double UnknownBeyondMs = 60;
    /// <summary>
    /// Each percentage point of loss costs this many milliseconds, so 5% loss adds 20.
    /// </summary>
    public const double LossWeight = 4;
    public const double RankStepMs = 3;
    public const double BusyPenaltyMs = 1000;
    public const double DeadPenaltyMs = 10000;
    public const int Echoes = 4;

    public static bool IsPref(string? v) => v is Auto or Direct or Iran or DnsOnly or Download;

    public static List<TunnelConfig> Rank(IReadOnlyList<TunnelConfig> servers,
        IReadOnlyDictionary<string, PathMeasure> measured) => Rank(servers, measured, Auto);

    public static List<TunnelConfig> Rank(IReadOnlyList<TunnelConfig> servers,
        IReadOnlyDictionary<string, PathMeasure> measured, string pref, string? preferred = null)
    {
        // The side of the first server's first path decides the primary sort key, so paths on that
        // side always come before the others.
        bool transitFirst = TransitFirst(servers);
        var rows = new List<(TunnelConfig C, double Cost, int Idx)>();
        int k = 0;
        for (int i = 0; i < servers.Count; i++)
            foreach (var c in servers[i].Expand())
                rows.Add((c, Score(c, measured.GetValueOrDefault(c.Host), i), k++));
        // «مستقیم/از ایران»: اگر راهی از همان سمت هست، فقط همان سمت می‌ماند.
        if (pref is Direct or Iran)
        {
            bool wantTransit = pref == Iran;
            // If no path is on the requested side, nothing is removed and all paths are ranked.
            if (rows.Any(x => (x.C.Via == "transit") == wantTransit)) rows.RemoveAll(x => (x.C.Via == "transit") != wantTransit);
        }
        // Sort keys in order: same side as the first path, host equal to preferred (every path
        // matches when preferred is null), cost, then original position.
        return rows.OrderBy(x => (x.C.Via == "transit") != transitFirst).ThenBy(x => !SamePurpose(x.C, preferred))
            .ThenBy(x => x.Cost).ThenBy(x => x.Idx).Select(x => x.C).ToList();
    }

    static bool SamePurpose(TunnelConfig c, string? host) => host is null || c.Host == host;

    /// <summary>آیا نخستین راهِ سرور اول ترانزیت است.</summary>
    public static bool TransitFirst(IReadOnlyList<TunnelConfig> servers) =>
        servers.Count > 0 && servers[0].Paths.Count > 0 && servers[0].Paths[0].Via == "transit";

    public static double Score(TunnelConfig c, PathMeasure m, int rank)
    {
        // Example: a direct path at 40 ms with 2% loss on the second server costs 40 + 8 + 3 = 51,
        // while a transit path measured at 30 ms with no BeyondMs on the first server costs 30 +
        // 60 + 20 = 110.
        var cost = Expected(c, m) is double e ? e + m.Loss * LossWeight : DeadPenaltyMs;
        if (c.Via == "transit") cost += TransitMarginMs;
        if (c.Busy) cost += BusyPenaltyMs;
        return cost + rank * RankStepMs;
    }

    /// <summary>تأخیر مورد انتظار تا سرور؛ برای ترانزیت BeyondMs (یا مقدار پیش‌فرض) افزوده می‌شود.</summary>
    public static double? Expected(TunnelConfig c, PathMeasure? m)
    {
        if (m?.Ms is not double ms) return null;
        return c.Via == "transit" ? ms + (c.BeyondMs ?? UnknownBeyondMs) : ms;
    }

    public static bool HasChoice(IReadOnlyList<TunnelConfig> servers) => servers.Any(s => s.Paths.Count > 1);

    /// <summary>پینگ هم‌زمان همهٔ میزبان‌ها؛ میزبانی که در ۸ ثانیه پاسخ ندهد بی‌جواب با ۱۰۰٪ گم‌شدن ثبت می‌شود.</summary>
    public static Dictionary<string, PathMeasure> Measure(IEnumerable<string> hosts, string? src)
    {
        var tasks = hosts.Distinct().ToList().ToDictionary(h => h,
            h => Task.Run(() => WinNet.PingStats(h, Echoes, src, 0.25)));
        // Waits at most 8 seconds overall; tasks still running afterwards are reported with no
        // delay and 100% loss.
        Task.WaitAll([.. tasks.Values], TimeSpan.FromSeconds(8));
        return tasks.ToDictionary(kv => kv.Key,
            kv => kv.Value.IsCompletedSuccessfully
                ? new PathMeasure(kv.Value.Result.Avg, kv.Value.Result.Loss)
                : new PathMeasure(null, 100));
    }

    public static string Describe(IReadOnlyList<TunnelConfig> ranked, IReadOnlyDictionary<string, PathMeasure> measured, int max = 6) =>
        string.Join(" · ", ranked.Take(max).Select(c =>
        {
            var m = measured.GetValueOrDefault(c.Host);
            var ms = Expected(c, m);
            var via = c.Via == "transit" ? "از ایران " + Ui.Fmt.Iso(c.Host) : "مستقیم";
            // m is non-null here because Expected returns a delay only when a measurement exists;
            // loss is shown only when above zero.
            return $"{c.Label} {via} {(ms is double n ? Ui.Fmt.Ms(n) + (m!.Loss > 0 ? $" ({m.Loss:0}٪ گم)" : "") : "بی\u200Cجواب")}" + (c.Busy ? "، شلوغ" : "");
        }));
}
