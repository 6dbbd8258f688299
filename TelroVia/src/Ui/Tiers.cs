/*
 * Subscription tiers (silver, gold, diamond) as the UI shows them: name, icon and colour.
 */
using System.Windows.Media;

namespace TelroVia.Ui;

/// <summary>
/// Maps a tier string to a translated label, an icon name and a colour, comparing exact lowercase
/// strings, so any other value, null included, gets the default case.
/// </summary>
public static class Tiers
{
    public static string Name(string? tier) => tier switch
    {
        "silver" => L.T("نقره\u200Cای"), "gold" => L.T("طلایی"), "diamond" => L.T("الماسی"), _ => L.T("پایه"),
    };

    /// <summary>
    /// Only null gives package; silver, gold and any unrecognised tier all give sparkles.
    /// </summary>
    public static string IconOf(string? tier) => tier switch { "diamond" => "gem", null => "package", _ => "sparkles" };

    public static Color ColorOf(string? tier) => tier switch
    {
        "silver" => Color.FromRgb(0xA8, 0xB2, 0xC1), "gold" => Color.FromRgb(0xE8, 0xB9, 0x4A),
        "diamond" => Color.FromRgb(0x5B, 0xC8, 0xF5), _ => Color.FromRgb(0x7C, 0x8A, 0x9E),
    };

    public static SolidColorBrush Brush(string? tier, byte alpha = 255)
    {
        var c = ColorOf(tier);
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }
}
