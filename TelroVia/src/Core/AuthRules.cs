/*
 * The checks the sign-up, sign-in and password screens run before sending: a mobile number or
 * e-mail, a six-digit code, a new password and its repeat, and the sign-up form; and which form
 * field a site error belongs to.
 */
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

public static class AuthRules
{
    public static string PhoneExample => Fmt.PersianDigits("09121234567");

    static string Latin(string s) => Form.LatinDigits(s);
    static bool Phone(string s) => Regex.IsMatch(Latin(s), @"^(\+98|0098|98|0)?9\d{9}$");
    static bool Email(string s) => Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static bool LooksLikeIdentifier(string s) => Phone(s) || Email(s);

    /// <summary>The site error's field when it is one of the form's.</summary>
    public static string? FieldOf(ApiException e, IReadOnlyCollection<string> fields) =>
        e.Field is { } f && fields.Contains(f) ? f : null;

    /// <summary>The problem with a code, or null when it is six digits.</summary>
    public static string? Code(string code) =>
        Latin(code).Length == 0 ? L.T("کد را بنویس.") : Regex.IsMatch(Latin(code), @"^\d{6}$") ? null : L.T("کد شش رقم است.");

    /// <summary>(field, problem) for the new password and its repeat.</summary>
    public static IEnumerable<(string, string)> NewPassword(string password, string again, bool reset)
    {
        if (password.Length == 0) yield return ("password", reset ? L.T("رمز تازه را بنویس.") : L.T("رمز عبور را بنویس."));
        else if (password.Length is < 8 or > 128) yield return ("password", L.T("رمز عبور دست\u200Cکم ۸ حرف باشد."));
        else if (again != password) yield return ("confirm", L.T("تکرار رمز با خود رمز یکی نیست."));
    }

    /// <summary>The sign-up form's problems by field; empty when it may be sent.</summary>
    public static Dictionary<string, string> SignUp(string first, string last, string phone, string email, string password, string again)
    {
        var errors = new Dictionary<string, string>();
        if (AccountBlock.Check(first, last) is { } name) errors[name.Item1] = name.Item2;
        if (!Phone(phone)) errors["phone"] = L.F("شماره موبایل را درست بنویس (مثل {0}).", PhoneExample);
        if (email.Trim().Length > 0 && !Email(email)) errors["email"] = L.T("ایمیل درست نیست.");
        foreach (var (f, v) in NewPassword(password, again, false)) errors[f] = v;
        return errors;
    }
}

/// <summary>A random password for the "suggest a safe password" button.</summary>
public static class PasswordSuggest
{
    const string Chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string New(int length) =>
        new(System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(Chars, length));
}
