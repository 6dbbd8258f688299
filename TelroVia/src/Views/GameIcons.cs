/*
 * Fetches the first icon of a program file at 64×64 through the Win32 icon extractor and turns it
 * into a frozen WPF image. It stores the result per path, including null for files with no
 * extractable icon, so each path is read only once per process.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelroVia.Views;

/// <summary>آیکون‌های بازی، با حافظه موقت.</summary>
internal static class GameIcons
{
    /// <summary>
    /// Keys ignore case, so paths that differ only in case share one entry; null results are stored
    /// too, so failed loads are not retried.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>آیکون بزرگ فایل برنامه‌ای که برای بازی تعیین کرده‌اید.</summary>
    public static System.Windows.Media.ImageSource? Get(string exe) => Cache.GetOrAdd(exe, Load);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy,
        IntPtr[] icons, uint[] ids, uint count, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    private static System.Windows.Media.ImageSource? Load(string exe)
    {
        IntPtr[] icons = new IntPtr[1];
        uint[] ids = new uint[1];
        try
        {
            // Succeeds only when exactly one icon came back and its handle is non-zero.
            if (PrivateExtractIcons(exe, 0, 64, 64, icons, ids, 1, 0) != 1 || icons[0] == IntPtr.Zero) return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(icons[0], System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(64, 64));
            source.Freeze();
            return source;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or ExternalException)
        {
            return null;
        }
        finally
        {
            // Runs after success, failure and exception alike, so the native icon handle is
            // released whenever extraction produced one.
            if (icons[0] != IntPtr.Zero) DestroyIcon(icons[0]);
        }
    }
}
