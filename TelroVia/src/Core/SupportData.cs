/*
 * Turns server JSON replies into three kinds of immutable records: a health test plan, the user's
 * invitation status, and operator notices. Each type has a static Parse that reads fields through
 * JsonFile.Str and JsonFile.Num. HealthTask.Parse always returns a task, possibly with no targets,
 * while ReferralInfo.Parse and NoticeInfo.Parse return null when a required field fails
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using TelroVia.Ui;
namespace TelroVia.Core;

/// <summary>
/// A health test run: the target hosts to check and the TCP ports to try on each.
/// </summary>
public sealed record HealthTask(string? RunId, List<HealthTask.Target> Targets)
{
    public sealed record Target(string Key, string Name, string Host, int[] Tcp);
    /// <summary>Defensive parse: drops malformed targets and invalid ports, keeps at most five ports per target.</summary>
    public static HealthTask Parse(JsonNode? r)
    {
        var targets = new List<Target>();
        if (r?["targets"] is JsonArray arr)
            foreach (var t in arr)
            {
                var key = JsonFile.Str(t, "key"); var host = JsonFile.Str(t, "host");
                // A target missing its key or host is skipped, and the rest of the array is still
                // read.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(host)) continue;
                // Name falls back to the key. Non-integer port entries become 0 and are then
                // filtered out with anything outside 1–65535, before the first five are kept; for
                // example [80, "x", 0, 443, 70000] gives [80, 443].
                targets.Add(new Target(key!, JsonFile.Str(t, "name") ?? key!, host!,
                    t?["tcp"] is JsonArray p ? p.Select(x => x is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0)
                                                .Where(n => n > 0 && n < 65536).Take(5).ToArray() : Array.Empty<int>()));
            }
        // The run id is read from the nested "run" object, not the root.
        return new HealthTask(JsonFile.Str(r?["run"], "id"), targets);
    }
}

/// <summary>
/// Invitation programme status: the user's code and link, the discount percent, and how many
/// friends were invited and how many discounts were earned.
/// </summary>
public sealed record ReferralInfo(string Code, string Url, int Percent, int Invited, int Discounts)
{
    /// <summary>
    /// Empty whenever Percent is zero or negative; otherwise the percent is formatted by
    /// Fmt.PersianDigits between two L.T pieces.
    /// </summary>
    public string Offer => Percent <= 0 ? ""
        : L.T("هر دوستی که با آن ثبت‌نام کند و اولین اشتراکش را بخرد، خرید بعدی‌ات ")
          + Fmt.PersianDigits(Percent.ToString(CultureInfo.InvariantCulture)) + L.T("٪ تخفیف می‌گیرد.");

    public static ReferralInfo? Parse(JsonNode? r)
    {
        var code = JsonFile.Str(r, "code");
        var url = JsonFile.Str(r, "url");
        // Rejects a non-object reply, a code that is empty or longer than 40 characters, or a url
        // without an http or https scheme, checked case-insensitively.
        if (r is not JsonObject || code == null || code.Length == 0 || code.Length > 40
            || url == null || !(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            return null;
        // Missing numbers become 0. Percent is clamped to 0–100 and the counts are floored at 0,
        // so a percent of 150 becomes 100 and an invited count of -3 becomes 0.
        return new ReferralInfo(code, url,
            (int)Math.Clamp(JsonFile.Num(r, "percent") ?? 0, 0, 100),
            (int)Math.Max(0, JsonFile.Num(r, "invited") ?? 0),
            (int)Math.Max(0, JsonFile.Num(r, "discounts") ?? 0));
    }
}

/// <summary>
/// A button attached to an operator announcement.
/// </summary>
public sealed record AnnouncementButton(string Label, string Url);

/// <summary>
/// An operator announcement. The "name_warning" and "package" kinds are rejected by this parser.
/// </summary>
public sealed record NoticeInfo(string Id, string Kind, string Title, string Message)
{
    public const string NameWarningKind = "name_warning";
    /// <summary>
    /// Exact, case-sensitive match, so "Outage" is not an outage.
    /// </summary>
    public bool Outage => Kind == "outage";

    public static NoticeInfo? Parse(JsonNode? n)
    {
        var id = JsonFile.Str(n, "id");
        var kind = JsonFile.Str(n, "kind");
        var title = JsonFile.Str(n, "title");
        var msg = JsonFile.Str(n, "message");
        // The two blocked kinds are rejected here, alongside the length limits of 100 for id and
        // 40 for kind.
        if (n is not JsonObject
            || id == null || id.Length == 0 || id.Length > 100
            || kind == null || kind.Length == 0 || kind.Length > 40
            || NameWarningKind == kind || "package" == kind
            || title == null || title.Length == 0
            || msg == null || msg.Length == 0)
            return null;
        // Id and kind are kept as given; only the title and message are trimmed.
        return new NoticeInfo(id, kind, title.Trim(), msg.Trim());
    }
}
