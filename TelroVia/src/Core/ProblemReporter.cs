/*
 * After Start, a background thread wakes on each accepted report or every sixty seconds and drains
 * the queue batch by batch, blocking on the send delegate. A batch leaves the queue when it is
 * sent or when the site refuses it; other failures keep it for the next round.
 */
using System.Threading;

namespace TelroVia.Core;

/// <summary>گزارش‌ها را در صف می‌گذارد و تا وقتی سایت بپذیرد امتحان می‌کند.</summary>
public sealed class ProblemReporter
{
    private readonly Func<string?> _token;
    private readonly Func<IReadOnlyList<ProblemReport>, string, Task> _send;
    private readonly Action<string> _log;
    private readonly ProblemQueue _queue = new();
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    private volatile bool _stop;

    public ProblemReporter(Func<string?> token, Func<IReadOnlyList<ProblemReport>, string, Task> send, Action<string> log)
        => (_token, _send, _log) = (token, send, log);

    public ProblemQueue Queue => _queue;

    public void Start()
    {
        if (_thread is not null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "problem-reports" };
        _thread.Start();
    }

    /// <summary>فرستنده را بیدار می‌کند تا بایستد.</summary>
    public void Stop() { _stop = true; _wake.Set(); }

    /// <summary>true یعنی افزوده و فرستنده بیدار شد.</summary>
    public bool Add(ProblemReport r)
    {
        if (!_queue.Add(r, DateTime.UtcNow)) return false;
        _wake.Set();
        return true;
    }

    private void Loop()
    {
        while (!_stop)
        {
            // Several Set calls collapse into one wake, which is enough because SendDue keeps
            // sending until the queue is empty.
            _wake.WaitOne(ProblemQueue.RetryEvery);
            if (_stop) return;
            try { SendDue(); }
            catch (Exception ex) { _log("ارسال گزارش قطعی: " + ex.Message); }
        }
    }

    public void SendDue()
    {
        while (!_stop)
        {
            var due = _queue.Due(DateTime.UtcNow);
            if (due.Count == 0) return;
            var token = _token();
            // Without a token nothing is sent, and the reports wait for a later wake.
            if (token is null) return;
            try
            {
                _send(due, token).GetAwaiter().GetResult();
                _queue.Remove(due);
            }
            catch (ApiException ex) when (ex.Status is 400 or 401 or 403 or 404 or 413)
            {
                _queue.Remove(due);
                if (ex.Status != 404) _log($"گزارش قطعی را سایت نپذیرفت ({ex.Status} {ex.Code}); دور ریخته شد");
                break;
            }
            catch (ApiException) { break; }
        }
    }
}
