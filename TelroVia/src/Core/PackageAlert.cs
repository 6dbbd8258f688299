/*
 * Validates a subscription alert sent by the server and decides when to show it. Parse returns
 * null on any invalid field. From applies Parse only to 403 errors whose code is one of the
 * refusal codes. DueByItself and ForPower choose which alert reaches the user.
 */
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed record PackageAlert(string Id, string Kind, string Title, string Message, string Action)
{
    public const string NoticeKind = "package";
    public const string Target = "plans";

    public static string Later => L.T("بعداً");
    public static string Renew => L.T("تمدید اشتراک");
    public static string Buy => L.T("خرید اشتراک");

    public bool Ended => Kind is "exhausted" or "expired" or "none";

    public string Icon => Kind == "none" ? "gift" : "crown";

    public static readonly string[] RefusalCodes = ["traffic_exhausted", "traffic_expired", "no_traffic"];

    private static readonly string[] Kinds = ["low", "exhausted", "expired", "none"];

    public static PackageAlert? Parse(JsonNode? n)
    {
        if (n is not JsonObject) return null;

        // The id must be 1–100 characters long, and the kind must be one of the four known values.
        if (JsonFile.Str(n, "id") is not { Length: > 0 and <= 100 } id) return null;
        if (JsonFile.Str(n, "kind") is not { } kind || !Kinds.Contains(kind)) return null;
        if (JsonFile.Str(n, "title") is not { Length: > 0 } title) return null;
        if (JsonFile.Str(n, "message") is not { Length: > 0 } message) return null;

        // A trimmed server label of 1–40 characters is kept; otherwise "none" gets the buy label
        // and every other kind gets renew.
        string action = JsonFile.Str(n, "action")?.Trim() is { Length: > 0 and <= 40 } a
            ? a
            : kind == "none" ? Buy : Renew;

        return new PackageAlert(id, kind, title.Trim(), message.Trim(), action);
    }

    public static PackageAlert? From(ApiException? e) =>
        e is { Status: 403 } && RefusalCodes.Contains(e.Code)
            ? Parse(e.Body?["packageAlert"]) : null;

    /// <summary>
    /// "none" alerts are never shown on their own, and the seen callback suppresses alerts whose id
    /// was already shown.
    /// </summary>
    public static bool DueByItself(PackageAlert? a, Func<string, bool> seen) =>
        a != null && a.Kind != "none" && !seen(a.Id);

    /// <summary>
    /// An ended alert on the account wins over one from a refusal, and a "low" alert alone yields
    /// null.
    /// </summary>
    public static PackageAlert? ForPower(PackageAlert? account, PackageAlert? refused)
    {
        if (account is { Ended: true }) return account;
        if (refused is { Ended: true }) return refused;
        return null;
    }
}
