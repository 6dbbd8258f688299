/*
 * Turns the server's announcements JSON into validated records and orders the unseen ones for
 * popups. ParseList walks the array and runs each entry through Parse, which rejects entries
 * without an id or title and checks the optional button through ParseButton. ParseList then drops
 * repeated ids and stops at Max. PopupOrder filters the result with the caller's seen check and
 * sorts it by Created. TicketList is a plain holder with no logic.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// One system message — maintenance notice, a shipped update or a dashboard
/// note — set on the admin dashboard and read by every client, which pops the
/// newest unseen one. Only the first twenty well-formed entries the server
/// returns are used.
/// </summary>
/// <param name="Id">Server-minted id — the unseen/read bookkeeping key.</param>
/// <param name="Kind">info | update | warning | outage.</param>
/// <param name="Title">Non-empty; validated on parse.</param>
/// <param name="Body">Optional plain text for the popup.</param>
/// <param name="Button">Optional button; null when absent or malformed.</param>
/// <param name="Pinned">Whether the notice is pinned.</param>
/// <param name="CreatedAt">Creation instant as sent by the server; blank becomes null.</param>
public sealed record AnnouncementInfo(string Id, string Kind, string Title,
    string Body, AnnouncementButton? Button, bool Pinned, string? CreatedAt)
{
    /// <summary>
    /// ParseList stops once this many entries are accepted, so a malformed or duplicate entry does
    /// not use up a slot.
    /// </summary>
    public const int Max = 20;

    /// <summary>The kinds <see cref="Parse"/> accepts; any other value reads
    /// back as <c>info</c>.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["info", "update", "warning", "outage"];

    public static AnnouncementInfo? Parse(JsonNode? a)
    {
        // Anything other than a JSON object, including null, yields null, and ParseList skips it.
        if (a is not JsonObject) return null;
        var id = Text(a, "id")?.Trim();
        // The id is trimmed and must then be 1 to 100 characters long, so "  " and a 101-character
        // id are both rejected.
        if (id is null || id.Length is 0 or > 100) return null;
        var title = Text(a, "title")?.Trim();
        if (title is null or "") return null;                            // a titleless notice is a bug
        var kind = Text(a, "kind");
        // Kind matching is exact and case-sensitive, so "Warning" or a missing kind both become
        // "info".
        kind = kind is not null && Kinds.Contains(kind) ? kind : "info";
        // Line endings are normalized before trimming, e.g. "a\r\nb\rc" becomes "a\nb\nc".
        var body = (Text(a, "body") ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        var createdAt = Text(a, "createdAt");
        return new AnnouncementInfo(id, kind, title, body, ParseButton(a["button"]),
            JsonFile.Bool(a, "pinned") is true,
            !string.IsNullOrWhiteSpace(createdAt) ? createdAt.Trim() : null);
    }

    /// A button only when the target is an absolute http(s) URL. Null drops
    /// just the button and keeps the message.
    public static AnnouncementButton? ParseButton(JsonNode? b)
    {
        // A missing or non-object button only drops the button, because Parse still builds the
        // message around the null.
        if (b is not JsonObject) return null;
        var url = Text(b, "url")?.Trim();
        if (url is null or "") return null;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
        // TryCreate still rejects text that starts with a valid scheme but is not a parsable
        // absolute URI. A blank or missing label falls back to a fixed text.
        return Uri.TryCreate(url, UriKind.Absolute, out _)
            ? new(Text(b, "label")?.Trim() is { Length : > 0 } l ? l : L.T("مشاهده"), url)
            : null;
    }

    /// <summary>
    /// Only JSON string values count. A numeric id such as 5 reads as null, so that entry is
    /// rejected.
    /// </summary>
    private static string? Text(JsonNode n, string key)
        => n[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// All well-formed entries of an announcements body, capped at
    /// <see cref="Max"/>, duplicate ids dropped. Input order is kept.
    public static List<AnnouncementInfo> ParseList(JsonNode? r)
    {
        List<AnnouncementInfo> w = [];
        // A null body, a missing "announcements" key or a non-array value gives an empty list.
        if (r?["announcements"] is not JsonArray arr) return w;
        foreach (var node in arr)
            if (Parse(node) is { } a && !w.Any(x => x.Id == a.Id))
            {
                w.Add(a);
                // The check runs right after each add, so the list never exceeds Max.
                if (w.Count == Max) break;
            }
        return w;
    }

    /// <see cref="CreatedAt"/> as an instant — the newest-first order — or
    /// <c>null</c> when malformed.
    public DateTimeOffset? Created
        => DateTimeOffset.TryParse(CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// The popup queue: ids not yet seen, newest first (input order breaks
    /// ties). Nothing is marked as seen here.
    public static List<AnnouncementInfo> PopupOrder(IEnumerable<AnnouncementInfo> list, Func<string, bool> seen)
        => [.. list.Where(a => !seen(a.Id))
            .Select((a, i) => (a, i))
            .OrderByDescending(x => x.a.Created ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.i)
            .Select(x => x.a)];
}

/// <summary>
/// A user's support tickets.
/// </summary>
/// <param name="CanCreate">Whether the server accepts new requests.</param>
/// <param name="Tickets">The tickets, as the server orders them.</param>
public sealed record TicketList(bool CanCreate, List<TicketInfo> Tickets);
