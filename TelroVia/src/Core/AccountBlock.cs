/*
 * A blocked account as the site reports it (403 "account_blocked"): its message, whether the
 * block is about the account's name, the token that lets a new name be sent without signing in,
 * and the name already sent and waiting for review.
 */
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed record PendingName(string FirstName, string LastName);

public sealed record AccountBlock(string Message, bool NameBlock, string? RenameToken, PendingName? Pending)
{
    public static string NameTitle => L.T("نامت را اصلاح کن");
    public static string NameHint => L.T("نام و نام خانوادگی واقعی خودت را به فارسی یا انگلیسی بنویس؛ پس از بررسی، حساب باز می\u200Cشود.");
    public static string Send => L.T("ارسال نام");
    public static string SendAgain => L.T("ارسال دوباره");
    public static string Sent => L.T("نام فرستاده شد؛ پس از بررسی خبرت می\u200Cکنیم");
    public static string BackToLogin => L.T("بازگشت به ورود");

    /// <summary>The block a reply body describes; message is used when the body has none.</summary>
    public static AccountBlock Parse(JsonNode? r, string? message)
    {
        var p = r?["pending"];
        return new(JsonFile.Str(r, "message") ?? message ?? L.T("حساب مسدود است"), JsonFile.Bool(r, "nameBlock") ?? false,
            JsonFile.Str(r, "renameToken"),
            p is JsonObject ? new PendingName(JsonFile.Str(p, "firstName") ?? "", JsonFile.Str(p, "lastName") ?? "") : null);
    }

    /// <summary>Only a 403 "account_blocked" error is a block.</summary>
    public static AccountBlock? From(ApiException? e) =>
        e is { Status: 403, Code: "account_blocked" } ? Parse(e.Body, e.Message) : null;

    /// <summary>A repeated block keeps the rename token and the pending name it does not carry itself.</summary>
    public static AccountBlock Keep(AccountBlock now, AccountBlock? before) =>
        before == null ? now : now with { RenameToken = now.RenameToken ?? before.RenameToken, Pending = now.Pending ?? before.Pending };

    /// <summary>The first name problem as (field, message), or null when both names may be sent:
    /// each is 2 to 40 letters, spaces, hyphens or apostrophes.</summary>
    public static (string, string)? Check(string first, string last)
    {
        foreach (var (field, v, empty) in new[] { ("firstName", first.Trim(), L.T("نام را بنویس")), ("lastName", last.Trim(), L.T("نام خانوادگی را بنویس")) })
        {
            if (v.Length == 0) return (field, empty);
            if (v.Length is < 2 or > 40 || !v.All(c => char.IsLetter(c) || c is ' ' or '\u200C' or '-' or '\''))
                return (field, L.T("نام باید ۲ تا ۴۰ حرف و فقط از حروف فارسی یا انگلیسی باشد"));
        }
        return null;
    }
}
