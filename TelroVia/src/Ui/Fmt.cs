/*
 * Numbers, sizes, times and dates as the UI shows them: Persian digits and the Persian calendar,
 * or plain ASCII in English. Latin pieces in a Persian sentence are isolated with Iso.
 */
using System.Globalization;

namespace TelroVia.Ui;

public static class Fmt
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string Sep = " · ";

    public static string PersianDigits(string s) => L.English ? s
        : string.Concat(s.Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c == '.' ? '٫' : c));

    /// <summary>Keeps a left-to-right piece whole inside right-to-left text (a no-op in English).</summary>
    public static string Iso(string s) => L.English ? s : "\u2066" + s + "\u2069";

    /// <summary>A number rounded to a whole one, Latin digits.</summary>
    public static string R(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

    public static string D1(double v) => v.ToString("0.#", Inv);

    /// <summary>A byte count in the UI's digits and units.</summary>
    public static string Size(long bytes) => PersianDigits(Bytes(bytes));

    /// <summary>A byte count in ASCII with a Latin unit.</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = Math.Max(0, bytes);
        int i = 0;
        for (; v >= 1024 && i < units.Length - 1; i++) v /= 1024;
        return (i == 0 ? v.ToString("0", Inv) : v.ToString(v < 10 ? "0.##" : "0.#", Inv)) + " " + units[i];
    }

    public static string Traffic(long bytes) => Size(bytes);

    public static string Ms(double ms) => PersianDigits(Math.Round(ms).ToString(Inv)) + " ms";

    public static string Mbps(double v) => PersianDigits(v.ToString(v < 10 ? "0.#" : "0", Inv)) + " Mbps";

    public static string Toman(long toman) => PersianDigits(toman.ToString("#,0", Inv)) + L.T(" تومان");

    public static string Version(string version) => Iso(version);

    /// <summary>Seconds as m:ss, or h:mm:ss from an hour on.</summary>
    public static string Clock(double sec)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(sec)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    public static string Dur(double sec) => Clock(sec);

    /// <summary>A Unix time (seconds) as a local date, with the time of day when asked.</summary>
    public static string When(double unix, bool time = false) => Date(DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).ToLocalTime(), time);

    /// <summary>An ISO time from the server as a local date; the text itself when it doesn't parse.</summary>
    public static string WhenIso(string? iso, bool time = false) =>
        DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var t) ? Date(t.ToLocalTime(), time) : iso ?? "";

    /// <summary>A time in Tehran's clock, the one the shop's offers are set in.</summary>
    public static string Tehran(DateTimeOffset t)
    {
        TimeZoneInfo? tz = null;
        foreach (var id in new[] { "Asia/Tehran", "Iran Standard Time" })
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(id); break; } catch (Exception) { }
        return Date(tz is null ? t.ToOffset(TimeSpan.FromHours(3.5)) : TimeZoneInfo.ConvertTime(t, tz), true);
    }

    static string Date(DateTimeOffset t, bool time)
    {
        string d;
        if (L.English) d = t.ToString("yyyy-MM-dd", Inv);
        else
        {
            var pc = new PersianCalendar();
            d = $"{pc.GetYear(t.DateTime)}/{pc.GetMonth(t.DateTime):00}/{pc.GetDayOfMonth(t.DateTime):00}";
        }
        return PersianDigits(time ? d + " " + t.ToString("HH:mm", Inv) : d);
    }

    /// <summary>How long ago an ISO time was, in words.</summary>
    public static string Ago(string? iso, DateTimeOffset? now = null) =>
        DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var t) ? Ago(t, now) : "";

    public static string Ago(DateTimeOffset t, DateTimeOffset? now = null)
    {
        var d = (now ?? DateTimeOffset.Now) - t;
        return d.TotalMinutes < 1 ? L.T("همین حالا")
            : d.TotalHours < 1 ? PersianDigits(L.F("{0} دقیقه پیش", (int)d.TotalMinutes))
            : d.TotalDays < 1 ? PersianDigits(L.F("{0} ساعت پیش", (int)d.TotalHours))
            : d.TotalDays < 30 ? PersianDigits(L.F("{0} روز پیش", (int)d.TotalDays))
            : WhenIso(t.ToString("o", Inv));
    }

    /// <summary>A package's end as a date, and with <paramref name="now"/> the days left (null once past).</summary>
    public static (string, string?) PackageEnd(string? iso, DateTimeOffset? now)
    {
        string abs = WhenIso(iso);
        if (now is not { } n || !DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var end)) return (abs, null);
        int days = (int)Math.Ceiling((end - n).TotalDays);
        return (abs, days < 0 ? null : days == 0 ? L.T("امروز") : PersianDigits(L.F("{0} روز مانده", days)));
    }
}
