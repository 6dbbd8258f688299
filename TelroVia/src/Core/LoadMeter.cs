/*
 * Turns a cumulative downlink byte counter into a kbps rate and raises one heavy report per spell.
 * Each Feed compares the counter against the previous sample in _last. _over counts consecutive
 * samples above HeavyKbps, and _spell blocks repeat reports until a sample at or below the
 * threshold resets the count.
 */
namespace TelroVia.Core;

/// <summary>Current throughput measured off AUTHENTICATED traffic (ISP-B, §agg S25) — a state signal, never a cost.</summary>
public sealed class LoadMeter
{
    public const double HeavyKbps = 4000;
    private (long Bytes, double T)? _last;
    private int _over; // consecutive heavy samples..
    private bool _spell; // ..and once "heavy" has been reported, the same spell is not re-reported

    /// <summary>Feed the live peer's cumulative downlink byte counter (null = no live peer, the meter resets). Returns the
    /// rate and whether "heavy" should be REPORTED now: edge-only — >HeavyKbps for two consecutive samples,
    /// then once per spell until traffic drops below the threshold again.</summary>
    public (double? Kbps, bool Heavy) Feed(long? bytes, double t)
    {
        if (bytes is not { } b) { Reset(); return (null, false); }
        double? k = null;
        // A gap under 0.2 s or a shrinking counter gives no rate, but the sample still becomes the
        // new baseline; e.g. 500,000 bytes in 0.5 s gives 500000*8/0.5/1000 = 8000 kbps.
        if (_last is { } p && t - p.T >= 0.2 && b >= p.Bytes)
            k = (b - p.Bytes) * 8 / (t - p.T) / 1000.0;
        _last = (b, t);
        if (k is not { } rate) return (null, false);
        _over = rate > HeavyKbps ? _over + 1 : 0;
        if (_over == 0) _spell = false;
        if (_over < 2 || _spell) return (k, false);
        _spell = true;
        return (k, true);
    }

    public void Reset() { _last = null; _over = 0; _spell = false; }
}
