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
            if (res.IsSuccessStatusCode) { if (token != null) Accepted?.Invoke(); return json; }
            var e = new ApiException((int)res.StatusCode, JsonFile.Str(json, "code") ?? "http_" + (int)res.StatusCode,
                JsonFile.Str(json, "message") ?? L.T("سایت خطا داد؛ کمی بعد دوباره امتحان کن"), json);
            Blocked?.Invoke(e);
            throw e;
        }
    }

    /// <summary>Raised with every error reply the site sends, so a block shows wherever it comes from.</summary>
    public event Action<ApiException>? Blocked;
    /// <summary>Raised with every successful reply to a call made with a token.</summary>
    public event Action? Accepted;

    /// <summary>A site path made absolute against the base URL's host; an absolute address is
    /// kept when acceptable; anything else is null.</summary>
    public string? SiteUrl(string? url) =>
        string.IsNullOrWhiteSpace(url) ? null
        : url.StartsWith('/') && !url.StartsWith("//") ? new Uri(new Uri(BaseUrl), url).ToString()
        : AcceptableUrl(url, false) ? url : null;

    /// <summary>The bytes at a site path or address, with the bearer token when given; null when
    /// they cannot be had or pass maxBytes.</summary>
    public async Task<byte[]?> Download(string pathOrUrl, long maxBytes, CancellationToken ct = default, string? token = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, pathOrUrl.StartsWith('/') ? BaseUrl + pathOrUrl : pathOrUrl);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode || res.Content.Headers.ContentLength > maxBytes) return null;
            var data = await res.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            return data.Length <= maxBytes ? data : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>Opens a site media path for streaming, passing on the Range header when given.</summary>
    public Task<HttpResponseMessage> OpenMedia(string path, string? range, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(BaseUrl), path));
        if (range != null) req.Headers.TryAddWithoutValidation("Range", range);
        return _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }
}
