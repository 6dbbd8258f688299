/*
 * Video calls for listing, liking, and adding, deleting and liking comments, all under the
 * per-video path built by VideoPath. Like calls use POST to set and DELETE to clear, then read
 * back the server's state, falling back to the requested state.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    /// <summary>
    /// The id is escaped so it stays one path segment.
    /// </summary>
    private static string VideoPath(string id) => "/api/v1/client/videos/" + Uri.EscapeDataString(id);

    public async Task<List<VideoInfo>> Videos(string token, CancellationToken ct = default) =>
        TelroVia.Core.Videos.ParseList(await Send(HttpMethod.Get, "/api/v1/client/videos", null, token, ct)
            .ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("فهرست ویدئوها از سایت کامل نرسید"));

    /// <summary>
    /// A DELETE carries no body. A missing "liked" falls back to the requested state, and the like
    /// count is clamped at 0, so a reported -3 or a missing count becomes 0.
    /// </summary>
    public async Task<(bool, int)> LikeVideo(string token, string id, bool on, CancellationToken ct = default)
    {
        var r = await Send(on ? HttpMethod.Post : HttpMethod.Delete, VideoPath(id) + "/like",
            on ? new JsonObject() : null, token, ct).ConfigureAwait(false);
        return (JsonFile.Bool(r, "liked") ?? on, (int)Math.Max(0d, JsonFile.Num(r, "likes") ?? 0));
    }

    public async Task<(List<VideoComment>, int)> VideoComments(string token, string id, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Get, VideoPath(id) + "/comments", null, token, ct).ConfigureAwait(false);
        // Videos.Total receives the parsed list as well as the raw reply.
        var comments = TelroVia.Core.Videos.ParseComments(r);
        return (comments, TelroVia.Core.Videos.Total(r, comments));
    }

    public async Task<VideoComment> AddVideoComment(string token, string id, string body, string? parentId,
        CancellationToken ct = default)
    {
        var payload = new JsonObject { ["body"] = body };
        // Without a parentId the comment is posted at the top level; with one, parentId is added
        // to the body.
        if (parentId is not null) payload["parentId"] = parentId;
        return TelroVia.Core.Videos.ParseCreated(await Send(HttpMethod.Post, VideoPath(id) + "/comments", payload, token, ct)
                .ConfigureAwait(false))
            ?? throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));
    }

    public async Task DeleteVideoComment(string token, string id, string commentId, CancellationToken ct = default) =>
        await Send(HttpMethod.Delete, VideoPath(id) + "/comments/" + Uri.EscapeDataString(commentId), null, token, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Same pattern as LikeVideo, with the comment id escaped as its own path segment.
    /// </summary>
    public async Task<(bool, int)> LikeVideoComment(string token, string id, string commentId, bool on,
        CancellationToken ct = default)
    {
        var r = await Send(on ? HttpMethod.Post : HttpMethod.Delete,
            VideoPath(id) + "/comments/" + Uri.EscapeDataString(commentId) + "/like",
            on ? new JsonObject() : null, token, ct).ConfigureAwait(false);
        return (JsonFile.Bool(r, "liked") ?? on, (int)Math.Max(0d, JsonFile.Num(r, "likes") ?? 0));
    }
}
