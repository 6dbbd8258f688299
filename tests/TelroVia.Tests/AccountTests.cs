using System.Net.Http.Json;
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>Register, sign out and sign in through AppService against the API stand-in (ApiBase is built in).</summary>
[Collection("paths")]
public class AccountTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("telrovia-").FullName;
    public AccountTests() => Paths.Init("TelroVia", _root);
    public void Dispose() => Directory.Delete(_root, true);

    static async Task<string> Code(HttpClient http, string url, string to) =>
        (await http.GetFromJsonAsync<JsonObject>(url + "/_stub/last-code?to=" + Uri.EscapeDataString(to)))!["code"]!.GetValue<string>();

    [Fact]
    public async Task Register_ThenSignOutAndIn_KeepsTheTokenForTheNotifier()
    {
        using var app = ApiStub.Server.Start(ClientApi.DefaultBase());
        var url = ClientApi.DefaultBase();
        using var http = new HttpClient();
        var svc = new AppService();

        var (cap, _) = await svc.Captcha();
        var (started, err) = await svc.RegisterStart(new SignUpForm("علی", "رضایی", "09121234567", null, "secret-123", null),
            cap!.Id, await Code(http, url, "captcha:" + cap.Id));
        Assert.Null(err);
        Assert.NotNull(await svc.RegisterVerify(started!.PendingId, "000000", "09121234567"));
        Assert.Null(await svc.RegisterVerify(started.PendingId, await Code(http, url, "09121234567"), "09121234567"));
        Assert.True(svc.SignedIn);
        Assert.NotNull(Notify.Token());

        await svc.Logout();
        Assert.False(svc.SignedIn);
        Assert.Null(Notify.Token());

        Assert.NotNull((await svc.Login("09121234567", "wrong-pass")).Error);
        Assert.Equal("رمز عبور را بنویس", (await svc.Login("09121234567", "")).Error);
        Assert.Null((await svc.Login("09121234567", "secret-123")).Error);
        Assert.True(svc.SignedIn);
        Assert.Equal("علی", AccountStore.Load()!.Info!.FirstName);
    }
}
