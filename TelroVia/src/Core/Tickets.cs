/*
 * Support tickets as the server sends them: the list row (TicketInfo), one whole thread with its
 * messages (TicketThread), a message (TicketMessage) and a picture attached to it (TicketImage).
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <param name="Status">open | answered | closed.</param>
public sealed record TicketInfo(string Id, string Subject, string Status, string? CreatedAt, string? LastMessageAt)
{
    public static TicketInfo Parse(JsonNode? t) => new(JsonFile.Str(t, "id") ?? "", JsonFile.Str(t, "subject") ?? "",
        JsonFile.Str(t, "status") ?? "open", JsonFile.Str(t, "createdAt"), JsonFile.Str(t, "lastMessageAt"));
}

public sealed record TicketImage(string Id, string Mime, long Bytes);

public sealed record TicketMessage(string Id, bool FromAdmin, string Author, string Body, string? CreatedAt, IReadOnlyList<TicketImage> Images)
{
    public static TicketMessage Parse(JsonNode? m) => new(JsonFile.Str(m, "id") ?? "", JsonFile.Bool(m, "fromAdmin") ?? false,
        JsonFile.Str(m, "author") ?? "", JsonFile.Str(m, "body") ?? "", JsonFile.Str(m, "createdAt"),
        m?["images"] is JsonArray a
            ? a.Select(i => new TicketImage(JsonFile.Str(i, "id") ?? "", JsonFile.Str(i, "mime") ?? "", (long)(JsonFile.Num(i, "bytes") ?? 0)))
                .Where(i => i.Id != "").ToList()
            : []);
}

public sealed record TicketThread(TicketInfo Ticket, IReadOnlyList<TicketMessage> Messages)
{
    public static TicketThread Parse(JsonNode? r) => new(TicketInfo.Parse(r?["ticket"]),
        r?["messages"] is JsonArray a ? a.Select(TicketMessage.Parse).ToList() : []);
}
