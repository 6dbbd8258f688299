/*
 * Builds the command lines for the linefec process, reads switch files that change its behaviour,
 * and pulls the chosen ways, second-way answers and stats out of its log text. A way is a
 * one-letter kind, '=', and then host:port; WayName shows d as direct, i as the Iran server, and
 * any other kind as another server. Switches are checked or read again on every call, so a change
 * applies at the next call. Tell and Hand write to the process's standard input, and the Missing
 * table spaces out retries to targets that did not answer.
 */
using System.Diagnostics;
using System.IO;
using System.Net;

namespace TelroVia.Core;

/// <summary>آرگومان‌ها و فرمان‌های linefec و خواندنِ گزارشش.</summary>
public static class LineFec
{
    public const int Port = 27017;

    // linefec با این سطر از آماده بودنش خبر می‌دهد.
    public const string Ready = "linefec ready";

    /// <summary>نامِ راه‌هایی که الان نشان داده می‌شوند.</summary>
    public static volatile string? WayWords;
    public static volatile bool HelperWaiting;

    /// <summary>وقتی راهِ کمکی هنوز منتظر است، فقط راهِ اصلی همراه با
    /// یادداشتِ راهِ کمکی نشان داده می‌شود.</summary>
    public static string WayWordsNow()
    {
        // Reads the field once into a local. While a helper waits, the text is cut at the first "
        // + " and the helper note is appended, so "A + B" becomes "A" plus the note. With no
        // separator, or one at index 0, the full text is returned.
        var w = WayWords;
        if (w is null || !HelperWaiting)
            return w!;
        var i = w.IndexOf(" + ", StringComparison.Ordinal);
        return i <= 0 ? w : w[..i] + " · کمکی از شروع مسابقه";
    }

    /// <summary>شمارِ راه‌هایی که با هم به کار می‌روند.</summary>
    public static int WaysAtOnce => File.Exists(Switch("two-ways")) ? 2 : 3;

    /// <summary>آرگومان‌های اجرای linefec با چند راه.</summary>
    public static string[] WaysArgs(string local, IReadOnlyList<string> ways, int atOnce = 0)
        => [ "linefec", "-l", local, "-ways", WaysArg(ways),
             "-n", WaysAtOnceFor(atOnce).ToString(),
             .. (IranMain ? new[] { "-prefer", "i" } : Array.Empty<string>()) ];

    /// <summary>آرگومان‌های اجرای linefec با یک هدف و در صورت وجود یک هدفِ دیگر.</summary>
    public static string[] Args(string local, string target, string? also = null)
        => also is null
            ? ["linefec", "-l", local, "-r", target]
            : ["linefec", "-l", local, "-r", target, "-also", also];

    /// <summary>راه‌ها با کاما؛ با کلید «no-iran-help» راه‌های سرور ایران کنار می‌روند.</summary>
    public static string WaysArg(IReadOnlyList<string> ways)
        => string.Join(',', File.Exists(Switch("no-iran-help")) ? ways.Where(w => !w.StartsWith("i=")) : ways);

    /// <summary>شمارِ خواسته‌شده اگر بین دو و پنج باشد و کلید «two-ways» نباشد.</summary>
    public static int WaysAtOnceFor(int asked)
        => !File.Exists(Switch("two-ways")) && asked >= 2 && asked <= 5 ? asked : WaysAtOnce;

    /// <summary>میزبانِ هر راه، بی‌تکرار.</summary>
    public static IReadOnlyList<string> WayHosts(IReadOnlyList<string> ways)
        => ways.Select(w => w[2..w.LastIndexOf(':')]).Distinct().ToList();

    /// <summary>راه‌های آزمایشیِ کلید «extra-ways» را به راه‌ها می‌افزاید.</summary>
    public static IReadOnlyList<string> WithTestWays(IReadOnlyList<string> ways)
        => WithTestWays(ways, ReadSwitch("extra-ways"));

    /// <summary>هر سطر «میزبان راه» است؛ راه فقط برای میزبانی پذیرفته می‌شود
    /// که راهِ مستقیم دارد و باید نشانیِ درستی با درگاه داشته باشد.</summary>
    public static IReadOnlyList<string> WithTestWays(IReadOnlyList<string> ways, string? text)
    {
        // Blank switch text or an empty base list leaves the ways unchanged.
        if (string.IsNullOrWhiteSpace(text) || ways.Count == 0)
            return ways;

        var hosts = ways.Where(w => w.StartsWith("d=", StringComparison.Ordinal))
                        .Select(w => w[2..w.LastIndexOf(':')])
                        .ToHashSet();
        var added = new List<string>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line is accepted only when it has exactly two words, the first word is a direct
            // host, and the way starts with d, i, v or s followed by '='. The rest must parse as
            // an endpoint with a nonzero port, and the way must not already be listed. The length
            // check keeps the index reads in range.
            if (parts.Length == 2 && hosts.Contains(parts[0])
                && parts[1].Length >= 5 && parts[1][1] == '=' && "divs".Contains(parts[1][0])
                && IPEndPoint.TryParse(parts[1][2..], out var ep) && ep.Port != 0
                && !ways.Contains(parts[1]) && !added.Contains(parts[1]))
                added.Add(parts[1]);
        }
        // Accepted ways follow the originals in their file order.
        return added.Count == 0 ? ways : [.. ways, .. added];
    }

    /// <summary>نامِ خوانا برای یک راه.</summary>
    private static string WayName(string way) => way.StartsWith("d=") ? "مستقیم" : way.StartsWith("i=") ? "سرور ایران" : "سرور دیگر";

    /// <summary>راهِ اصلی و کمکی از آخرین سطرِ «linefec chosen».</summary>
    public static (string main, string? helper)? Chosen(string log)
    {
        // Only the last "linefec chosen " entry counts; it runs to the next newline or to the end
        // of the log.
        var i = log.LastIndexOf("linefec chosen ", StringComparison.Ordinal);
        if (i < 0)
            return null;

        int n = log.IndexOf('\n', i);
        var chosen = (n < 0 ? log[i..] : log[i..n]).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The main= and helper= words are found by prefix and the prefix is stripped. With no main
        // word the result is null even if a helper is present.
        var main = chosen.FirstOrDefault(w => w.StartsWith("main="))?[5..];
        var helper = chosen.FirstOrDefault(w => w.StartsWith("helper="))?[7..];

        return main is null ? null : (WayName(main), helper is null ? null : WayName(helper));
    }

    /// <summary>آخرین جوابِ linefec دربارهٔ راهِ دوم، اگر پس از آن راهی انتخاب یا پیشنهاد نشده باشد.</summary>
    public static string? SecondAnswer(string log)
    {
        // Scans lines from the end, and the first "linefec second " line decides. A way or chosen
        // line gives null; any other line is returned, so a later way or choice hides earlier
        // answers.
        foreach (var raw in Enumerable.Reverse(log.Split('\n')))
        {
            var line = raw.Trim();
            if (!line.StartsWith("linefec second ", StringComparison.Ordinal))
                continue;
            return line.StartsWith("linefec second way ", StringComparison.Ordinal)
                   || line.StartsWith("linefec second chosen ", StringComparison.Ordinal)
                ? null : line;
        }
        return null;
    }

    public static string? SecondWay(string log)
    {
        var line = LastLine(log, "linefec second chosen ");
        if (line is null || line.Split(' ') is not [_, _, _, var way] || way.Length <= 2)
            return null;
        return $"{WayName(way)} \u200E{way[2..]}\u200E";
    }

    /// <summary>راه‌های اضافهٔ آخرین انتخاب.</summary>
    public static IReadOnlyList<string> Extras(string log)
    {
        var line = LastLine(log, "linefec chosen ");
        // Each extra= word of the last chosen line becomes a readable name, in log order.
        return line is null ? [] : [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.StartsWith("extra=", StringComparison.Ordinal)).Select(w => WayName(w[6..]))];
    }

    public static bool IranMain => File.Exists(Switch("iran-main"));

    /// <summary>
    /// Every switch is a file in the local data folder, and for most switches the file's presence
    /// alone turns the behaviour on.
    /// </summary>
    private static string Switch(string name) => Path.Combine(Paths.Local, name);

    private static string? ReadSwitch(string name)
    {
        try
        {
            return File.Exists(Switch(name)) ? File.ReadAllText(Switch(name)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read failure is treated as if the switch were absent.
            return null;
        }
    }

    /// <summary>linefec خاموش است.</summary>
    public static bool Off => File.Exists(Switch("no-linefec"));

    public static bool PhoneIranOff => File.Exists(Switch("no-phone-iran"));

    /// <summary>یک سطر فرمان به پروسه می‌نویسد؛ اگر پروسه تمام شده یا
    /// نوشتن نشد false.</summary>
    public static bool Tell(Process p, string line)
    {
        // چند رشته روی یک پروسه می‌نویسند.
        lock (p)
        {
            try
            {
                if (p.HasExited)
                    return false;
                p.StandardInput.Write(line + "\n");
                // Flush sends the line at once instead of leaving it in the writer's buffer; an
                // exited process or a broken pipe gives false.
                p.StandardInput.Flush();

                return true;
            }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>چند بار <paramref name="what"/> در گزارش آمده.</summary>
    public static int Count(string log, string what)
    {
        var n = 0;
        // The search resumes after the end of each match, so matches never overlap: "aaaa"
        // contains "aa" twice.
        for (var i = log.IndexOf(what, StringComparison.Ordinal); i >= 0; i = log.IndexOf(what, i + what.Length, StringComparison.Ordinal))
            n++;
        return n;
    }

    /// <summary>آخرین سطری که <paramref name="what"/> را دارد، یا null.</summary>
    public static string? LastLine(string log, string what)
    {
        // Starts at the last occurrence rather than at the line start, so the result begins with
        // what and is trimmed before the next newline.
        var i = log.LastIndexOf(what, StringComparison.Ordinal);
        if (i < 0)
            return null;
        var n = log.IndexOf('\n', i);
        return (n < 0 ? log[i..] : log[i..n]).Trim();
    }

    public static bool HelperAlways => File.Exists(Switch("helper-always"));

    /// <summary>نشانی و درگاهی که در کلید «linefec-via» نوشته شده.</summary>
    public static (string Ip, int Port)? Via() => ParseVia(ReadVia());

    private static string? ReadVia()
    {
        try
        {
            return File.Exists(Switch("linefec-via")) ? File.ReadAllText(Switch("linefec-via")) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // فقط نشانیِ IPv4 با درگاهِ غیرصفر پذیرفته می‌شود.
    public static (string Ip, int Port)? ParseVia(string? text)
    {
        var s = text?.Trim();
        return string.IsNullOrEmpty(s) || !IPEndPoint.TryParse(s, out var ep) || ep.Port == 0 || ep.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            ? null : (ep.Address.ToString(), ep.Port);
    }

    /// <summary>ورودی را به پروسه می‌دهد؛ null ورودی را می‌بندد.</summary>
    public static void Hand(Process p, string? input)
    {
        try
        {
            // Closing standard input tells the process its input has ended. This takes no lock,
            // does no exit check, and swallows only IOException.
            if (input is null)
                p.StandardInput.Close();
            else
            {
                p.StandardInput.Write(input + "\n");
                p.StandardInput.Flush();
            }
        }
        catch (IOException) { }
    }

    /// <summary>هدف‌هایی که جواب ندادند و زمانی که دوباره پرسیده می‌شوند.</summary>
    private static readonly Dictionary<string, DateTime> Missing = [];

    /// <summary>
    /// A target with no entry, or whose retry time has passed, may be asked. Expired entries stay
    /// until they are overwritten or removed by AskNow.
    /// </summary>
    public static bool WorthAsking(string target, DateTime now)
    {
        lock (Missing)
            return !Missing.TryGetValue(target, out var later) || now >= later;
    }

    private static readonly TimeSpan AskAgain = TimeSpan.FromMinutes(3);

    /// <summary>
    /// A miss at 12:00 blocks asking until 12:03.
    /// </summary>
    public static void NoAnswer(string target, DateTime now)
    {
        lock (Missing)
            Missing[target] = now + AskAgain;
    }

    public static void AskNow(string target)
    {
        lock (Missing)
            Missing.Remove(target);
    }

    /// <summary>آخرین سطرِ آمارِ linefec.</summary>
    public static string? LastStats(string log)
    {
        // Same slicing as LastLine: from the last stats marker to the next newline, trimmed.
        var i = log.LastIndexOf("linefec stats ", StringComparison.Ordinal);
        if (i < 0)
            return null;
        var n = log.IndexOf('\n', i);
        return (n < 0 ? log[i..] : log[i..n]).Trim();
    }
}
