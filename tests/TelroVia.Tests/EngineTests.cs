using System.Net.Http.Json;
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
    public async Task State_WithoutAdmin_ListsTheChoices_AndShutsDown()
    {
        // Start also begins the installed-game search, which reads the Windows registry absent here.
        await Register();
        Svc.RefreshServers();
        var s = Svc.State();
        Assert.True(s.SignedIn);
        Assert.False(s.Admin);
        Assert.Contains(s.Servers, c => c.Auto);
        Assert.Empty(s.Announcements);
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

        await Svc.Api.LocationConfigs(acct.Token, "loc-ae", acct.PublicKey, acct.PrivateKey)
            .ContinueWith(t => Assert.Equal("location_locked", ((ApiException)t.Exception!.InnerException!).Code));
    }

    [Fact]
    public void PingAndSpeed_AsksForASignInFirst()
    {
        var (ping, error) = Svc.PingAndSpeed(_ => Assert.Fail("no test may start"));
        Assert.Null(ping);
        Assert.Equal("اول وارد حسابت شو یا مسیر «بدون سرور» را انتخاب کن", error);
    }

    [Fact]
    public async Task ProblemReport_ReachesTheSite()
    {
        await Register();
        var token = AccountStore.Load()!.Token;
        var reporter = new ProblemReporter(() => token, (batch, t) => Svc.Api.ReportProblems(t, batch), _ => { });
        Assert.True(reporter.Add(new ProblemReport("loc-de", ProblemReport.Lost, DateTime.UtcNow, "wifi", null, ProblemReport.Cut("log"))));
        reporter.SendDue();
        var reports = await Http.GetFromJsonAsync<JsonObject>(Url + "/_stub/reports");
        Assert.Single(reports!["problems"]!.AsArray());
    }

    [Fact]
    public async Task Invite_AndUpdateOffer()
    {
        await Register();
        var r = Svc.Account!.Referral!;
        Assert.Equal(r.Code, r.Url[^r.Code.Length..]);

        await StubPost("/_stub/release", new { platform = "windows", version = "99.0.0", url = "/download/eBooster-99.exe" });
        var latest = await Svc.Api.Latest();
        Assert.True(ClientApi.Newer(latest!.Version, Paths.Version));
        Assert.True(Svc.UpdateDue(latest));
        Svc.UpdateOffered(latest.Version);
        Assert.False(Svc.UpdateDue(latest));
    }
}
