/*
 * Builds the text and state shown on the two-internet card and its guide. Labels come from L.T,
 * L.C or L.F, and byte counts pass through Mb and then Fmt.Iso before they go into a sentence.
 * Switch maps the switch position, the number of internets and the second line's MultiLink state
 * to a TwoNetSwitch for the card. GuideLine picks its sentence from a MultiLink.Status.
 */
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>The state of the two-internet switch on its card: on or off, the word shown and its tone.</summary>
public sealed record TwoNetSwitch(bool On, string Word, string Tone);

/// <summary>
/// Switch examples: usable false gives the muted "does not work" word whatever else is passed. The
/// switch on with one internet gives Off, and the switch on with two internets and Unreachable
/// gives On with the Warn tone. Mb examples: 1,572,864 bytes prints 1.5, 157,286,400 prints 150,
/// and a negative count prints 0.0.
/// </summary>
public static class TwoNetCard
{
    /// <summary>
    /// Each label is computed on every read and never cached, so it follows whatever L returns at
    /// that moment.
    /// </summary>
    public static string Title => L.T("دو اینترنت هم\u200Cزمان");
    public static string Best => L.T("بهترین حالت");
    public static string StatusOn => L.T("روشن");
    public static string StatusOff => L.T("خاموش");
    public static string StatusUnreachable => L.T("نمی\u200Cرسد");
    public static string MissingTitle => L.T("اینترنت دوم وصل نیست");
    public static string MissingGuide => L.T("راهنما");
    public static string MissingText => L.T("همه\u200Cی راه\u200Cهای داشتن دو اینترنت (دو مودم، اینترنت گوشی و …) در راهنما آمده است.");
    public static string SwitchTitle => L.T("دو اینترنت هم\u200Cزمان");
    public static string SwitchSub => L.T("بسته\u200Cهای بازی هم از اینترنت دوم (مثلاً گوشی) می\u200Cروند؛ می\u200Cتواند لگ و گم\u200Cشدن بسته را نزدیک صفر کند (بسته به اینترنتت). فقط وقتی بازی باز است کار می\u200Cکند.");
    public static string RelayNote => L.T("از مسیر کمکی");

    /// <summary>The card's state line: on needs the switch and at least two internets; an unreachable second line
    /// still counts as on but shows a warning.</summary>
    public static TwoNetSwitch Switch(bool switchOn, int internets, MultiLink.State state, bool usable = true) =>
        !usable ? new(false, L.T("در این حالت کار نمی\u200Cکند"), "Muted")
        : switchOn && internets >= 2
            ? state is MultiLink.State.Unreachable ? new(true, StatusUnreachable, "Warn") : new(true, StatusOn, "On")
        : new(false, StatusOff, "Muted");

    // Megabytes (MiB), with one decimal below 100.
    public static string Mb(long bytes) =>
        (Math.Max(0, bytes) / (1024.0 * 1024.0)).ToString(bytes / (1024.0 * 1024.0) >= 100 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The guide's running line: what the second line has carried so far. Numbers stay Latin.</summary>
    public static string UsedLine(long bytes) => L.F("اینترنت دوم تا الان {0} مگابایت مصرف کرده", Fmt.Iso(Mb(bytes)));

    /// <summary>The guide's usage line: Ready = an earlier match (counted, load-time read); On = this match.</summary>
    public static string? GuideLine(MultiLink.Status m) => m.State switch
    {
        MultiLink.State.On => UsedLine(m.UsedBytes),
        MultiLink.State.Ready when m.UsedBytes > 0 => L.F("در این اتصال تا الان {0} مگابایت از اینترنت دوم مصرف شده", Fmt.Iso(Mb(m.UsedBytes))),
        _ => null,
    };
    /// <summary>
    /// Kind "route" describes two paths over one internet. For any other kind the sentence ends
    /// with the mobile-internet word when kind is "usb", and otherwise with the second-internet
    /// word looked up under the "match" context.
    /// </summary>
    public static string MatchLine(long bytes, string kind) => kind == "route"
        ? L.F("این مسابقه از دو مسیر روی همین اینترنت رفت · {0} مگابایت از مسیر دوم", Fmt.Iso(Mb(bytes)))
        : L.F("این مسابقه با دو اینترنت بازی شد · {0} مگابایت از ", Fmt.Iso(Mb(bytes))) + (kind == "usb" ? L.T("اینترنت همراه") : L.C("match", "اینترنت دوم"));

    /// <summary>Isolates each run of Latin words in a text for display.</summary>
    public static string Latin(string t) => Regex.Replace(t,
        @"[A-Za-z]+( [A-Za-z]+)*", (System.Text.RegularExpressions.Match m) => Fmt.Iso(m.Value));

    /// <summary>
    /// An empty list gives None, and any list containing "wifi" gives Phone. Without "wifi", a list
    /// containing "usb" gives Wifi, and anything else gives Phone.
    /// </summary>
    public static SecondNet Missing(IReadOnlyList<string> kinds) => kinds.Count == 0 ? SecondNet.None
        : !kinds.Contains("wifi") ? (kinds.Contains("usb") ? SecondNet.Wifi : SecondNet.Phone) : SecondNet.Phone;
}
