/*
 * Applies the server's subscription locks to the location lists. From turns a 403 refusal with the
 * location_locked code into a lock note and tier. Lock marks the matching ApiServer entry locked
 * with that note, and Saved switches a saved choice that is now locked to auto. Searchable drops
 * locked choices, and AllTexts gathers this flow's strings, including every tier badge and note.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// قفل اشتراک روی لوکیشن‌ها؛ وضعیت هر لوکیشن <see cref="LocationAccess"/> است.
/// سرور انتخاب لوکیشن قفل‌شده را با <c>403</c> و کد <see cref="RefusalCode"/> رد می‌کند.
/// </summary>
public static class LocationLocks
{
    /// <summary><c>code</c> پاسخ ۴۰۳ برای لوکیشن قفل‌شده.</summary>
    public const string RefusalCode = "location_locked";

    public const string Target = "plans";

    public const int MaxSkips = 4;

    public static string Title => L.T("این لوکیشن ویژه\u200Cی اشتراک بالاتر است");
    public static string Plans => L.T("اشتراک\u200Cها");
    public static string Close => L.T("بستن");

    /// <summary>
    /// از پاسخ ۴۰۳ قفل لوکیشن، متن (خود <c>message</c> یا متن محلی رده) و رده را برمی‌گرداند؛
    /// برای هر خطای دیگر <c>null</c>.
    /// </summary>
    public static (string Note, string? Tier)? From(ApiException? e)
    {
        // Any other status or code gives null, so callers handle it as an ordinary error.
        if (e is not { Status: 403 } || e.Code != RefusalCode) { return null; }
        // The tier is normalized the same way as catalog tiers, so "GOLD" from the server picks
        // the gold note.
        var rank = LocationAccess.Tier(JsonFile.Str(e.Body, "minTier"));
        var n = JsonFile.Str(e.Body, "message")?.Trim();
        // A blank message falls back to the tier's local note, or to the generic note when there
        // is no tier.
        return (n is { Length: > 0 } ? n : LocationAccess.NoteOf(rank), rank);
    }

    /// <summary>
    /// A null choice, or one with no access state, counts as not locked.
    /// </summary>
    public static bool Locked(ServerChoice? c) => c?.Access?.Locked == true;

    /// <summary>
    /// A server with no access state counts as open.
    /// </summary>
    public static bool Open(ApiServer s) => s.Access is not { Locked: true };

    /// <summary>لوکیشن قفل‌شده در جستجو شرکت نمی‌کند.</summary>
    public static bool Searchable(ServerChoice c) =>
        LocationTest.Testable(c) && c.Online && !c.Locked && !Locked(c);

    /// <summary>
    /// لوکیشن ذخیره‌شده‌ای که قفل است به حالت خودکار برمی‌گردد.
    /// </summary>
    public static string? Saved(string? saved, IEnumerable<ServerChoice> all) =>
        saved is not null && all.Any(c => c.Id == saved && Locked(c)) ? "auto" : saved;

    /// <summary>
    /// لوکیشن با شناسه‌ی داده‌شده را با متن و رده‌ی داده‌شده قفل می‌کند؛ بقیه دست‌نخورده می‌مانند.
    /// </summary>
    public static List<ApiServer> Lock(IEnumerable<ApiServer> list, string id, string? message, string? minTier) =>
        [.. list.Select(s => s.Id != id ? s
            : s with
            {
                Access = s.Access is { } a
                    ? a with { Locked = true, LockedNote = message, MinTier = minTier ?? a.MinTier,
                        Badge = minTier is not null && a.MinTier != minTier ? LocationAccess.BadgeOf(minTier) : a.Badge }
                    : new LocationAccess(minTier, LocationAccess.BadgeOf(minTier), true, message)
            })];

    /// <summary>
    /// {0} is the locked location's name and {1} is the automatic mode's name.
    /// </summary>
    public static string MovedToAuto(string name) =>
        L.F("لوکیشن «{0}» ویژه\u200Cی اشتراک بالاتر است؛ «{1}» انتخاب شد", name, AutoMode.Name);

    public static string AutoAllLocked => L.T("لوکیشن\u200Cها ویژه\u200Cی اشتراک بالاتر هستند");

    /// <summary>همه‌ی متن‌های قابل ترجمه‌ی جریان قفل.</summary>
    public static IReadOnlyList<string> AllTexts() =>
        [Title, Plans, Close, MovedToAuto("هلند"),
         AutoAllLocked, LocationAccess.AllBadge, .. LocationAccess.Tiers.Select(LocationAccess.BadgeOf),
         .. LocationAccess.Tiers.Select(LocationAccess.NoteOf), LocationAccess.NoteOf(null), LocationTest.NotTestedText];
}
