/*
 * Supplies the texts of the update prompt and decides whether to show it. It is shown only when a
 * latest-release record exists, ClientApi.Newer reports that version newer than current, and it
 * differs from the version last offered, so each release is offered once.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// پیشنهاد به‌روزرسانی وقتی نسخهٔ تازه‌تری از برنامه منتشر شده است
/// </summary>
public static class UpdateOffer
{
    public static string Title => L.T("نسخه‌ی جدید برنامه منتشر شد");
    public static string Body(string version) =>
        L.F("نسخه‌ی {0} آماده است؛ برای بهترین اتصال به‌روز کن", Fmt.Version(version));
    public static string Download => L.T("دانلود نسخه‌ی جدید");
    public static string Later => L.T("بعداً");

    /// <summary>فقط وقتی نسخهٔ تازه‌تری هست و همان نسخه قبلاً پیشنهاد نشده است</summary>
    public static bool ShouldOffer(LatestInfo? latest, string current, string? offered) =>
        latest != null && ClientApi.Newer(latest.Version, current) && latest.Version != offered;
}
