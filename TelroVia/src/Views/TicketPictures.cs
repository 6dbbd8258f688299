/*
 * Builds a row of thumbnail buttons for the screenshots attached to one support message. Each tile
 * starts a background load that takes the bytes from the shared cache or the service and swaps the
 * placeholder icon for a small decoded image. A click on a tile takes the same cache-or-download
 * route, then decodes the image for the full view and asks the window to show it. Both paths store
 * downloaded bytes in the caller's dictionary, keyed by image id, so later tiles and clicks reuse
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>The screenshots of a support message, rendered as a strip of thumbnails. Tapping one
/// opens it at size; downloaded bytes are kept in the caller's cache.</summary>
public static class TicketPictures
{
    /// <summary>A wrapping strip of <c>m</c>'s screenshots, or <c>null</c> when the message carries none.</summary>
    public static WrapPanel For(MainWindow w, string ticketId, TicketMessage m, Dictionary<string, byte[]> cache)
    {
        // Returns null rather than an empty panel, so the caller can skip adding anything.
        if (m.Images.Count == 0)
        {
            return null;
        }

        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var img in m.Images)
        {
            row.Children.Add(Tile(w, ticketId, img, cache));
        }

        return row;
    }

    private static Button Tile(MainWindow w, string ticketId, TicketImage img, Dictionary<string, byte[]> cache)
    {
        // The placeholder icon stays until Load replaces the background and removes this child.
        var well = new Border
        {
            Width = 96, Height = 96, FlowDirection = FlowDirection.LeftToRight,
            Background = Build.Res("Surface3"), BorderBrush = Build.Res("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Child = new Controls.Icon { Kind = "image", Width = 22, Height = 22, Foreground = Build.Res("Faint"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        var tile = new Button
        {
            Style = Build.StyleOf("IconButton"), Width = 96, Height = 96,
            Margin = new Thickness(0, 0, 8, 8),
            Content = well,
            ToolTip = L.T("نمایش بزرگ عکس"),
        };
        System.Windows.Automation.AutomationProperties.SetName(tile, L.T("عکس پیوست"));

        // Load is started without awaiting so the tiles appear at once. If no bytes come back, the
        // placeholder stays.
        _ = Load(w, ticketId, img, cache, well);
        tile.Click += async (_, _) =>
        {
            // Reuse the cached bytes, else download them.
            var bytes = cache.GetValueOrDefault(img.Id) ?? await w.Svc.TicketImage(ticketId, img.Id);
            // A null result means neither the cache nor the service produced bytes, so the user
            // gets an error toast and nothing opens.
            if (bytes is null)
            {
                w.Toast(L.T("عکس بارگیری نشد؛ اینترنت را چک کن"), "error");
                return;
            }

            // The bytes are stored before decoding, so even when decoding fails a later click
            // reuses them without downloading again.
            cache[img.Id] = bytes;
            if (Images.FromBytes(bytes, 0) is not { } frozen)
            {
                w.Toast(L.T("این عکس نمایش داده نشد"), "error");
                return;
            }

            w.ShowPicture(frozen);
        };
        return tile;
    }

    private static async Task Load(MainWindow w, string ticketId, TicketImage img, Dictionary<string, byte[]> cache, Border face)
    {
        // This is the same cache-or-service lookup as the click handler, and a cache hit makes no
        // request.
        var bytes = cache.GetValueOrDefault(img.Id) ?? await w.Svc.TicketImage(ticketId, img.Id);
        if (bytes is null)
        {
            return;
        }

        cache[img.Id] = bytes;
        // If decoding yields nothing, the icon placeholder stays.
        if (Images.FromBytes(bytes, 240) is { } bitmap)
        {
            face.Background = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
            // Removing the icon lets the image brush fill the whole border.
            face.Child = null;
        }
    }
}
