/*
 * Decides whether the Steam client is online from its connection log. Dir finds the install folder
 * in the registry, and LogPath builds the log path from it. Now reads the tail of that log, or
 * only what was appended after an offset taken from Length. It hands the text to LastState, which
 * scans backward for the latest decisive line. The caught file and registry errors give null, 0 or
 * Unknown instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TelroVia.Core;

/// <summary>
/// Whether logged-on Steam is actually online, read from the last state line
/// of Steam's connection_log.txt.
/// </summary>
public static class SteamReady
{
    // Only the end of the log is read.
    private const int TailBytes = 256 * 1024;

    /// <summary>
    /// Matches a bracketed timestamp followed by a bracketed state name and two integers, and
    /// captures the name as s.
    /// </summary>
    private static readonly Regex StateLine = new(
        @"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[(?<s>[A-Za-z ]+), -?\d+, -?\d+\]",
        RegexOptions.Compiled);

    public enum State { Unknown, Offline, Online }
    public static readonly TimeSpan WaitMax = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Scans from the last line upward, so the newest decisive line wins. A state line gives Online
    /// only for exactly "Logged On". A client-version or session-end line met first gives Offline.
    /// Text with neither, including empty text, gives Unknown.
    /// </summary>
    public static State LastState(string text) {
        var lines = text.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--) {
            var line = lines[i].TrimEnd('\r');
            var m = StateLine.Match(line);
            if (m.Success)
                return m.Groups["s"].Value == "Logged On" ? State.Online : State.Offline;
            if (line.Contains("] Client version:", StringComparison.Ordinal)
                || line.Contains("Log session ended", StringComparison.Ordinal))
                return State.Offline;
        }
        return State.Unknown;
    }

    /// <summary>
    /// The Steam install dir, straight from the registry.
    /// </summary>
    public static string? Dir() {
        // Tried in order, the per-user key first and then the two machine-wide ones; the first
        // value naming an existing folder wins.
        var keys = new (RegistryKey hive, string path, string value)[] {
            (Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            (Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
        };
        foreach (var (hive, path, value) in keys) {
            try {
                using var key = hive.OpenSubKey(path);
                if (key?.GetValue(value) is string s && s.Length > 0) {
                    // Forward slashes are converted before normalising. A bad path throws one of
                    // the caught exceptions, and the next key is tried.
                    var full = Path.GetFullPath(s.Replace('/', '\\'));
                    if (Directory.Exists(full)) return full;
                }
            } catch (Exception e) when (e is System.Security.SecurityException or IOException
                                           or ArgumentException or NotSupportedException) {
            }
        }
        return null;
    }

    public static string? LogPath() {
        var dir = Dir();
        return dir is null ? null : Path.Combine(dir, "logs", "connection_log.txt");
    }

    public static bool Running() {
        // Only the count matters, so each Process handle is released at once.
        var procs = Process.GetProcessesByName("steam");
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }

    public static long Length(string log) {
        try {
            return File.Exists(log) ? new FileInfo(log).Length : 0;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return 0;
        }
    }

    /// <summary>
    /// Pass a Length taken earlier as from to look only at lines written since then.
    /// </summary>
    public static State Now(string log, long from = 0) {
        try {
            using var fs = new FileStream(log, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var len = fs.Length;
            if (from > len) from = 0; // truncated or replaced
            // Starts at from or at the last 256 KiB, whichever is later. With len 1,000,000 and
            // from 0 it starts at 737,856; with from 900,000 it reads 100,000 bytes. If nothing is
            // new since from, the result is Unknown.
            var start = Math.Max(from, len - TailBytes);
            if (start >= len) return State.Unknown;
            fs.Seek(start, SeekOrigin.Begin);
            var bytes = new byte[len - start];
            var read = 0;
            // Read can return fewer bytes than asked for, so it loops, keeping only what was read
            // if the file ends early.
            while (read < bytes.Length) {
                var n = fs.Read(bytes, read, bytes.Length - read);
                if (n == 0) break;
                read += n;
            }
            return LastState(Encoding.UTF8.GetString(bytes, 0, read));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return State.Unknown;
        }
    }
}
