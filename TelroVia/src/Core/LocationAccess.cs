/*
 * Builds a location's lock state from one catalog JSON object, fills in a localized badge and lock
 * note when the catalog leaves them out, and writes the state back to JSON. Tier names pass
 * through Tier before BadgeOf or NoteOf choose their text, so casing and spacing do not change
 * which text is picked.
 */
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// وضعیت قفل یک لوکیشن روی اشتراک فعلی کاربر، همان‌طور که کاتالوگ همراه هر لوکیشن
/// (<c>silver</c>/<c>gold</c>/<c>diamond</c>) برمی‌گرداند.
/// </summary>
public sealed record LocationAccess(
    string? MinTier,
    string Badge,
    bool Locked,
    string? LockedNote)
{
    /// <summary>رده‌های شناخته‌شده، از پایین به بالا.</summary>
    public static readonly IReadOnlyList<string> Tiers = ["silver", "gold", "diamond"];

    /// <summary>
    /// Badge for a location with no minimum tier; BadgeOf returns it for a null tier.
    /// </summary>
    public static string AllBadge => L.T("همه\u200Cی اشتراک\u200Cها");

    /// <summary>عنوان نشان برای آن رده؛ رده‌ی ناشناخته هم نشان عمومی می‌گیرد.</summary>
    public static string BadgeOf(string? minTier) => minTier switch
    {
        "silver" => L.T("نقره\u200Cای به بالا"),
        "gold" => L.T("طلایی به بالا"),
        "diamond" => L.T("ویژه\u200Cی الماس"),
        null => AllBadge,
        _ => L.T("اشتراک ویژه"),
    };

    /// <summary>متن محلی قفل برای آن رده.</summary>
    public static string NoteOf(string? minTier) =>
        (minTier switch
        {
            "silver" => L.T("این لوکیشن ویژه\u200Cی اشتراک نقره\u200Cای، طلایی و الماس است."),
            "gold" => L.T("این لوکیشن ویژه\u200Cی اشتراک طلایی و الماس است."),
            "diamond" => L.T("این لوکیشن ویژه\u200Cی اشتراک الماس است."),
            _ => L.T("این لوکیشن برای اشتراک فعلی\u200Cات باز نیست."),
        }) + L.T(" برای استفاده از آن، اشتراکت را ارتقا بده.");

    /// <summary>
    /// متن قفل: همان <c>lockedNote</c> که سرور می‌فرستد، مگر این که نباشد.
    /// </summary>
    public string Note => LockedNote is { Length: > 0 } s ? s : NoteOf(MinTier);

    /// <summary>نام رده به حروف کوچک؛ خالی، بلندتر از ۲۰ نویسه یا «null» یعنی بدون رده.</summary>
    public static string? Tier(string? t)
    {
        // Trims and lowercases, so " Gold " becomes "gold" and matches the switch arms in BadgeOf
        // and NoteOf.
        var s = t?.Trim().ToLowerInvariant();
        // An empty value, one over 20 characters, or the text null gives no tier; an unknown name
        // such as platinum is kept and gets the generic badge and note.
        return s is { Length: > 0 and <= 20 } and not "null" ? s : null;
    }

    /// <summary>
    /// از <c>servers[*].access</c> و <c>regions[*].access</c> کاتالوگ می‌خواند.
    /// </summary>
    public static LocationAccess? Parse(JsonNode? n)
    {
        // Arrays, plain values and missing nodes give no access state at all, not an unlocked one.
        if (n is not JsonObject) { return null; }
        var tier = Tier(Text(n, "minTier"));
        // Only a JSON true locks the entry; the string "true", the number 1 or a missing key leave
        // it open.
        var locked = n["locked"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
        // A blank badge or one over 60 characters is replaced by the tier's badge, and lockedNote
        // is dropped unless the entry is locked.
        return new LocationAccess(
            tier,
            Text(n, "badge")?.Trim() is { Length: > 0 and <= 60 } b ? b : BadgeOf(tier),
            locked,
            locked ? Text(n, "lockedNote")?.Trim() is { Length: > 0 } nt ? nt : null : null);
    }

    /// <summary>
    /// Values that are not strings, such as numbers, read as absent instead of throwing.
    /// </summary>
    private static string? Text(JsonNode n, string key) =>
        n[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// A null MinTier is written as JSON null, which Text reads back as absent.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["minTier"] = MinTier, ["badge"] = Badge,
            ["locked"] = Locked,
        };
        if (LockedNote is not null)
        {
            o["lockedNote"] = LockedNote;
        }
        return o;
    }
}
