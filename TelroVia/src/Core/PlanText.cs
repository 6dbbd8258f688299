/*
 * Words a plan's usage, expiry and remaining time in Persian, and computes the progress bar
 * fraction and severity. Bar prefers the time-based progress from Period and falls back to the
 * byte-usage fraction. End and Until share NoEnd for plans without an expiry.
 */
using System;
using System.Globalization;
using TelroVia.Ui;

namespace TelroVia.Core;

public static class PlanText
{
    public static string Unlimited => L.T("حجم نامحدود");

    /// <summary>
    /// A limited plan with a total of zero or less gets the no-volume message rather than
    /// used-of-total figures.
    /// </summary>
    public static string Usage(TrafficInfo t) => t.NoTrafficLimit
        ? L.F("{0} مصرف شده · {1}", Fmt.Size(t.UsedBytes), Unlimited)
        : t.TotalBytes <= 0 ? L.T("حجمی برای این حساب ثبت نشده")
        : L.F("{0} از {1} مصرف شده · {2} باقی\u200Cمانده", Fmt.Size(t.UsedBytes), Fmt.Size(t.TotalBytes), Fmt.Size(t.RemainingBytes));

    public static string End(TrafficInfo t, DateTimeOffset? now = null)
    {
        if (t.Unlimited || t.ExpiresAt is null) return NoEnd;
        var (abs, rel) = Fmt.PackageEnd(t.ExpiresAt, now);
        return L.F("اعتبار تا {0}", abs) + (rel is null ? "" : " (" + rel + ")");
    }

    public static string Until(TrafficInfo t) => t.Unlimited || t.ExpiresAt is null ? NoEnd
        : L.F("تا {0}", Fmt.PackageEnd(t.ExpiresAt, null).Item1);

    public static string NoEnd => L.T("بدون تاریخ انقضا");

    static string Digits(int n) => Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture));
    static bool Iso(string? s, out DateTimeOffset t) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t);

    /// <summary>پیشرفت دوره برای ترافیک نامحدود: سهمی از دوره که سپری شده.</summary>
    public static (double Fraction, TimeSpan Period, TimeSpan Elapsed)? Period(TrafficInfo t, DateTimeOffset now)
    {
        // Period progress applies only to unlimited traffic on a plan that isn't Unlimited, with
        // both dates parsing and the end after the start; dates without an offset are read as UTC.
        if (!t.UnlimitedTraffic || t.Unlimited
            || !Iso(t.PeriodStartsAt, out var start) || !Iso(t.ExpiresAt, out var end) || end <= start) return null;
        var period = end - start;
        var elapsed = now - start;
        // Elapsed is clamped to the period, so a 30-day period checked 12 days in yields 0.4, and
        // any time before the start or after the end yields 0 or 1.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        if (elapsed > period) elapsed = period;
        return (elapsed.TotalSeconds / period.TotalSeconds, period, elapsed);
    }

    /// <summary>(پیشرفت، شدت): برای دوره آستانهٔ ۰٫۸۵، برای حجم ۰٫۸ و ۰٫۹۵؛ حساب غیرفعال همیشه Off.</summary>
    public static (double Fraction, string Severity) Bar(TrafficInfo t, DateTimeOffset now)
    {
        if (Period(t, now) is (var f, _, _)) return (f, !t.Active ? "Off" : f >= 0.85 ? "Warn" : "BrandGradient");
        // Example: 8.5 GB used of 10 GB gives 0.85, which is Warn; 9.6 of 10 gives 0.96, which is
        // Off even for an active account.
        var f2 = t.NoTrafficLimit ? 0.0 : t.TotalBytes > 0 ? Math.Clamp((double)t.UsedBytes / t.TotalBytes, 0, 1) : 0.0;
        return (f2, !t.Active || f2 >= 0.95 ? "Off" : f2 >= 0.8 ? "Warn" : "BrandGradient");
    }

    public static TimeSpan? Left(TrafficInfo t, DateTimeOffset now) =>
        !t.Unlimited && Iso(t.ExpiresAt, out var e) && e > now ? e - now : null;
}
