/*
 * Turns server JSON into a payable renewal quote and into a length-capped terms document.
 * PayQuote.Parse reads the reply: amounts are clamped to non-negative whole values, percentages
 * are clamped to 0–100, and a missing list price or subtotal falls back to the total. Lines then
 * builds the invoice rows from those values. TermsInfo.Parse walks the sections and paragraphs
 * under one shared character budget, and Text trims and truncates every string it keeps.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>A renewal the user must pay: plan, duration and traffic, the discounts that apply, VAT and
/// the final price.</summary>
public sealed record PayQuote(string PlanId, string PlanName, long TrafficBytes, int Days, long ListPriceToman,
    int PlanDiscountPercent, long PlanDiscountToman,
    int DiscountPercent, long DiscountToman, long SubtotalToman, int VatPercent, long VatToman, long TotalToman)
{
    /// <summary>
    /// Optional extras set by Parse through init; blank strings arrive as null and missing amounts
    /// as 0.
    /// </summary>
    public bool Unlimited { get; init; }
    public long UpgradeCreditToman { get; init; }
    public string? UpgradeFrom { get; init; }
    public string? Code { get; init; }
    public string? CodeNote { get; init; }
    public int CodePercent { get; init; }
    public long CodeDiscountToman { get; init; }
    public string Facts(string planName) => Ui.L.F("{0} · {1} · {2} روز",
        planName, Unlimited ? PlanText.Unlimited : Ui.Fmt.Traffic(TrafficBytes), Ui.Fmt.PersianDigits(Days.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public static PayQuote? Parse(JsonNode? r)
    {
        // A missing or unreadable key yields 0, and negative amounts also become 0. Percent clamps
        // in the same way, so 150 becomes 100 and -5 becomes 0.
        long Toman(string key) => (long)Math.Max(0, JsonFile.Num(r, key) ?? 0);
        int Percent(string key) => (int)Math.Clamp(JsonFile.Num(r, key) ?? 0, 0, 100);
        long total = Toman("totalToman");
        // A quote without a positive total is rejected, as is any input that is not a JSON object.
        if (r is not JsonObject || total <= 0) return null;                         // no total → can't show/pay
        // If either value is zero or absent, the total is used instead. For example, with no
        // listPriceToman and a total of 500000, the list price row shows 500000.
        long list = Toman("listPriceToman"), subtotal = Toman("subtotalToman");
        var q = new PayQuote(JsonFile.Str(r, "planId") ?? "", (JsonFile.Str(r, "planName") ?? "").Trim(),
            Toman("trafficBytes"), (int)Math.Max(0, JsonFile.Num(r, "days") ?? 0),
            list > 0 ? list : total, Percent("planDiscountPercent"),
            Toman("planDiscountToman"), Percent("discountPercent"), Toman("discountToman"),
            subtotal > 0 ? subtotal : total, Percent("vatPercent"), Toman("vatToman"), total)
        {
            // Either an explicit true flag or a traffic value of at least panelUnlimitedBytes
            // marks the plan as unlimited.
            Unlimited = JsonFile.Bool(r, "unlimited") == true || Toman("trafficBytes") >= panelUnlimitedBytes,
            UpgradeCreditToman = Toman("upgradeCreditToman"),
            UpgradeFrom = JsonFile.Str(r, "upgradeFrom")?.Trim() is { Length: > 0 } from ? from : null,
            Code = JsonFile.Str(r, "code")?.Trim() is { Length: > 0 } code ? code : null,
            CodeNote = JsonFile.Str(r, "codeNote")?.Trim() is { Length: > 0 } note ? note : null,
            CodePercent = Percent("codePercent"),
            CodeDiscountToman = Toman("codeDiscountToman"),
        };
        return q;
    }

    /// <summary>The invoice rows: list price, each discount that applies, the carried-over credit, the
    /// subtotal when anything changed it, VAT and the amount to pay.</summary>
    public IReadOnlyList<InvoiceLine> Lines()
    {
        // Rows always start with the list price and end with the amount to pay. The third argument
        // is a row kind, and the plan discount and the carried-over credit share "sale".
        var lines = new List<InvoiceLine> { new InvoiceLine(Ui.L.T("قیمت اشتراک"), ListPriceToman, "price") };
        if (PlanDiscountToman > 0)
            lines.Add(new InvoiceLine(Ui.L.F("تخفیف اشتراک ({0})", Percent(PlanDiscountPercent)), PlanDiscountToman, "sale"));
        if (DiscountToman > 0)
            lines.Add(new InvoiceLine(Ui.L.F("تخفیف دعوت ({0})", Percent(DiscountPercent)), DiscountToman, "invite"));
        if (CodeDiscountToman > 0)
            lines.Add(new InvoiceLine(Ui.L.F("کد تخفیف ({0})", Percent(CodePercent)), CodeDiscountToman, "code"));
        if (UpgradeCreditToman > 0)
            lines.Add(new InvoiceLine(Ui.L.T("باقی\u200Cمانده\u200Cی پلن قبلی"), UpgradeCreditToman, "sale"));
        // The subtotal row appears only when some discount, credit or VAT separates the list price
        // from the total. A plain price with nothing else yields just two rows.
        if (PlanDiscountToman > 0 || DiscountToman > 0 || CodeDiscountToman > 0 || VatToman > 0 || UpgradeCreditToman > 0)
            lines.Add(new InvoiceLine(Ui.L.T("جمع پیش از مالیات"), SubtotalToman, "subtotal"));
        if (VatToman > 0)
            lines.Add(new InvoiceLine(Ui.L.F("مالیات بر ارزش افزوده ({0})", Percent(VatPercent)), VatToman, "plus"));
        lines.Add(new InvoiceLine(Ui.L.T("مبلغ قابل پرداخت"), TotalToman, "total"));
        return lines;
    }

    /// <summary>
    /// Formats the number with the invariant culture, converts the digits with PersianDigits, and
    /// then appends the percent sign.
    /// </summary>
    public static string Percent(int p) =>
        Ui.Fmt.PersianDigits(p.ToString(System.Globalization.CultureInfo.InvariantCulture)) + Ui.L.T("٪");

    /// <summary>Traffic at/above 2⁵⁰ bytes means unlimited, even when the "unlimited" flag is absent.</summary>
    private const long panelUnlimitedBytes = 1125899906842624L; // 2^50
}

/// <summary>One section of the current terms document.</summary>
public sealed record TermsSection(string Id, string Title, IReadOnlyList<string> Paragraphs);

public sealed record TermsInfo(int Version, string Updated, IReadOnlyList<TermsSection> Sections)
{
    /// <summary>
    /// MaxChars is a document-wide budget that only paragraph text draws from; titles and ids are
    /// capped on their own.
    /// </summary>
    public const int MaxSections = 40, MaxParagraphs = 40, MaxTitle = 200, MaxParagraph = 4000, MaxChars = 60000;

    public static TermsInfo? Parse(JsonNode? r)
    {
        var terms = r is JsonObject t0 ? t0["terms"] : null;
        // The version must be a whole number from 1 to int.MaxValue, so 0 and 2.5 are both
        // rejected.
        if (terms is not JsonObject || JsonFile.Num(terms, "version") is not { } version ||
            version is < 1 or > int.MaxValue || version != Math.Floor(version))
            return null;
        var sections = new List<TermsSection>();
        int budget = MaxChars;
        if (terms["sections"] is JsonArray raw)
            foreach (var item in raw)
            {
                // Once 40 sections are kept or the budget is spent, the remaining sections are
                // ignored.
                if (sections.Count >= MaxSections || budget <= 0) break;
                if (item is not JsonObject s) continue;
                var title = Text(s["title"], MaxTitle);
                // A section needs a non-blank string title and a paragraphs array; otherwise it is
                // skipped and not counted.
                if (title is null || s["paragraphs"] is not JsonArray rawParagraphs) continue;
                var paragraphs = new List<string>();
                foreach (var rawParagraph in rawParagraphs)
                {
                    if (paragraphs.Count >= MaxParagraphs || budget <= 0) break;
                    // Each paragraph is capped by the smaller of MaxParagraph and the remaining
                    // budget. With 1500 characters left, a 3000-character paragraph is cut to
                    // about 1500 plus "…".
                    var paragraph = Text(rawParagraph, Math.Min(MaxParagraph, budget));
                    if (paragraph is null) continue;
                    paragraphs.Add(paragraph);
                    budget -= paragraph.Length;
                }
                // A section whose paragraphs were all blank or non-string is dropped.
                if (paragraphs.Count > 0)
                    sections.Add(new TermsSection(Text(s["id"], 60), title, paragraphs));
            }
        // The result is null when no usable section remains.
        if (sections.Count <= 0) return null;
        return new TermsInfo((int)version, Text(terms["updated"], 60) ?? "", sections);
    }

    // Cap and trim text values before storing or rendering them.
    private static string? Text(JsonNode? n, int max)
    {
        // Only JSON strings count, and they are trimmed before measuring. Numbers, other kinds and
        // whitespace-only text give null.
        if (n is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.String ||
            v.GetValue<string>().Trim() is not { Length: > 0 } raw) return null;
        if (raw.Length <= max) return raw;
        // The cut never splits a surrogate pair. If the last kept char is a high surrogate, one
        // fewer char is kept.
        int cut = char.IsHighSurrogate(raw[max - 1]) ? max - 1 : max;
        // Trailing spaces are removed before the ellipsis is added, so a truncated result can be
        // one char longer than max.
        return raw[..cut].TrimEnd() + "…";
    }
}
