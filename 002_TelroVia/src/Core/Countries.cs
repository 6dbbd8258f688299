/*
 * Country codes of server locations: the two-letter upper-case form and the Persian name.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public static class Countries
{
    /// <summary>Two ASCII letters in upper case, or null.</summary>
    public static string? Normalize(string? code) =>
        code?.Trim() is { Length: 2 } c && c.All(char.IsAsciiLetter) ? c.ToUpperInvariant() : null;

    public static string? NameOf(string? code) => Normalize(code) switch
    {
        "DE" => L.T("آلمان"), "NL" => L.T("هلند"), "FR" => L.T("فرانسه"), "GB" => L.T("انگلیس"),
        "TR" => L.T("ترکیه"), "AE" => L.T("امارات"), "SE" => L.T("سوئد"), "FI" => L.T("فنلاند"),
        "US" => L.T("آمریکا"), "IR" => L.T("ایران"), "AM" => L.T("ارمنستان"), "QA" => L.T("قطر"),
        _ => null,
    };
}
