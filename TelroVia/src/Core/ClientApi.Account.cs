/*
 * Maps the account endpoints (sign-in, sign-up, password reset, devices, name, avatar and e-mail)
 * onto Send calls and turns their JSON replies into AccountInfo and related values. Login and
 * RegisterVerify both attach a device description from DeviceBody and end in TokenAndAccount,
 * which requires a token before it parses the embedded account. Sign-up and reset run in steps:
 * RegisterStart and ForgotPassword take a captcha id and answer, RegisterResend and RegisterVerify
 * continue with a pending id, and ResetPassword finishes with the mailed code. Each call that
 * needs a session takes its token as an argument.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    public static bool AllowHttp => false;

    /// <summary>
    /// A null node gives TrafficInfo.None. Byte counts that JsonFile.Num yields as null become 0,
    /// and a missing status becomes "none". An empty periodStartsAt is stored as null, so only a
    /// non-empty value counts as a period start.
    /// </summary>
    public static TrafficInfo ParseTraffic(JsonNode? t)
    {
        if (t is null) return TrafficInfo.None;
        return new TrafficInfo((long?)JsonFile.Num(t, "totalBytes") ?? 0, (long?)JsonFile.Num(t, "usedBytes") ?? 0,
            (long?)JsonFile.Num(t, "remainingBytes") ?? 0, JsonFile.Str(t, "expiresAt"),
            JsonFile.Str(t, "status") ?? "none", Flag(t, "unlimited"))
        {
            Trial = Flag(t, "trial"),
            UnlimitedTraffic = Flag(t, "unlimitedTraffic"),
            Shared = Flag(t, "shared"),
            PeriodStartsAt = JsonFile.Str(t, "periodStartsAt") is { Length: > 0 } ps ? ps : null
        };
    }

    /// <summary>
    /// True only when the key holds a JSON boolean true. A missing key, a null, a number or the
    /// string "true" all read as false.
    /// </summary>
    private static bool Flag(JsonNode t, string key) =>
        t[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Tolerates a null or partial reply, because every lookup goes through a possibly null node,
    /// so a null reply still yields an account with empty names and TrafficInfo.None.
    /// EmailSupported tests whether the "email" key is present, not its value, so "email": null
    /// means supported but unset. HealthTester is true for any "health" object, even an empty one,
    /// and HealthPending reads that object's "pending" string. Download is parsed only when the
    /// member is an object and stays null otherwise.
    /// </summary>
    public static AccountInfo ParseAccount(JsonNode? a)
    {
        var u = a?["user"];
        var links = a?["links"];
        var info = new AccountInfo(
            JsonFile.Str(u, "firstName") ?? "",
            JsonFile.Str(u, "lastName") ?? "",
            JsonFile.Str(u, "identifier") ?? "",
            ParseTraffic(a?["traffic"]),
            DeviceName: a is null ? null : JsonFile.Str(a["device"], "name"),
            DashboardUrl: JsonFile.Str(links, "dashboard"),
            RegisterUrl: JsonFile.Str(links, "register"),
            ForgotUrl: JsonFile.Str(links, "forgot"))
        { EmailSupported = a is JsonObject o && o.ContainsKey("email"),
          Email = JsonFile.Str(a, "email"),
          Subscription = SubscriptionInfo.Parse(a?["subscription"]),
          Notice = NoticeInfo.Parse(a?["notice"]),
          Referral = ReferralInfo.Parse(a?["referral"]),
          Download = a?["download"] is JsonObject d ? ParseTraffic(d) : null,
          AvatarVersion = ProfilePhoto.ParseVersion(a?["avatar"]),
          HealthTester = a?["health"] is JsonObject,
          HealthPending = a is null ? null : JsonFile.Str(a["health"], "pending"),
          NameWarning = NameWarning.Parse(a?["nameWarning"]),
          PackageAlert = PackageAlert.Parse(a?["packageAlert"])
        };
        return info;
    }

    /// <summary>
    /// Device description sent by Login and RegisterVerify. The platform is always the Platform
    /// constant, and appVersion is the running version from Paths.
    /// </summary>
    public static JsonObject DeviceBody(string installId, string deviceName) => new()
    {
        ["installId"] = installId,
        ["name"] = deviceName,
        ["platform"] = Platform,
        ["appVersion"] = Paths.Version
    };

    public async Task<(string Token, AccountInfo Account)> Login(string identifier, string password,
        string installId, string deviceName, string? replaceDeviceId = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["identifier"] = identifier,
            ["password"] = password,
            ["device"] = DeviceBody(installId, deviceName)
        };
        // The key is added only when an id is given, so an ordinary sign-in body has no
        // replaceDeviceId. An empty string is still sent.
        if (replaceDeviceId is not null) body["replaceDeviceId"] = replaceDeviceId;
        return TokenAndAccount(await Send(HttpMethod.Post, "/api/v1/client/login", body, ct: ct).ConfigureAwait(false));
    }

    /// <summary>
    /// A reply with a missing or empty token is raised as a 502 ApiException with code
    /// bad_response, even though the HTTP call succeeded. The "account" member may still be absent,
    /// in which case it parses to defaults.
    /// </summary>
    private static (string Token, AccountInfo Account) TokenAndAccount(JsonNode? r)
    {
        var token = JsonFile.Str(r, "token");
        if (string.IsNullOrEmpty(token))
            throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));
        return (token, ParseAccount(r?["account"]));
    }

    /// <summary>
    /// Posts an empty object. If CaptchaInfo.Parse yields null, the caller gets a 502 bad_response
    /// error instead of a null result.
    /// </summary>
    public async Task<CaptchaInfo> Captcha(CancellationToken ct = default) =>
        CaptchaInfo.Parse(await Send(HttpMethod.Post, "/api/v1/client/captcha", new JsonObject(), ct: ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("تصویر کد امنیتی نرسید؛ دوباره امتحان کن"));

    public async Task<RegisterStarted> RegisterStart(SignUpForm form, string captchaId, string captcha,
        CancellationToken ct = default) =>
        RegisterStarted.Parse(await Send(HttpMethod.Post, "/api/v1/client/register/start",
            form.ToJson(captchaId, captcha), ct: ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));

    public async Task<int> RegisterResend(string pendingId, CancellationToken ct = default) =>
        RegisterStarted.ResendSeconds(await Send(HttpMethod.Post, "/api/v1/client/register/resend",
            new JsonObject { ["pendingId"] = pendingId }, ct: ct).ConfigureAwait(false));

    public async Task<(string Token, AccountInfo Account)> RegisterVerify(string pendingId, string code,
        string installId, string deviceName, CancellationToken ct = default) =>
        TokenAndAccount(await Send(HttpMethod.Post, "/api/v1/client/register/verify", new JsonObject
        {
            ["pendingId"] = pendingId,
            ["code"] = code,
            ["device"] = DeviceBody(installId, deviceName)
        }, ct: ct).ConfigureAwait(false));

    /// <summary>
    /// The typed identifier goes to ForgotSent.Parse along with the reply, as well as into the
    /// request body.
    /// </summary>
    public async Task<ForgotSent> ForgotPassword(string identifier, string captchaId, string captcha,
        CancellationToken ct = default) =>
        ForgotSent.Parse(await Send(HttpMethod.Post, "/api/v1/client/password/forgot", new JsonObject
        {
            ["identifier"] = identifier,
            ["captchaId"] = captchaId,
            ["captcha"] = captcha
        }, ct: ct).ConfigureAwait(false), identifier);

    /// <summary>
    /// Needs no session token, and the reply is ignored.
    /// </summary>
    public async Task ResetPassword(string identifier, string code, string password, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/password/reset", new JsonObject
        {
            ["identifier"] = identifier,
            ["code"] = code,
            ["password"] = password
        }, ct: ct).ConfigureAwait(false);

    public async Task<DeviceList> Devices(string token, CancellationToken ct = default) =>
        DeviceList.Parse(await Send(HttpMethod.Get, "/api/v1/client/devices", null, token, ct).ConfigureAwait(false));

    /// <summary>
    /// The id is escaped so it stays a single path segment; for example, "a/b" is sent as "a%2Fb".
    /// </summary>
    public async Task RemoveDevice(string token, string deviceId, CancellationToken ct = default) =>
        await Send(HttpMethod.Delete, "/api/v1/client/devices/" + Uri.EscapeDataString(deviceId), null, token, ct)
            .ConfigureAwait(false);

    public async Task Logout(string token, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/logout", new JsonObject(), token, ct).ConfigureAwait(false);

    public async Task<AccountInfo> Account(string token, CancellationToken ct = default) =>
        ParseAccount(await Send(HttpMethod.Get, "/api/v1/client/account", null, token, ct).ConfigureAwait(false));

    /// <summary>
    /// Both names are trimmed before sending. The server's stored values from user.firstName and
    /// user.lastName are returned, and each falls back on its own to the trimmed input; for
    /// example, if " x " is sent and the reply lacks firstName, the result's first name is "x".
    /// </summary>
    public async Task<(string, string)> ChangeName(string token, string firstName, string lastName,
        CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Post, "/api/v1/client/account/name", new JsonObject
        {
            ["firstName"] = firstName.Trim(),
            ["lastName"] = lastName.Trim()
        }, token, ct).ConfigureAwait(false);
        var first = r is null ? null : JsonFile.Str(r["user"], "firstName");
        var last = r is null ? null : JsonFile.Str(r["user"], "lastName");
        return (first ?? firstName.Trim(), last ?? lastName.Trim());
    }

    /// <summary>
    /// Sends no bearer token; the rename token travels in the body under "token" instead.
    /// AccountBlock.Parse gets null as its second argument.
    /// </summary>
    public async Task<AccountBlock> BlockedName(string renameToken, string firstName, string lastName,
        CancellationToken ct = default) =>
        AccountBlock.Parse(await Send(HttpMethod.Post, "/api/v1/client/blocked-name", new JsonObject
        {
            ["token"] = renameToken,
            ["firstName"] = firstName.Trim(),
            ["lastName"] = lastName.Trim()
        }, ct: ct).ConfigureAwait(false), null);

    /// <summary>
    /// Passes TicketImageMaxBytes to Download as the size cap.
    /// </summary>
    public Task<byte[]> AvatarImage(string token, CancellationToken ct = default) =>
        Download("/api/v1/client/avatar", TicketImageMaxBytes, ct, token);

    /// <summary>
    /// Base64 grows the image by about a third; a 1 MiB JPEG becomes 1,398,104 characters of text
    /// inside the JSON.
    /// </summary>
    public static JsonObject AvatarBody(byte[] jpeg) => new()
    {
        ["image"] = Convert.ToBase64String(jpeg)
    };

    /// <summary>
    /// Uses SendLong with the 120-second ImagesTimeout because the base64 body is large. The new
    /// avatar version comes from the reply's "avatar" member, and a missing one raises a 502
    /// bad_response error.
    /// </summary>
    public async Task<long> SetAvatar(string token, byte[] jpeg, CancellationToken ct = default)
    {
        var r = await SendLong(HttpMethod.Put, "/api/v1/client/avatar", AvatarBody(jpeg), token, ImagesTimeout, ct)
            .ConfigureAwait(false);
        return ProfilePhoto.ParseVersion(r?["avatar"])
            ?? throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));
    }

    public async Task RemoveAvatar(string token, CancellationToken ct = default) =>
        await Send(HttpMethod.Delete, "/api/v1/client/avatar", null, token, ct).ConfigureAwait(false);

    /// <summary>
    /// This method and EmailVerify return Send's task directly, leaving the raw reply for the
    /// caller to read.
    /// </summary>
    public Task<JsonNode?> EmailStart(string token, string email, CancellationToken ct = default) =>
        Send(HttpMethod.Post, "/api/v1/client/account/email/start", new JsonObject { ["email"] = email }, token, ct);

    public Task<JsonNode?> EmailVerify(string token, string email, string code, CancellationToken ct = default) =>
        Send(HttpMethod.Post, "/api/v1/client/account/email/verify", new JsonObject
        {
            ["email"] = email,
            ["code"] = code
        }, token, ct);
}
