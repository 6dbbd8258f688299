/*
 * Turns a server name warning into a card record. Parse needs a JSON object with a non-empty title
 * and message. From accepts only a 403 error with code "name_warning" and falls back to a generic
 * title plus the exception message when the body carries no usable details.
 */
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed record NameWarning(string At, string Title, string Message)
{
    public static string Fix => L.T("اصلاح نام");
    public static string Later => L.T("بعداً");
    public static string NeedsEdit => L.T("نیاز به ویرایش");
    public static string Edit => L.T("ویرایش نام");
    public static string Save => L.T("ذخیره\u200Cی نام");
    public static string Saved => L.T("نامت عوض شد");
    public static string Closed => L.T("این حساب دیگر نیازی به اصلاح نام ندارد");
    public static string Hint => L.T("نام و نام خانوادگی واقعی خودت را به فارسی یا انگلیسی بنویس.");

    // اگر سرور جزئیات را نفرستاده باشد، همین عنوان می‌ماند تا کارت خالی روبه‌روی کاربر نباشد.
    private static string FallbackTitle => L.T("نامت را اصلاح کن");

    /// <summary>
    /// Returns null if either title or message is missing or empty, and "at" becomes an empty
    /// string when absent.
    /// </summary>
    public static NameWarning? Parse(JsonNode? n) =>
        n is JsonObject && JsonFile.Str(n, "title") is { Length: > 0 } t
      && JsonFile.Str(n, "message") is { Length: > 0 } m
      ? new NameWarning(JsonFile.Str(n, "at") ?? "", t.Trim(), m.Trim()) : null;

    /// <summary>
    /// Any other status or code yields null, so the caller can treat the error as something other
    /// than a name warning.
    /// </summary>
    public static NameWarning? From(ApiException? e) =>
        e is { Status: 403, Code: "name_warning" }
            ? Parse(e.Body?["nameWarning"]) ?? new NameWarning("", FallbackTitle, e.Message) : null;
}
