/*
 * Covers the local jobs: prefs written by AppService, match files under Paths.Matches,
 * neighbour-table parsing for sharing, the game catalog and the what's-new rule. Most tests feed
 * crafted text straight to static helpers. Only the first signs in, because its games list comes
 * from the stub.
 */
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>The jobs that live on this computer: switches, matches, sharing, game detection and
/// what's new, and the rules they rest on.</summary>
[Collection("paths")]
public class LocalTests : AppFixture
{
    [Fact]
    public async Task Switches_AreKeptInPrefs_AndGamesComeFromTheSite()
    {
        await Register();
        Svc.SetPathPref("dns");
        Svc.SetDnsOnlyAddresses("1.1.1.1، 8.8.8.8");
        // A second AppService loads Prefs from disk, so the setters must have saved them; the
        // mixed Arabic and plain commas come back as ", ".
        var p = new AppService().Prefs;
        Assert.Equal("dns", p.PathPref);
        Assert.Equal("1.1.1.1, 8.8.8.8", p.DnsOnlyAddresses);
        Assert.Equal("«1.1.1» آدرس DNS درستی نیست", LabDns.ParseAddresses("8.8.8.8 1.1.1").Item2);

        Svc.RefreshGames();
        Assert.Contains("FC26.exe", Svc.Engine.GameExes);
    }

    [Fact]
    public void Matches_ListedWithTheirSummary()
    {
        Paths.EnsureDirs(Paths.Matches);
        var d = new MatchData { Start = 1_700_000_000, Mode = "awg" };
        // Sixty samples one second apart sit at 60, with a single 400 at t = 30; the summary's Max
        // has to reach that spike.
        for (var t = 0; t < 60; t++) d.Samples.Add(new Sample(1_700_000_000 + t, t == 30 ? 400 : 60, null, 40));
        JsonFile.Write(Path.Combine(Paths.Matches, "1700000000.json"), d.ToJson());
        var m = Assert.Single(Matches.List());
        Assert.Equal("awg", m.Mode);
        Assert.True(m.Max >= 400);
        Matches.Delete(m.Name);
        Assert.Equal(0, Matches.Count());
    }

    [Fact]
    public void Share_NeighboursBecomeDevices()
    {
        // Rows are ip|mac|state with the 192.168.137. prefix; the Reachable .20 and Stale .21 rows
        // come back, but the Permanent .1 row does not.
        const string table = "192.168.137.20|AC-FA-E4-00-00-01|Reachable\n192.168.137.21|00-11-22-33-44-55|Stale\n192.168.137.1|aa-bb|Permanent";
        var live = ShareDevices.LiveNeighbours(table, "192.168.137.", _ => false);
        Assert.Equal(["192.168.137.20", "192.168.137.21"], live.Select(n => n.Ip));
        var names = ShareDevices.ParseHostsIcs("192.168.137.20 Nintendo-Switch.mshome.net");
        var d = ShareDevices.ToDevice(live[0].Ip, live[0].Mac, live[0].Live, names, cable: false, picked: null);
        Assert.Equal("switch", d.Kind);
        Assert.False(d.Self);
        Assert.True(ShareDevices.Alive(false));
        Assert.False(ShareDevices.Alive(null));
    }

    [Fact]
    public void GameCatalog_AndWhatsNew()
    {
        // Of the two entries sharing the id "pes", only the first is kept. The wildcard domain
        // loses its "*.", the domain with a space is dropped, and only the first executable counts
        // as a play exe.
        var games = Games.Parse(JsonNode.Parse("""{"games":[{"id":"pes","name":"eFootball","windows":["eFootball.exe","steam.exe"],"domains":["*.konami.net","Bad Domain"]},{"id":"pes","name":"dup"}]}"""));
        var g = Assert.Single(games!);
        Assert.Equal(["konami.net"], Games.NrptNamespaces(games));
        Assert.Equal(["eFootball.exe"], Games.PlayExes(g.Windows));
        Assert.False(WhatsNew.ShouldShow(null, "5.13.0", olderData: false));
        Assert.True(WhatsNew.ShouldShow(null, "5.13.0", olderData: true));
        Assert.NotEmpty(WhatsNew.NotesFor("5.11.6")!);
    }
}
