/*
 * The metal look of a plan card: a gradient fill from the plan's colour (or its tier's), the ink
 * drawn on it, and a soft sheen laid under the card's content.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelroVia.Ui;

public static class Metal
{
    /// <summary>The dark ink used on light metals.</summary>
    public static readonly Color Ink = Color.FromRgb(0x1B, 0x1F, 0x2A);

    public sealed record Look(Color Base, bool Dark)
    {
        public SolidColorBrush Ink(byte alpha = 255)
        {
            var c = Dark ? Colors.White : Metal.Ink;
            return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        public LinearGradientBrush Fill() => new(Shade(Base, 1.18), Shade(Base, 0.82), 45);
    }

    /// <summary>The plan's "#rrggbb" colour, else the tier's; dark when its luminance is low.</summary>
    public static Look Of(string? color, string? tier)
    {
        Color c;
        try { c = color is { Length: > 0 } ? (Color)ColorConverter.ConvertFromString(color) : Tiers.ColorOf(tier); }
        catch (FormatException) { c = Tiers.ColorOf(tier); }
        return new Look(c, 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B < 150);
    }

    public static Rectangle Sheen(Look m, CornerRadius r) => new()
    {
        RadiusX = r.TopLeft, RadiusY = r.TopLeft, IsHitTestVisible = false,
        Fill = new LinearGradientBrush(Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), new Point(0, 0), new Point(0.6, 1)),
    };

    static Color Shade(Color c, double f) =>
        Color.FromRgb((byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255), (byte)Math.Clamp(c.B * f, 0, 255));
}
