/*
 * The signed-in account as kept on disk (Data/account.json): the session token, the identifier
 * typed at sign-in, the device's tunnel keys, the last account info and server list, and the
 * last tunnel configs by choice id for use while the site cannot be reached. The notifier reads
 * the "token" key of the same file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed class AccountData
{
    public string Token { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public AccountInfo? Info { get; set; }
    public List<ApiServer> Servers { get; set; } = [];
    public Dictionary<string, JsonObject> Configs { get; set; } = [];
}

public static class AccountStore
{
    public static string AccountFile => Path.Combine(Paths.Data, "account.json");

    /// <summary>The saved account, or null when there is none or it has no token. Parts that no
    /// longer read come back empty and are fetched again.</summary>
    public static AccountData? Load()
    {
        var j = JsonFile.Read(AccountFile);
        if (JsonFile.Str(j, "token") is not { Length: > 0 } token) return null;
        var a = new AccountData
        {
            Token = token, Identifier = JsonFile.Str(j, "identifier") ?? "",
            PrivateKey = JsonFile.Str(j, "privateKey") ?? "", PublicKey = JsonFile.Str(j, "publicKey") ?? "",
        };
        try
        {
            a.Info = j!["info"]?.Deserialize<AccountInfo>();
            a.Servers = j["servers"]?.Deserialize<List<ApiServer>>() ?? [];
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { }
        if (j!["configs"] is JsonObject c)
            foreach (var (id, cfg) in c)
                if (cfg is JsonObject o) a.Configs[id] = (JsonObject)o.DeepClone();
        return a;
    }

    public static void Save(AccountData a) => JsonFile.Write(AccountFile, new JsonObject
    {
        ["token"] = a.Token, ["identifier"] = a.Identifier,
        ["privateKey"] = a.PrivateKey, ["publicKey"] = a.PublicKey,
        ["info"] = JsonSerializer.SerializeToNode(a.Info),
        ["servers"] = JsonSerializer.SerializeToNode(a.Servers),
        ["configs"] = new JsonObject(a.Configs.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone()))),
    });

    public static void Delete()
    {
        try { File.Delete(AccountFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>A sign-in's outcome: the error to show (null on success) and, when the account is on
/// too many devices, the list to pick one to replace.</summary>
public sealed record SignInResult(string? Error, DeviceList? Limit)
{
    public bool Ok => Error == null;
}

/// <summary>The account's devices and how many it may have.</summary>
public sealed record DeviceList(IReadOnlyList<DeviceInfo> Devices, int MaxDevices)
{
    public static DeviceList Parse(JsonNode? r) => new(
        r?["devices"] is JsonArray a ? [.. a.Select(DeviceInfo.Parse).OfType<DeviceInfo>()] : [],
        (int)(JsonFile.Num(r, "maxDevices") ?? 0));
}
