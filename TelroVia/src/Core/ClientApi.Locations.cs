/*
 * Fetches the server list and the tunnel configs for a chosen server or location. Servers tries
 * the locations endpoint and falls back to the older per-server list only on a 404; both parsers
 * drop entries without an id or an IPv4 host. Config and LocationConfigs post the client's public
 * key and give the private key only to the local parsers, so the private key is not sent.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public partial class ClientApi
{
    /// <summary>
    /// Only status 404 triggers the fallback, so a service without the locations path still yields
    /// a list, while every other error propagates to the caller.
    /// </summary>
    public async Task<List<ApiServer>> Servers(string token, CancellationToken ct = default)
    {
        JsonNode? r;
        try
        {
            r = await Send(HttpMethod.Get, LocationsPath, null, token, ct).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return await OldServers(token, ct).ConfigureAwait(false);
        }
        return ParseLocations(r);
    }

    /// <summary>
    /// Skips entries with an empty id or a non-IPv4 host, and keeps the first of any duplicate ids.
    /// Members keeps only string items, so ["a", 3, null, "b"] gives ["a", "b"]. A missing name
    /// becomes a localized generic label, and online defaults to true when absent. Manual is set
    /// only when "auto" is explicitly false, so a missing "auto" counts as automatic.
    /// </summary>
    public static List<ApiServer> ParseLocations(JsonNode? r)
    {
        var list = new List<ApiServer>();
        if (r?["locations"] is not JsonArray locations) return list;
        foreach (var d in locations)
        {
            var id = JsonFile.Str(d, "id");
            var host = JsonFile.Str(d, "host");
            if (string.IsNullOrEmpty(id) || !AwgConfFormat.IsIPv4(host) || list.Any(x => x.Id == id)) continue;
            var members = d?["servers"] is JsonArray m
                ? m.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToList()
                : new List<string>();
            var name = JsonFile.Str(d, "name");
            list.Add(new ApiServer(id, name is { Length: > 0 } ? name : Ui.L.T("سرور"), "",
                JsonFile.Str(d, "countryCode") ?? "", host!, JsonFile.Bool(d, "online") ?? true)
            {
                IsLocation = true,
                Members = members,
                Access = LocationAccess.Parse(d?["access"]),
                Load = JsonFile.Num(d, "load") ?? 0,
                Manual = JsonFile.Bool(d, "auto") == false
            });
        }
        return list;
    }

    /// <summary>
    /// Unlike ParseLocations, this does no duplicate check, and a missing name falls back to the
    /// host address.
    /// </summary>
    public async Task<List<ApiServer>> OldServers(string token, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Get, "/api/v1/client/servers", null, token, ct).ConfigureAwait(false);
        var list = new List<ApiServer>();
        if (r?["servers"] is JsonArray servers)
        {
            foreach (var s in servers)
            {
                var id = JsonFile.Str(s, "id");
                var host = JsonFile.Str(s, "host");
                if (!string.IsNullOrEmpty(id) && AwgConfFormat.IsIPv4(host))
                    list.Add(new ApiServer(id, JsonFile.Str(s, "name") ?? host!, JsonFile.Str(s, "location") ?? "",
                        JsonFile.Str(s, "countryCode") ?? "", host!, JsonFile.Bool(s, "online") ?? true));
            }
        }
        return list;
    }

    public async Task<TunnelConfig> Config(string token, string serverId, string publicKey, string privateKey,
        CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Post, "/api/v1/client/servers/" + Uri.EscapeDataString(serverId) + "/config",
            new JsonObject { ["publicKey"] = publicKey }, token, ct).ConfigureAwait(false);
        // A FormatException from TunnelConfig.FromApi becomes a 502 bad_response ApiException, so
        // callers get the same error shape as for other malformed replies.
        try
        {
            return TunnelConfig.FromApi(r, privateKey);
        }
        catch (FormatException)
        {
            throw new ApiException(502, "bad_response",
                Ui.L.T("کانفیگی که سایت فرستاد ناقص بود؛ کمی بعد دوباره امتحان کن"));
        }
    }

    public async Task<(LocationPlan, JsonObject)> LocationConfigs(string token, string locationId, string publicKey,
        string privateKey, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Post, "/api/v1/client/locations/" + Uri.EscapeDataString(locationId) + "/configs",
            new JsonObject { ["publicKey"] = publicKey }, token, ct).ConfigureAwait(false);
        // The reply is parsed before it is checked. A plan with no configs, or a reply that is not
        // an object, raises a 502. The caller also gets a detached deep copy of the raw reply.
        var plan = LocationPlan.Parse(r, locationId, privateKey);
        if (plan.Configs.Count == 0 || r is not JsonObject o)
            throw new ApiException(502, "bad_response",
                Ui.L.T("کانفیگی که سایت فرستاد ناقص بود؛ کمی بعد دوباره امتحان کن"));
        return (plan, (JsonObject)o.DeepClone());
    }
}
