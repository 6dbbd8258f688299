/*
 * Stand-in for the client's API server, which can't be had; in-memory; loopback only. It also answers
 * the speed test's GET /__down?bytes=N (N bytes) and POST /__up (reads the body), which the client's
 * SpeedBase build property points at it. Its servers and gates sit on 127.0.0.x, so pings measure here.
 *
 * Start:  dotnet run --project stubs/ApiStub -- --urls http://127.0.0.1:5080
 * In a test: using var app = ApiStub.Server.Start("http://127.0.0.1:0"); var baseUrl = ApiStub.Server.BaseUrl(app);
 * The client's ApiBase is this base (scheme, host and port, without "/api/v1"); every path below starts with /api/v1.
 *
 * Replies are JSON objects. An error is {"code": "...", "message": "...", "field"?: "...", "retryAfter"?: n, ...extra}
 * with its HTTP status (and a Retry-After header when retryAfter is set). A session is "Authorization: Bearer <token>".
 * All state lives in one Store; each request runs under its lock, so a call's effects show in the next reply.
 *
 * Stand-in-only endpoints (no real server has them; they replace SMS, e-mail, the admin panel):
 *   GET  /_stub/last-code?to=X          last code generated for X: a phone, an e-mail, or "captcha:<id>" → {to, code, purpose, at}
 *   POST /_stub/users/{identifier}      change a user: {usedBytes, trialEnds, healthTester, nameWarning:{title,message}|null,
 *                                       block:{message, nameBlock}|null} → the account JSON
 *   POST /_stub/tickets/{id}/answer     support answers a ticket: {message} → {ticket}; the ticket turns "answered"
 *   POST /_stub/announcements           publish an announcement: {kind, title, body, button?, pinned?, platforms?, minVersion?, maxVersion?}
 *   POST /_stub/release                 publish a build: {platform, version, url} → what /api/v1/app/latest now answers
 *   GET  /_stub/reports                 what the client reported: {problems, matches, searches, health}
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiStub;

/// <summary>An API error; the middleware turns it into the error JSON above.</summary>
public sealed class Fail(int status, string code, string message, string? field = null, JsonObject? extra = null, int? retryAfter = null)
    : Exception(message) {
    public int Status => status;
    public int? RetryAfter => retryAfter;

    public JsonObject Json() {
        var o = new JsonObject { ["code"] = code, ["message"] = Message };
        if (field is not null) o["field"] = field;
        if (retryAfter is not null) o["retryAfter"] = retryAfter;
        if (extra is not null) foreach (var (k, v) in extra) o[k] = v?.DeepClone();
        return o;
    }
}

/// <summary>One request as a handler sees it.</summary>
public sealed class Ctx(HttpContext http, JsonNode? body, Store st) {
    public HttpContext Http => http;
    public Store St => st;
    public JsonNode? Body => body;
    public string Site => http.Request.Scheme + "://" + http.Request.Host;
    public string Id(string name = "id") => http.Request.RouteValues[name] as string ?? "";
    public string? Q(string name) => http.Request.Query[name] is { Count: > 0 } v ? v[0] : null;
    public string? Str(string key) => body?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public string Need(string key, string message) => Str(key)?.Trim() is { Length: > 0 } s ? s : throw new Fail(422, "required", message, key);

    public string? Ip {
        get {
            var a = http.Connection.RemoteIpAddress;
            return a is null ? null : (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();
        }
    }

    string? Token => http.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal)
        ? h[7..].Trim() : null;

    /// <summary>The signed-in user and device; 401 without a live session, 403 when the account is blocked.</summary>
    public (User U, Device D) Auth(bool evenBlocked = false) {
        if (Token is not { } t || !st.Sessions.TryGetValue(t, out var s))
            throw new Fail(401, "unauthorized", "نشست معتبر نیست؛ دوباره وارد شو");
        if (s.U.Block is { } b && !evenBlocked) throw new Fail(403, "account_blocked", Store.S(b, "message") ?? "حساب مسدود است", null, Store.BlockJson(b));
        s.D.LastSeen = DateTime.UtcNow;
        return s;
    }

    public User User => Auth().U;
}

public static class Server {
    /// <summary>Starts the stand-in on a loopback URL ("http://127.0.0.1:0" picks a free port) and returns it running.</summary>
    public static WebApplication Start(string url) {
        var uri = new Uri(url);
        if (!(uri.IsLoopback || uri.Host == "localhost")) throw new ArgumentException("loopback only: " + url);
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], EnvironmentName = "Production" });
        b.Logging.ClearProviders();
        b.WebHost.UseUrls(url);
        var app = b.Build();
        var st = new Store();
        app.Use(async (http, next) => {
            try { await next(http); }
            catch (Fail f) {
                http.Response.StatusCode = f.Status;
                if (f.RetryAfter is { } r) http.Response.Headers.RetryAfter = r.ToString();
                http.Response.ContentType = "application/json; charset=utf-8";
                await http.Response.WriteAsync(f.Json().ToJsonString());
            }
        });
        Routes.Map(app, st);
        app.MapFallback(_ => throw new Fail(404, "not_found", "این مسیر وجود ندارد"));
        app.Start();
        return app;
    }

    /// <summary>The base URL the stand-in actually listens on (the port filled in when 0 was asked).</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    /// <summary>Maps one JSON endpoint: the body is read first, then the handler runs under the store's lock.
    /// A handler returns a JsonNode (sent as JSON, null as {}) or an IResult (sent as is).</summary>
    public static void On(this WebApplication app, Store st, string method, string pattern, Func<Ctx, object?> handler) =>
        app.MapMethods(pattern, [method], async (HttpContext http) => {
            JsonNode? body = null;
            if (http.Request.ContentLength is > 0 || http.Request.Headers.TransferEncoding.Count > 0) {
                try { body = await JsonNode.ParseAsync(http.Request.Body); }
                catch (JsonException) { throw new Fail(400, "bad_request", "بدنهٔ درخواست JSON درستی نیست"); }
            }
            object? r;
            lock (st) r = handler(new Ctx(http, body, st));
            return r as IResult ?? Results.Text((r as JsonNode)?.ToJsonString() ?? "{}", "application/json; charset=utf-8");
        });

    public static void Main(string[] args) {
        var i = Array.IndexOf(args, "--urls");
        var url = i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080";
        using var app = Start(url);
        Console.WriteLine("ApiStub listening on " + BaseUrl(app));
        app.WaitForShutdown();
    }
}
