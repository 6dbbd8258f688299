/*
 * Covers connection diagnostics: ISP detection through a chosen local address, problem, match and
 * search reports, DNS IP registration, health tasks and the auto policy. IspOver is the one method
 * here that bypasses Send. It builds its own handler whose sockets are bound to the given source
 * address, so the request leaves through that address, and it turns network, timeout and parse
 * failures into null. IspLabel turns the reported ISP key and name into display text.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    public async Task<string?> IspOver(string token, IPAddress source, CancellationToken ct = default)
    {
        // A handler and client are built and disposed on each call. Proxy use and redirects are
        // switched off so the request goes straight to the service from the bound address, with an
        // 8-second connect limit inside the 12-second overall timeout.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            AllowAutoRedirect = false,
            ConnectCallback = async (context, stop) =>
            {
                // The socket is IPv4 only, so an IPv6 source makes Bind throw a SocketException,
                // which the outer catch turns into null.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(source, 0));
                    await socket.ConnectAsync(context.DnsEndPoint, stop).ConfigureAwait(false);
                    // Passing true gives the stream ownership of the socket, so disposing the
                    // stream closes it. On any failure before this point, the catch disposes the
                    // socket itself before rethrowing.
                    return new NetworkStream(socket, true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/v1/client/isp");
            // Headers are added by hand because this client does not go through Send.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            request.Headers.TryAddWithoutValidation("User-Agent", "eBooster/" + Paths.Version);
            using var reply = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status returns null rather than throwing an ApiException.
            if (!reply.IsSuccessStatusCode) return null;
            var isp = JsonNode.Parse(await reply.Content.ReadAsStringAsync(ct).ConfigureAwait(false))?["isp"];
            return isp is null ? null : IspLabel(JsonFile.Str(isp, "key"), JsonFile.Str(isp, "name"));
        }
        catch (Exception e) when (e is HttpRequestException or SocketException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string for a missing key or "unknown". When the UI is English, known keys
    /// map to fixed Latin labels, and two keys can share one label. An unmapped key, or any
    /// non-English UI, falls back to the server's name, trimmed, or an empty string when the name
    /// is absent.
    /// </summary>
    public static string IspLabel(string? key, string? name)
    {
        if (string.IsNullOrEmpty(key) || key == "unknown") return "";
        var latin = Ui.L.English
            ? key switch
            {
                "tci" => "TCI",
                "mci" => "Hamrah-e Aval",
                "mtn" or "irancell" => "Irancell",
                "rightel" => "Rightel",
                "shatel" => "Shatel",
                "asiatech" => "Asiatech",
                "parsonline" => "Pars Online",
                "mobinnet" => "MobinNet",
                "respina" => "Respina",
                "hiweb" => "HiWEB",
                "pishgaman" => "Pishgaman",
                "afranet" => "AfraNet",
                "sabanet" => "Sabanet",
                "fanava" => "Fanava",
                "hamyar" => "Hamyar",
                _ => null
            }
            : null;
        return latin ?? (name ?? "").Trim();
    }

    /// <summary>
    /// The request body comes from ProblemQueue.Body.
    /// </summary>
    public async Task ReportProblems(string token, IReadOnlyList<ProblemReport> reports, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/problems", ProblemQueue.Body(reports), token, ct).ConfigureAwait(false);

    /// <summary>
    /// This method and ReportSearches pass the caller's body through unchanged and return the raw
    /// reply.
    /// </summary>
    public async Task<JsonNode?> ReportMatches(string token, JsonObject body, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/matches", body, token, ct).ConfigureAwait(false);

    public async Task<JsonNode?> ReportSearches(string token, JsonObject body, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/searches", body, token, ct).ConfigureAwait(false);

    /// <summary>
    /// Posts an empty object; the request carries only the token.
    /// </summary>
    public async Task<JsonNode?> RegisterDnsIp(string token, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/dns/ips", new JsonObject(), token, ct).ConfigureAwait(false);

    public Task<JsonNode?> DnsIps(string token, CancellationToken ct = default) =>
        Send(HttpMethod.Get, "/api/v1/client/dns/ips", null, token, ct);

    /// <summary>
    /// Unlike RemoveDevice, which puts its id in the path, this sends a DELETE with the IP in a
    /// JSON body.
    /// </summary>
    public Task<JsonNode?> RemoveDnsIp(string token, string ip, CancellationToken ct = default) =>
        Send(HttpMethod.Delete, "/api/v1/client/dns/ips", new JsonObject { ["ip"] = ip }, token, ct);

    /// <summary>
    /// Health and HealthReport share one path, GET to fetch the task and POST to send the result.
    /// </summary>
    public async Task<HealthTask> Health(string token, CancellationToken ct = default) =>
        HealthTask.Parse(await Send(HttpMethod.Get, "/api/v1/client/health", null, token, ct).ConfigureAwait(false));

    public async Task HealthReport(string token, JsonObject body, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/health", body, token, ct).ConfigureAwait(false);

    public async Task<AutoPolicy> Auto(string token, CancellationToken ct = default) =>
        AutoPolicy.Parse(await Send(HttpMethod.Get, "/api/v1/client/auto", null, token, ct).ConfigureAwait(false));
}
