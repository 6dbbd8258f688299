/*
 * Supplies the labels and the one-line summary for the invite-friends panel, with counts shown in
 * Persian digits.
 */
using System.Globalization;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>شماره‌هایی که «دعوت از دوستان» نشان می‌دهد.</summary>
public static class Invite
{
    public static string Title => L.T("دعوت از دوستان");

    public static string SignedUpUnit => L.T("نفر");

    public static string SignedUpLabel => L.T("با کد یا لینک دعوتت ثبت‌نام کرده‌اند");

    public static string DiscountsUnit => L.T("تخفیف");

    public static string DiscountsLabel => L.T("آماده برای خرید بعدی‌ات");

    public static string HowTo => L.T("کد یا لینک دعوتت را برای دوستانت بفرست؛ کد را موقع ساخت حساب در برنامه می‌نویسند.");

    /// <summary>خلاصهٔ یک سطر زیر آن دو شماره.</summary>
    public static string Summary(int invited, int discounts)
    {
        // Zero or negative invites give the encouragement text. The discount clause is added only
        // for a positive count, so (3, 0) gives just the signup sentence and (3, 2) adds the
        // discount sentence.
        if (invited <= 0)
            return L.T("هنوز کسی با کد یا لینک دعوتت ثبت‌نام نکرده؛ همین حالا برای دوستانت بفرست.");
        var s = Fa(invited) + L.T(" نفر با کد یا لینک دعوتت ثبت‌نام کرده‌اند.");
        return discounts <= 0 ? s : s + " " + Fa(discounts) + L.T(" تخفیف برای خرید بعدی‌ات آماده است.");
    }

    /// <summary>
    /// Formats with the invariant culture first so the digit conversion always receives ASCII
    /// digits.
    /// </summary>
    private static string Fa(int n)
        => Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture));
}
