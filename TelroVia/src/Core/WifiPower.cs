/*
 * While a connection is up, sets one setting of the active Windows power scheme to 0 for both
 * mains and battery, and puts the previous values back afterwards. Apply reads the current AC and
 * DC indices and saves them to a state file under Paths.Run. It then writes 0 to both and
 * re-activates the scheme. Restore reads that file, writes the old values back and deletes it. The
 * file is the only state the two calls share, so it also keeps the original values if the process
 * exits between Apply and Restore.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace TelroVia.Core;

/// <summary>
/// تنظیم شارژ کارت وای‌فای — ویندوز روی باتری حالت پس‌زمینهٔ کارت را کُند می‌کند و جستجوی آنلاین را لنگ می‌اندازد.
/// مقدار قبل از تغییر نوشته می‌شود و پایان اتصال همان را برمی‌گرداند.
/// </summary>
public static class WifiPower
{
    /// <summary>
    /// If this file exists, Apply has changed the setting and the original values are inside it.
    /// </summary>
    static string StateFile => Path.Combine(Paths.Run, "wifi-power.txt");

    public sealed record Saved(System.Guid Scheme, uint Ac, uint Dc)
    {
        /// <summary>
        /// Writes the GUID in hyphenated D form and both indices in the invariant culture,
        /// separated by single spaces, for example a GUID followed by " 2 3".
        /// </summary>
        public string Format() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Scheme:D} {Ac} {Dc}");

        public static Saved? Parse(string text)
        {
            // Returns null instead of throwing on malformed text, and treats null input as empty.
            // RemoveEmptyEntries and TrimEntries let repeated spaces and a trailing newline
            // through.
            var parts = (text ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (parts.Length < 3 || !System.Guid.TryParse(parts[0], out var scheme)) return null;
            // NumberStyles.None accepts digits only, so "-1", "+2" or "1,000" fail, and any index
            // above 3 is rejected as well.
            if (!uint.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var ac)
                || !uint.TryParse(parts[2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var dc)
                || ac > 3 || dc > 3)
                return null;
            return new Saved(scheme, ac, dc);
        }
    }

    public static readonly System.Guid SubGroup = new("19cbb8fa-5279-450e-9fac-8a3d5fedd0c1");
    public static readonly System.Guid Setting = new("12bbebe6-58d6-4636-95bb-3217ef867c1a");
    public const uint MaxPerformance = 0;

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(System.IntPtr userRootPowerKey, out System.IntPtr activePolicyGuid);
    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(System.IntPtr rootPowerKey, ref System.Guid scheme,
        ref System.Guid subGroup, ref System.Guid setting, out uint value);
    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(System.IntPtr rootPowerKey, ref System.Guid scheme,
        ref System.Guid subGroup, ref System.Guid setting, out uint value);
    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(System.IntPtr rootPowerKey, ref System.Guid scheme,
        ref System.Guid subGroup, ref System.Guid setting, uint value);
    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteDCValueIndex(System.IntPtr rootPowerKey, ref System.Guid scheme,
        ref System.Guid subGroup, ref System.Guid setting, uint value);
    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(System.IntPtr userRootPowerKey, ref System.Guid scheme);
    [DllImport("kernel32.dll")]
    private static extern System.IntPtr LocalFree(System.IntPtr mem);

    static System.Guid? ActiveScheme()
    {
        // PowerGetActiveScheme allocates the GUID buffer for the caller. The GUID is copied out
        // and the buffer is released with LocalFree even if the copy throws.
        if (PowerGetActiveScheme(System.IntPtr.Zero, out var p) != 0 || p == System.IntPtr.Zero)
            return null;
        try { return Marshal.PtrToStructure<System.Guid>(p); }
        finally { LocalFree(p); }
    }

    static (uint Ac, uint Dc)? Read(System.Guid scheme)
    {
        // Static readonly fields cannot be passed by ref outside a static constructor, so they are
        // copied to locals. The scheme parameter is already a by-value copy.
        var sub = SubGroup;
        var setting = Setting;
        if (PowerReadACValueIndex(System.IntPtr.Zero, ref scheme, ref sub, ref setting, out var ac) != 0) return null;
        if (PowerReadDCValueIndex(System.IntPtr.Zero, ref scheme, ref sub, ref setting, out var dc) != 0) return null;
        return (ac, dc);
    }

    static bool Write(System.Guid scheme, uint ac, uint dc)
    {
        var sub = SubGroup;
        var setting = Setting;
        // The non-short-circuit & makes sure the DC write is still attempted when the AC write
        // fails. The result is true only if both calls return 0.
        return PowerWriteACValueIndex(System.IntPtr.Zero, ref scheme, ref sub, ref setting, ac) == 0
            & PowerWriteDCValueIndex(System.IntPtr.Zero, ref scheme, ref sub, ref setting, dc) == 0;
    }

    /// <summary>در طول اتصال گذاشته می‌شود و با برگرداندن مقدار قبلی جمع می‌شود</summary>
    public static bool Apply(System.Action<string> log)
    {
        try
        {
            // اگر فایل وضعیت از قبل هست، مقدار اصلی همان‌جاست — خواندن دوباره مقدار تغییرداده‌شده را می‌بیند
            // و ذخیرهٔ واقعی را از بین می‌برد
            if (File.Exists(StateFile)) return true;
            var scheme = ActiveScheme();
            if (scheme is not { } s || Read(s) is not { } cur) return false;
            // Both indices are already 0, so there is nothing to change and no state file is
            // written. A later Restore then finds no file and does nothing.
            if (cur.Ac == 0 && cur.Dc == 0) return false;

            // The original values reach disk before anything is changed, so if the process ends
            // mid-change the file still holds them for Restore.
            File.WriteAllText(StateFile, new Saved(s, cur.Ac, cur.Dc).Format());
            if (!Write(s, 0, 0))
            {
                // The original values are written back and the file is deleted, so a later Restore
                // has nothing to apply.
                Write(s, cur.Ac, cur.Dc);
                File.Delete(StateFile);
                return false;
            }
            // Re-activates the same scheme so the changed indices take effect on the running
            // system.
            PowerSetActiveScheme(System.IntPtr.Zero, ref s);
            log("صرفه‌جویی باتری کارت وای‌فای در طول اتصال خاموش شد (بیشترین کارایی)");
            return true;
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException
                                        or System.DllNotFoundException or System.EntryPointNotFoundException)
        {
            // Only these file and native-loading failures become false; any other exception
            // reaches the caller.
            return false;
        }
    }

    public static void Restore(System.Action<string> log)
    {
        try
        {
            if (!File.Exists(StateFile)) return;
            // If the content cannot be parsed, the write is skipped, but the file is still deleted
            // below.
            if (Saved.Parse(File.ReadAllText(StateFile)) is { } saved)
            {
                var scheme = saved.Scheme;
                if (!Write(scheme, saved.Ac, saved.Dc)) return;
                // The scheme is re-activated only if it is still the active one. If another scheme
                // became active meanwhile, the saved scheme gets its values back without being
                // switched to.
                if (ActiveScheme() is { } cur && cur == scheme)
                    PowerSetActiveScheme(System.IntPtr.Zero, ref scheme);
                log("صرفه‌جویی باتری کارت وای‌فای به حالت قبل برگشت");
            }
            // Removing the file lets the next Apply read fresh values instead of returning early.
            File.Delete(StateFile);
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException
                                        or System.DllNotFoundException or System.EntryPointNotFoundException) { }
    }
}
