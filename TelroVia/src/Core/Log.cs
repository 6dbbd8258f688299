/*
 * The app's log: each line is stamped and appended to logs\app.log under the app's folder. Seq
 * counts the lines written in this run, so a report can tell whether the log moved.
 */
using System.IO;

namespace TelroVia.Core;

public sealed class Log : IDisposable
{
    readonly object _lock = new();
    StreamWriter? _w;
    long _seq;

    public long Seq => Interlocked.Read(ref _seq);

    public void Write(string line)
    {
        Interlocked.Increment(ref _seq);
        lock (_lock)
        {
            try
            {
                if (_w == null)
                {
                    var dir = Path.Combine(Paths.Local, "logs");
                    Directory.CreateDirectory(dir);
                    _w = new StreamWriter(Path.Combine(dir, "app.log"), append: true) { AutoFlush = true };
                }
                _w.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        lock (_lock) { _w?.Dispose(); _w = null; }
    }
}
