/*
 * Runs the notifier's check one step at a time, in a temp data folder set by Paths.Init, against a
 * stub on a free port. The app's saved prefs supply the on switch and the ids already seen. Decide
 * filters the fetched items by those ids and by NotifyState, and the ids marked shown are saved
 * and reloaded.
 */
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
        // Port 0 lets the system pick a port; BaseUrl reads back the one actually bound.
        using var app = ApiStub.Server.Start("http://127.0.0.1:0");
        var url = ApiStub.Server.BaseUrl(app);
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(url + "/_stub/announcements", new { kind = "info", title = "T<&>", body = "B" })).EnsureSuccessStatusCode();
        // Seen in the app, as its announcements view marks and saves it.
        var prefs = new Prefs();
        // This id is marked as seen in the app, so Decide leaves it out; that is why fresh is one
        // shorter than items.
        prefs.MarkAnnouncementsSeen(["a-welcome"]);
        prefs.Save();

        var (on, seen) = Notify.ReadPrefs(JsonFile.Read(Paths.Prefs));
        Assert.True(on);
        var items = await Notify.Fetch(url, Notify.Token(), Paths.Version);
        Assert.True(items!.Count >= 3);
        var state = NotifyState.Load(Notify.StateFile);
        var (fresh, changed) = Notify.Decide(items, state, appRunning: false, busy: false, seen);
        Assert.True(changed);
        Assert.Equal(items.Count - 1, fresh.Count);
        Assert.DoesNotContain(fresh, i => i.Id == "a-welcome");
        // The title holds <, & and >, and each must be escaped inside the toast's text element.
        var xml = Notify.ToastXml(fresh.Single(i => i.Title == "T<&>"));
        Assert.Contains("<text>T&lt;&amp;&gt;</text>", xml);
        foreach (var it in fresh) state.Mark(it.Id);
        state.Save(Notify.StateFile);
        Assert.Equal(fresh.Select(i => i.Id).Order(), NotifyState.Load(Notify.StateFile).Shown.Order());
    }

    [Fact]
    public void Decide_KeepsItemsForLaterWhileBusy()
    {
        var items = new List<InboxItem> { new("1", "a", "") };
        var state = new NotifyState();
        // While busy, nothing is fresh, and the same unchanged state gives the item later, so busy
        // defers items instead of marking them.
        Assert.Empty(Notify.Decide(items, state, false, busy: true, null).fresh);
        Assert.Single(Notify.Decide(items, state, false, false, null).fresh);
    }

    [Fact]
    public async Task Fetch_GivesNullWhenTheServerCantBeRead()
    {
        Assert.Null(await Notify.Fetch("http://127.0.0.1:1", null, "1.0.0"));
    }
}
