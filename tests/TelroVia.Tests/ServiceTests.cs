/*
 * Runs the signed-in jobs through AppService against the ApiStub server: plans and payment,
 * tickets, videos, game requests, announcements, servers and settings. Each test registers first,
 * except Settings_SavedInPrefs. Replies are checked where the app keeps them, in Account, Prefs
 * and LocationTests. StubPost plays the other side of each flow, such as a staff answer to a
 * ticket or a new announcement.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>The signed-in jobs through AppService against the API stand-in: plans and payment,
/// tickets, videos, game requests, announcements, servers and locations, settings.</summary>
[Collection("paths")]
public class ServiceTests : AppFixture
{
    [Fact]
    public async Task Plans_QuoteAndPay_StayUnpaid()
    {
        await Register();
        var (plans, stale, _) = await Svc.LoadPlans();
        Assert.False(stale);
        var gold = plans!.Plans.Single(p => p.Tier == "gold");
        // The stub's gold plan reports a sale value of 10 at the current time, so PriceAt must
        // fall below the list PriceToman.
        Assert.Equal(10, gold.SaleAt(DateTimeOffset.UtcNow));
        Assert.True(gold.PriceAt(DateTimeOffset.UtcNow) < gold.PriceToman);
        var (quote, _) = await Svc.PayQuote(gold.Id);
        // The last line of the quote's breakdown carries the total.
        Assert.Equal(quote!.TotalToman, quote.Lines().Last().Toman);

        var terms = await Svc.Terms();
        // PayStart needs the current terms version. Nothing completes the payment, so it stays
        // pending and the refreshed account has no active subscription.
        var (started, err) = await Svc.PayStart(gold.Id, terms!.Version);
        Assert.Null(err);
        var (pay, _) = await Svc.Payment(started!.PaymentId);
        Assert.Equal("pending", pay!.Status);
        Svc.RefreshAccount();
        Assert.False(Svc.Account!.Subscription.Active);
    }

    [Fact]
    public async Task Tickets_CreateReplyCloseWithPicture()
    {
        await Register();
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
        var (thread, err) = await Svc.CreateTicket(new NewReport("لگ در بازی", "از دیشب پینگ بالا است", [png]));
        Assert.Null(err);
        var id = thread!.Ticket.Id;
        var img = Assert.Single(thread.Messages.Single().Images);
        Assert.Equal(png, await Svc.TicketImage(id, img.Id));
        Assert.Single((await Svc.Tickets()).List!.Tickets);

        // An answer posted on the stub turns the ticket to answered; a user reply reopens it, and
        // closing it sets closed.
        await StubPost($"/_stub/tickets/{id}/answer", new { message = "بررسی شد" });
        Assert.Equal("answered", (await Svc.Ticket(id)).Value!.Ticket.Status);
        Assert.Equal("open", (await Svc.ReplyTicket(id, "ممنون")).Value!.Status);
        Assert.Equal("closed", (await Svc.CloseTicket(id)).Value!.Status);
    }

    [Fact]
    public async Task Videos_LikeAndComment()
    {
        await Register();
        var (list, _) = await Svc.LoadVideos();
        var v = list!.First();
        var (liked, _) = await Svc.LikeVideo(v, true);
        Assert.True(liked!.Liked);
        Assert.Equal(v.Likes + 1, liked.Likes);
        var (c, _) = await Svc.AddVideoComment(v.Id, "عالی بود", null);
        Assert.Contains((await Svc.VideoComments(v.Id)).Data.Comments, x => x.Id == c!.Id);
        Assert.Null(await Svc.DeleteVideoComment(v.Id, c!.Id));
        Assert.DoesNotContain((await Svc.VideoComments(v.Id)).Data.Comments, x => x.Id == c.Id);
        // VideoUrl turns the video's Src into a fetchable URL, and the bytes read from it must
        // match the video's Bytes.
        Assert.Equal(v.Bytes, (await Http.GetByteArrayAsync(Svc.VideoUrl(v.Src))).Length);
        // A site answer of unknown length gets no Content-Length, so the player reads to the close.
        using var unknown = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        { Content = new StreamContent(new System.IO.Compression.GZipStream(Stream.Null, System.IO.Compression.CompressionMode.Decompress)) };
        // A decompressing GZipStream over Stream.Null gives content with no known length;
        // ResponseHead must then write no Content-Length.
        Assert.DoesNotContain("Content-Length", VideoRelay.ResponseHead(unknown));
    }

    [Fact]
    public async Task GameRequestsAndAnnouncements()
    {
        await Register();
        Assert.Equal("Valorant", (await Svc.RequestGame("Valorant")).Received!.Name);
        Assert.Contains((await Svc.GameRequests()).Requests!, r => r.Name == "Valorant");
        await StubPost("/_stub/announcements", new { kind = "info", title = "تازه", body = "متن" });
        Assert.Contains(await Svc.LoadAnnouncements(), a => a.Title == "تازه");
    }

    [Fact]
    public async Task Servers_ListedAndSelected()
    {
        await Register();
        Svc.RefreshServers();
        var choices = Svc.Choices();
        // The first choice that is not Auto, Locked or a Gate is picked, and selecting it writes
        // ActiveServer into Prefs.
        var open = choices.First(c => !c.Auto && !c.Locked && !c.Gate);
        Assert.True(Svc.SelectServer(open.Id));
        Assert.Equal(open.Id, Svc.Prefs.ActiveServer);
        Assert.Contains(choices, c => c.TierLocked);

        // A location the plan does not open is not tested; an open one is, and its verdict is kept.
        Assert.False(Svc.TestLocation(choices.Single(c => c.TierLocked).Id));
        Assert.True(Svc.TestLocation(open.Id));
        // TestLocation runs in the background, so this polls up to 600 times at 100 ms, about a
        // minute, for the verdict.
        for (var i = 0; i < 600 && !Svc.LocationTests().ContainsKey(open.Id); i++) Thread.Sleep(100);
        Assert.True(Svc.LocationTests().ContainsKey(open.Id));
    }

    [Fact]
    public void Settings_SavedInPrefs()
    {
        Svc.SetNotifications(false);
        Svc.SetAutoconnect(true);
        var prefs = JsonFile.Read(Paths.Prefs);
        Assert.False(Notify.ReadPrefs(prefs).prefOn);
        Assert.True(new AppService().Prefs.Autoconnect);

        // The language is saved as the settings screen does and read back at the next start, as App does.
        Svc.Prefs.Language = "en";
        Svc.Prefs.Save();
        // L.Load swaps the UI strings for the whole process, so the finally restores "fa" for the
        // last assert and for later tests.
        TelroVia.Ui.L.Load(new AppService().Prefs.Language);
        try { Assert.Equal("Settings", TelroVia.Ui.L.T("تنظیمات")); }
        finally { TelroVia.Ui.L.Load("fa"); }
        Assert.Equal("تنظیمات", TelroVia.Ui.L.T("تنظیمات"));
    }
}
