/*
 * Generates PowerShell command strings for Windows QoS policies in the active store, each named
 * with Prefix so it can be found and removed by wildcard. MarkScript tags the UDP traffic of the
 * tunnel and speeder executables with GameDscp. HoldScript keeps a game port range and the tunnel
 * range at that DSCP while it throttles the proxy executable. Each script removes its own policies
 * first, so running it again replaces them instead of duplicating them.
 */
using System.IO;

namespace TelroVia.Core;

/// <summary>اسکریپت‌های PowerShell برای سیاست‌های QoS ویندوز: علامت زدنِ
/// ترافیکِ بازی و محدود کردنِ ترافیکِ دیگر در وقتِ مسابقه.</summary>
public static class LineQos
{
    public const string Prefix = "mibeNo-";
    public const int GameDscp = 32;
    public const long HoldBitsPerSecond = 1_000_000;

    public static bool Off => File.Exists(Path.Combine(Paths.Local, "no-qos"));

    /// <summary>
    /// -EA Stop makes a failed creation end the script instead of continuing silently.
    /// </summary>
    private static string Add(string name, string match)
        => $"New-NetQosPolicy -Name '{Prefix}{name}' {match} -NetworkProfile All -PolicyStore ActiveStore -EA Stop | Out-Null; ";

    /// <summary>
    /// Names are matched with -like wildcards and errors are silenced, so the command does nothing
    /// when no policy matches.
    /// </summary>
    private static string Remove(string like)
        => "Get-NetQosPolicy -PolicyStore ActiveStore -EA SilentlyContinue | Where-Object { $_.Name -like '" + Prefix + like
           + "' } | ForEach-Object { Remove-NetQosPolicy -Name $_.Name -PolicyStore ActiveStore -Confirm:$false -EA SilentlyContinue }; ";

    /// <summary>ترافیکِ تونل و شتاب‌دهنده را با DSCP بازی علامت می‌زند.</summary>
    public static string MarkScript()
        => "$k='HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\QoS'; if(-not (Test-Path $k)){ New-Item $k | Out-Null }; "
           + "Set-ItemProperty $k -Name 'Do not use NLA' -Value '1' -Type String; "
           + Remove("mark-*")
           + Add("mark-tunnel", $"-AppPathNameMatchCondition 'amneziawg-go.exe' -IPProtocolMatchCondition UDP -DSCPAction {GameDscp}")
           + Add("mark-speeder", $"-AppPathNameMatchCondition 'speederv2.exe' -IPProtocolMatchCondition UDP -DSCPAction {GameDscp}");

    /// <summary>ترافیکِ بازی را نگه می‌دارد و پروکسی را تا <paramref name="bitsPerSecond"/> محدود می‌کند.</summary>
    public static string HoldScript(long bitsPerSecond)
        => Remove("hold*") + Remove("keep-*")
           + Add("keep-match", $"-IPDstPortStartMatchCondition {Engine.MatchPortMin} -IPDstPortEndMatchCondition {Engine.MatchPortMax} -DSCPAction {GameDscp} -Precedence 200")
           + Add("keep-tunnel", $"-IPSrcPrefixMatchCondition '10.66.0.0/16' -DSCPAction {GameDscp} -Precedence 200")
           + Add("hold", $"-AppPathNameMatchCondition 'sing-box.exe' -ThrottleRateActionBitsPerSecond {bitsPerSecond} -Precedence 100");

    /// <summary>
    /// The same removal pair that starts HoldScript, so a hold followed by a release leaves only
    /// the mark policies.
    /// </summary>
    public static string ReleaseScript() => Remove("hold*") + Remove("keep-*");

    /// <summary>
    /// The bare wildcard removes every policy carrying the prefix, the mark policies included.
    /// </summary>
    public static string ClearScript() => Remove("*");

    /// <summary>محدودیت فقط وقتی لازم است که وصل و خواسته باشد، دروازه و پخش زنده
    /// نباشد و مسابقه تا <see cref="HoldTail"/> پیش دیده شده باشد.</summary>
    public static bool HoldWanted(bool up, bool wanted, bool gate, bool broadcasting, DateTime? matchSeen, DateTime now)
        => up && wanted && !gate && !broadcasting
           && matchSeen is { } seen && now - seen < HoldTail;

    /// <summary>
    /// With the other conditions met, a match seen at 20:00:00 keeps the hold wanted until just
    /// before 20:02:00.
    /// </summary>
    public static readonly TimeSpan HoldTail = TimeSpan.FromMinutes(2);

    public static readonly string[] Broadcasters =
        ["obs64.exe", "obs32.exe", "streamlabs obs.exe", "streamlabs.exe", "xsplit.core.exe", "twitchstudio.exe"];
}
