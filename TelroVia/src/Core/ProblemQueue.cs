/*
 * Keeps outage reports in memory until they are sent, and every member takes the same lock so
 * producers and the sender can share it. Add filters reports and caps the list, Due hands out the
 * oldest batch, and Remove deletes what was accepted.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>دسته‌ی گزارش‌های قطعی تا به سایت نرسیده‌اند، اینجا می‌مانند. یک بار تا ده تا گزارش می‌رود، و گزارش هم‌کلید در پنج دقیقه دوباره در صف نمی‌آید.</summary>
public sealed class ProblemQueue
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);
    public static readonly TimeSpan Dedupe = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(60);
    public const int Max = 20;
    public const int BatchMax = 10;

    private readonly object _lock = new();
    private readonly List<ProblemReport> _pending = new();
    /// <summary>
    /// Last accepted report time per server and kind; each successful Add prunes entries more than
    /// five minutes before now, including the one it just stored.
    /// </summary>
    private readonly Dictionary<(string server, string kind), DateTime> _last = new();

    public int Count { get { lock (_lock) return _pending.Count; } }

    /// <summary>true یعنی افزوده شد؛ گزارش کهنه‌تر از مهلت، یا هم‌کلید با گزارشی در پنج دقیقهٔ نزدیک، پذیرفته نمی‌شود.</summary>
    public bool Add(ProblemReport r, DateTime now)
    {
        lock (_lock)
        {
            if (now - r.At > MaxAge) return false;
            var key = (r.ServerId, r.Kind);
            // Duration makes the window two-sided: for one key, minutes 0 and 3 collide in either
            // arrival order, while minute 6 after minute 0 is accepted.
            if (_last.TryGetValue(key, out var prev) && (r.At - prev).Duration() < Dedupe) return false;
            _last[key] = r.At;
            foreach (var k in _last.Where(kv => now - kv.Value > Dedupe).Select(kv => kv.Key).ToList())
                _last.Remove(k);
            _pending.Add(r);
            // With twenty queued, a twenty-first report drops the earliest one added.
            if (_pending.Count > Max)
                _pending.RemoveRange(0, _pending.Count - Max);
            return true;
        }
    }

    /// <summary>کهنه‌ها را دور می‌ریزد و قدیمی‌ترین‌ها را می‌دهد، حداکثر ده تا.</summary>
    public List<ProblemReport> Due(DateTime now)
    {
        lock (_lock)
        {
            _pending.RemoveAll(r => now - r.At > MaxAge);
            return _pending.Take(BatchMax).ToList();
        }
    }

    public void Remove(IEnumerable<ProblemReport> done)
    {
        lock (_lock)
            foreach (var d in done) _pending.Remove(d);
    }

    public void Clear() { lock (_lock) _pending.Clear(); }

    /// <summary>نام فیلد باید با سمت telrovia یکی باشد: reports.</summary>
    public static JsonObject Body(IEnumerable<ProblemReport> reports) =>
        new() { ["reports"] = new JsonArray(reports.Select(r => (JsonNode?)r.ToJson()).ToArray()) };
}
