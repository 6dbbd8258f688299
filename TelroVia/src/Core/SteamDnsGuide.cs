/*
 * Supplies the title and four ordered steps of the advice for DNS-only mode. Each string is passed
 * through L.T when read, and Steps builds a new array on every access.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// What the in-app booster will say on the DNS step when Steam still can't
/// connect in DNS-only mode.
/// </summary>
public static class SteamDnsGuide
{
    public static string Title => L.T("اگر Steam با «فقط DNS» باز نشد");

    public static string[] Steps => new[] {
        L.T("«حالت اتصال» را روی «دانلود» بگذار و دکمه‌ی پاور را بزن."),
        L.T("Steam و eFootball را باز کن و صبر کن تا به منوی اصلی بازی برسی."),
        L.T("حالا «حالت اتصال» را روی «فقط DNS» بگذار؛ ای بوستر خودش اتصال دانلود را قطع می‌کند و «فقط DNS» را روشن می‌کند."),
        L.T("اگر باز هم کار نکرد، «خودکار» را انتخاب کن و وصل شو."),
    };
}
