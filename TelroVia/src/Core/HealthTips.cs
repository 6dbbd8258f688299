using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>Windows settings that hurt game ping (battery saver, a power-saving plan, Bluetooth beside
/// 2.4 GHz Wi-Fi), the snooze for their card, and the estimate of other apps' load on the card.</summary>
public static class HealthTips
{
    /// <summary>One tip: an id, its title and reason, the button text and the settings page it opens.</summary>
    public sealed record Tip(string Id, string Title, string Why, string Action, string Page);

    /// <summary>How long "later" hides the tips, in seconds.</summary>
    private const double Snooze = 24 * 3600;

    /// <summary>The tips that apply to the given Windows state, in a fixed order.</summary>
    public static List<Tip> Due(bool batterySaver, bool powerSaverPlan, bool bluetooth)
    {
        var tips = new List<Tip>();
        if (batterySaver)
            tips.Add(new Tip("saver", L.T("حالت صرفه‌جویی باتری روشن است"),
                L.T("ویندوز در این حالت کارت شبکه و پردازنده را کند می‌کند و پینگ بازی بالا می‌رود."),
                L.T("خاموش کردن"), "ms-settings:batterysaver"));
        if (powerSaverPlan)
            tips.Add(new Tip("plan", L.T("طرح مصرف برق روی صرفه‌جویی است"),
                L.T("با طرح صرفه‌جویی، کارت شبکه بین بسته‌ها به خواب می‌رود و پینگ نوسان می‌کند."),
                L.T("تغییر طرح"), "ms-settings:powersleep"));
        if (bluetooth)
            tips.Add(new Tip("bt", L.T("بلوتوث کنار وای‌فای ۲٫۴ گیگاهرتز روشن است"),
                L.T("بلوتوث و وای‌فای ۲٫۴ هم‌فرکانس‌اند و با هم تداخل دارند؛ پینگ بازی ناپایدار می‌شود."),
                L.T("خاموش کردن بلوتوث"), "ms-settings:bluetooth"));
        return tips;
    }

    /// <summary>True when there is something to show and the snooze (unix seconds) has passed.</summary>
    public static bool Showing(IReadOnlyCollection<Tip> due, double snoozeUntil, double now) =>
        due.Count > 0 && now >= snoozeUntil;

    /// <summary>The time (unix seconds) the tips come back after "later".</summary>
    public static double SnoozeUntil(double now) => now + Snooze;

    public static string CardTitle(int count) =>
        count == 1 ? L.T("یک تنظیم ویندوز پینگ را بالا می‌برد") : string.Format(L.T("{0} تنظیم ویندوز پینگ را بالا می‌برند"), count);

    public static string LoadText(int mbps) =>
        string.Format(L.T("برنامه‌های دیگر الان حدود {0} مگابیت بر ثانیه از اینترنت را می‌گیرند؛ پینگ بازی ممکن است بالا برود."), mbps);

    /// <summary>Estimates the traffic of other apps on the card: the card's byte counter less this
    /// client's own tunnel bytes, smoothed; heavy after a few seconds above the limit.</summary>
    public sealed class Load
    {
        /// <summary>Mbps of other traffic that counts as heavy, and the lower level that ends it.</summary>
        private const double HeavyAt = 3, QuietAt = 1.5;
        /// <summary>Seconds the smoothed rate must stay high before it counts as heavy.</summary>
        private const double HoldSeconds = 4;

        private double _at;
        private long _card, _ours;
        private bool _have;
        private double _mbps;
        private double _highSince = -1;

        public bool Heavy { get; private set; }
        public int ShownMbps => (int)Math.Round(_mbps);

        public void Reset()
        {
            _have = false;
            _mbps = 0;
            _highSince = -1;
            Heavy = false;
        }

        /// <summary>Takes the time (unix seconds), the card's cumulative bytes (null when unknown)
        /// and our own cumulative tunnel bytes.</summary>
        public void Feed(double now, long? card, long ours)
        {
            if (card is not { } c) { Reset(); return; }
            // The first sample, a counter that went back (new card, restarted tunnel) or a long gap starts over.
            if (!_have || c < _card || ours < _ours || now - _at > 30)
            {
                _have = true; _at = now; _card = c; _ours = ours;
                return;
            }
            var dt = now - _at;
            if (dt <= 0) return;
            var other = Math.Max(0, (c - _card) - (ours - _ours));
            _at = now; _card = c; _ours = ours;
            var mbps = other * 8 / 1e6 / dt;
            _mbps = _mbps == 0 ? mbps : _mbps * 0.6 + mbps * 0.4;
            if (_mbps >= HeavyAt)
            {
                if (_highSince < 0) _highSince = now;
                if (now - _highSince >= HoldSeconds) Heavy = true;
            }
            else
            {
                _highSince = -1;
                if (_mbps < QuietAt) Heavy = false;
            }
        }
    }
}
