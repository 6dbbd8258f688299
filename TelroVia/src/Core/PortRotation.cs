/*
 * Chooses rotating UDP ports and the delays between rotations, and decides when rotation should
 * run or hold; it keeps no state, so the caller owns the Random and the current port.
 */
using System;

namespace TelroVia.Core;

/// <summary>«پورت متغیر» AmneziaWG: هر چند ثانیه پورت تصادفی تازه در بازهٔ ۲۰٬۰۰۰–۶۰٬۹۹۹. منطق خالص.</summary>
public static class PortRotation
{
    public const int MinPort = 20000, MaxPort = 60999;
    public const int MinDelayMs = 12000, MaxDelayMs = 17000;

    /// <summary>تأخیر تا چرخش بعدی، تصادفی در [MinDelayMs, MaxDelayMs].</summary>
    public static int NextDelayMs(Random r) => r.Next(MinDelayMs, MaxDelayMs + 1);

    /// <summary>پورتِ بعدی — تصادفی در [min,max] ولی حتماً غیر از فعلی.</summary>
    public static int NextPort(Random r, int current)
    {
        int p;
        // Random.Next excludes its upper bound, hence MaxPort + 1; a current port outside the
        // range is accepted on the first draw.
        do p = r.Next(MinPort, MaxPort + 1); while (p == current);
        return p;
    }

    /// <summary>
    /// Rotation runs only while up, in awg mode, with fecActive false and nothing busy.
    /// </summary>
    public static bool ShouldRotate(bool up, string mode, bool fecActive, bool busy) =>
        up && mode == "awg" && !fecActive && !busy;

    public static bool HoldInMatch(bool inMatch, bool lossRecent, string via) =>
        inMatch && !lossRecent && via != "transit";
}
