/*
 * The value checks of a tunnel config: a dotted IPv4 address and a base64 32-byte key.
 */
namespace TelroVia.Core;

public static class AwgConfFormat
{
    /// <summary>Four decimal parts 0–255, no leading zeros, nothing else.</summary>
    public static bool IsIPv4(string? s) =>
        s is { Length: >= 7 and <= 15 } && s.Split('.') is { Length: 4 } p
        && p.All(x => x.Length is >= 1 and <= 3 && x.All(char.IsAsciiDigit) && (x.Length == 1 || x[0] != '0') && int.Parse(x) <= 255);

    /// <summary>A key is 44 characters of base64 that decode to 32 bytes.</summary>
    public static bool IsKey(string? s)
    {
        var buf = new byte[33];
        return s is { Length: 44 } && Convert.TryFromBase64String(s, buf, out var n) && n == 32;
    }
}
