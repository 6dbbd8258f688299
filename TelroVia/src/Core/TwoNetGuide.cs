/*
 * The texts of the two-internets guide: its ways of getting a second internet, the tips, and the
 * lines about the connections seen on this computer.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public static class TwoNetGuide
{
    public static string MenuName => L.T("راهنمای دو اینترنت");
    public static string Intro => L.T("با دو اینترنت هم\u200Cزمان، بسته\u200Cهای بازی از هر دو می\u200Cروند و اگر یکی لگ بزند یا بسته گم کند، دیگری جایش را می\u200Cگیرد.");
    public static string WaysTitle => L.T("راه\u200Cهای داشتن اینترنت دوم");
    public static IReadOnlyList<TwoNetWay> Ways =>
    [
        new("smartphone", L.T("اینترنت گوشی با کابل USB"), L.T("ساده\u200Cترین راه: گوشی با کابل به کامپیوتر وصل می\u200Cشود."),
            [L.T("گوشی را با کابل USB به کامپیوتر وصل کن."), L.T("در تنظیمات گوشی USB tethering را روشن کن."), L.T("ای بوستر اینترنت دوم را خودش پیدا می\u200Cکند.")]),
        new("wifi", L.T("وای\u200Cفای و کابل با هم"), L.T("اگر دو مودم داری، یکی با کابل و دیگری با وای\u200Cفای وصل شود."),
            [L.T("کابل شبکه\u200Cی مودم اول را به کامپیوتر بزن."), L.T("وای\u200Cفای کامپیوتر را به مودم دوم وصل کن.")]),
        new("cable", L.T("دو کابل شبکه"), L.T("اگر کامپیوتر دو پورت شبکه دارد یا یک تبدیل USB به شبکه (USB LAN)، هر مودم با کابل خودش وصل شود."),
            [L.T("کابل مودم اول را به پورت شبکه\u200Cی کامپیوتر بزن."), L.T("کابل مودم دوم را به پورت دوم یا به تبدیل USB LAN بزن.")]),
    ];
    public static string TipsTitle => L.T("نکته\u200Cها");
    public static IReadOnlyList<string> Tips =>
    [
        L.T("اینترنت دوم فقط وقتی بازی باز است مصرف می\u200Cشود."),
        L.T("دو اینترنت از دو اپراتور مختلف بهتر جواب می\u200Cدهد."),
    ];
    public static string SeenTitle => L.T("اینترنت\u200Cهای این کامپیوتر");
    public static string Main => L.T("اصلی");
    public static string Second => L.T("دوم");
    public static string SeenNone => L.T("هیچ اینترنتی پیدا نشد.");
    public static string SeenOne => L.T("فقط یک اینترنت وصل است؛ اینترنت دوم را از یکی از راه\u200Cهای بالا وصل کن.");
    public static string SeenWhenOff => L.T("دو اینترنت وصل است؛ کلید «دو اینترنت هم\u200Cزمان» را در صفحه\u200Cی اصلی روشن کن.");

    /// <summary>The release note lines of the version that brought the guide.</summary>
    public static IEnumerable<string> WhatsNewLines =>
        [L.T("«دو اینترنت هم\u200Cزمان»: بسته\u200Cهای بازی از دو اینترنت با هم می\u200Cروند."), L.F("راهنمایش در منوی «{0}» است.", MenuName)];
}
