/*
 * Accumulates a running byte counter into a total that survives counter resets. Session is the
 * part of that total added since the last NewSession mark.
 */
namespace TelroVia.Core;

/// <summary>How much the second line actually carried: the counter readings are summed as they arrive.
/// A counter restart (the tunnel restarted, its count with it) resumes from zero; Session marks the match's share.</summary>
public sealed class MultiUsage // one lock, the sampler and the marker: no torn read of the total-and-session pair
{
    private readonly object _lock = new(); long _last, _total, _mark;
    /// <summary>
    /// A reading below the last one counts as a reset: 800 then 200 adds 200, not -600, while 800
    /// then 900 adds 100. A negative reading counts as 0.
    /// </summary>
    public void Feed(long counter) { lock (_lock) { counter = Math.Max(0, counter); _total += counter >= _last ? counter - _last : counter; _last = counter; } }
    public void Restarted() { lock (_lock) _last = 0; }
    public void NewSession() { lock (_lock) _mark = _total; }
    public long Total { get { lock (_lock) return _total; } }
    public long Session { get { lock (_lock) return _total - _mark; } }
}
