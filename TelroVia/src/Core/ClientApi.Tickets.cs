/*
 * Support tickets: listing, creating, reading, replying with optional images, closing, and
 * fetching attached images. MessageBody encodes images as base64 strings, and SendMessage routes
 * any body with an "images" key through SendLong with the longer timeout, while text-only messages
 * use Send.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    public async Task<TicketList> Tickets(string token, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Get, "/api/v1/client/tickets", null, token, ct).ConfigureAwait(false);
        // A missing canCreate reads as false and a missing "tickets" array as an empty list.
        var canCreate = JsonFile.Bool(r, "canCreate") ?? false;
        return new TicketList(canCreate,
            r?["tickets"] is JsonArray list ? list.Select(x => TicketInfo.Parse(x)).ToList() : new List<TicketInfo>());
    }

    /// <summary>
    /// A null subject is left out, which Reply relies on. The images key is added only when at
    /// least one image is given, so an empty list sends a text-only message.
    /// </summary>
    public static JsonObject MessageBody(string? subject, string message, IReadOnlyList<byte[]>? images)
    {
        var body = new JsonObject();
        if (subject is not null) body["subject"] = subject;
        body["message"] = message;
        if (images is { Count: > 0 })
            body["images"] = new JsonArray(images.Select(b => (JsonNode?)JsonValue.Create(Convert.ToBase64String(b))).ToArray());
        return body;
    }

    /// <summary>
    /// The choice depends only on whether an "images" key is present, so report.ToJson gets the
    /// longer timeout only if it writes its images under that key.
    /// </summary>
    private Task<JsonNode?> SendMessage(string path, JsonObject body, string token, CancellationToken ct) =>
        body.ContainsKey("images")
            ? SendLong(HttpMethod.Post, path, body, token, ImagesTimeout, ct)
            : Send(HttpMethod.Post, path, body, token, ct);

    public async Task<TicketThread> CreateTicket(string token, NewReport report, CancellationToken ct = default) =>
        TicketThread.Parse(await SendMessage("/api/v1/client/tickets", report.ToJson(), token, ct).ConfigureAwait(false));

    /// <summary>
    /// Both ids are escaped, and the download is capped at TicketImageMaxBytes.
    /// </summary>
    public Task<byte[]> TicketImage(string token, string ticketId, string imageId, CancellationToken ct = default) =>
        Download("/api/v1/client/tickets/" + Uri.EscapeDataString(ticketId) + "/images/" + Uri.EscapeDataString(imageId),
            TicketImageMaxBytes, ct, token);

    public async Task<TicketThread> Ticket(string token, string id, CancellationToken ct = default) =>
        TicketThread.Parse(await Send(HttpMethod.Get, "/api/v1/client/tickets/" + Uri.EscapeDataString(id), null, token, ct)
            .ConfigureAwait(false));

    /// <summary>
    /// Returns the ticket from the reply's "ticket" member.
    /// </summary>
    public async Task<TicketInfo> Reply(string token, string id, string message, IReadOnlyList<byte[]>? images = null,
        CancellationToken ct = default) =>
        TicketInfo.Parse((await SendMessage("/api/v1/client/tickets/" + Uri.EscapeDataString(id) + "/messages",
            MessageBody(null, message, images), token, ct).ConfigureAwait(false))?["ticket"]);

    /// <summary>
    /// Posts an empty object and reads the closed ticket from the reply's "ticket" member.
    /// </summary>
    public async Task<TicketInfo> CloseTicket(string token, string id, CancellationToken ct = default) =>
        TicketInfo.Parse((await Send(HttpMethod.Post, "/api/v1/client/tickets/" + Uri.EscapeDataString(id) + "/close",
            new JsonObject(), token, ct).ConfigureAwait(false))?["ticket"]);
}
