/*
 * A country mark for a server: its two-letter code drawn on a rounded tile (no flag pictures ship
 * with the app), or the fallback icon when the code is unknown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;

namespace TelroVia.Ui;

/// <summary>
/// Turns a country code into a small drawn mark and caches it. Source normalizes the code, draws
/// its upper-case letters centred on a 24-unit rounded tile once per code, and keeps the frozen
/// image. View shows that image at the asked size, or the fallback icon at 70% of that size when
/// Source returns null.
/// </summary>
public static class Flags
{
    static readonly Dictionary<string, ImageSource> Cache = [];

    public static ImageSource? Source(string? countryCode)
    {
        if (Countries.Normalize(countryCode) is not { } cc) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(cc, out var done)) return done;
            var text = new FormattedText(cc.ToUpperInvariant(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 11, Brushes.White, 1);
            var g = new DrawingGroup();
            using (var dc = g.Open())
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x3A, 0x4A, 0x63)), null, new Rect(0, 0, 24, 24), 6, 6);
                // The offset subtracts the measured text size from the 24-unit tile and halves it,
                // so a 16-wide text starts at x 4.
                dc.DrawText(text, new Point((24 - text.Width) / 2, (24 - text.Height) / 2));
            }
            var img = new DrawingImage(g);
            // A frozen image can be reused from the cache by every caller, on any thread.
            img.Freeze();
            return Cache[cc] = img;
        }
    }

    public static FrameworkElement View(string? countryCode, double size, string fallbackIcon) =>
        Source(countryCode) is { } src
            ? new Image { Source = src, Width = size, Height = size, Stretch = Stretch.Uniform }
            : new Icon { Kind = fallbackIcon, Width = size * 0.7, Height = size * 0.7, Foreground = Build.Res("Muted") };
}
