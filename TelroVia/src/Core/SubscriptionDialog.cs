/*
 * Shows the subscription prompt through the caller's ask callback, opens the plans page only when
 * the user chooses to buy, and returns that choice.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public static class SubscriptionDialog
{
    public const string Target = "plans";

    public static string Title => L.T("اشتراک لازم است");
    public static string Body => L.T("برای استفاده از این لوکیشن باید اشتراک بازی بخری.");
    public static string Buy => L.T("خرید اشتراک");
    public static string Close => L.T("بستن");

    public static async Task<bool> Run(Func<string, string, string, string, Task<bool>> ask, Action<string> go)
    {
        bool buy = await ask(Title, Body, Buy, Close);
        if (buy) go(Target);
        return buy;
    }
}
