using System.Net.Http.Json;
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>The notifier's check: prefs → fetch from the API stand-in → decide → toast XML → state saved.</summary>
[Collection("paths")]
public class NotifierTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("telrovia-").FullName;

    public NotifierTests() => Paths.Init("TelroVia", _root);
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Check_ToastsEachNewItemOnce_AndSkipsThoseSeenInTheApp()
    {
        using var app = ApiStub.Server.Start("http://127.0.0.1:0");
        var url = ApiStub.Server.BaseUrl(app);
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(url + "/_stub/announcements", new { kind = "info", title = "T<&>", body = "B" })).EnsureSuccessStatusCode();
        JsonFile.Write(Paths.Prefs, new JsonObject { ["seen_announcements"] = new JsonArray("a-welcome") });

        var (on, seen) = Notify.ReadPrefs(JsonFile.Read(Paths.Prefs));
        Assert.True(on);
        var items = await Notify.Fetch(url, Notify.Token(), Paths.Version);
        Assert.True(items!.Count >= 3);
        var state = NotifyState.Load(Notify.StateFile);
        var (fresh, changed) = Notify.Decide(items, state, appRunning: false, busy: false, seen);
        Assert.True(changed);
        Assert.Equal(items.Count - 1, fresh.Count);
        Assert.DoesNotContain(fresh, i => i.Id == "a-welcome");
        var xml = Notify.ToastXml(fresh.Single(i => i.Title == "T<&>"));
        Assert.Contains("<text>T&lt;&amp;&gt;</text>", xml);
        foreach (var it in fresh) state.Mark(it.Id);
        state.Save(Notify.StateFile);

        var again = Notify.Decide(items, NotifyState.Load(Notify.StateFile), false, false, seen);
        Assert.Empty(again.fresh);
        Assert.False(again.changed);
    }

    [Fact]
    public void Decide_ShowsNothingWhileBusyOrAppRuns_AndKeepsBusyItemsForLater()
    {
        var items = new List<InboxItem> { new("1", "a", ""), new("2", "b", "") };
        var state = new NotifyState();
        Assert.Empty(Notify.Decide(items, state, false, busy: true, null).fresh);
        Assert.Equal(2, Notify.Decide(items, state, false, false, null).fresh.Count);
        Assert.Empty(Notify.Decide(items, state, appRunning: true, false, null).fresh);
        Assert.Empty(Notify.Decide(items, state, false, false, null).fresh);
    }

    [Fact]
    public async Task Fetch_GivesNullWhenTheServerCantBeRead_AndPrefsCanTurnItOff()
    {
        Assert.Null(await Notify.Fetch("http://127.0.0.1:1", null, "1.0.0"));
        Assert.False(Notify.ReadPrefs(new JsonObject { ["notify"] = false }).prefOn);
    }
}
