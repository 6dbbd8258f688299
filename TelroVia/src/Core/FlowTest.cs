/*
 * Timing constants for testing a path after a flow starts, a rule that the path holds, and the
 * busy text shown during the test.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// آزمایش مسیر بعد از شروع فلو.
/// </summary>
public static class FlowTest
{
    public const double HoldSeconds = 4.0;
    public const double EverySeconds = 0.25;
    public const double TailSeconds = 1.5;
    public const int TailReplies = 3;
    public const double FirstMain = 7.0;
    public const double FirstAlt = 6.0;

    /// <summary>
    /// Needs at least 3 successful pings at or after end−1.5 s. With the default end of 4 that
    /// means at 2.5 s or later, and the 1e-9 lets a ping stamped exactly 2.5 count despite
    /// rounding.
    /// </summary>
    public static bool Holds(IEnumerable<(double At, bool Ok)> pings, double end = HoldSeconds) =>
        pings.Count(p => p.Ok && p.At >= end - TailSeconds - 1e-9) >= TailReplies;

    public static string BusyText(string mode, int try_ = 1, int of = 1) =>
        L.F("در حال آزمایش مسیر ({0}",
            mode == FlowMode.Plain ? L.T("مستقیم") : L.T("با STUN")) +
        (of > 1 ? Fmt.PersianDigits(L.F("، {0} از {1}", try_, of)) : "") + L.T(")… قطع نکن");
}
