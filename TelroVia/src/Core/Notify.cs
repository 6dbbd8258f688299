/*
 * The announcement toasts shared by the notifier and the app: reads the notify preference and the
 * announcements already seen in the app, fetches the inbox for this platform and version, keeps
 * in NotifyState which ids were already toasted, and builds the toast XML for one item.
 */
using System.Net.Http.Headers;
using System.Security;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record InboxItem(string Id, string Title, string Body);

public static class Notify
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(15);

    public static string StateFile => Path.Combine(Paths.Data, "notify-state.json");

    /// <summary>The "notify" preference (on unless set false) and the announcement ids already seen in the app.</summary>
    public static (bool prefOn, IReadOnlySet<string>? seen) ReadPrefs(JsonNode? prefs)
    {
        bool on = JsonFile.Bool(prefs, "notify") ?? true;
        if (prefs?["seen_announcements"] is not JsonArray a) return (on, null);
        return (on, a.Select(x => JsonFile.Str(x)).OfType<string>().ToHashSet());
    }

    /// <summary>The bearer token of the signed-in account, or null.</summary>
    public static string? Token() => JsonFile.Str(JsonFile.Read(Path.Combine(Paths.Data, "account.json")), "token");

    /// <summary>The inbox items for this platform and version, or null when the server can't be read.</summary>
    public static async Task<List<InboxItem>?> Fetch(string baseUrl, string? token, string version)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var req = new HttpRequestMessage(HttpMethod.Get,
                baseUrl.TrimEnd('/') + "/api/v1/announcements?platform=windows&version=" + Uri.EscapeDataString(version));
            if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            if (JsonNode.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false))?["announcements"] is not JsonArray a) return null;
            return a.Select(n => (id: JsonFile.Str(n, "id"), title: JsonFile.Str(n, "title"), body: JsonFile.Str(n, "body") ?? ""))
                .Where(x => !string.IsNullOrEmpty(x.id) && !string.IsNullOrEmpty(x.title))
                .Select(x => new InboxItem(x.id!, x.title!, x.body)).ToList();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The items to toast: those neither toasted before nor seen in the app. None while the user is
    /// busy (they wait for a later check), and none while the app is in front, where its own list
    /// shows them, so those count as toasted. <c>changed</c> tells that the set of ids differs from
    /// the last check.
    /// </summary>
    public static (List<InboxItem> fresh, bool changed) Decide(IReadOnlyList<InboxItem> items, NotifyState state,
        bool appRunning, bool busy, IReadOnlySet<string>? seen)
    {
        var ids = items.Select(i => i.Id).ToList();
        bool changed = !ids.ToHashSet().SetEquals(state.Known);
        state.Known = ids;
        var fresh = items.Where(i => !state.Shown.Contains(i.Id) && seen?.Contains(i.Id) != true).ToList();
        if (appRunning) { foreach (var i in fresh) state.Mark(i.Id); return ([], changed); }
        return (busy ? [] : fresh, changed);
    }

    public static string ToastXml(InboxItem it) =>
        "<toast launch=\"--open\"><visual><binding template=\"ToastGeneric\">"
        + $"<text>{SecurityElement.Escape(it.Title)}</text><text>{SecurityElement.Escape(it.Body)}</text>"
        + "</binding></visual></toast>";
}

/// <summary>The ids already toasted and the ids of the last check, kept in a small JSON file.</summary>
public sealed class NotifyState
{
    public HashSet<string> Shown { get; } = [];
    public List<string> Known { get; set; } = [];

    public static NotifyState Load(string file)
    {
        var s = new NotifyState();
        var o = JsonFile.Read(file);
        if (o?["shown"] is JsonArray a) foreach (var x in a) if (JsonFile.Str(x) is { } id) s.Shown.Add(id);
        if (o?["known"] is JsonArray k) s.Known = k.Select(x => JsonFile.Str(x)).OfType<string>().ToList();
        return s;
    }

    public void Mark(string id) => Shown.Add(id);

    public void Save(string file)
    {
        // Only ids still on the server are kept, so the file stays small.
        var keep = Shown.Where(Known.Contains);
        JsonFile.Write(file, new JsonObject
        {
            ["shown"] = new JsonArray([.. keep.Select(i => (JsonNode?)i)]),
            ["known"] = new JsonArray([.. Known.Select(i => (JsonNode?)i)]),
        });
    }
}
