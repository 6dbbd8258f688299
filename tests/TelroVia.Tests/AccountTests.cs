/*
 * Drives AppService's account flows end to end against the ApiStub server. Every code the app
 * would send is read back with the fixture's Code helper, keyed by "captcha:" plus the captcha id,
 * or by the phone or email. Tests begin signed in through Register, or build the sign-up by hand,
 * and then use StubPost to change the user on the stub side. Assertions cover both the replies and
 * the local state: SignedIn, Account, Block, the notifier token and the saved AccountStore.
 */
using TelroVia.Core;
using Xunit;

namespace TelroVia.Tests;

/// <summary>Sign-up, sign-in, password reset, account and name through AppService against the API stand-in.</summary>
[Collection("paths")]
public class AccountTests : AppFixture
{
    [Fact]
    public async Task Register_ThenSignOutAndIn_KeepsTheTokenForTheNotifier()
    {
        // The captcha id has two uses: RegisterStart needs it, and so does the stub's last-code
        // lookup for the answer to type.
        var (cap, _) = await Svc.Captcha();
        var (started, _) = await Svc.RegisterStart(new SignUpForm("علی", "رضایی", "09121234567", null, "secret-123", null),
            cap!.Id, await Code("captcha:" + cap.Id));
        // A resend asked for straight after the start must be refused with 429 and a positive
        // RetryAfter, so the rate limit is checked without waiting.
        var (_, early) = await Svc.RegisterResend(started!.PendingId);
        Assert.Equal(429, early!.Status);
        Assert.True(early.RetryAfter > 0);
        // RegisterVerify returns an error on failure and null on success; after a wrong all-zero
        // code, the pending registration still accepts the real code.
        Assert.NotNull(await Svc.RegisterVerify(started.PendingId, "000000", "09121234567"));
        Assert.Null(await Svc.RegisterVerify(started.PendingId, await Code("09121234567"), "09121234567"));
        Assert.True(Svc.SignedIn);
        // Signing in hands the token to the notifier through Notify.Token, and Logout must take it
        // back, as the next lines check.
        Assert.NotNull(Notify.Token());

        await Svc.Logout();
        Assert.False(Svc.SignedIn);
        Assert.Null(Notify.Token());

        Assert.NotNull((await Svc.Login("09121234567", "wrong-pass")).Error);
        Assert.Equal("رمز عبور را بنویس", (await Svc.Login("09121234567", "")).Error);
        // The international form of the number signs in to the same account registered with the
        // local form.
        Assert.True((await Svc.Login("+989121234567", "secret-123")).Ok);
        Assert.Equal("علی", AccountStore.Load()!.Info!.FirstName);
    }

    [Fact]
    public async Task ForgotPassword_ResetsItWithTheSentCode()
    {
        await Register();
        await Svc.Logout();
        var (cap, _) = await Svc.Captcha();
        var (sent, err) = await Svc.ForgotPassword("09121234567", cap!.Id, await Code("captcha:" + cap.Id));
        Assert.Null(err);
        Assert.Equal("sms", sent!.Channel);
        Assert.NotNull(await Svc.ResetPassword("09121234567", "000000", "new-secret-1"));
        Assert.Null(await Svc.ResetPassword("09121234567", await Code("09121234567"), "new-secret-1"));
        Assert.False((await Svc.Login("09121234567", "secret-123")).Ok);
        Assert.True((await Svc.Login("09121234567", "new-secret-1")).Ok);
    }

    [Fact]
    public async Task Account_EmailDevicesAndPhoto()
    {
        await Register();
        Assert.Null(await Svc.SendEmailCode("ali@example.com"));
        Assert.Null(await Svc.VerifyEmail("ali@example.com", await Code("ali@example.com")));
        Assert.Equal("ali@example.com", Svc.Account!.Email);

        var (list, _) = await Svc.Devices();
        var me = Assert.Single(list!.Devices);
        Assert.True(me.Current);

        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 0xFF, 0xD9];
        Assert.Null(await Svc.SetPhoto(jpeg));
        Assert.Equal(jpeg, Svc.PhotoNow()!.Value.Jpeg);
        Assert.Null(await Svc.RemovePhoto());
        Assert.Null(Svc.PhotoNow());

        // The home internet for DNS: registered while the trial runs, refused once it has ended.
        var (dns, dnsErr) = await Svc.AddDnsIp();
        Assert.Null(dnsErr);
        Assert.Single(dns.Ips);
        // Setting a past trial end on the stub closes the trial: removing the address still works,
        // but adding one now fails.
        await StubPost("/_stub/users/09121234567", new { trialEnds = "2020-01-01T00:00:00Z" });
        Assert.Null((await Svc.RemoveDnsIp(dns.Ips[0])).Error);
        Assert.NotNull((await Svc.AddDnsIp()).Error);

        // Removing the current device ends this session on the server, so the next Devices call
        // gets 401.
        Assert.Null(await Svc.RemoveDevice(me.Id));
        Assert.Equal(401, (await Svc.Devices()).Item2!.Status);
    }

    [Fact]
    public async Task Name_ChangedAndBlockedNameSent()
    {
        await Register();
        // Before any warning is set, ChangeName comes back Closed. After the stub sets
        // nameWarning, an empty first name is rejected on the firstName field, and a full name is
        // Saved.
        Assert.True((await Svc.ChangeName("رضا", "کریمی")).Closed);
        await StubPost("/_stub/users/09121234567", new { nameWarning = new { title = "نام", message = "نامت را درست بنویس" } });
        Assert.Equal("firstName", (await Svc.ChangeName("", "x")).Field);
        Assert.True((await Svc.ChangeName("رضا", "کریمی")).Saved);
        Assert.Equal("رضا", Svc.Account!.FirstName);

        // A name block makes the next login fail and fills Block with NameBlock set; the name sent
        // afterwards is kept as Block.Pending.
        await StubPost("/_stub/users/09121234567", new { block = new { message = "نامت را درست کن", nameBlock = true } });
        await Svc.Logout();
        Assert.False((await Svc.Login("09121234567", "secret-123")).Ok);
        Assert.True(Svc.Block!.NameBlock);
        Assert.True((await Svc.SendBlockedName("رضا", "کریمی")).Sent);
        Assert.Equal("کریمی", Svc.Block!.Pending!.LastName);
    }

    [Fact]
    public async Task BlockDuringTheSession_StaysThroughRepliesWithoutAToken()
    {
        await Register();
        // Here the block arrives mid-session: the next authorized call gets 403, and
        // SendBlockedName still goes through without signing in again.
        await StubPost("/_stub/users/09121234567", new { block = new { message = "نامت را درست کن", nameBlock = true } });
        Assert.Equal(403, (await Svc.Devices()).Item2!.Status);
        Assert.True((await Svc.SendBlockedName("رضا", "کریمی")).Sent);
        Assert.Equal("کریمی", Svc.Block!.Pending!.LastName);
    }
}
