/*
 * Draws a pill-shaped chip for a location's access rule: icon and badge text in the tier color,
 * over a faint fill and a stronger outline of the same color. A null minimum tier falls back to
 * the brand color and the users icon; any other tier takes its color and icon from Tiers.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>چیپ «کشور مجاز + حداقل سطح» محل بهینه‌سازی.</summary>
public static class LocationBadge
{
    /// <summary>
    /// Alpha of the chip fill, about 14% opacity; the frame uses 102, about 40%.
    /// </summary>
    public const byte FillAlpha = 36;
    public const byte FrameAlpha = 102;
    public static readonly System.Windows.Media.Color BrandColor = System.Windows.Media.Color.FromRgb(0x42, 0xda, 0xbc);

    public static System.Windows.Media.Color ColorOf(string? minTier) =>
        minTier is null ? BrandColor : Tiers.ColorOf(minTier);

    public static string IconOf(string? minTier) => minTier is null ? "users" : Tiers.IconOf(minTier);

    public static System.Windows.Media.SolidColorBrush Brush(string? minTier, byte alpha = 255)
    {
        var color = ColorOf(minTier);
        // Keeps the tier's RGB and replaces only the alpha; freezing makes the brush unmodifiable,
        // so one instance can be shared.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>چیپ رنگ سطح روی برگه بازی و کاتالوگ.</summary>
    public static Border Chip(LocationAccess access, double size = 12)
    {
        var brush = Brush(access.MinTier, 255);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon is one unit larger than the text size, e.g. 13 for the default 12.
        content.Children.Add(new Controls.Icon
        {
            Kind = IconOf(access.MinTier), Width = size + 1, Height = size + 1, Foreground = brush,
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = access.Badge, Foreground = brush, FontSize = size, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // A corner radius of 999 exceeds half of any realistic chip height, so both ends come out
        // fully round.
        var chip = new Border
        {
            Background = Brush(access.MinTier, FillAlpha), BorderBrush = Brush(access.MinTier, FrameAlpha),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 3), Child = content, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(chip, access.Badge);
        return chip;
    }
}
