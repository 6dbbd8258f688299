/*
 * Holds the terms-acceptance state that gates payment. The terms arrive once, and only after that
 * can the tick box be toggled. CanPay and Version expose the accepted version only while both
 * hold. Changed is raised on each real state change so listeners can re-read the properties.
 */
namespace TelroVia.Core;

// توافق با قوانین پیش از پرداخت — همان منطق RN: تا متن نیامده دکمه قفل است، بعد check.
public sealed class TermsConsent {
    public TermsInfo? Terms { get; private set; }
    public bool Ready { get; private set; }
    public bool Ticked { get; private set; }
    public bool CanPay => Ready && Ticked;
    /// <summary>
    /// Null unless payment is allowed, so callers get a version only once the terms are loaded and
    /// ticked.
    /// </summary>
    public int? Version => CanPay ? Terms?.Version : null;

    // تغییر حالت — UI گوش می‌دهد تا دکمه‌ها را قفل/باز کند
    public event Action? Changed;

    public void Arrived(TermsInfo terms) {
        if (Ready) return;
        Terms = terms;
        Ready = true;
        Changed?.Invoke();
    }

    public bool Tick(bool on) {
        // Returns false before the terms arrive; setting the same value again returns true without
        // raising Changed.
        if (!Ready) return false;
        if (Ticked == on) return true;
        Ticked = on;
        Changed?.Invoke();
        return true;
    }

    public static string Title => TelroVia.Ui.L.T("قوانین و مقررات");
    public static string Accept => TelroVia.Ui.L.T("قوانین و مقررات را خواندم و می\u200Cپذیرم");
    public static string Loading => TelroVia.Ui.L.T("در حال گرفتن متن قوانین…");
    public static string Failed => TelroVia.Ui.L.T("متن قوانین الان باز نشد.");
    public static string OnSite => TelroVia.Ui.L.T("خواندن در سایت");
}
