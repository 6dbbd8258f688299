/*
 * Reads the state of a Wi‑Fi adapter, chosen by adapter id, through the native WLAN API. The
 * current-connection data gives signal quality, a separate query gives the channel, and BandOf
 * turns a channel into a band label. LocationDenied tells an access-denied answer apart from a
 * plain miss by checking _lastError after a Signal read. TurnOn and TurnOff pass the on and off
 * radio states to Radio.
 */
using System.Runtime.InteropServices;

namespace TelroVia.Core;

/// <summary>کارت وای‌فای را مستقیم با Native WiFi API می‌خواند — بدون netsh و PowerShell</summary>
public static partial class Wlan
{
    private static nint _handle;
    static readonly object Lock = new();

    [DllImport("wlanapi.dll")]
    static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint handle);
    [DllImport("wlanapi.dll")]
    static extern uint WlanQueryInterface(nint handle, ref System.Guid iface, int opCode, nint reserved,
        out uint dataSize, out nint data, nint opcodeValueType);
    [DllImport("wlanapi.dll")]
    static extern void WlanFreeMemory(nint memory);
    [DllImport("wlanapi.dll")]
    static extern uint WlanCloseHandle(nint handle, nint reserved);

    // روشن و خاموش کردن کارت
    const int OpRadioState = 4;
    const int RadioOn = 1;
    const int RadioOff = 2;
    const uint ErrorAccessDenied = 5;

    /// <summary>آخرین خطای برگشتی ویندوز برای QueryInterface — جدا می‌شناسد «بی‌اجازه» را از «اتصال نیست»</summary>
    static uint _lastError;

    [DllImport("wlanapi.dll")]
    static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    static extern uint WlanSetInterface(nint handle, ref System.Guid iface, int opCode, uint dataSize,
        ref PhyRadioState data, nint reserved);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct PhyRadioState
    {
        /// <summary>
        /// Sequential int fields in the native order: the physical index, then the software radio
        /// state, then the hardware radio state.
        /// </summary>
        public int PhyIndex;
        public int Software;
        public int Hardware;
    }

    /// <summary>Sets the software radio of every Wi-Fi adapter; true when Windows took it,
    /// false when it refused, null when there is no WLAN service or adapter.</summary>
    static bool? Radio(int state)
    {
        lock (Lock)
        {
            try
            {
                if (_handle == 0 && WlanOpenHandle(2, 0, out _, out _handle) != 0) { _handle = 0; return null; }
                if (WlanEnumInterfaces(_handle, 0, out var list) != 0) return null;
                try
                {
                    var n = Marshal.ReadInt32(list);
                    if (n == 0) return null;
                    var ok = true;
                    for (var i = 0; i < n; i++)
                    {
                        // Each entry is the interface GUID, a 256-character description and its state.
                        var id = Marshal.PtrToStructure<System.Guid>(list + 8 + i * 532);
                        var data = new PhyRadioState { PhyIndex = 0, Software = state, Hardware = state };
                        ok &= WlanSetInterface(_handle, ref id, OpRadioState, (uint)Marshal.SizeOf<PhyRadioState>(), ref data, 0) == 0;
                    }
                    return ok;
                }
                finally { WlanFreeMemory(list); }
            }
            catch (System.Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
        }
    }

    /// <summary>One WlanQueryInterface call on the adapter; read gets the data and its size. The
    /// Windows error is kept in _lastError.</summary>
    static int? Query(string adapterId, int opCode, System.Func<nint, int, int?> read)
    {
        lock (Lock)
        {
            try
            {
                if (!System.Guid.TryParse(adapterId, out var id)) return null;
                if (_handle == 0 && WlanOpenHandle(2, 0, out _, out _handle) != 0) { _handle = 0; return null; }
                _lastError = WlanQueryInterface(_handle, ref id, opCode, 0, out var size, out var data, 0);
                if (_lastError != 0) return null;
                try { return read(data, (int)size); }
                finally { WlanFreeMemory(data); }
            }
            catch (System.Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
        }
    }

    public static bool? TurnOn() => Radio(RadioOn);
    public static bool? TurnOff() => Radio(RadioOff);

    const int OpCurrentConnection = 7;
    const int OpChannelNumber = 8;
    const int StateConnected = 1;

    /// <summary>جای کیفیت سیگنال (۰ تا ۱۰۰) در دادهٔ اتصال جاری</summary>
    public const int SignalOffset = 576;

    /// <summary>توان سیگنال (۰ تا ۱۰۰) — null یعنی وصل نیستیم یا ویندوز چیزی نداده</summary>
    public static int? Signal(string adapterId) => Query(adapterId, OpCurrentConnection, (p, size) =>
    {
        // The buffer must extend four bytes past SignalOffset so one int can be read there. Its
        // first int, the connection state, must equal StateConnected.
        if (size < SignalOffset + 4 || Marshal.ReadInt32(p) != StateConnected) return null;
        var v = Marshal.ReadInt32(p, SignalOffset);
        // A value outside 0 to 100 counts as no reading.
        return v is >= 0 and <= 100 ? v : null;
    });

    /// <summary>شماره کانال جاری — null یعنی وصل نیستیم یا ویندوز چیزی نداده</summary>
    public static int? Channel(string adapterId) => Query(adapterId, OpChannelNumber, (p, size) =>
    {
        if (size < 4) return null;
        var ch = Marshal.ReadInt32(p);
        // Only 1 to 255 counts as a channel; 0 or a negative value gives null.
        return ch is > 0 and < 256 ? ch : null;
    });

    /// <summary>باند وای‌فای از روی کانال: تا کانال ۱۴ یعنی ۲٫۴ گیگاهرتز، بالاتر ۵ گیگاهرتز</summary>
    public static string? BandOf(int? channel) =>
        channel is { } n && n > 0 ? n <= 14 ? "2.4" : "5" : null;

    /// <summary>
    /// آیا ویندوز به خاطر نبود اجازهٔ موقعیت مکانی اطلاعات وای‌فای را نمی‌دهد:
    /// false یعنی سیگنال خوانده شد، true یعنی دسترسی رد شد، null یعنی معلوم نیست.
    /// </summary>
    public static bool? LocationDenied(string adapterId)
    {
        lock (Lock)
        {
            // Cleared first so that an error left by an earlier query cannot decide this answer.
            // The lock keeps the clear, the read and the check together against other code that
            // takes Lock.
            _lastError = 0;
            if (Signal(adapterId) != null) return false;
            // A successful signal read above means nothing is blocked. Only ErrorAccessDenied
            // gives true; every other failure, including simply not being connected, gives null.
            return _lastError == ErrorAccessDenied ? true : null;
        }
    }
}
