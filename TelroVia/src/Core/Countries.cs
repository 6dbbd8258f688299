/*
 * Country codes of server locations: the two-letter lower-case form and the Persian name.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public static class Countries
{
    /// <summary>Two ASCII letters in lower case, or null.</summary>
    public static string? Normalize(string? code) =>
        code?.Trim() is { Length: 2 } c && c.All(char.IsAsciiLetter) ? c.ToLowerInvariant() : null;

    public static string? NameOf(string? code) => Normalize(code) switch
    {
        "de" => L.T("آلمان"), "nl" => L.T("هلند"), "fr" => L.T("فرانسه"), "gb" => L.T("انگلیس"),
        "tr" => L.T("ترکیه"), "ae" => L.T("امارات"), "se" => L.T("سوئد"), "fi" => L.T("فنلاند"),
        "us" => L.T("آمریکا"), "ir" => L.T("ایران"), "am" => L.T("ارمنستان"), "qa" => L.T("قطر"),
        _ => null,
    };
}
