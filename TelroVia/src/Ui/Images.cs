/*
 * Images from bytes: a frozen bitmap decoded at a width, and the JPEG a ticket picture is sent as.
 */
using System.Windows.Media.Imaging;

namespace TelroVia.Ui;

public static class Images
{
    /// <summary>The bitmap, decoded at decodeWidth pixels wide (0: its own size); null when the bytes are no image.</summary>
    public static BitmapImage? FromBytes(byte[]? bytes, int decodeWidth = 0)
    {
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) b.DecodePixelWidth = decodeWidth;
            b.StreamSource = new MemoryStream(bytes);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or IOException or InvalidOperationException) { return null; }
    }

    /// <summary>The picture as a JPEG at most 1600 pixels wide; null when it is no image.</summary>
    public static byte[]? Compress(byte[] bytes)
    {
        if (FromBytes(bytes) is not { } full) return null;
        var img = full.PixelWidth > 1600 ? FromBytes(bytes, 1600)! : full;
        var enc = new JpegBitmapEncoder { QualityLevel = 82 };
        enc.Frames.Add(BitmapFrame.Create(img));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
