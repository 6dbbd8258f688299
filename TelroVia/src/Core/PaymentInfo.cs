/*
 * Reads a payment-status reply from its nested payment object. A missing object or a blank id
 * gives null, and the other fields fall back to defaults.
 */
namespace TelroVia.Core;

using System.Text.Json.Nodes;

// وضعیت پرداخت از /payments/status — هر وضعیتی جز paid و failed، pending حساب می‌شود.
public sealed record PaymentInfo(string Id, string Status, string PlanName, long AmountToman, string? RefNumber) {
    public static PaymentInfo? Parse(JsonNode? r) {
        var p = r?["payment"];
        var id = p is JsonObject ? JsonFile.Str(p, "id")?.Trim() : null;
        if (string.IsNullOrEmpty(id)) return null;
        // A missing status becomes pending, so both Paid and Failed are false.
        var st = JsonFile.Str(p, "status") is "paid" or "failed" ? JsonFile.Str(p, "status")! : "pending";
        var refNo = JsonFile.Str(p, "refNumber")?.Trim();
        return new PaymentInfo(id, st, (JsonFile.Str(p, "planName") ?? "").Trim(),
            (long)Math.Max(0, JsonFile.Num(p, "amountToman") ?? 0), string.IsNullOrEmpty(refNo) ? null : refNo);
    }

    public bool Paid => Status == "paid";
    public bool Failed => Status == "failed";
}
