/*
 * Turns a payment-start reply into an id and a gateway address. It returns null when the trimmed
 * id is empty or longer than 100 characters, or when the url is not absolute https.
 */
namespace TelroVia.Core;

using System.Text.Json.Nodes;

// نتیجهٔ شروع پرداخت (/payments/start).
// آدرس درگاه فقط وقتی پذیرفته می‌شود که آدرس مطلق https باشد.
public sealed record PayStarted(string PaymentId, string Url) {
    public static PayStarted? Parse(JsonNode? r) {
        var pid = JsonFile.Str(r, "paymentId")?.Trim();
        if (pid is not { Length: > 0 and <= 100 }) return null;
        var url = JsonFile.Str(r, "url")?.Trim();
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps) return null;
        return new PayStarted(pid, u.AbsoluteUri);
    }
}
