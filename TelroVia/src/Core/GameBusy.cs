/*
 * Supplies the localized warning text and the rule for when to show it before disconnecting or
 * changing mode during a game.
 */
using System.Windows;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// هشدار پیش از قطع اتصال یا عوض کردن حالت وقتی بازی وسط جست‌وجو یا مسابقه است.
/// </summary>
public static class GameBusy
{
    public static string Title => L.T("بازی در جریان است");

    public static string Body => L.T(
        "الان وسط جست‌وجوی حریف یا مسابقه هستی. اگر اتصال را قطع کنی یا حالتش را عوض کنی، " +
        "بازی ارتباطش را با سرور از دست می‌دهد و از جست‌وجو یا مسابقه بیرون می‌افتی. " +
        "بهتر است بعد از مسابقه این کار را بکنی.");

    public static string Ok => L.T("قطع کن");

    /// <summary>
    /// Asks only when some connection is active (full or DNS-only) and the game is either in a
    /// match or searching for one.
    /// </summary>
    public static bool ShouldAsk(bool connected, bool dnsOnly, bool matchLive, bool searching) =>
        (connected || dnsOnly) && (matchLive || searching);
}
