using System.Net.Http.Json;
using System.Text.Json.Nodes;
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>A fresh data folder, the API stand-in on the app's built-in ApiBase, and the app's service.</summary>
public abstract class AppFixture : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("telrovia-").FullName;
    protected readonly string Url = ClientApi.DefaultBase();
    protected readonly Microsoft.AspNetCore.Builder.WebApplication Stub;
    protected readonly HttpClient Http = new();
    protected readonly AppService Svc;

    protected AppFixture()
    {
        Paths.Init("TelroVia", Root);
        Stub = ApiStub.Server.Start(Url);
        Svc = new AppService();
    }

    public void Dispose()
    {
        Svc.Log.Dispose();
        Stub.DisposeAsync().AsTask().Wait();
        Http.Dispose();
        // Background work the service started (a location test, a log line) may still be writing.
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }

    protected async Task<string> Code(string to) =>
        (await Http.GetFromJsonAsync<JsonObject>(Url + "/_stub/last-code?to=" + Uri.EscapeDataString(to)))!["code"]!.GetValue<string>();

    protected async Task<JsonObject> StubPost(string path, object body)
    {
        var r = await Http.PostAsJsonAsync(Url + path, body);
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>Registers a user through the app and leaves it signed in.</summary>
    protected async Task Register(string phone = "09121234567", string password = "secret-123", string? referral = null)
    {
        var (cap, _) = await Svc.Captcha();
        var (started, err) = await Svc.RegisterStart(new SignUpForm("علی", "رضایی", phone, null, password, referral),
            cap!.Id, await Code("captcha:" + cap.Id));
        Assert.Null(err);
        Assert.Null(await Svc.RegisterVerify(started!.PendingId, await Code(phone), phone));
    }
}
