/*
 * Turns an attached picture into a JPEG of at most MaxBytes where it can. Compress checks the
 * magic bytes with Kind. Decoded then reads the first frame, turns it upright with Orientation and
 * Oriented, and passes it to Shrink. Shrink scales with Scaled, drops alpha with Flatten and
 * encodes with Encode at falling qualities and sizes. Decoder failures, and failures inside the
 * callback, reach the caller as FormatException.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// Support ticket attachments: pictures are re-encoded as small JPEGs before
/// they are sent.
/// </summary>
public static class TicketImages
{
    public const int MaxPerMessage = 3;
    public const int MaxSide = 1280;
    public const int MaxBytes = 100_000;
    public const int Quality = 75;
    public const long MaxInputBytes = 40L * 1024 * 1024;

    /// <summary>Accepted picture formats, for display.</summary>
    public static string Formats => L.T("JPG، PNG یا WebP");

    /// <summary>Wording for the attach dialog. Same lists as Kind(), so the
    /// file dialog can never offer a file we refuse.</summary>
    public static string DialogFilter => L.T("عکس (JPG، PNG یا WebP)|*.jpg;*.jpeg;*.png;*.webp");

    /// <summary>Real picture formats, told apart by their magic bytes.
    /// Anything else gives null.</summary>
    public static string? Kind(ReadOnlySpan<byte> b) {
        // Each check needs enough bytes first, so short or empty input gives null. A WebP file is
        // a RIFF container whose bytes 8 to 11 name the format.
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpeg";
        if (b.Length >= 8 && b[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return "png";
        if (b.Length >= 12 && b[..4].SequenceEqual("RIFF"u8) && b[8..12].SequenceEqual("WEBP"u8)) return "webp";
        return null;
    }

    /// <exception cref="FormatException">Not a picture, or one we can't read.</exception>
    public static byte[] Compress(byte[] input) {
        // Only the three signatures Kind knows reach the decoder, even though WPF can decode other
        // formats.
        if (Kind(input) is null) throw new FormatException(NotAllowed);
        return Decoded(input, Shrink);
    }

    public static string NotAllowed => L.T("فقط عکس JPG، PNG یا WebP بفرست");

    /// <summary>Decode the first frame, apply its orientation by pixel
    /// rotation and hand it to {make}. Anything the decoder rejects comes out
    /// as a FormatException.</summary>
    internal static T Decoded<T>(byte[] input, Func<BitmapSource, T> make) {
        try {
            // OnLoad decodes everything now, so the pixels stay usable after the MemoryStream is
            // gone.
            var decoder = BitmapDecoder.Create(new MemoryStream(input),
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) throw new FormatException(NotAPicture);
            var frame = decoder.Frames[0];
            if (frame.PixelWidth < 1 || frame.PixelHeight < 1)
                throw new FormatException(NotAPicture);
            // make runs inside the try, so its own failures also become FormatException, such as
            // an overflow from Flatten's checked sizes. A FormatException thrown above is rethrown
            // with the NotAPicture wording.
            return make(Oriented(frame, Orientation(frame)));
        } catch (Exception e) when (
            e is NotSupportedException or IOException or InvalidOperationException
              or ArgumentException or OverflowException or FormatException
              or OutOfMemoryException or COMException)
        {
            // COMException here is a decoder meeting a file that is not even
            // its own format; it must never escape raw.
            throw new FormatException(NotAPicture);
        }
    }

    static string NotAPicture => L.T("این فایل خوانده نشد؛ فقط عکس JPG، PNG یا WebP بفرست");

    static byte[] Shrink(BitmapSource src) {
        // Starts at the picture's own longer side, capped at MaxSide.
        var side = Math.Min(MaxSide, Math.Max(src.PixelWidth, src.PixelHeight));
        byte[]? smallest = null;
        while (true) {
            var scaled = Flatten(Scaled(src, side));
            // Tries quality 75, 65, 55 and then 45, and returns the first result within MaxBytes.
            foreach (var q in Qualities) {
                smallest = Encode(scaled, q);
                if (smallest.Length <= MaxBytes) return smallest;
            }
            // At MinSide, or when the picture started at or below it, the quality-45 result is
            // returned even if it exceeds MaxBytes.
            if (side <= MinSide) return smallest; // cannot get smaller; send the smallest
            // Each round cuts the side by a quarter, floored at MinSide: 1280, 960, 720, 540, 405,
            // 303, then 240.
            side = Math.Max(MinSide, (int)(side * 0.75));
        }
    }

    static readonly int[] Qualities = { Quality, 65, 55, 45 };
    const int MinSide = 240; // below this the picture is unreadable anyway

    /// <summary>Pixel size of a picture, or null if it can't be read.</summary>
    public static (int Width, int Height)? Size(byte[] data) {
        try {
            // Decodes without the signature check. With no frames, Frames[0] throws
            // ArgumentOutOfRangeException, which is an ArgumentException, so that case also gives
            // null.
            var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad).Frames[0];
            return (frame.PixelWidth, frame.PixelHeight);
        } catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException
                                       or InvalidOperationException or ArgumentException
                                       or COMException) {
            return null;
        }
    }

    public static bool IsJpeg(byte[] d) => d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;

    static BitmapSource Scaled(BitmapSource src, int side) {
        var big = Math.Max(src.PixelWidth, src.PixelHeight);
        // Scales both axes by one ratio taken from the longer side: 4000×3000 to side 1280 gives
        // ratio 0.32 and 1280×960.
        if (big <= side) return src;
        var ratio = (double)side / big;
        return new TransformedBitmap(src, new ScaleTransform(ratio, ratio));
    }

    internal static byte[] Encode(BitmapSource src, int quality) {
        // The whole JPEG is built in memory so that Shrink can compare its length with MaxBytes.
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>The EXIF orientation tag a camera records.</summary>
    static int Orientation(BitmapFrame f) {
        try {
            // The tag is read as an unsigned 16-bit value. A missing tag, another type or one of
            // the caught errors leaves the default.
            if (f.Metadata is BitmapMetadata md
                && md.GetQuery("System.Photo.Orientation") is ushort o) return o;
        } catch (Exception e) when (e is NotSupportedException or InvalidOperationException
                                       or ArgumentException or COMException) { }
        return 1; // 1 = as recorded, the same as having no tag at all
    }

    /// <summary>Pixel rotation, not an EXIF tag, so the result does not depend
    /// on a viewer honouring an orientation attribute.</summary>
    static BitmapSource Oriented(BitmapSource src, int orientation) {
        // Only the pure rotations 3, 6 and 8 are applied; every other value, mirrored ones
        // included, leaves the picture as decoded.
        var angle = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        return angle == 0 ? src : new TransformedBitmap(src, new RotateTransform(angle));
    }

    /// <summary>24-bit BGR with no alpha, so a transparent screenshot does not
    /// come out black: JPEG has no alpha channel at all.</summary>
    internal static BitmapSource Flatten(BitmapSource src) {
        // Pictures already in 24-bit BGR pass through untouched.
        if (src.Format == PixelFormats.Bgr24) return src;
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        // checked makes an oversized picture throw OverflowException instead of wrapping around.
        var px = new byte[checked(w * h * 4)];
        bgra.CopyPixels(px, w * 4, 0);
        // Row length is rounded up to a multiple of four: width 1281 needs 3,843 bytes and gets a
        // stride of 3,844.
        var stride = (w * 3 + 3) & ~3; // bitmap rows are 4-byte aligned
        var out_ = new byte[checked(stride * h)];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                int i = (y * w + x) * 4, j = y * stride + x * 3;
                var a = px[i + 3]; // straight alpha: blend onto white
                for (int c = 0; c < 3; c++)
                    out_[j + c] = (byte)((px[i + c] * a + 255 * (255 - a) + 127) / 255);
            }
        }
        return BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, out_, stride);
    }
}
