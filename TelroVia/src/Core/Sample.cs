/*
 * Stores one timed diagnostic sample as a positional JSON array and reads it back. Arrays shorter
 * than nine entries are accepted.
 */
namespace TelroVia.Core;

using System.Text.Json.Nodes;

// یک نمونهٔ تشخیصی با مهرِ زمانِ اندازه‌گیری.
// MatchIcmp/MatchTcp دو اندازه‌گیری جدا از یک مسیرند؛ MatchPing اولی را می‌دهد و اگر نبود دومی را.
// ستون‌های بعد از Tunnel اختیاری‌اند (نبودن = ندانستن، نه صفر).
// JSON آرایه‌ای است و ستون‌ها به همین ترتیب نوشته و خوانده می‌شوند.
public sealed record Sample(double T, double? MatchIcmp, double? MatchTcp, double? Tunnel,
    double? Router = null, double? Iran = null, double? Server = null, double? Signal = null, double? Load = null) {
    public double? MatchPing => MatchIcmp ?? MatchTcp;

    public JsonArray ToJson() => new(T, MatchIcmp, MatchTcp, Tunnel, Router, Iran, Server, Signal, Load);

    public static Sample? FromJson(JsonNode? n) {
        if (n is not JsonArray a || a.Count < 4) return null;
        // Indexes past the end of the array read as null, so a four-entry row gives null for
        // Router through Load.
        double? At(int i) => a.Count > i ? JsonFile.Num(a[i]) : null;
        // If the time entry reads as null, the whole row is dropped.
        return At(0) is { } t ? new Sample(t, At(1), At(2), At(3), At(4), At(5), At(6), At(7), At(8)) : null;
    }
}
