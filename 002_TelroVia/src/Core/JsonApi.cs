/*
 * The base of the web-service client: sends a JSON body with an optional bearer token to a path
 * under the base URL and reads the JSON reply. A reply outside 2xx becomes an ApiException with
 * the reply's code and message; a network failure or timeout becomes one with status 0.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

public class JsonApi
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    readonly HttpClient _http;

    public string BaseUrl { get; }

    public JsonApi(string baseUrl, HttpMessageHandler? handler = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
    }

    /// <summary>An absolute https address; plain http only when allowed or on this machine.</summary>
    public static bool AcceptableUrl(string? url, bool allowHttp) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && (allowHttp || u.IsLoopback));

    protected Task<JsonNode?> Send(HttpMethod method, string path, JsonNode? body = null, string? token = null,
        CancellationToken ct = default) => SendLong(method, path, body, token, Timeout, ct);

    protected async Task<JsonNode?> SendLong(HttpMethod method, string path, JsonNode? body, string? token,
        TimeSpan timeout, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.TryAddWithoutValidation("User-Agent", "eBooster/" + Paths.Version);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        string text;
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new ApiException(0, "network", L.T("به سایت وصل نشد؛ اینترنت را بررسی کن و دوباره امتحان کن"));
        }
        using (res)
        {
            JsonNode? json = null;
            try { if (text.Length > 0) json = JsonNode.Parse(text); }
            catch (JsonException) when (!res.IsSuccessStatusCode) { }
            catch (JsonException) { throw new ApiException(502, "bad_response", L.T("پاسخ سایت ناقص بود؛ دوباره امتحان کن")); }
            if (res.IsSuccessStatusCode) return json;
            throw new ApiException((int)res.StatusCode, JsonFile.Str(json, "code") ?? "http_" + (int)res.StatusCode,
                JsonFile.Str(json, "message") ?? L.T("سایت خطا داد؛ کمی بعد دوباره امتحان کن"), json);
        }
    }
}
