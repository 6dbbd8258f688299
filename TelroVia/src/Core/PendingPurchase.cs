/*
 * Saves an unfinished purchase as a small JSON object, with the start time in Unix seconds, and
 * rebuilds it from that object. This lets its status be polled later, until the watch window
 * passes.
 */
namespace TelroVia.Core;

using System.Text.Json.Nodes;

// خرید نیمه‌تمام — شناسهٔ پرداخت و پلن ذخیره می‌شود تا بعد از بازگشت از درگاه یا کرش
// وضعیتش پیگیری شود؛ پس از گذشت Watch از شروع، منقضی حساب می‌شود.
public sealed record PendingPurchase(string PaymentId, string PlanId, string PlanSlug, string PlanName,
                                     DateTimeOffset StartedAt) {
    public static readonly TimeSpan Watch = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The comparison is strictly greater: exactly 30 minutes after the start the purchase is still
    /// live, and at 30 minutes and 1 second it has expired.
    /// </summary>
    public bool Expired(DateTimeOffset now) => now - StartedAt > Watch;

    public JsonObject ToJson() => new() {
        ["id"] = PaymentId, ["planId"] = PlanId, ["slug"] = PlanSlug, ["plan"] = PlanName,
        ["at"] = StartedAt.ToUnixTimeSeconds()
    };

    public static PendingPurchase? FromJson(JsonNode? j) {
        if (j is not JsonObject || JsonFile.Str(j, "id") is not { Length: > 0 } id
            || JsonFile.Num(j, "at") is not { } at || at <= 0) return null;
        return new PendingPurchase(
            id, JsonFile.Str(j, "planId") ?? "", JsonFile.Str(j, "slug") ?? "",
            JsonFile.Str(j, "plan") ?? "", DateTimeOffset.FromUnixTimeSeconds((long)at));
    }
}
