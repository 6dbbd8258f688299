/*
 * Holds a network adapter's DNS backup record, which round-trips through JSON, and a per-option
 * measurement record, and runs a temporary sing-box process to measure the tunnel. The process is
 * configured with a mixed inbound on a free loopback port and a single tunnel outbound. Measure
 * waits until that port accepts connections, then measures latency, download and optional upload
 * through it. Best picks a winner among the results and Order ranks options by latency. The
 * finally block kills the process and deletes its config and log files.
 */
using System.IO;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>پشتیبان DNS یک کارت شبکه (ایستا یا خودکار، سرورها و سرورهای اعمال‌شده) که برای برگشت به حالت قبل / ترمیم ذخیره می‌شود.</summary>
public sealed record LabDnsBackup(int IfIndex, string Alias, bool Static, IReadOnlyList<string> Servers, IReadOnlyList<string> Applied)
{
    public JsonObject ToJson() => new()
    {
        ["ifIndex"] = IfIndex,
        ["alias"] = Alias,
        ["static"] = Static,
        ["servers"] = new JsonArray(Servers.Select(s => (JsonNode)s).ToArray()),
        ["applied"] = new JsonArray(Applied.Select(s => (JsonNode)s).ToArray()),
    };

    /// <summary>
    /// Returns null when the node is not an object or ifIndex is missing or not positive. Entries
    /// in the server lists that are not IPv4 addresses are dropped.
    /// </summary>
    public static LabDnsBackup? FromJson(JsonNode j)
    {
        var o = j as JsonObject;
        // This local function is only reached after the conditional below has found o non-null and
        // a valid ifIndex.
        List<string> Ips(string k) => (o[k] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").Where(AwgConfFormat.IsIPv4).ToList() ?? [];
        return o?["ifIndex"] is JsonValue jv && jv.TryGetValue<int>(out var idx) && idx > 0
            ? new LabDnsBackup(idx, o["alias"]?.GetValue<string>() ?? "", o["static"]?.GetValue<bool>() ?? false, Ips("servers"), Ips("applied"))
            : null;
    }
}

/// <summary>نتیجهٔ یک اندازه‌گیری برای یک گزینه: پینگ (ms) + سرعت دانلود/آپلود.</summary>
public sealed record DownloadMeasure(string ChoiceId, double? Ms, double? Down, double? Up = null);

/// <summary>اندازه‌گیری از پشت تونل واقعی: یک sing-box موقت با ورودی mixed روی پورت محلی اجرا می‌شود
/// و پینگ + دانلود/آپلود کوتاه از آن سنجیده می‌شود.</summary>
public static class DownloadProbe
{
    public const double GoodMbps = 8, UsableMbps = 2;

    /// <summary>
    /// This job is shared by every probe process, which is added to it right after starting.
    /// </summary>
    static readonly WinNet.KillOnCloseJob Job = new();
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);

    /// <summary>بهترین اندازه‌گیری: سرعت دانلود بیش از ۱۵٪ بهتر برنده است؛ اگر سرعت حداکثر ۱۳٪ کمتر باشد،
    /// پینگ کمتر برنده را عوض می‌کند.</summary>
    public static DownloadMeasure? Best(IEnumerable<DownloadMeasure> list)
    {
        DownloadMeasure? best = null;
        foreach (var m in list)
        {
            // A measurement whose download speed is null, zero or negative can never become the
            // best.
            if (m.Down is not > 0) continue;
            if (best is null) { best = m; continue; }
            // With best at 10 Mbps, a candidate at 11 Mbps wins only with lower ping, since 11 is
            // under 11.5. At 8.8 Mbps it also wins with lower ping, since 8.8 is at least 8.7. At
            // 8.6 Mbps it never wins.
            if (m.Down > best.Down * 1.15 || (m.Down >= best.Down * 0.87 && m.Ms is { } a && best.Ms is { } b && a < b)) best = m;
        }
        return best;
    }
    /// <summary>مرتب‌سازی صعودی بر اساس مقدار ms؛ موارد بدون مقدار در انتها و در برابری همان ترتیب اولیه.</summary>
    public static List<T> Order<T>(IEnumerable<T> items, Func<T, double?> ms)
        => items.Select((x, i) => (x, i, v: ms(x))).OrderBy(t => t.v is null ? 1 : 0).ThenBy(t => t.v ?? 0).ThenBy(t => t.i).Select(t => t.x).ToList();

    /// <summary>پینگ و دانلود (و در صورت نیاز آپلود) از پشت تونل؛ شکست در اجرا → null با پیام خطا.</summary>
    public static (DownloadMeasure? M, string? Error) Measure(GateConfig gate, Uplink via, int downSeconds = 6, int upSeconds = 4, Action<double>? progress = null, CancellationToken ct = default)
    {
        var port = FreePort();
        Directory.CreateDirectory(Paths.Run);
        // The eight-character token keeps config and log file names apart when several probes run
        // at once.
        var tok = Guid.NewGuid().ToString("N")[..8];
        var config = Path.Combine(Paths.Run, $"dl-probe-{tok}.json");
        var log = Path.Combine(Paths.Run, $"dl-probe-{tok}.log");
        var outbound = gate.TunnelOutbound(via, "tunnel");
        // This tag must match the route's "final" value, so all proxied traffic leaves through
        // this outbound.
        outbound["tag"] = "gate";
        var doc = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["output"] = log },
            ["dns"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["type"] = "local", ["tag"] = "local" }) },
            ["inbounds"] = new JsonArray(new JsonObject { ["type"] = "mixed", ["tag"] = "in", ["listen"] = "127.0.0.1", ["listen_port"] = port }),
            ["outbounds"] = new JsonArray(outbound),
            ["route"] = new JsonObject { ["final"] = "gate", ["auto_detect_interface"] = true, ["default_domain_resolver"] = "local" },
        };
        System.Diagnostics.Process? p = null;
        try
        {
            JsonFile.Write(config, doc);
            var psi = new System.Diagnostics.ProcessStartInfo(Paths.Binary("sing-box.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Paths.Run, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "run", "-c", config, "--disable-color" }) psi.ArgumentList.Add(a);
            // خروجی sing-box را تخلیه می‌کنیم (نه بستن): اگر لوله پر شود، فرایند روی نوشتن قفل می‌شود و
            // اتصال‌های پروکسی می‌افتند.
            p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException(L.T("sing-box اجرا نشد"));
            Job.Add(p);
            p.ErrorDataReceived += (_, _) => { };
            p.OutputDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            var st = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 100 ms until the port accepts a connection. It gives up after 8 seconds,
            // or sooner if sing-box exits or cancellation is requested.
            while (!Listening(port))
            {
                if (p.HasExited || st.Elapsed.TotalSeconds > 8 || ct.IsCancellationRequested) return (null, L.T("sing-box اجرا نشد"));
                Thread.Sleep(100);
            }
            var (ms, probeReason) = Engine.ProbeThrough(port, TimeSpan.FromSeconds(8));
            // A failed or cancelled ping still returns a measurement with the gate id and null
            // values. "cancelled" stands in when no reason was given.
            if (ms is null || ct.IsCancellationRequested) return (new DownloadMeasure(gate.Id, null, null, null), probeReason ?? "cancelled");
            double? up = null;
            double? down;
            // Cancelling the token aborts any requests in flight on this client, which ends the
            // speed tests early.
            using (var http = SpeedTest.Client(port))
            using (ct.Register(() => http.CancelPendingRequests()))
            {
                down = SpeedTest.Download(http, TimeSpan.FromSeconds(downSeconds), progress);
                // Upload is measured only when it was requested, not cancelled, and download
                // produced a positive speed.
                if (upSeconds > 0 && !ct.IsCancellationRequested && down is > 0) up = SpeedTest.Upload(http, TimeSpan.FromSeconds(upSeconds));
            }
            // Speeds are rounded to one decimal, so 12.34 becomes 12.3.
            return (new DownloadMeasure(gate.Id, ms, down is { } d ? Math.Round(d, 1) : null, up is { } u ? Math.Round(u, 1) : null), null);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { return (null, ex.Message); }
        finally
        {
            // The process is killed and given up to three seconds to exit before its config and
            // log files are deleted.
            try { if (p is not null && !p.HasExited) { p.Kill(); p.WaitForExit(3000); } }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            p?.Dispose();
            // Each delete is attempted even if the file was never written; I/O and permission
            // errors are ignored.
            foreach (var f in new[] { config, log }) try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. The listener is stopped right away so
    /// sing-box can bind that port.
    /// </summary>
    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
    static bool Listening(int port)
    {
        // Wait returns false if the connection is not made within 300 ms. A refused connection
        // surfaces as an AggregateException and also counts as not listening.
        try { using var c = new System.Net.Sockets.TcpClient(); return c.ConnectAsync(System.Net.IPAddress.Loopback, port).Wait(300) && c.Connected; }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or AggregateException) { return false; }
    }
}
