using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>Start, power, problem reports, invite and the update offer: as far as a machine
/// without the Windows tunnel hosts allows, against the API stand-in.</summary>
[Collection("paths")]
public class EngineTests : AppFixture
{
    [Fact]
    public async Task State_ShowsTheAccountAndTheSitesLocations_AndShutsDown()
    {
        // Start also begins the installed-game search, which reads the Windows registry absent here.
        await Register();
        Svc.RefreshServers();
        var s = Svc.State();
        Assert.Equal("09121234567", s.Identifier);
        Assert.Empty(s.Announcements);
        Assert.Contains(s.Servers, c => c.Id == "loc-tr" && c.Host == "127.0.0.21");
        Assert.True(s.LogSeq > 0);
        Svc.Shutdown();
    }

    [Fact]
    public async Task Power_IsRefusedWithoutAdmin_AndTheLocationGivesTunnelLines()
    {
        await Register();
        Assert.False(Svc.Power());
        var acct = AccountStore.Load()!;
        var (plan, _) = await Svc.Api.LocationConfigs(acct.Token, "loc-de", acct.PublicKey, acct.PrivateKey);
        var cfg = plan.Configs.First();
        Assert.Equal(acct.PrivateKey, cfg.PrivateKey);
        var lines = Awg.ConfigLines(cfg, cfg.Host + ":" + cfg.AwgPort, fec: false);
        Assert.Equal(("replace_peers", "true"), lines[1]);
        Assert.Contains(lines, l => l.Item1 == "jc");
    }

    [Fact]
    public async Task PingAndSpeed_AsksForASignInFirst_ThenMeasures()
    {
        var (ping, error) = Svc.PingAndSpeed(_ => Assert.Fail("no test may start"));
        Assert.Null(ping);
        Assert.Equal("اول وارد حسابت شو یا مسیر «بدون سرور» را انتخاب کن", error);

        await Register();
        Svc.RefreshServers();
        Assert.True(Svc.SelectServer("loc-de"));
        (ping, error) = Svc.PingAndSpeed(_ => { });
        Assert.Null(error);
        Assert.True(ping!.Down > 0 && ping.Up > 0);
        Assert.Equal(ping, Svc.Prefs.LastPing);
    }

    [Fact]
    public async Task ProblemReport_ReachesTheSite()
    {
        // The engine's report goes through AppService's own reporter; its sending thread starts in
        // Start, so the test asks it to send what is due.
        await Register();
        var acct = AccountStore.Load()!;
        var (plan, _) = await Svc.Api.LocationConfigs(acct.Token, "loc-de", acct.PublicKey, acct.PrivateKey);
        Svc.Engine.Problem!(plan.Configs.First(), ProblemReport.Lost, "log");
        ((ProblemReporter)typeof(AppService).GetField("_problems", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Svc)!).SendDue();
        var reports = await Http.GetFromJsonAsync<JsonObject>(Url + "/_stub/reports");
        Assert.Equal("de-1", Assert.Single(reports!["problems"]!.AsArray())!["report"]!["serverId"]!.GetValue<string>());
    }

    [Fact]
    public async Task Invite_AndUpdateOffer()
    {
        // A friend who signs up with the code is counted on the inviter's account.
        await Register();
        var code = Svc.Account!.Referral!.Code;
        await Svc.Logout();
        await Register("09351234567", referral: code);
        await Svc.Logout();
        Assert.True((await Svc.Login("09121234567", "secret-123")).Ok);
        Assert.Equal(1, Svc.Account!.Referral!.Invited);

        await StubPost("/_stub/release", new { platform = "windows", version = "99.0.0", url = "/download/eBooster-99.exe" });
        var latest = await Svc.Api.Latest();
        Assert.True(ClientApi.Newer(latest!.Version, Paths.Version));
        Assert.True(Svc.UpdateDue(latest));
        Svc.UpdateOffered(latest.Version);
        Assert.False(Svc.UpdateDue(latest));
    }
}
