/*
 * Turns a JSON catalog of games into validated GameInfo records and back, and derives exe names,
 * DNS rule namespaces and display text from a game list. Parse needs a top-level object with a
 * "games" array, drops malformed or duplicate entries, and filters each name list through
 * ValidExe, ValidDomain or a length rule. ToJson writes the same shape, so Parse can read its
 * output again. The list helpers accept null and fall back to Default, and they always include the
 * built-in EFootball entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelroVia.Core;

/// <summary>یک بازی پشتیبانی‌شده: نام‌های exe ویندوز، بسته‌های اندرویدی و دامنه‌ها.</summary>
public sealed record GameInfo(string Id, string Name,
    IReadOnlyList<string> Windows, IReadOnlyList<string> Android)
{
    /// <summary>دامنه‌هایی که بازی به آن‌ها وصل می‌شود (برای قانون‌های DNS).</summary>
    public IReadOnlyList<string> Domains { get; init; } = [];
}

/// <summary>
/// ExeMax also caps ids and names in Parse. ValidExe needs more than four characters so that
/// something comes before ".exe" (".exe" alone has length 4 and fails). It rejects surrounding
/// spaces, any character from Bad, control characters and any Never entry in any casing.
/// </summary>
public static class Games
{
    /// <summary>بلندترین نام exe، و نیز شناسه و نام بازی، که پذیرفته می‌شود.</summary>
    public const int ExeMax = 100;

    /// <summary>نام exe معتبر؟ بدون مسیر، بدون فاصلهٔ اضافه یا کاراکتر ممنوع و کنترلی، و نه از فهرست ممنوعه.</summary>
    public static bool ValidExe(string s) =>
        s is not null &&
        s.Length > 4 && s.Length <= ExeMax &&
        s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
        s.Trim() == s && s.IndexOfAny(Bad) < 0 &&
        !s.Any(char.IsControl) &&
        !Never.Contains(s);

    /// <summary>پشتیبان داخلی — همیشه دم دسترس.</summary>
    public static readonly GameInfo EFootball = new(
        Id: "efootball", Name: "eFootball",
        Windows: ["eFootball.exe"],
        Android: ["jp.konami.pesam"]);  // بستهٔ اندرویدی eFootball

    public static readonly IReadOnlyList<GameInfo> Default = [EFootball];

    /// <summary>exe هایی که بازی نیستند — هرگز پذیرفته نمی‌شوند، حتی اگر فهرست از جای نامعتبری بیاید.</summary>
    private static readonly HashSet<string> Never = new(StringComparer.OrdinalIgnoreCase)
    {
        "sing-box.exe", "amneziawg-go.exe", "speederv2.exe", "eBooster.exe", "TelroVia.exe",
    };
    private static readonly char[] Bad = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>دامنهٔ امن؟ — سختگیر: فقط حروف کوچک/رقم/خط تیره/نقطه و یک «*.» پیشوندی.
    /// این مقدار در قانون DNS ویندوز نوشته می‌شود.</summary>
    public static bool ValidDomain(string? s) => s is { Length: > 0 and <= 253 } && HostRx.IsMatch(s);
    /// <summary>
    /// Each label is 1 to 63 lowercase letters, digits or hyphens, and cannot start or end with a
    /// hyphen. One leading "*." is allowed. Uppercase input such as "Cdn.Game.com" fails, so Parse
    /// lowercases domains before testing them.
    /// </summary>
    private static readonly Regex HostRx = new(@"^(?:\*\.)?(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)*[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$");

    /// <summary>فضای نام‌های بازی‌ها برای قانون DNS، بی‌تکرار و بدون آن‌هایی که تونل از قبل دارد.
    /// «*.x» هر دو «x» و «.x» را می‌دهد.</summary>
    public static IReadOnlyList<string> NrptNamespaces(IEnumerable<GameInfo>? games)
    {
        // Seeding the set with Plan.TunnelNamespaces makes add skip those namespaces. The same set
        // drops repeats across games in any casing, while list keeps first-seen order.
        var known = new HashSet<string>(Plan.TunnelNamespaces, StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        void add(string ns)
        { if (known.Add(ns)) list.Add(ns); }
        foreach (var g in games ?? Default)
            foreach (var d in g.Domains)
                if (ValidDomain(d))
                {
                    // "*.example.com" adds "example.com" (d[2..]) and ".example.com" (d[1..]).
                    // Invalid domains were already skipped by the check above.
                    if (d.StartsWith("*.", StringComparison.Ordinal)) { add(d[2..]); add(d[1..]); continue; }
                    add(d);
                }
        return list;
    }

    /// <summary>پاسخ را می‌خواند و یک فهرست سالم می‌سازد؛ قالب نادرست → null.
    /// بازی با شناسهٔ تکراری فقط یک‌بار می‌آید.</summary>
    public static List<GameInfo>? Parse(JsonNode? r)
    {
        if (r is not JsonObject || r["games"] is not JsonArray arr) return null;
        var list = new List<GameInfo>();
        foreach (var n in arr)
        {
            // Bad items are skipped one by one. Only a wrong top-level shape returns null.
            if (n is not JsonObject) continue;
            string? id = Text(n, "id")?.Trim(), name = Text(n, "name")?.Trim();
            // Ids and names are trimmed first, so a value of only spaces becomes empty and the
            // game is dropped. A game with no valid exe, package or domain is still kept.
            if (id is not { Length: > 0 and <= ExeMax } || name is not { Length: > 0 and <= ExeMax }) continue;
            // The id comparison is ordinal and case-sensitive, and the first game with an id wins.
            if (list.Any(x => x.Id == id)) continue;          // بازی تکراری — یکی می‌ماند
            // Domains are lowercased and stripped of a trailing dot before ValidDomain, so
            // "CDN.Game.net." is stored as "cdn.game.net".
            list.Add(new GameInfo(Id: id, Name: name,
                Windows: Names(n["windows"], ValidExe),       // فقط نام‌های exe معتبر
                Android: Names(n["android"], a => a.Length is > 0 and <= 200)) // نام بستهٔ اندرویدی
            { Domains = Names(n["domains"], ValidDomain, d => d.ToLowerInvariant().TrimEnd('.')) });
        }
        return list;
    }

    /// <summary>فهرست نام‌ها را با شرط داده‌شده می‌پذیرد؛ نام تکراری یک‌بار می‌ماند.</summary>
    private static List<string> Names(JsonNode? n, Func<string, bool> ok, Func<string, string>? normalize = null)
    {
        var list = new List<string>();
        if (n is not JsonArray a) return list;
        foreach (var x in a)
            if (x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
            {
                var raw = v.GetValue<string>().Trim();
                var s = normalize == null ? raw : normalize(raw);
                // The test runs on the normalized value. Duplicates are compared
                // case-insensitively, so "Game.exe" after "game.exe" is dropped.
                if (ok(s) && !list.Contains(s, StringComparer.OrdinalIgnoreCase)) list.Add(s);
            }
        return list;
    }

    private static string? Text(JsonNode n, string key)
        => n[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>فهرست به همان قالبی که Parse می‌خواند.</summary>
    public static JsonObject ToJson(IEnumerable<GameInfo> games)
        => new()
        {
            ["games"] = new JsonArray([.. games.Select(g => (JsonNode)new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name,
                ["windows"] = new JsonArray([.. g.Windows.Select(w => (JsonNode)w)]),
                ["android"] = new JsonArray([.. g.Android.Select(a => (JsonNode)a)]),
                ["domains"] = new JsonArray([.. g.Domains.Select(d => (JsonNode)d)]),
            })]),
        };

    /// <summary>همهٔ نام‌های exe معتبر یک فهرست، بی‌تکرار؛ eFootball.exe همیشه نخست.</summary>
    public static IReadOnlyList<string> WindowsExes(IEnumerable<GameInfo>? games)
    {
        // Seeding with the built-in exe keeps it first even when games omits it, and later copies
        // in any casing are skipped.
        var list = new List<string> { EFootball.Windows[0] };
        foreach (var g in games ?? Default)
            foreach (var e in g.Windows)
                if (ValidExe(e) && !list.Contains(e, StringComparer.OrdinalIgnoreCase)) list.Add(e);
        return list;
    }

    /// <summary>نام‌هایی که واقعاً بازی را اجرا می‌کنند (نه لانچر).</summary>
    public static IReadOnlyList<string> PlayExes(IEnumerable<string> exes)
        => [.. exes.Where(e => !GameFinder.Launchers.Contains(e)
            && (e.Equals("eFootball.exe", StringComparison.OrdinalIgnoreCase)
                || !Plan.GameProcesses.Contains(e, StringComparer.OrdinalIgnoreCase)))];

    /// <summary>نام‌های قابل خواندن بازی‌ها (eFootball همیشه در فهرست است).</summary>
    public static string Names(IEnumerable<GameInfo>? games)
    {
        var ns = (games ?? Default).Select(g => g.Name).ToList();
        // The built-in name is inserted at the front only when it is missing. If it is already
        // present, it keeps its place.
        if (!ns.Any(n => n.Equals(EFootball.Name, StringComparison.OrdinalIgnoreCase)))
            ns.Insert(0, EFootball.Name);
        // Names containing an ASCII letter go through Ui.Fmt.Iso. Other names are used as they
        // are.
        return string.Join(Ui.L.T("\u200F، \u200F"), ns.Select(n => n.Any(char.IsAsciiLetter) ? Ui.Fmt.Iso(n) : n));
    }

    /// <summary>history line: «بازی‌های پشتیبانی‌شده: eFootball، FC 26، …».</summary>
    public static string Supported(IEnumerable<GameInfo>? games)
        => Ui.L.T("بازی‌های پشتیبانی‌شده: ") + Names(games);
}
