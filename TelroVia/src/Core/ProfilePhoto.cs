/*
 * Turns a chosen image into a center-cropped JPEG aimed at under 100,000 bytes. It picks keep,
 * download or remove from the server and cached photo versions, and stores the photo as one
 * versioned file in a folder. PhotoCache turns IO and access errors into null, false or no action
 * instead of throwing.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>عکس پروفایل: مقیاس و فشرده سازی خالص، و منطق تصمیم همگام‌سازی با سرور.</summary>
public static class ProfilePhoto
{
    public const int MaxSide = 512;
    public const int MaxBytes = 100_000;
    public const long MaxInputBytes = 40 * 1024 * 1024;
    public const long MaxDownloadBytes = 1024 * 1024;
    private const int MinSide = 64;
    private static readonly int[] Qualities = { 85, 75, 65, 55, 45 };

    public static string Title => L.T("عکس پروفایل");
    public static string Choose => L.T("انتخاب عکس");
    public static string Change => L.T("تغییر عکس");
    public static string Remove => L.T("حذف عکس");
    public static string Working => L.T("در حال ارسال…");
    public static string Note => L.T("عکس پروفایل فقط برای خودت و پشتیبانی ای بوستر دیده می‌شود.");
    public static string AskRemove => L.T("عکس پروفایلت حذف شود؟");
    public static string AskRemoveBody => L.T("عکس از حسابت پاک می‌شود و دوباره می‌توانی عکس دیگری بگذاری.");
    public static string Saved => L.T("عکس پروفایلت ذخیره شد");
    public static string Removed => L.T("عکس پروفایلت حذف شد");
    public static string UploadFailed => L.T("عکس فرستاده نشد؛ اینترنت را چک کن و دوباره امتحان کن");
    public static string RemoveFailed => L.T("عکس حذف نشد؛ اینترنت را چک کن و دوباره امتحان کن");
    public static string TooBig => L.T("این عکس خیلی بزرگ است");
    public static string Unreadable => L.T("فایل خوانده نشد");

    /// <summary>تمام متن‌های این قابلیت در یک جا؛ برای گردآوری واژگان ترجمه.</summary>
    public static IReadOnlyList<string> AllTexts =>
        [Title, Choose, Change, Remove, Working, Note, AskRemove, AskRemoveBody, Saved, Removed, UploadFailed, RemoveFailed, TooBig, Unreadable];

    /// <summary>نسخهٔ عدد صحیح نامنفی داده شده توسط سرور، یا null؛ کسر و عدد بزرگ‌تر از بازهٔ صحیح دقیق double قبول نمی‌شوند.</summary>
    public static long? ParseVersion(JsonNode? avatar)
    {
        // The number is read as a double: 3.0 gives 3, while 2.5, -1 and anything above 2^53−1
        // give null, as does an avatar that is not an object.
        var v = avatar is JsonObject ? JsonFile.Num(avatar, "version") : null;
        return v is < 0 or > 9007199254740991.0 || v is not { } n || n != Math.Floor(n) ? null : (long)n;
    }

    /// <summary>نسخهٔ سرور اگر با کش یکی است نگه داشته و وگرنه دانلود می‌شود؛ بی‌عکس در سرور، کش پاک می‌شود.</summary>
    public static PhotoStep Decide(long? server, long? cached)
    {
        // Server 7 with cache 7 gives Keep, and with cache 6 or no cache it gives Download; with
        // no server version the result is Remove when something is cached and Keep otherwise.
        if (server is { } v) return v == cached ? PhotoStep.Keep : PhotoStep.Download;
        return cached is not null ? PhotoStep.Remove : PhotoStep.Keep;
    }

    /// <summary>Whether the bytes start like a JPEG or PNG image.</summary>
    public static bool LooksRight(byte[]? b) =>
        b is { Length: > 8 } && (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF || b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G');

    /// <summary>اولین حرف واقعی نام؛ اگر نام حرف ندارد حرف نامِ دیگر، وگرنه خالی.</summary>
    public static string? Initial(string? name, string? fallback = null) =>
        FirstLetter(name) ?? FirstLetter(fallback);

    private static string? FirstLetter(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Walks text elements rather than chars, so a letter with combining marks comes back
        // whole; for "  9ali" the result is "A".
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext())
        {
            var el = (string)e.Current;
            if (char.IsLetter(el, 0)) return el.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>مربع وسط، به صورت jpeg؛ تا جایی که شدنی است کمتر از MaxBytes.</summary>
    public static byte[]? Prepare(byte[] input) => TicketImages.Decoded(input, Square);

    private static byte[] Square(BitmapSource src)
    {
        // An 800×600 image gives side 600 and a crop starting at x 100, y 0; square input is used
        // as is.
        int side = Math.Min(src.PixelWidth, src.PixelHeight);
        BitmapSource sq = src.PixelWidth == src.PixelHeight
            ? src
            : new CroppedBitmap(src, new Int32Rect((src.PixelWidth - side) / 2, (src.PixelHeight - side) / 2, side, side));

        int target = Math.Min(MaxSide, side), s = target;
        byte[]? last = null;
        while (true)
        {
            var img = TicketImages.Flatten(Fit(sq, s));
            // At each size, qualities are tried from 85 down to 45, and the first encoding under
            // MaxBytes is returned.
            foreach (var q in Qualities)
            {
                last = TicketImages.Encode(img, q);
                if (last.Length < MaxBytes) return last;
            }
            // If even size 64 fails, the last encoding at quality 45 is returned even though it
            // may exceed MaxBytes; an image whose short side is under 64 gets only one round.
            if (s <= MinSide) return last;
            // Sizes shrink by a fifth, rounded down and never below 64: 512, 409, 327, 261, 208,
            // 166, 132, 105, 84, 67, 64.
            s = Math.Max(MinSide, (int)(s * 0.8));
        }
    }

    private static BitmapSource Fit(BitmapSource sq, int side)
    {
        // Never scales up: a square already within side is returned unchanged.
        if (sq.PixelWidth <= side && sq.PixelHeight <= side) return sq;
        double k = (double)side / Math.Max(sq.PixelWidth, sq.PixelHeight);
        BitmapSource scaled = new TransformedBitmap(sq, new ScaleTransform(k, k));
        // If the scaled bitmap still has a dimension over side, its top-left part is cropped to
        // side so the result never exceeds it.
        if (scaled.PixelWidth <= side && scaled.PixelHeight <= side) return scaled;
        return new CroppedBitmap(scaled, new Int32Rect(0, 0,
            Math.Min(scaled.PixelWidth, side), Math.Min(scaled.PixelHeight, side)));
    }
}

/// <summary>کش عکس: یک عکس جاری در پوشهٔ شخصی.</summary>
public sealed class PhotoCache(string dir)
{
    private const string Prefix = "avatar-";
    private const string Ext = ".jpg";
    private const string Temp = "avatar.tmp";

    public static string DefaultDir => Path.Combine(Paths.Data, "avatar");
    public string Dir => dir;
    /// <summary>
    /// Versions are written with invariant culture, so 12 always becomes avatar-12.jpg.
    /// </summary>
    private string FileOf(long version) =>
        Path.Combine(dir, Prefix + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + Ext);

    /// <summary>بزرگ‌ترین نسخه‌ای که در پوشه هست؛ چیزی نمی‌نویسد.</summary>
    public long? Version()
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            long? best = null;
            // NumberStyles.None allows no sign or spaces, so only plain digits after the prefix
            // parse; avatar-x.jpg is skipped and the largest number wins.
            foreach (var f in Directory.EnumerateFiles(dir, Prefix + "*" + Ext))
                if (long.TryParse(Path.GetFileNameWithoutExtension(f).AsSpan(Prefix.Length),
                        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)
                    && (best is null || n > best))
                    best = n;
            return best;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>نسخهٔ جاری و بایت‌های آن.</summary>
    public (long Version, byte[] Jpeg)? Read()
    {
        try
        {
            // A file that vanishes between the scan and the read raises an IO error and gives
            // null.
            if (Version() is not { } v) return null;
            return (v, File.ReadAllBytes(FileOf(v)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>از فایل موقت می‌نویسد و جایگزین می‌کند، سپس نسخه‌های دیگر را پاک می‌کند.</summary>
    public bool Save(long version, byte[] jpeg)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, Temp);
            // A partial write is left in avatar.tmp rather than under a versioned name, where
            // Version would otherwise pick it up.
            File.WriteAllBytes(tmp, jpeg);
            File.Move(tmp, FileOf(version), true);
            // Deletes every other versioned file and any leftover temp file, keeping only the one
            // just moved.
            DeleteFiles(FileOf(version));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public void Clear()
    {
        DeleteFiles(null);
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void DeleteFiles(string? except)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir, "avatar*"))
            {
                var name = Path.GetFileName(f);
                // Only the temp file and names of the form avatar-*.jpg are deleted; other files
                // starting with avatar are left alone.
                if (name != Temp && (!name.StartsWith(Prefix, StringComparison.Ordinal) || !name.EndsWith(Ext, StringComparison.Ordinal))) continue;
                if (except is not null && string.Equals(f, except, StringComparison.OrdinalIgnoreCase)) continue;
                // Each failed delete is ignored on its own, so the remaining files are still
                // tried.
                try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
