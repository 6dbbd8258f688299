/*
 * The account's subscription and the plan catalog, as the site sends them. PlansToJson in
 * AppService writes the catalog back in the same keys, so one parser reads both.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>
/// The account's subscription; Parse turns a missing flag into false and a missing text field into
/// null.
/// </summary>
public sealed record SubscriptionInfo(bool Active, bool Subscriber, string? PlanTier, string? PlanName, string? ExpiresAt)
{
    /// <summary>
    /// Returned by Parse for null or any non-object node: inactive, not a subscriber, and no plan
    /// or expiry.
    /// </summary>
    public static readonly SubscriptionInfo None = new(false, false, null, null, null);

    /// <summary>Anything that is not an object is None.</summary>
    public static SubscriptionInfo Parse(JsonNode? s) => s is not JsonObject ? None : new(
        JsonFile.Bool(s, "active") ?? false, JsonFile.Bool(s, "subscriber") ?? false,
        JsonFile.Str(s, "planTier"), JsonFile.Str(s, "planName"), JsonFile.Str(s, "expiresAt"));
}

public sealed record PlanInfo(string Id, string Slug, string Name, string Tier, long PriceToman, long TrafficBytes, int Days,
    string? Description, string? ImageUrl, int DiscountPercent, long FinalPriceToman, DateTimeOffset? DiscountEndsAt,
    string Kind, bool Unlimited, string? Color)
{
    /// <summary>
    /// Parse sets Kind to "game" when it is missing, so only an explicit "download" makes this
    /// true.
    /// </summary>
    public bool IsDownload => Kind == "download";

    /// <summary>The discount percent in force at now: none once DiscountEndsAt has passed.</summary>
    public int SaleAt(DateTimeOffset now) =>
        DiscountPercent > 0 && (DiscountEndsAt is not { } end || end > now)
            ? DiscountPercent : 0;

    /// <summary>
    /// With a price of 100000, a final price of 80000 and 20 percent off, this gives 80000 until
    /// DiscountEndsAt, then 100000; a zero percent always gives the full price.
    /// </summary>
    public long PriceAt(DateTimeOffset now) => SaleAt(now) > 0 ? FinalPriceToman : PriceToman;

    /// <summary>
    /// Returns null without a non-empty id. A missing final price copies the full price, and an
    /// unparseable end date becomes null, so the discount never expires.
    /// </summary>
    public static PlanInfo? Parse(JsonNode? p) =>
        JsonFile.Str(p, "id") is not { Length: > 0 } id ? null : new(id, JsonFile.Str(p, "slug") ?? "",
            JsonFile.Str(p, "name") ?? "", JsonFile.Str(p, "tier") ?? "", (long)(JsonFile.Num(p, "priceToman") ?? 0),
            (long)(JsonFile.Num(p, "trafficBytes") ?? 0), (int)(JsonFile.Num(p, "days") ?? 0), JsonFile.Str(p, "description"),
            JsonFile.Str(p, "imageUrl"), (int)(JsonFile.Num(p, "discountPercent") ?? 0),
            (long)(JsonFile.Num(p, "finalPriceToman") ?? JsonFile.Num(p, "priceToman") ?? 0), DateTimeOffset.TryParse(JsonFile.Str(p, "discountEndsAt"), out var ends) ? ends : null,
            JsonFile.Str(p, "kind") ?? "game", JsonFile.Bool(p, "unlimited") ?? false, JsonFile.Str(p, "color"));
}

public sealed record PlansInfo(IReadOnlyList<PlanInfo> Plans, bool PurchaseEnabled, string TermsUrl, int VatPercent)
{
    /// <summary>
    /// A null or empty answer gives no plans, purchase off, an empty terms URL and zero VAT; plans
    /// without an id are dropped.
    /// </summary>
    public static PlansInfo Parse(JsonNode? r) => new(
        r?["plans"] is JsonArray a ? [.. a.Select(PlanInfo.Parse).OfType<PlanInfo>()] : [],
        JsonFile.Bool(r, "purchaseEnabled") ?? false, JsonFile.Str(r, "termsUrl") ?? "", (int)(JsonFile.Num(r, "vatPercent") ?? 0));
}
