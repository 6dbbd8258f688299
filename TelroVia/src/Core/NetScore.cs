/*
 * Scores connection quality from two ping samples, one to a home server and one to a foreign
 * server. NetSample derives loss, average and jitter from one sample's reply times. NetRaw
 * combines the two samples, taking the worse loss and jitter and preferring the foreign ping.
 * NetScore.Of turns those into a 0–100 score that Grade labels. OpenNat builds PowerShell scripts
 * that add, remove or check one inbound UDP firewall rule and runs them through WinNet.PowerShell.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed record NetRaw(
    NetSample? Home,
    NetSample? Abroad,
    string? AbroadName,
    DateTime At)
{
    public bool HomeKnown => Home is { Answered: true };
    public bool AbroadKnown => Abroad is { Answered: true };
    public bool Dead => !HomeKnown && !AbroadKnown;

    // بدترینِ دو سنجش.
    public double Loss => Math.Max(HomeKnown ? Home!.Loss : 0, AbroadKnown ? Abroad!.Loss : 0);

    public double Jitter => Math.Max(Home?.Jitter ?? 0, Abroad?.Jitter ?? 0);

    /// <summary>
    /// Score is only computed when the result is not Dead, so at least one side answered and Ping
    /// has a value; the free-ping allowance chosen in Score matches the side this picks.
    /// </summary>
    public double? Ping => AbroadKnown ? Abroad!.Avg : Home?.Avg;

    public int? Score => Dead
        ? null
        : NetScore.Of(Loss, Jitter, Ping ?? 0, AbroadKnown ? NetScore.FreePingAbroad : NetScore.FreePingHome);

    /// <summary>
    /// Needs a reply from the foreign server; home replies alone never count as stable, however
    /// good the score.
    /// </summary>
    public bool Stable => Score is >= NetScore.StableMinScore && AbroadKnown && Loss <= NetScore.StableMaxLoss;

    public string Suggest => "auto";
}

public sealed record NetSample(int Sent, IReadOnlyList<double> Times)
{
    public int Recv => Times.Count;
    public int Lost => Math.Max(0, Sent - Recv);
    public bool Answered => Recv > 0;

    /// <summary>
    /// A sample with zero sent counts as total loss; for example, 30 sent and 27 received gives
    /// 10.0.
    /// </summary>
    public double Loss => Sent > 0 ? Math.Round(100.0 * Lost / Sent, 1) : 100;

    public double? Avg => Recv > 0 ? Math.Round(Times.Average(), 1) : null;

    // میانگین فاصلهٔ زمان جواب‌های پشت‌سرهم.
    public double? Jitter => Recv >= 2
        ? Math.Round(Times.Zip(Times.Skip(1), (a, b) => Math.Abs(b - a)).Average(), 1)
        : null;

    public override string ToString() => Answered
        ? FormattableString.Invariant($"{Avg:0} ms ±{Jitter.GetValueOrDefault():0} · {Loss:0.#}% lost of {Sent}")
        : $"no answer of {Sent}";
}

// ═════════════════════════════════ netscore ════════════════════════════════
public static class NetScore
{
    public const int Count = 30;
    public const double Gap = 0.2;
    public const double FreePingAbroad = 70;
    public const double FreePingHome = 40;

    public const int StableMinScore = 80;
    public const double StableMaxLoss = 1;

    /// <summary>
    /// Loss costs 10 per percent (capped at 50), jitter above 2 ms costs 2 per ms (capped at 30),
    /// and ping above the allowance costs Gap per ms (capped at 20). For example, loss 2, jitter 6,
    /// ping 120 and allowance 70 give 100−20−8−10 = 62.
    /// </summary>
    public static int Of(double loss, double jitter, double ping, double freePing) =>
        (int)Math.Round(Math.Clamp(
            100 - Math.Min(50, Math.Max(0, loss) * 10)
                - Math.Min(30, Math.Max(0, jitter - 2) * 2)
                - Math.Min(20, Math.Max(0, ping - freePing) * Gap),
            0, 100), MidpointRounding.AwayFromZero);

    /// <summary>
    /// The bounds are inclusive, so 85 grades as the top band and 62 falls in "Warn".
    /// </summary>
    public static (string Text, string Tone) Grade(int score) => score switch
    {
        >= 85 => (L.T("عالی"), "On"),
        >= 70 => (L.T("خوب"), "Accent"),
        >= 50 => (L.T("متوسط"), "Warn"),
        _ => (L.T("ضعیف"), "Off"),
    };

    public static string Percent(double v) => Fmt.PersianDigits(Fmt.D1(Math.Round(v, 1))) + L.T("٪");
}

// ═════════════════════════════ فایروال ═════════════════════════════════
public static class OpenNat
{
    public const string RuleName = "eBooster-tunnel-udp";
    public const string RuleDisplay = "eBooster tunnel UDP (open NAT)";

    public static string Title => L.T("اجازه\u200Cی فایروال ویندوز");
    public static string Body => L.T(
        "بازی\u200Cهایی مثل eFootball موقع جستجوی حریف اتصالت را می\u200Cسنجند. فایروال ویندوز بخشی از جواب این سنجش را که از تونل ای\u00A0بوستر می\u200Cآید دور می\u200Cریزد و بازی اتصالت را «محدود» می\u200Cبیند؛ این می\u200Cتواند پیدا شدن حریف را طولانی کند.\n\nبا این اجازه، فایروال فقط بسته\u200Cهایی را راه می\u200Cدهد که از سرور ای\u00A0بوستر به تونل می\u200Cرسند؛ چیز دیگری باز نمی\u200Cشود.\n\nهر وقت خواستی، از تنظیمات › دسترسی\u200Cها می\u200Cتوانی این اجازه را بدهی یا پس بگیری.");
    public static string Allow => L.T("اجازه بده");
    public static string Later => L.T("فعلاً نه");
    public static string Revoke => L.T("پس گرفتن اجازه");

    /// <summary>
    /// Deleting any existing rule first keeps repeated grants from stacking duplicates; the "-EA
    /// Stop" option keeps a failed creation from reaching the final 'OK' that Set looks for.
    /// </summary>
    public static string GrantScript =>
        "Remove-NetFirewallRule -Name '" + RuleName + "' -EA SilentlyContinue; " +
        "New-NetFirewallRule -Name '" + RuleName + "' -DisplayName '" + RuleDisplay + "'" +
        " -Direction Inbound -Protocol UDP -LocalAddress 10.66.0.0/16" +
        " -Action Allow -Profile Any -EA Stop | Out-Null; 'OK'";

    public static string RevokeScript => "Remove-NetFirewallRule -Name '" + RuleName + "' -EA SilentlyContinue; 'OK'";

    public static string CheckScript =>
        "$r = Get-NetFirewallRule -Name '" + RuleName + "' -EA SilentlyContinue; " +
        "if ($r -and [string]$r.Enabled -eq 'True' -and [string]$r.Action -eq 'Allow') { 'YES' } else { 'NO' }";

    /// <summary>
    /// "YES" is checked first, and output containing neither marker gives null, meaning the state
    /// is unknown.
    /// </summary>
    public static bool? Allowed()
    {
        WinNet.RunResult r = WinNet.PowerShell(CheckScript, 20);
        if (r.Out.Contains("YES")) return true;
        if (r.Out.Contains("NO")) return false;
        return null;
    }

    public static bool Set(bool allow) => WinNet.PowerShell(allow ? GrantScript : RevokeScript, 30).Out.Contains("OK");

    /// <summary>
    /// Asks only when the rule is confirmed absent (false, not null), no earlier prompt was made,
    /// and the process has admin rights.
    /// </summary>
    public static bool ShouldAsk(bool asked, bool? allowed, bool admin) => !asked && allowed == false && admin;
}
