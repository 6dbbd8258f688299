/*
 * Validates support reports and builds their JSON, and keeps finished multiplayer searches in a
 * file-backed queue that a background thread sends to the website. SearchQueue loads its file once
 * when it is constructed. After that, every read and change goes through one lock. Add, Remove and
 * Clear save the list each time, and Due saves only when trimming dropped something.
 * SearchReporter's thread runs SendDue at start, on each wake signal, or after RetryEvery. A batch
 * is removed only after it is sent or refused with 400/422, so a failed call leaves it queued.
 */
using System.IO;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>A support report to send to the website.</summary>
public sealed record NewReport(string Title, string Message, IReadOnlyList<byte[]>? Images = null)
{
    /// <summary>
    /// Lengths count UTF-16 characters after cleaning or trimming. The hint texts in Check write
    /// 120 and 4000 out themselves, so they do not follow these constants.
    /// </summary>
    public const int TitleMin = 3, TitleMax = 120, MessageMin = 3, MessageMax = 4000;

    /// <summary>Drops control characters and line-breaks, collapses runs of whitespace
    /// into one space, and trims the ends.</summary>
    public static string CleanTitle(string? s) =>
        System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[\x00-\x1f\x7f\s]+", " ").Trim();

    /// <summary>Checks the title and message lengths, so an empty or overlong report is
    /// never sent. Returns one Persian hint per field that needs fixing; empty means
    /// the report can be sent.</summary>
    public static Dictionary<string, string> Check(string? title, string message)
    {
        var bad = new Dictionary<string, string>();
        // Length is measured on the cleaned title, so "  a \n b " becomes "a b" (3 characters) and
        // passes TitleMin.
        var t = CleanTitle(title);
        // A null title cleans to "" and gets the hint. Because of the else-if, each field gets at
        // most one hint.
        if (t.Length < TitleMin) bad["title"] = L.T("یک عنوان کوتاه برای مشکلت بنویس.");
        else if (t.Length > TitleMax) bad["title"] = L.T("عنوان حداکثر ۱۲۰ حرف است.");

        // Unlike the title, the message keeps its inner line breaks; only its ends are trimmed.
        var m = (message ?? "").Trim();
        if (m.Length < MessageMin) bad["message"] = L.T("مشکلت را کمی توضیح بده.");
        else if (m.Length > MessageMax) bad["message"] = L.T("توضیحات حداکثر ۴۰۰۰ حرف است.");
        return bad;
    }

    /// <summary>The JSON body of the report. Images, when present, travel as base64 strings.</summary>
    public JsonObject ToJson()
    {
        var body = new JsonObject
        {
            ["title"] = CleanTitle(Title),
            ["message"] = Message.Trim(),
        };
        // With no images, the "images" key is left out rather than sent as an empty array.
        if (Images is { Count: > 0 })
            body["images"] = new JsonArray(Images.Select(b => JsonValue.Create(Convert.ToBase64String(b))!).ToArray());
        return body;
    }
}

/// <summary>One finished multiplayer search, ready to be reported.</summary>
public sealed record SearchRecord(DateTime Start, int Seconds, string Outcome,
    string ServerId, string Location, string Mode, string Network, int StunRounds, int Sweeps)
{
    /// <summary>
    /// SpecifyKind relabels without converting, so a Local-kind value keeps its clock digits and
    /// still gets the 'Z' suffix. For example, 14:05:09.5 prints as T14:05:09.500Z.
    /// </summary>
    public static string Iso(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Converts Unix seconds to a UTC time.</summary>
    public static DateTime FromUnix(double unix) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(unix * 1000)).UtcDateTime;

    /// <summary>
    /// FromJson reads this same shape back, so records survive a round trip through the queue file.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["start"] = Iso(Start),
        ["seconds"] = Seconds,
        ["outcome"] = Outcome,
        ["serverId"] = ServerId,
        ["location"] = Location,
        ["mode"] = Mode,
        ["network"] = Network,
        ["stunRounds"] = StunRounds,
        ["sweeps"] = Sweeps,
    };

    /// <summary>Parses one queue entry, or returns null when it is malformed.</summary>
    public static SearchRecord? FromJson(JsonNode? n)
    {
        // An entry with no start, no seconds, an outcome other than "found"/"cancelled", or an
        // unparseable start yields null. A start without an offset is read as UTC, and one with an
        // offset is converted to UTC.
        if (n is not JsonObject || JsonFile.Str(n, "start") is not { } start
            || JsonFile.Num(n, "seconds") is not { } seconds
            || JsonFile.Str(n, "outcome") is not ("found" or "cancelled")
            || !DateTime.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var ts))
            return null;
        // A missing stunRounds or sweeps becomes 0.
        return new SearchRecord(DateTime.SpecifyKind(ts, DateTimeKind.Utc), (int)seconds,
            JsonFile.Str(n, "outcome")!, JsonFile.Str(n, "serverId"), JsonFile.Str(n, "location"),
            JsonFile.Str(n, "mode"), JsonFile.Str(n, "network"),
            (int)(JsonFile.Num(n, "stunRounds") ?? 0), (int)(JsonFile.Num(n, "sweeps") ?? 0));
    }
}

/// <summary>Searches not sent yet, kept in a file so a website outage doesn't lose them.
/// Records older than <see cref="MaxAge"/> are dropped.</summary>
public sealed class SearchQueue
{
    /// <summary>
    /// Max caps how many records are kept, and BatchMax caps how many go in one request.
    /// </summary>
    public const int Max = 200, BatchMax = 50;
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private readonly string _file;
    private readonly object _lock = new();
    /// <summary>
    /// Sorted by Start on load and by arrival afterwards. Trim and Due treat the front as oldest.
    /// </summary>
    private readonly List<SearchRecord> _pending = [];

    public SearchQueue(string file)
    {
        _file = file;
        // A missing file or a missing array leaves the queue empty. TakeLast keeps the newest 200.
        // Over-age records are only removed by the first Trim.
        if (JsonFile.Read(file)?["searches"] is JsonArray a)
            _pending.AddRange(a.Select(SearchRecord.FromJson).OfType<SearchRecord>().OrderBy(r => r.Start).TakeLast(Max));
    }

    public int Count { get { lock (_lock) return _pending.Count; } }

    public void Add(SearchRecord r, DateTime nowUtc)
    {
        lock (_lock)
        {
            // A record that is already older than MaxAge is dropped without touching the file.
            if (nowUtc - r.Start > MaxAge) return;
            _pending.Add(r);
            Trim(nowUtc);
            Save();
        }
    }

    /// <summary>Up to <see cref="BatchMax"/> oldest usable records, ready to send.</summary>
    public List<SearchRecord> Due(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (Trim(nowUtc)) Save();
            // Returns a copy, so the caller can send it outside the lock while Add keeps
            // appending.
            return _pending.Take(BatchMax).ToList();
        }
    }

    public void Remove(IEnumerable<SearchRecord> done)
    {
        lock (_lock)
        {
            // Records compare by value, so each entry of done removes one equal record from the
            // list.
            foreach (var d in done) _pending.Remove(d);
            Save();
        }
    }

    /// <summary>Throws the queue away.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _pending.Clear();
            Save();
        }
    }

    /// <summary>
    /// Save and the reporter's request both use this, so the file and the request body share one
    /// array shape.
    /// </summary>
    public static JsonObject Body(IEnumerable<SearchRecord> searches) => new()
    {
        ["searches"] = new JsonArray(searches.Select(r => r.ToJson() as JsonNode).ToArray()),
    };

    private bool Trim(DateTime nowUtc)
    {
        var before = _pending.Count;
        // The test is strictly greater, so a record exactly 7 days old stays and one 7 days and 1
        // second old goes.
        _pending.RemoveAll(r => nowUtc - r.Start > MaxAge);
        // With 205 records, the first 5 are dropped.
        if (_pending.Count > Max) _pending.RemoveRange(0, _pending.Count - Max);
        return _pending.Count != before;
    }

    private void Save()
    {
        // Write failures are swallowed, and the in-memory list stays as it was.
        try
        {
            // No empty file is created when nothing was ever saved. Once the file exists, an empty
            // list is still written.
            if (_pending.Count == 0 && !File.Exists(_file)) return;
            // DeepClone is needed because the array already has a parent inside Body's object, and
            // a JsonNode can belong to only one parent.
            JsonFile.Write(_file, new JsonObject { ["version"] = 1, ["searches"] = Body(_pending)["searches"]!.DeepClone() });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Sends queued multiplayer searches to the website a batch at a time, on its own thread,
/// and retries every <see cref="RetryEvery"/> while the website can't be reached.
/// </summary>
public sealed class SearchReporter
{
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(5);

    private readonly SearchQueue _queue;
    /// <summary>
    /// A null token makes SendDue send nothing.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly Func<JsonObject, string, Task<JsonNode?>> _send;
    private readonly Func<bool> _busy;
    private readonly Action<string> _log;
    /// <summary>
    /// Several Set calls made before the thread waits collapse into a single wake.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    /// <summary>
    /// Volatile so the worker thread sees a Stop made from another thread.
    /// </summary>
    private volatile bool _stop;

    public SearchReporter(SearchQueue queue, Func<string?> token,
        Func<JsonObject, string, Task<JsonNode?>> send, Func<bool> busy, Action<string> log)
    {
        _queue = queue;
        _token = token;
        _send = send;
        _busy = busy;
        _log = log;
    }

    public SearchQueue Queue => _queue;

    public void Start()
    {
        // Calling Start again starts no second thread, and after Stop the reporter cannot be
        // restarted.
        if (_thread != null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "search-reports" };
        _thread.Start();
    }

    public void Stop()
    {
        // Set ends the wait at once. A send already running is not cut short, but the batch loop
        // checks _stop before taking the next batch.
        _stop = true;
        _wake.Set();
    }

    public void Wake()
    {
        _wake.Set();
    }

    /// <summary>Records a finished search and nudges the thread, so a search that just
    /// ended is on its way rather than waiting for the next scheduled pass.</summary>
    public void Add(SearchRecord r)
    {
        _queue.Add(r, DateTime.UtcNow);
        _wake.Set();
    }

    private void Loop()
    {
        while (!_stop)
        {
            // The first pass runs as soon as the thread starts.
            try { SendDue(); }
            catch (Exception e) { _log("ارسال زمان جست\u200Cوجوی حریف: " + e.Message); }
            _wake.WaitOne(RetryEvery);
        }
    }

    /// <summary>Sends everything that is due, batch after batch, until the queue is empty.
    /// Skipped while busy or while there is no token.</summary>
    public void SendDue()
    {
        // While busy, nothing is sent until the next wake or retry.
        if (_stop || _busy()) return;
        var token = _token();
        if (token == null) return;   // nothing about this player leaves the computer
        for (; !_stop; )
        {
            var batch = _queue.Due(DateTime.UtcNow);
            if (batch.Count == 0) return;
            try
            {
                // Blocking is acceptable here because this is the reporter's own thread.
                _send(SearchQueue.Body(batch), token).GetAwaiter().GetResult();
                _queue.Remove(batch);
                _log($"زمان {batch.Count} جست\u200Cوجوی حریف برای سایت فرستاده شد");
            }
            catch (ApiException e) when (e.Status is 400 or 422)
            {
                // The site will never take this record; keeping it would retry forever.
                _queue.Remove(batch);
                _log($"زمان جست\u200Cوجوی حریف را سایت نپذیرفت ({e.Status} {e.Code}); کنار گذاشته شد");
            }
            catch (ApiException) { return; } // offline: try again next time
        }
    }
}
