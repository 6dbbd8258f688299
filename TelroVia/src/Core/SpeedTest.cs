/*
 * Measures download and upload speed in Mbit/s by running four parallel request loops against the
 * remote test endpoints for a fixed time. Client builds the HttpClient that both tests use.
 * Download and Upload each hand Measure a worker that reports bytes through a callback. Measure
 * adds those up with Interlocked, polls every 250 ms for progress and returns the final rate.
 * Upload bodies come from CountingContent, which streams one shared random block again and again.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace TelroVia.Core;

/// <summary>
/// Cloudflare-style speed test (speed.cloudflare.com endpoints).
/// </summary>
public static class SpeedTest
{
    /// <summary>The endpoints' site; a build's "SpeedBase" points it elsewhere.</summary>
    private static readonly string Site = ClientApi.Stamped("SpeedBase")?.TrimEnd('/') ?? "https://speed.cloudflare.com";
    private static readonly string DownUrl = Site + "/__down?bytes=25000000";
    private static readonly string UpUrl = Site + "/__up";
    /// <summary>
    /// Number of concurrent streams in Measure, and also the per-server connection cap in Client,
    /// so each stream gets its own connection.
    /// </summary>
    private const int Streams = 4;

    public static HttpClient Client(int? proxyPort) {
        // Note: no AutomaticDecompression — these streams aren't compressed.
        var handler = new SocketsHttpHandler {
            UseProxy = proxyPort is not null,
            Proxy = proxyPort is { } p ? new WebProxy($"http://127.0.0.1:{p}") : null,
            MaxConnectionsPerServer = Streams,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        };
        var http = new HttpClient(handler) {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"eBooster/{Paths.Version}");
        return http;
    }

    /// <summary>
    /// First {Warmup} is discarded: TCP slow-start would drag the average of a
    /// short test down and measure the ramp-up, not the link.
    /// {progress} gets the running Mbit/s while measuring; the return value is
    /// the final Mbit/s, or null.
    /// </summary>
    private static readonly TimeSpan Warmup = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Blocks the caller until every stream task ends, and duration is the cancellation deadline.
    /// warmBytes stays -1 until the first 250 ms poll at or after Warmup records the byte count
    /// reached then.
    /// </summary>
    private static double? Measure(
        Func<Action<int>, CancellationToken, Task> worker,
        TimeSpan duration, Action<double>? progress) {
        long bytes = 0, warmBytes = -1;
        var sw = Stopwatch.StartNew();
        var cts = new CancellationTokenSource(duration);
        try {
            var tasks = Enumerable.Range(0, Streams)
                .Select(_ => Task.Run(async () => {
                    while (!cts.IsCancellationRequested) {
                        // One worker call is one request, and the loop repeats it until the
                        // deadline. Network and IO errors wait 200 ms and retry. Any other
                        // exception before the deadline faults the task and surfaces from
                        // Task.WaitAll as an AggregateException.
                        try { await worker(n => Interlocked.Add(ref bytes, n), cts.Token); }
                        catch (Exception) when (cts.IsCancellationRequested) { break; }
                        catch (HttpRequestException) { await Task.Delay(200); }
                        catch (IOException) { await Task.Delay(200); }
                    }
                }))
                .ToArray();
            while (!Task.WaitAll(tasks, millisecondsTimeout: 250)) {
                if (warmBytes < 0 && sw.Elapsed >= Warmup)
                    warmBytes = Interlocked.Read(ref bytes);
                var live = LiveMbps();
                if (live is { } v) progress?.Invoke(v);
            }
            // Null when no byte arrived at all, for example when every request failed for the
            // whole duration.
            return Interlocked.Read(ref bytes) <= 0 ? null : LiveMbps();
        } finally {
            cts.Dispose();
        }

        double? LiveMbps() {
            var elapsed = sw.Elapsed;
            var cur = Interlocked.Read(ref bytes);
            // Before the warm-up sample exists, the rate covers everything so far: 1,000,000 bytes
            // after 0.5 s gives 16 Mbit/s. After it, 40,000,000 bytes at 3 s with 5,000,000 at
            // warm-up gives 35,000,000 × 8 / 2 s = 140 Mbit/s.
            if (warmBytes < 0 || elapsed <= Warmup) {
                if (elapsed.TotalSeconds <= 0 || cur <= 0) return null;
                return (double)cur * 8 / elapsed.TotalSeconds / 1_000_000;
            }
            return (double)(cur - warmBytes) * 8 / (elapsed - Warmup).TotalSeconds / 1_000_000;
        }
    }

    /// <summary>Returns Mbit/s, or null if nothing was measured.</summary>
    public static double? Download(HttpClient http, TimeSpan duration, Action<double>? progress = null) {
        return Measure(async (count, ct) => {
            // ResponseHeadersRead returns once the headers arrive, so the 25,000,000-byte body is
            // counted chunk by chunk as it streams in rather than after buffering.
            using var resp = await http.GetAsync(DownUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var s = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0) count(n);
        }, duration, progress);
    }

    /// <summary>Returns Mbit/s, or null if nothing was measured.</summary>
    public static double? Upload(HttpClient http, TimeSpan duration, Action<double>? progress = null) {
        return Measure(async (count, ct) => {
            // Each POST carries 64 blocks of 64 KiB, which is 4,194,304 bytes, counted as they are
            // written rather than when the response returns.
            using var content = new CountingContent(UpBlock.Length * 64, count);
            using var resp = await http.PostAsync(UpUrl, content, ct);
            resp.EnsureSuccessStatusCode();
        }, duration, progress);
    }

    // One 64 KB block, reused for every chunk and every upload. Random data,
    // so compression can't flatter the number.
    private static readonly byte[] UpBlock = RandomNumberGenerator.GetBytes(64 * 1024);

    /// <summary>
    /// Lazy request body that counts bytes as they leave.
    /// </summary>
    private sealed class CountingContent(int length, Action<int> count) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context) {
            await SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        // This overload carries the cancellation token.
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct) {
            // Writes the shared block repeatedly, with the last write trimmed to what is left.
            // count runs after each write completes.
            var left = length;
            while (left > 0) {
                var n = Math.Min(left, UpBlock.Length);
                await stream.WriteAsync(UpBlock.AsMemory(0, n), ct);
                count(n);
                left -= n;
            }
        }

        /// <summary>
        /// Knowing the length up front lets the request send a Content-Length header instead of
        /// chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long len) {
            len = length;
            return true;
        }
    }
}
