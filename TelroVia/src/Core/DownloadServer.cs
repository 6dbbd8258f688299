/*
 * Holds the static rules and texts for the fast download server: which server choice to preselect,
 * which gateway to use, how a saved download choice is migrated, and which package (the account's
 * download package or its main traffic) applies. Package texts are picked by checking Shared
 * first, then Trial, then the status string. CardLine joins those texts with sizes and expiry into
 * one line. Session is a snapshot of connection state, with Down as the not-connected default.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// سرور دانلود سریع آپدیت‌ها: انتخاب سرور، بسته‌ی دانلود و متن‌های وضعیت آن
/// </summary>
public static class DownloadServer
{
    public static string Name => L.T("دانلود سریع آپدیت‌ها");

    /// <summary>
    /// Built from Name on every read, so it follows whatever Name returns at that moment.
    /// </summary>
    public static string CardTitle => $"{Name}{L.T(": خودکار")}";

    /// <summary>کاربر اشتراک اصلی فعال ندارد و فقط بسته‌ی دانلود سریعش فعال است</summary>
    public static bool DownloadOnly(AccountInfo? a) =>
        a?.Traffic is { Active: false } && a.Download is { Active: true };

    /// <summary>
    /// Tries the fallbacks in order: the saved choice if fully unlocked, then the first unlocked
    /// non-download non-auto choice, then any download choice, then the saved choice even if
    /// Locked, then any non-auto choice not TierLocked, then the first entry. For example, if the
    /// saved choice is Locked and every game server is locked, a download choice wins before the
    /// locked saved one.
    /// </summary>
    public static ServerChoice Pick(IReadOnlyList<ServerChoice> all, string saved) =>
        all.FirstOrDefault(c => c.Id == saved && !c.Locked && !c.TierLocked)
        ?? all.FirstOrDefault(c => !c.Download && !c.Locked && !c.Auto && !c.TierLocked)
        ?? all.FirstOrDefault(c => c.Download)
        ?? all.FirstOrDefault(c => c.Id == saved && !c.TierLocked)
        ?? all.FirstOrDefault(c => !c.Auto && !c.TierLocked)
        ?? all.FirstOrDefault()!;

    /// <summary>
    /// از میان درگاه‌های دانلود، همانی که هاستش با هاست بازی یکی است؛ وگرنه اولین درگاه دانلود
    /// </summary>
    public static GateInfo? Prefer(IEnumerable<GateInfo> gates, string? gameHost)
    {
        var all = gates.Where(g => g.IsDownload).ToList();
        // The host is trimmed and compared ignoring case, so " Example.com " matches a gate whose
        // Host is "example.com". A null or blank host skips matching and takes the first download
        // gate, and the method returns null when no gate is a download gate.
        var host = gameHost?.Trim();
        return (string.IsNullOrEmpty(host) ? null : all.FirstOrDefault(
                   g => string.Equals(g.Host, host, StringComparison.OrdinalIgnoreCase)))
               ?? all.FirstOrDefault();
    }

    /// <summary>
    /// سرور دانلود در انتخابگر سرور مستقل نمایش داده نمی‌شود
    /// </summary>
    public static List<ServerChoice> ForPicker(IEnumerable<ServerChoice> all) =>
        all.Where(c => !c.Download).ToList();

    /// <summary>
    /// اگر سرور ذخیره‌شده سرور دانلود باشد «خودکار» جایش می‌نشیند
    /// </summary>
    public static string MigrateSaved(string saved) =>
        GateInfo.IsDownloadChoice(saved) ? "auto" : saved;

    /// <summary>بسته و مصرف: وقتی سرور دانلود انتخاب شده از دانلودِ خودِ حساب می‌آید</summary>
    public static TrafficInfo? PackageOf(AccountInfo a, string choiceId) =>
        GateInfo.IsDownloadChoice(choiceId) ? a.Download : a.Traffic;

    public static string PlansButton => L.T("اشتراک نامحدود (بازی و دانلود)");
    /// <summary>
    /// The shared upsell suffix, reused by Message and SharedEnded.
    /// </summary>
    static string GetUnlimited => L.T("برای ادامه‌ی دانلود «") + PlansButton + L.T("» را از «اشتراک‌ها» بگیر");
    public static string NoAccess => L.T("برای دانلود سریع آپدیت‌ها «") + PlansButton + L.T("» را از «اشتراک‌ها» بگیر");

    /// <summary>
    /// Any status other than "exhausted" or "expired" gets NoAccess, including "active" and unknown
    /// values.
    /// </summary>
    public static string Message(string status) => status switch
    {
        "exhausted" => L.T("حجم بسته‌ی دانلود تمام شد؛ ") + GetUnlimited,
        "expired" => L.T("مهلت بسته‌ی دانلود تمام شد؛ ") + GetUnlimited,
        _ => NoAccess
    };

    /// <summary>
    /// Any unrecognised status falls to the "no active package" title.
    /// </summary>
    public static string Title(string status) => status switch
    {
        "active" => L.T("بسته‌ی دانلود فعال"),
        "exhausted" => L.T("حجم بسته‌ی دانلود تمام شده"),
        "expired" => L.T("مهلت بسته‌ی دانلود تمام شده"),
        _ => L.T("بسته‌ی دانلود فعالی نداری")
    };

    public static string Hint => L.T("فقط برای دانلود به‌روزرسانی بازی‌ها (Steam و خود بازی) است؛ برای بازی آنلاین یکی از سرورهای بازی را انتخاب کن");

    public static string TrialTitle => L.T("تست رایگان دانلود سریع");

    public static string TrialNote =>
        L.T("این ۵۰ مگ رایگان برای این است که ببینی دانلود سریع آپدیت‌ها با اینترنتت کار می‌کند یا نه. اگر به کارت آمد، «") +
        PlansButton + L.T("» را از «اشتراک‌ها» بگیر.");

    public static string TrialEnded =>
        L.T("تست رایگان دانلود سریع تمام شد؛ اگر دانلود با اینترنتت خوب کار کرد، «") + PlansButton + L.T("» را از «اشتراک‌ها» بگیر");

    public static string SharedNote =>
        L.T("آپدیت بازی‌ها و دانلودهای Steam خودکار و سریع دانلود می‌شوند، از همان حجم اشتراکت.");

    public static string SharedEnded => L.T("حجمت تمام شد؛ ") + GetUnlimited;

    /// <summary>عنوان وضعیت بسته برای هر سه منبع</summary>
    public static string Title(TrafficInfo d)
    {
        // Shared is checked before Trial, so a package flagged as both gets the shared texts, and
        // for a trial package the Status is ignored.
        if (d.Shared) return d.Active ? Name : L.T("حجم دانلود سریع تمام شده");
        return d.Trial ? TrialTitle : Title(d.Status);
    }

    /// <summary>پیام بسته‌ی غیرفعال برای هر سه منبع</summary>
    public static string Message(TrafficInfo d) =>
        d.Shared ? SharedEnded : d.Trial ? TrialEnded : Message(d.Status);

    /// <summary>خط اطلاعات کارت </summary>
    public static string CardLine(TrafficInfo d)
    {
        // An inactive package shows its message instead of details, and an active shared package
        // adds no line.
        if (!d.Active) return Message(d);
        if (d.Shared) return "";
        // NoTrafficLimit takes precedence over sizes, and a TotalBytes of zero or less leaves this
        // part empty.
        var left = d.NoTrafficLimit ? PlanText.Unlimited
            : d.TotalBytes > 0 ? L.F("{0} از {1} باقی‌مانده", Fmt.Size(d.RemainingBytes), Fmt.Size(d.TotalBytes))
            : "";
        // Empty parts are dropped before joining, so no separator is doubled. For example, a trial
        // with sizes but no ExpiresAt gives the trial title and the remaining-size text with one
        // separator.
        return string.Join(" · ", new[] { d.Trial ? TrialTitle : "", left,
            d.Unlimited || d.ExpiresAt is null ? "" : PlanText.Until(d) }.Where(x => x.Length > 0));
    }

    public static string ActiveNote(TrafficInfo d) => d.Shared ? SharedNote : d.Trial ? TrialNote : Hint;

    /// <summary>بسته‌ی خالی، تست رایگان یا بسته‌ی غیرفعال ارتقا را پیشنهاد می‌کند</summary>
    public static bool OffersPlans(TrafficInfo d) => d is null || d.Trial || !d.Active;

    public static string Connected => L.T(
        "وصل شدی؛ حالا به‌روزرسانی بازی را در Steam شروع کن (اگر دانلود از قبل در جریان بود، یک بار متوقف و دوباره شروعش کن)");

    public static readonly TimeSpan AccountEvery = TimeSpan.FromSeconds(20);
}

/// <summary>
/// Every property is init-only except Fec and FecSuspended. Because Down is one shared instance,
/// setting those flags on it changes them for every holder of Down.
/// </summary>
public sealed class Session
{
    public bool Up { get; init; }
    public string Mode { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string ServerIp { get; init; } = "";
    public string Via { get; init; } = "direct";
    public string ServerName { get; init; } = "";
    public bool Fec { get; set; }
    public bool FecSuspended { get; set; }
    public string Routing { get; init; } = "game";
    public string ClientIp { get; init; } = "";
    public long Since { get; init; }
    public string? Node { get; init; }
    public bool Sharing { get; init; }
    public int Port { get; init; }
    public int FecPort { get; init; }
    public string? Proto { get; init; }
    public string Open { get; init; } = "stun";

    /// <summary>وضعیت وصل‌نبودن</summary>
    public static readonly Session Down = new();
}
