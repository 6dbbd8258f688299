/*
 * Turns off a wireless adapter's background scanning through the native WLAN API and turns it back
 * on when the guard is disposed. Start finds the adapter's interface GUID by name, opens a WLAN
 * client handle, and sends each setting through Set as a 4-byte flag. The handle and GUID stay in
 * the instance for Dispose to use. A failed lookup, open or scan setting comes back as a null
 * guard plus a reason string.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>Pauses the WLAN adapter's background scan for the duration of a match. Disposing
/// turns scanning back on. Returns null with a reason, rather than throwing, when wlanapi is
/// missing or the call is refused.</summary>
public sealed class WlanScanGuard : IDisposable
{
    public const uint BackgroundScanEnabled = 2;   // wlan_intf_opcode_background_scan_enabled
    public const uint MediaStreamingMode = 3;      // wlan_intf_opcode_media_streaming_mode

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint handle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(nint handle, nint reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanSetInterface(nint handle, ref Guid iface, uint opCode,
        uint dataSize, nint data, nint reserved);

    private nint _handle;
    private Guid _iface;

    /// <summary>
    /// Matches the adapter's display name while ignoring case, and returns the first match whose Id
    /// parses as a GUID, or null when none does.
    /// </summary>
    public static Guid? InterfaceOf(string alias) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(c => string.Equals(c.Name, alias, StringComparison.OrdinalIgnoreCase)
                        && Guid.TryParse(c.Id, out _))
            .Select(c => (Guid?)Guid.Parse(c.Id))
            .FirstOrDefault();

    /// <summary>Disables scanning now; Dispose puts it back. The reason explains a failure.</summary>
    public static (WlanScanGuard? Guard, string? Reason) Start(string alias)
    {
        if (InterfaceOf(alias) is not { } iface)
            return (null, L.T("کارت وای\u200Cفای پیدا نشد"));
        try
        {
            // Requests client version 2. Any nonzero return is a Win32 error code, and in that
            // case no guard is created.
            var rc = WlanOpenHandle(2, nint.Zero, out _, out var handle);
            if (rc != 0) return (null, $"WlanOpenHandle {rc}");
            var guard = new WlanScanGuard(handle, iface, alias);
            // A nonzero result means scanning is still on, so the guard is disposed at once to
            // close its handle rather than handed back.
            if (guard.Set(BackgroundScanEnabled, false) is { } blocked && blocked != 0)
            {
                guard.Dispose();
                return (null, $"WlanSetInterface {blocked}");
            }
            // Media streaming mode is best effort; its failure does not undo the scan disable.
            _ = guard.Set(MediaStreamingMode, true);
            return (guard, null);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, L.T("WLAN API در این ویندوز نیست"));
        }
    }

    private WlanScanGuard(nint handle, Guid iface, string alias)
    {
        _handle = handle;
        _iface = iface;
        Alias = alias;
    }

    public string Alias { get; }

    /// <summary>
    /// Writes the flag as a 32-bit 1 or 0 into unmanaged memory, passes its address with size 4,
    /// and frees it in every case; the result is the API's error code, 0 on success.
    /// </summary>
    private uint Set(uint opCode, bool on)
    {
        var data = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(data, on ? 1 : 0);
            return WlanSetInterface(_handle, ref _iface, opCode, 4, data, nint.Zero);
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Undoes the settings in reverse order and ignores their results. Zeroing the handle in the
    /// finally block makes any later call return at once, and the handle is closed even if a
    /// setting throws.
    /// </summary>
    public void Dispose()
    {
        var h = _handle;
        if (h == nint.Zero) return;
        try
        {
            _ = Set(MediaStreamingMode, false);
            _ = Set(BackgroundScanEnabled, true);
        }
        finally { _handle = nint.Zero; WlanCloseHandle(h, nint.Zero); }
    }
}
