/*
 * Reads the machine settings the health tips are about: battery saver, the power saver plan and
 * Bluetooth. A machine where they cannot be read answers false.
 */
using System.Runtime.InteropServices;

namespace TelroVia.Core;

public static class HealthProbe
{
    [StructLayout(LayoutKind.Sequential)]
    struct PowerStatus { public byte AcLine, Battery, Percent, SaverOn; public int Life, FullLife; }

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out PowerStatus s);

    const string PowerSaverGuid = "a1841308-3541-4fab-bc81-f71556f20b4a";

    public static bool BatterySaverOn()
    {
        try { return GetSystemPowerStatus(out var s) && s.SaverOn == 1; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    public static bool PowerSaverPlan() =>
        WinNet.RunHiddenRaw("powercfg.exe", "/getactivescheme", 10).Out.Contains(PowerSaverGuid, StringComparison.OrdinalIgnoreCase);

    public static bool BluetoothOn() =>
        WinNet.PowerShell("if (Get-PnpDevice -Class Bluetooth -Status OK -EA SilentlyContinue) { 'ON' }", 15).Out.Contains("ON");
}
