/*
 * Decides which of two ways to start a flow is tried first, "stun" or "plain", and remembers that
 * choice per network and server in a JSON object. Only a plain result is stored, as a Unix
 * timestamp under "net|host". Recall treats anything missing, non-numeric or older than 14 days as
 * no memory, which makes Order put Stun first. Remember also prunes stale entries and caps the
 * store at 64.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// شیوه شروع فلو (با STUN یا مستقیم) و به خاطر سپردن آن برای هر شبکه و سرور.
/// </summary>
public static class FlowMode
{
    public const string Stun = "stun";
    public const string Plain = "plain";

    public static readonly TimeSpan RememberFor = TimeSpan.FromDays(14);

    public static string Name(string mode) => mode == Plain
        ? L.T("مستقیم (بدون STUN)")
        : L.T("با STUN");

    public static string[] Order(string? remembered) =>
        remembered == Plain ? [Plain, Stun] : [Stun, Plain];

    public static string NetKey(Uplink? u) => u is null ? "?" : u.Alias + "/" + u.Gateway;

    public static string Key(string net, string host) => net + "|" + host;

    public static string? Recall(JsonObject? store, string net, string host, DateTimeOffset now)
    {
        if (store?[Key(net, host)] is not JsonValue val ||
            !val.TryGetValue<long>(out long at)) return null;
        if (now.ToUnixTimeSeconds() - at > (long)RememberFor.TotalSeconds) return null;
        // A fresh, valid entry always means Plain, because Remember stores nothing for Stun.
        return Plain;
    }

    public static void Remember(JsonObject store, string net, string host, string mode, DateTimeOffset now)
    {
        string key = Key(net, host);
        // Any mode other than Plain deletes the entry, which restores the Stun-first default.
        if (mode == Plain) store[key] = now.ToUnixTimeSeconds();
        else store.Remove(key);

        long limit = now.ToUnixTimeSeconds() - (long)RememberFor.TotalSeconds;
        foreach (string old in store.Where(kv => kv.Value is not JsonValue val ||
                     !val.TryGetValue<long>(out long at) || at < limit)
                     .Select(kv => kv.Key).ToList()) store.Remove(old);
        // Evicts the oldest timestamps first until 64 or fewer remain; the earlier pruning ensures
        // each value is a long.
        while (store.Count > 64)
            store.Remove(store.OrderBy(kv => kv.Value!.GetValue<long>()).First().Key);
    }
}
