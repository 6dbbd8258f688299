/*
 * Turns server replies for the account screens into validated records, and builds the sign-up
 * request body. Each Parse reads fields through JsonFile and returns null when a required
 * identifier is missing or out of range. Numeric fields fall back to defaults and are clamped.
 * Free-text fields are normalized before the UI sees them. The sign-up JSON is sent together with
 * the id of a captcha parsed here and the user's answer to it.
 */
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed record CaptchaInfo(string Id, byte[]? Image, int Width, int Height, int ExpiresIn)
{
    /// <summary>A captcha image this app will actually display; bigger is refused.</summary>
    public const int MaxImageBytes = 256 * 1024;

    /// <summary>
    /// Needs an id of 1 to 200 characters and a decodable PNG or JPEG. Sizes default and clamp
    /// independently: a missing width becomes 180, and a width of 1000 becomes 600.
    /// </summary>
    public static CaptchaInfo? Parse(JsonNode? r)
    {
        var id = JsonFile.Str(r, "id");
        if (id is not { Length: > 0 and <= 200 }) return null;
        var image = DataImage(JsonFile.Str(r, "image"));
        if (image is null) return null;
        return new CaptchaInfo(id, image,
            (int)Math.Clamp(JsonFile.Num(r, "width") ?? 180, 60, 600),
            (int)Math.Clamp(JsonFile.Num(r, "height") ?? 60, 20, 200),
            (int)Math.Clamp(JsonFile.Num(r, "expiresIn") ?? 300, 10, 3600));
    }

    /// <summary>A <c>data:image/...;base64,</c> URL to raster bytes, or null. SVG is
    /// refused — that is one of the image formats with a script engine inside it.</summary>
    public static byte[]? DataImage(string? url)
    {
        if (url is null) return null;
        string? b64 = null;
        foreach (var prefix in new[] { "data:image/png;base64,", "data:image/jpeg;base64," })
            if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                b64 = url[prefix.Length..];
        // The length is bounded before decoding, so an oversized string is never decoded. The
        // bound is 262144 * 4 / 3 + 8 = 349533 characters, which is about the base64 length of
        // MaxImageBytes.
        if (b64 is null || b64.Length > MaxImageBytes * 4 / 3 + 8) return null;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            // A prefix followed by an empty payload decodes to zero bytes and is treated as no
            // image.
            return bytes.Length > 0 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }
}

public sealed record SignUpForm(string FirstName, string LastName, string Phone,
                                string? Email, string Password, string? Ref)
{
    /// <summary>
    /// Email and referral are left out of the object entirely when null or empty, rather than sent
    /// as empty strings.
    /// </summary>
    public JsonObject ToJson(string captchaId, string captcha)
    {
        var o = new JsonObject
        {
            ["firstName"] = FirstName,
            ["lastName"] = LastName,
            ["phone"] = Phone,
        };
        if (!string.IsNullOrEmpty(Email)) o["email"] = Email;
        o["password"] = Password;
        if (!string.IsNullOrEmpty(Ref)) o["ref"] = Ref;
        o["captchaId"] = captchaId;
        o["captcha"] = captcha;
        return o;
    }
}

public sealed record RegisterStarted(string PendingId, string Channel, string MaskedIdentifier, int ResendIn)
{
    public static RegisterStarted? Parse(JsonNode? r)
    {
        var pendingId = JsonFile.Str(r, "pendingId");
        if (pendingId is not { Length: > 0 and <= 100 }) return null;
        // Any channel other than exactly "email" becomes "sms". A missing masked identifier
        // becomes an empty string.
        return new RegisterStarted(pendingId,
            JsonFile.Str(r, "channel") == "email" ? "email" : "sms",
            (JsonFile.Str(r, "maskedIdentifier") ?? "").Trim(),
            ResendSeconds(r));
    }

    /// <summary>
    /// ForgotSent uses this too. A missing value gives 60 seconds and 5000 is cut to 3600.
    /// </summary>
    public static int ResendSeconds(JsonNode? r) =>
        (int)Math.Clamp(JsonFile.Num(r, "resendIn") ?? 60, 0, 3600);
}

public sealed record ForgotSent(string Channel, int ResendIn)
{
    public static ForgotSent Parse(JsonNode? r, string identifier)
    {
        var ch = JsonFile.Str(r, "channel");
        // An unknown or missing channel is inferred from the identifier the user typed: one
        // containing '@' is taken as email, anything else as SMS.
        return new ForgotSent(ch is "sms" or "email" ? JsonFile.Str(r, "channel")!
            : (identifier.Contains('@') ? "email" : "sms"),
            RegisterStarted.ResendSeconds(r));
    }
}

/// <summary>One row of "my devices".</summary>
public sealed record DeviceInfo(string Id, string Name, string? Platform, string? AppVersion,
                                string? CreatedAt, string? LastSeenAt, bool Current)
{
    public bool Android => Platform == "android";
    public string PlatformName => Android ? L.T("اندروید") : L.T("ویندوز");

    /// <summary>One stored device. Returns null for anything that is not an object
    /// with an id — a row without one cannot be revoked so it has no place here. An
    /// empty name falls back to a localized default for the platform.</summary>
    public static DeviceInfo? Parse(JsonNode? d)
    {
        if (d is not JsonObject) return null;
        var id = JsonFile.Str(d, "id")?.Trim();
        if (id is not { Length: > 0 and <= 100 }) return null;

        // Every value other than "android", including a missing one, is stored as "windows", so
        // Android and PlatformName see only these two values.
        var platform = JsonFile.Str(d, "platform") == "android" ? "android" : "windows";

        // Control characters and runs of whitespace collapse to one space, so a pasted
        // block of text from the clipboard cannot balloon the row.
        var name = System.Text.RegularExpressions.Regex.Replace(JsonFile.Str(d, "name") ?? "",
            @"[\x00-\x1f\x7f\s]+", " ").Trim();
        // Trimming again removes a space left at the cut point by the 60-character limit.
        if (name.Length > 60) name = name[..60].Trim();
        if (name.Length == 0) name = platform == "android" ? L.T("گوشی اندروید") : L.T("کامپیوتر ویندوز");

        var version = JsonFile.Str(d, "appVersion");
        // Only a version of three dot-separated groups of 1 to 3 digits is kept. For example,
        // "2.10.0" is kept, while "2.10" or "v2.10.0" becomes null.
        var realVersion = version is not null &&
                          System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$")
            ? version : null;

        // Dates pass through as raw strings. A missing "current" flag means false.
        return new DeviceInfo(id, name, platform, realVersion,
            JsonFile.Str(d, "createdAt"), JsonFile.Str(d, "lastSeenAt"),
            JsonFile.Bool(d, "current") ?? false);
    }
}
