/*
 * Validates game-request titles typed by the user, reads request records from server JSON, and
 * maps statuses and server errors to display text. Check measures the Clean result against NameMin
 * and NameMax and returns either a message or null. ParseList reads the "requests" array through
 * Parse, keeps one record per id and sorts them newest first by Created. Any status other than
 * "added" or "dismissed" counts as "new".
 */
using System.Text;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>درخواست بازی‌های جدید — فقط یک عنوان آزاد فرستاده می‌شود.
/// هیچ سابقه‌ای روی دستگاه ذخیره نمی‌شود: وضعیت را هر بار از خود سایت می‌خوانیم.</summary>
public sealed record GameRequest(string Id, string Name, string Status, string CreatedAt)
{
    /// <summary>
    /// The limits apply to the cleaned length, so surrounding or repeated spaces do not count
    /// toward them.
    /// </summary>
    public const int NameMin = 2, NameMax = 60;

    public static string Title => Ui.L.T("درخواست بهینه‌سازی بازی");
    public static string Intro => Ui.L.T("اسم بازی‌ای را که می‌خواهی ای بوستر برایش بهینه شود بنویس؛ ما درخواست‌ها را می‌بینیم و بازی‌های پرطرفدار را اضافه می‌کنیم.");

    /// <summary>وضعیت درخواست؛ هر مقدار ناشناخته «new» حساب می‌شود.</summary>
    public static string StatusOf(string? s) => s is "added" or "dismissed" ? s! : "new";

    /// <summary>متن کوتاه وضعیت برای کنار اسم درخواست.</summary>
    public static string StatusText(string status) => status switch
    {
        "added" => Ui.L.T("اضافه شد"),
        "dismissed" => Ui.L.T("بررسی شد"),
        _ => Ui.L.T("ثبت شد"),
    };

    /// <summary>mark کنار هر درخواست: سبز اگر اضافه شده، طلایی اگر هنوز بررسی نشده، خنثی اگر قبول نشده.</summary>
    public static string StatusKind(string status) => status switch { "added" => "ok", "dismissed" => "plain", _ => "warn" };

    /// <summary>فاصله‌ها و کاراکترهای کنترلی پشت‌سرهم یک فاصله می‌شوند و از ابتدا و انتها برداشته می‌شوند.
    /// یک رشتهٔ فقط-فاصله، خالی حساب می‌شود.
    /// پرتاب نمی‌کند.</summary>
    public static string Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new StringBuilder(name.Length);
        var pendingSpace = false;
        foreach (var c in name)
        {
            // pendingSpace turns on only after some text has been kept, so leading separators
            // vanish. A trailing run is never appended because no character follows it. For
            // example, "  Half\t\tLife " becomes "Half Life".
            if (char.IsWhiteSpace(c) || char.IsControl(c)) { pendingSpace = sb.Length > 0; continue; }
            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>ایرادِ ورودی به فارسی؛ null یعنی می‌شود فرستاد.</summary>
    public static string? Check(string? name)
    {
        var n = Clean(name);
        // A name made only of spaces or control characters cleans to empty and gets this message
        // instead of the length message.
        if (n.Length == 0) return Ui.L.T("اسم بازی را بنویس");
        if (n.Length is < NameMin or > NameMax) return Ui.L.F("اسم بازی باید بین {0} تا {1} حرف باشد", Digits(NameMin), Digits(NameMax));
        return null;
    }

    /// <summary>عدد با رقم فارسی.</summary>
    private static string Digits(int n) => Ui.Fmt.PersianDigits(n.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>یک رکورد درخواست؛ رکورد نادرست → null.</summary>
    public static GameRequest? Parse(JsonNode? r)
    {
        if (r is not JsonObject) return null;
        var id = Text(r, "id")?.Trim();
        // A record is rejected without a non-empty string id of at most 100 characters or a
        // non-empty name. Status and createdAt may be missing, and because StatusOf is
        // case-sensitive, "Added" becomes "new".
        if (id is not { Length: > 0 and <= 100 }) return null;
        var name = Text(r, "name")?.Trim();
        if (name is not { Length: > 0 }) return null;
        return new GameRequest(id, name, StatusOf(Text(r, "status")), Text(r, "createdAt"));
    }

    /// <summary>پاسخِ «درخواست‌های من»؛ هر مورد جدا وارسی می‌شود تا یک آیتم نامعتبر کل فهرست را خراب نکند.
    /// تکراری برداشته می‌شود و تازه‌ترین بالا.</summary>
    public static List<GameRequest> ParseList(JsonNode? r)
    {
        var list = new List<GameRequest>();
        // A missing or non-array "requests" field gives an empty list, not null.
        if (r?["requests"] is not JsonArray arr) return list;
        foreach (var n in arr)
        {
            if (Parse(n) is not { } g) continue;
            // The first record with a given id wins, compared ordinally.
            if (list.All(x => x.Id != g.Id)) list.Add(g);
        }
        // Unreadable or missing dates count as DateTimeOffset.MinValue and sink to the bottom. The
        // index tie-break keeps records with equal dates in server order.
        return list.Select((g, i) => (g, i)).OrderByDescending(x => x.g.Created ?? DateTimeOffset.MinValue).ThenBy(x => x.i).Select(x => x.g).ToList();
    }

    /// <summary>زمان ساخت، اگر درست خوانده شود.</summary>
    public DateTimeOffset? Created => DateTimeOffset.TryParse(CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>پیام خطای سرور به فارسی؛ برای کد ناشناخته پیام خود سرور.</summary>
    public static string ErrorText(ApiException e) => e.Status switch
    {
        404 when e.Code == "not_found" => Ui.L.T("این بخش هنوز روی سایت فعال نشده؛ کمی بعد دوباره امتحان کن"),
        429 => Ui.L.T("امروز به اندازه‌ی کافی درخواست فرستادی (حداکثر ۱۰ در روز)؛ فردا دوباره امتحان کن"),
        _ => e.Message,
    };

    /// <summary>
    /// Only JSON string values are returned. Numbers or booleans under the key read as null.
    /// </summary>
    private static string? Text(JsonNode n, string key)
        => n[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
}
