/*
 * Works out which support tickets have a fresh answer that this computer has not seen, and builds
 * the toast text for them. Key joins a ticket's id with its last-message time, so a new reply on
 * an already seen ticket gives a new key and the ticket counts as unread again. The caller
 * supplies the seen test and the set of earlier keys, and the class keeps no state of its own.
 */
using System.Globalization;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>جواب‌های تازه به گزارش‌های کاربر.</summary>
public static class Inbox
{
    public const int AnswerDays = 30;
    public const int SeenMax = 100;

    /// <summary>
    /// Any change to LastMessageAt changes the key, so earlier seen marks for that ticket stop
    /// matching.
    /// </summary>
    public static string Key(TicketInfo t) => t.Id + "@" + t.LastMessageAt;

    /// <summary>«جواب داده» و تازه، و نخوانده روی این کامپیوتر.</summary>
    public static bool IsUnread(TicketInfo? t, Func<string, bool> seen, DateTimeOffset now)
        => t is not null
           && t.Status == "answered"
           && !seen(Key(t))
           && DateTimeOffset.TryParse(t.LastMessageAt, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal, out var at)
           && now - at < TimeSpan.FromDays(AnswerDays);

    public static List<TicketInfo> Unread(IEnumerable<TicketInfo>? list,
        Func<string, bool> seen, DateTimeOffset now)
        => (list ?? []).Where(t => IsUnread(t, seen, now)).ToList();

    /// <summary>گزارش‌هایی که کلیدشان در <paramref name="before"/> نبود.</summary>
    public static List<TicketInfo> Fresh(IEnumerable<TicketInfo> now, IReadOnlySet<string> before)
        => now.Where(t => !before.Contains(Key(t))).ToList();

    /// <summary>متنِ اعلان: پیامِ جواب، و اگر گزارش عنوان دارد عنوانش
    /// که تا چهل نویسه کوتاه می‌شود.</summary>
    public static string Toast(TicketInfo t)
    {
        const int sample = 40;

        var subject = (t.Subject ?? "").Trim();
        // برش نباید وسطِ یک نویسهٔ ترکیبی بیفتد.
        var s = new StringInfo(subject);
        // Counts text elements, not UTF-16 chars: a 41-element subject keeps 40 elements plus an
        // ellipsis, and a 40-element subject stays whole.
        if (s.LengthInTextElements > sample)
            subject = s.SubstringByTextElements(0, sample) + "…";
        return subject.Length == 0 ? NewAnswer : NewAnswer + L.T(": «") + subject + L.T("»");
    }

    public static string NewAnswer => L.T("به گزارشت جواب داده شد");

    public static string NewTag => L.T("جواب تازه");

    /// <summary>فاصلهٔ سرکشی.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(2);
}
