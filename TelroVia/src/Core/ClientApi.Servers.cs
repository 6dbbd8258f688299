/*
 * Wraps the game endpoints: the user's game requests, filing a new request, the gate list and the
 * game catalogue.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    public async Task<List<GameRequest>> GameRequests(string token, CancellationToken ct = default) =>
        GameRequest.ParseList(await Send(HttpMethod.Get, "/api/v1/client/game-requests", null, token, ct)
            .ConfigureAwait(false));

    /// <summary>
    /// The created request is read from the reply's "request" member, and a missing or unreadable
    /// one raises a 502 bad_response error.
    /// </summary>
    public async Task<GameRequest> RequestGame(string token, string name, CancellationToken ct = default) =>
        GameRequest.Parse((await Send(HttpMethod.Post, "/api/v1/client/game-requests",
            new JsonObject { ["name"] = name }, token, ct).ConfigureAwait(false))?["request"])
        ?? throw new ApiException(502, "bad_response", Ui.L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن"));

    public async Task<List<GateInfo>> Gates(string token, CancellationToken ct = default) =>
        GateInfo.ParseList(await Send(HttpMethod.Get, "/api/v1/client/gates", null, token, ct).ConfigureAwait(false));

    /// <summary>
    /// A null from Games.Parse counts as an incomplete catalogue and raises a 502, while
    /// GameRequests and Gates pass whatever the reply holds to their list parsers.
    /// </summary>
    public async Task<List<GameInfo>> Games(string token, CancellationToken ct = default) =>
        TelroVia.Core.Games.Parse(await Send(HttpMethod.Get, "/api/v1/client/games", null, token, ct).ConfigureAwait(false))
        ?? throw new ApiException(502, "bad_response", Ui.L.T("فهرست بازی\u200Cها از سایت کامل نرسید"));
}
