/*
 * A connected game controller's battery as XInput reports it: level 0 (empty) to 3 (full), or wired.
 */
using System.Runtime.InteropServices;

namespace TelroVia.Core;

public sealed record Pad(int Level, bool Wired);

public sealed partial class AppService
{
    [StructLayout(LayoutKind.Sequential)]
    struct XInputBattery { public byte Type, Level; }

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetBatteryInformation(int user, byte devType, out XInputBattery info);

    /// <summary>The four XInput slots' gamepads that are connected.</summary>
    static List<Pad> GamepadBattery()
    {
        var pads = new List<Pad>();
        try
        {
            for (var i = 0; i < 4; i++)
                // Type 0 is no pad, 1 a wired one; the rest report a level.
                if (XInputGetBatteryInformation(i, 0, out var b) == 0 && b.Type != 0)
                    pads.Add(new Pad(b.Level, b.Type == 1));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return pads;
    }
}
