/*
 * Tracks connection health from two inputs: adapter reports through Network and reachability
 * probes through Tested. Losing the adapter takes effect at once, and probe results are ignored
 * until the adapter returns. A failed probe needs FailsToShow misses in a row before NoInternet
 * shows, and one success clears it. Next returns the slow interval only while the state is Ok with
 * no pending miss. Title and Hint turn a state into messages and give null for Ok.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>وضعِ اینترنت: بی‌شبکگی و بی‌اینترنتی جدا از هم دیده می‌شوند.</summary>
public sealed class InternetState
{
    public enum Kind
    {
        Ok,
        /// <summary>کارت شبکه می‌گوید به چیزی وصل نیستی.</summary>
        NoNetwork,
        /// <summary>شبکه هست، نت نه.</summary>
        NoInternet,
    }

    public Kind Now { get; private set; }

    /// <summary>چند بار پشت‌هم نرسیدن تا «بی‌اینترنت» نشان داده شود.</summary>
    public const int FailsToShow = 2;

    /// <summary>
    /// Consecutive failed probes since the last success or adapter loss.
    /// </summary>
    int _fails;

    /// <summary>خبرِ کارت شبکه: بی‌شبکگی را فوراً می‌پذیرد.</summary>
    public Kind Network(bool hasNetwork)
    {
        if (!hasNetwork)
        {
            Now = Kind.NoNetwork;
            // Clearing the count here makes the probe streak start from zero after the adapter
            // comes back.
            _fails = 0;
        }
        else if (Now == Kind.NoNetwork)
        {
            // شبکه برگشت: تا آزمون بعدی فرض بر وصل بودن است
            Now = Kind.Ok;
        }
        return Now;
    }

    public Kind Tested(bool reached)
    {
        if (Now == Kind.NoNetwork)
            return Now; // تا کارت شبکه وصل نشده، آزمون چیزی را عوض نمی‌کند

        // Trace from Ok: the first miss keeps Ok but sets _fails to 1, which already switches Next
        // to EveryBad. The second miss sets NoInternet.
        if (reached)
        {
            _fails = 0;
            Now = Kind.Ok;
        }
        else if (++_fails >= FailsToShow)
        {
            Now = Kind.NoInternet;
        }
        return Now;
    }

    /// <summary>فاصلهٔ سرکشیِ بعدی: تا وقتی همه چیز درست است کندتر.</summary>
    public TimeSpan Next => Now == Kind.Ok && _fails == 0 ? Every : EveryBad;

    /// <summary>فاصلهٔ سرکشی وقتی مشکلی هست.</summary>
    public static readonly TimeSpan EveryBad = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan Every = TimeSpan.FromSeconds(10);

    public static string? Title(Kind k, bool wifi) => k switch
    {
        Kind.NoNetwork => L.T("کامپیوتر به اینترنت وصل نیست"),
        Kind.NoInternet => wifi ? L.T("به وای‌فای وصلی ولی اینترنت نمی‌رسد") : L.T("کابل شبکه وصل است ولی اینترنت نمی‌رسد"),
        _ => null,
    };

    public static string? Hint(Kind k, bool wifi) => k switch
    {
        Kind.NoNetwork => L.T("وای‌فای خاموش است یا کابل شبکه وصل نیست؛ وای‌فای را روشن کن یا کابل را وصل کن تا بتوانی وصل شوی و بازی کنی."),
        Kind.NoInternet => L.T("مودم را خاموش و روشن کن و اعتبار اینترنتت را بررسی کن")
                  + (wifi ? L.T("، یا به شبکه‌ی دیگری وصل شو.") : "."),
        _ => null,
    };

    public static string Settings => L.T("تنظیمات شبکه");
}
