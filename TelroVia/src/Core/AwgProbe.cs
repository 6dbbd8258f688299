/*
 * Builds a JSON probe request from a tunnel config and runs it through a separate amneziawg-go
 * process started with the "probe" argument, reading the outcome from its standard output. Run
 * checks cancellation and the binary, starts the child, adds it to a shared job, writes the
 * request to stdin and waits under the bound from Limit. Every path returns a ProbeResult rather
 * than throwing for the caught error kinds. Cancellation and timeout both end in Kill, which stops
 * the whole process tree.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// Probes one endpoint in a fresh, basic amneziawg-go process whose tail is exactly the
/// candidate's own - the user tunnel is never touched.
public static class AwgProbe
{
    public static JsonObject Request(TunnelConfig cfg, string mode, int ifIndex, double firstSeconds, int simSeconds = 0)
    {
        // Only the mode "plain" sets peerOnly; any other mode string passes false to ConfigLines.
        var peerOnly = mode == "plain";
        // Each config pair becomes one "key=value" line ending in a newline, and the lines are
        // joined into a single string.
        var uapi = string.Concat(Awg.ConfigLines(cfg, $"{cfg.Host}:{cfg.AwgPort}", false, peerOnly).Select(l => l.Item1 + "=" + l.Item2 + "\n"));
        var j = new JsonObject
        {
            ["uapi"] = uapi,
            ["address"] = cfg.Address,
            ["target"] = cfg.Dns,
            ["mtu"] = cfg.Mtu,
            ["ifIndex"] = ifIndex,
            ["firstSeconds"] = firstSeconds,
            ["holdSeconds"] = 4.0,
            ["everySeconds"] = 0.25,
            ["tailSeconds"] = 1.5,
            ["tailReplies"] = 3,
            ["replySeconds"] = 1.0,
        };
        if (simSeconds > 0)
        {
            j["sim"] = simSeconds;
        }
        return j;
    }

    /// Wall-time bound for the child.
    public static TimeSpan Limit(double firstSeconds, int simSeconds = 0)
        => TimeSpan.FromSeconds(firstSeconds + (simSeconds > 0 ? simSeconds + 1 + 12 : 15));

    /// <summary>
    /// Timeout is checked before cancellation, so a child that outlives its limit reports "timeout"
    /// even if cancellation also fired.
    /// </summary>
    public static ProbeResult Run(TunnelConfig cfg, string mode, int ifIndex, double firstSeconds, CancellationToken ct, int simSeconds = 0)
    {
        if (ct.IsCancellationRequested)
        {
            return ProbeResult.Failed("cancelled");
        }
        var exe = Paths.Binary("amneziawg-go.exe");
        if (!File.Exists(exe))
        {
            return ProbeResult.Failed("amneziawg-go.exe not found");
        }

        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Paths.AppDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add("probe");

        try
        {
            using var p = Process.Start(start);
            if (p is null)
            {
                return ProbeResult.Failed("the probe did not start");
            }
            Job.Add(p);
            // Both output readers start before stdin is written, so a child filling a pipe cannot
            // block while this side is still writing.
            var stdoutTask = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderrTask = p.StandardError.ReadToEndAsync(CancellationToken.None);
            p.StandardInput.Write(Request(cfg, mode, ifIndex, firstSeconds, simSeconds).ToJsonString());
            // Closing stdin marks the end of the request for the child.
            p.StandardInput.Close();

            var limit = Limit(firstSeconds, simSeconds);
            // The registration kills the child as soon as the token fires and is unregistered when
            // the method returns.
            using var cancel = ct.Register(() => Kill(p));
            if (!p.WaitForExit(limit))
            {
                Kill(p);
                return ProbeResult.Failed("timeout");
            }
            // A kill from cancellation lets WaitForExit return true, so this check keeps that exit
            // from being parsed as a result.
            if (ct.IsCancellationRequested)
            {
                return ProbeResult.Failed("cancelled");
            }
            // Readers get at most 3000 ms more; unfinished or failed stdout is passed to Parse as
            // null.
            _ = Task.WaitAll([stdoutTask, stderrTask], 3000);
            return ProbeResult.Parse(stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return ProbeResult.Failed(ex.Message);
        }
    }

    private static readonly WinNet.KillOnCloseJob Job = new();

    /// <summary>
    /// Errors from a process that has already exited or cannot be inspected are swallowed, so a
    /// race between HasExited and Kill does nothing.
    /// </summary>
    private static void Kill(Process p)
    {
        try
        {
            if (!p.HasExited)
            {
                p.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
        }
    }
}
