/*
 * Result records for a connect attempt and for public IP location. ConnectResult carries success,
 * mode and error details, plus init-only extras, with Open defaulting to "stun".
 */
namespace TelroVia.Core;

/// <summary>نتیجهٔ وصل: موفق، یا خطا با جزئیات</summary>
public sealed record ConnectResult(
    bool Ok,
    string? Mode = null,
    bool Fec = false,
    bool Fallback = false,
    Dictionary<string, string>? Errors = null,
    string? Error = null)
{
    public bool NoAnswer { get; init; }
    public string? Detail { get; init; }
    public bool Cut { get; init; }
    public string Open { get; init; } = "stun";
}

/// <summary>کشور و شهر IP عمومی</summary>
public sealed record Geo(string Cc, string Country, string City, string Ip);
