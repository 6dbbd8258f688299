/*
 * Drives a running AmneziaWG tunnel by exchanging text requests over its per-interface named pipe,
 * each request made of key=value lines and closed by a blank line. Talk does one
 * connect-write-read exchange and retries until a deadline. SetConfig and Uapi wrap Talk and turn
 * any reply lacking errno=0 into an InvalidOperationException. The line builders turn a
 * TunnelConfig into ordered key/value pairs, converting base64 keys to lowercase hex, and the
 * public setters send those pairs. Show and MultiStats read state back with get-style requests,
 * and nothing is kept between calls apart from the constant pipe prefix.
 */
using System.IO.Pipes;
using System.Text;

namespace TelroVia.Core;

/// <summary>Talk to the bundled AmneziaWG tunnel over the userspace named pipe — the engine behind
/// super-obfs the app could actually run. Hex keys and a junk-count fallback.</summary>
public static class Awg
{
    /// <summary>
    /// The pipe name is this prefix followed by the interface name, so every caller must pass the
    /// interface name the tunnel was started with.
    /// </summary>
    const string PipePrefix = @"ProtectedPrefix\Administrators\AmneziaWG\";

    /// <summary>
    /// Decodes the base64 key to raw bytes and re-encodes them as lowercase hex, so a 32-byte key
    /// becomes 64 hex characters; malformed base64 throws FormatException here, before anything is
    /// sent.
    /// </summary>
    private static string HexKey(string b64) => Convert.ToHexStringLower(Convert.FromBase64String(b64));

    /// <summary>One request/response. The tunnel's pipe server is single-threaded and serves this
    /// exchange without waiting for EOF, so read until the <c>\n\n</c> terminator the protocol ends
    /// every message with (blocking on Read to wait until the server flushes).</summary>
    static string Talk(string iface, string request, double timeout = 5)
    {
        // The deadline covers the whole retry loop, not one attempt; each attempt may still wait
        // up to 1000 ms to connect, so the total can overrun timeout by about a second plus read
        // time.
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            try
            {
                // A fresh connection for each attempt; the using disposes it on every exit, so a
                // failed attempt leaves no handle open for the retry.
                using var pipe = new NamedPipeClientStream(".", PipePrefix + iface, PipeDirection.InOut);
                pipe.Connect(1000);
                var outBytes = Encoding.UTF8.GetBytes(request);
                pipe.Write(outBytes, 0, outBytes.Length);
                pipe.Flush();
                using var ms = new MemoryStream();
                var chunk = new byte[65536];
                while (true)
                {
                    // Read blocks until the server sends bytes; a return of 0 means the server
                    // closed the pipe, which also ends the reply.
                    var n = pipe.Read(chunk, 0, chunk.Length);
                    if (n <= 0) break;
                    ms.Write(chunk, 0, n);
                    var len = ms.Length;
                    // Only the last two bytes of the accumulated stream are checked, so a
                    // terminator split across two reads is still found; GetBuffer avoids a copy
                    // but is valid only up to Length, hence the indexing by len.
                    if (len >= 2 && ms.GetBuffer()[len - 1] == (byte)'\n' && ms.GetBuffer()[len - 2] == (byte)'\n') break;
                }
                // The reply keeps its trailing blank line; callers only search or split it, so the
                // terminator does no harm.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                // Only IO, timeout and access-denied errors are retried, every 100 ms, and any
                // other exception escapes at once; with timeout 5 that is roughly fifty attempts
                // while the pipe does not yet exist, after which the last exception is rethrown.
                if (DateTime.UtcNow > deadline) throw;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Wait until the tunnel's pipe answers. get=1 is a pure read — safe to poll
    /// (unlike set=1, which mutates).</summary>
    public static void WaitReady(string iface, double timeout = 10) => Talk(iface, "get=1\n\n", timeout);

    /// <summary>set=1 over the pipe; raises unless the tunnel answers errno=0.</summary>
    static void SetConfig(string iface, IEnumerable<(string Key, string Value)> lines)
    {
        // Each pair becomes its own line after set=1, and the extra newline appended below ends
        // the request with the blank line the protocol expects.
        var sb = new StringBuilder("set=1\n");
        foreach (var (k, v) in lines) sb.Append(k).Append('=').Append(v).Append('\n');
        sb.Append('\n');
        var result = Talk(iface, sb.ToString());
        // Success is judged by a plain substring search for errno=0 anywhere in the reply.
        if (!result.Contains("errno=0"))
        {
            var tail = result.Trim();
            // Keeps at most the last 120 characters of the trimmed reply; Math.Max holds the range
            // start at 0 when the reply is shorter.
            throw new InvalidOperationException("AmneziaWG rejected the config: " + tail[Math.Max(0, tail.Length - 120)..]);
        }
    }

    /// <summary>Jc to handshake with: the config's own, or the fallback 0. With FEC on Jc is 0
    /// (junk would carry the source's length prefix).</summary>
    public static string JunkCount(TunnelConfig cfg, bool fec)
    {
        // With FEC on, the config's Jc is ignored entirely.
        if (fec) return "0";
        // The key match is case-sensitive; a missing entry yields a default pair whose Value is
        // null, so a missing and an empty Jc both fall through to "0".
        var jc = cfg.Awg.FirstOrDefault(kv => kv.Key == "Jc").Value;
        return jc is { Length: > 0 } ? jc : "0";
    }

    // ---- signature control (a native super now, not a per-server flag) ----

    /// <summary>The signature packets (I1–I5) — the obfuscation that actually disguises the handshake. They arrive in the
    /// config and would follow it; plain mode strips them, and a source-less super-plain strips them
    /// too (senders re-pair every client with settings derived from their own I1, so they must be
    /// armed LOCALLY — see super.md).</summary>
    public static bool IsSignature(string key) => key.Length == 2 && key[0] == 'I' && key[1] >= '1' && key[1] <= '5';

    /// <summary>The lowest-level signature control, used by every path: the config's I1–I5 lines,
    /// lower-cased, with their values — or with EMPTY values in plain mode.</summary>
    public static List<(string, string)> SignatureLines(TunnelConfig cfg, bool plain) =>
        cfg.Awg.Where(kv => IsSignature(kv.Key))
              .Select(kv => (kv.Key.ToLowerInvariant(), plain ? "" : kv.Value))
              .ToList();

    /// <summary>Arm/disarm the super signature at the tunnel, WITH the config's values — every send,
    /// both dongles. set=1 keeps the awg_required_features hash valid (set=1 always does, live-proven per send).</summary>
    public static void SetSignatures(string iface, TunnelConfig cfg, bool plain)
    {
        // A config without I1–I5 lines produces an empty list, and then no pipe exchange happens
        // at all.
        var lines = SignatureLines(cfg, plain);
        if (lines.Count > 0) SetConfig(iface, lines);
    }

    /// <summary>The build_device_config body (peer lines reset by replace_peers) in canonical order,
    /// migrations applied. With FEC on, Jc rides even when the config LACKS it (as 0). plain blanks
    /// the signature values (signature lines are also applied live by SetSignatures before each
    /// connect).</summary>
    public static List<(string, string)> ConfigLines(TunnelConfig cfg, string endpoint, bool fec, bool plain = false)
    {
        // private_key and replace_peers come first, so the peer lines that follow are applied to
        // an emptied peer list.
        var lines = new List<(string, string)>
        {
            ("private_key", HexKey(cfg.PrivateKey)), ("replace_peers", "true"),
        };
        // Parameters go out in Plan.AwgParamOrder, not config order; config keys absent from that
        // list are never sent.
        foreach (var k in Plan.AwgParamOrder)
        {
            var v = cfg.Awg.FirstOrDefault(kv => kv.Key == k);
            // Example: Jc "4" with fec false gives jc=4; no Jc with fec false adds no jc line; fec
            // true always adds jc=0, whether or not the config has Jc.
            if (k == "Jc") { if (fec || v.Key is not null) lines.Add(("jc", JunkCount(cfg, fec))); }
            else if (v.Key is not null)
                // plain blanks the signature values; every other parameter keeps its own.
                lines.Add((k.ToLowerInvariant(), plain && IsSignature(k) ? "" : v.Value));
        }
        // In the UAPI format, public_key starts the peer section, so every line after it applies
        // to this one peer.
        lines.Add(("public_key", HexKey(cfg.ServerPublicKey)));
        // The preshared key is optional and is sent only when non-empty.
        if (!string.IsNullOrEmpty(cfg.PresharedKey)) lines.Add(("preshared_key", HexKey(cfg.PresharedKey)));
        lines.Add(("endpoint", endpoint));                                 // the live line wins a conflict
        // The keepalive interval is in seconds.
        lines.Add(("persistent_keepalive_interval", "10"));
        lines.Add(("replace_allowed_ips", "true"));
        lines.Add(("allowed_ip", "0.0.0.0/0"));
        return lines;
    }

    /// <summary>Install server + peer over the userspace pipe. Jc from the config, else the fallback.
    /// fec=true: Jc is 0 — there is no raw length prefix to shadow.</summary>
    public static void Configure(string iface, TunnelConfig cfg, string endpoint, bool fec = false, bool plain = false)
        => SetConfig(iface, ConfigLines(cfg, endpoint, fec, plain));

    // ---- multi-link (multi.md §2) ----

    /// <summary>Forward paths left on candidates (multi.md §2.4): the same mirror/peer set with
    /// update_only and THIS link's endpoint — the device never knows the source keeps serving its
    /// address. fec follows the actually newest candidate (never a guess).</summary>
    public static List<(string, string)> PathLines(TunnelConfig cfg, string endpoint, bool fec)
        => [
            ("jc", JunkCount(cfg, fec)),
            ("public_key", HexKey(cfg.ServerPublicKey)),
            ("update_only", "true"),
            ("endpoint", endpoint),
        ];

    /// <summary>update_only set with this link's endpoint (multi.md §2.4) — the peer exists already,
    /// set=1 refreshes it. A path the device hasn't re-paired on simply
    /// cannot be auto-added (the update_only contract).</summary>
    public static void SetPath(string iface, TunnelConfig cfg, string endpoint, bool fec)
        => SetConfig(iface, PathLines(cfg, endpoint, fec));

    /// <summary>The per-refresh re-conferral (multi.md H5): just the endpoint, plain set=1 on the
    /// existing peer — no replace_peers, so the mirror survives and the line links to the device
    /// config id. Local route: the tunnel's own fingerprints.</summary>
    public static void SetEndpoint(string iface, TunnelConfig cfg, string endpoint)
        => SetConfig(iface, [("public_key", HexKey(cfg.ServerPublicKey)), ("update_only", "true"), ("endpoint", endpoint)]);

    /// <summary>Mobile device config only (multi.md H5): the line added to the existing conferral.
    /// Absent on desktop — the tunnel answers errno=22 — where the link id comes from its own
    /// fingerprints instead. This one CROWNS the new line (its endpoint becomes the source's)
    /// and disables awg_allow_roaming: WireGuard's own roaming would re-crown by whim, abandoning
    /// removed-but-serving lines.</summary>
    public static void SetListenPort(string iface, int port)
        => SetConfig(iface, [("listen_port", port.ToString())]);

    /// <summary>The bonding controller (multi.md §4.3): stripe limit, fallback destination (this
    /// link's endpoint, empty = the crown), and the dead-grace window — over the tunnel's own wire
    /// protocol (multi_set over userspace, a handler on desktop).</summary>
    public static void SetMulti(string iface, int ifIndex, string dst, int maxDup, int rotateSeconds)
    {
        // This is a multi=1 request, not set=1, with a 3-second budget; a null dst is sent as an
        // empty value.
        var r = Talk(iface, $"multi=1\nif={ifIndex}\ndst={dst ?? ""}\nmaxdup={maxDup}\nrotate={rotateSeconds}\n\n", 3);
        // The message is the text after the six-character error= prefix on the first such line, or
        // else the whole trimmed reply.
        if (!r.Contains("errno=0"))
            throw new InvalidOperationException(r.Split('\n').FirstOrDefault(l => l.StartsWith("error=", StringComparison.Ordinal))?[6..] ?? r.Trim());
    }

    /// <summary>Spaced mode: the gap in ms, for seconds.</summary>
    public static void SetSpaced(string iface, int ms, int seconds)
        => Uapi(iface, $"spaced=1\nms={ms}\nfor={seconds}\n\n");

    /// <summary>A warm spare: dongle-if pinned to dists and the crown's endpoint, under the spaced
    /// gap, for seconds — the AUTHORITATIVE crown dongle gets ms=0; without a
    /// crown shape everything is warm and the issued order's FIRST member takes it.</summary>
    public static void SetWarm(string iface, int ifIndex, string dst, int ms, int seconds)
        => Uapi(iface, $"warm=1\nif={ifIndex}\ndst={dst ?? ""}\nms={ms}\nfor={seconds}\n\n");

    /// <summary>
    /// Shared sender for the spaced and warm requests, with the same 3-second budget and the same
    /// error extraction as SetMulti.
    /// </summary>
    static void Uapi(string iface, string req)
    {
        var r = Talk(iface, req, 3);
        if (!r.Contains("errno=0"))
            throw new InvalidOperationException(r.Split('\n').FirstOrDefault(l => l.StartsWith("error=", StringComparison.Ordinal))?[6..] ?? r.Trim());
    }

    /// <summary>
    /// The reply goes straight to MultiLink.ParseStats; unlike the setters, no errno check is made
    /// here.
    /// </summary>
    public static MultiLink.Stats MultiStats(string iface)
        => MultiLink.ParseStats(Talk(iface, "multi_get=1\n\n", 3));

    /// <summary>Handshake age, transfer and matched server endpoint, read over the userspace pipe instead of the
    /// `awg` CLI. Runs on every UI poll while connected, so the CreateProcess cost is worth avoiding.</summary>
    public static AwgInfo Show(string iface)
    {
        // This is the same read request WaitReady sends, but with a 3-second budget.
        var r = Talk(iface, "get=1\n\n", 3);
        var v = new Dictionary<string, string>();
        foreach (var line in r.Split('\n'))
        {
            var eq = line.IndexOf('=');
            // Skips blank lines and any line whose '=' is missing or comes first.
            if (eq <= 0) continue;
            var key = line[..eq];
            // Later lines overwrite earlier ones, so with several peers the last peer's values
            // win.
            if (key is "last_handshake_time_sec" or "rx_bytes" or "tx_bytes" or "endpoint" or "listen_port")
                v[key] = line[(eq + 1)..];
        }
        // A failed or missing parse leaves 0, so absent counters read as 0.
        long.TryParse(v.GetValueOrDefault("last_handshake_time_sec"), out var hs);
        long.TryParse(v.GetValueOrDefault("rx_bytes"), out var rx);
        long.TryParse(v.GetValueOrDefault("tx_bytes"), out var tx);
        int.TryParse(v.GetValueOrDefault("listen_port"), out var lp);
        // A handshake time of 0 means no handshake yet, giving a null age and a null HandshakeAt;
        // otherwise the age is now minus hs, e.g. now 1000 and hs 970 give 30 seconds.
        return new AwgInfo(hs == 0 ? null : DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hs, rx, tx,
                           v.GetValueOrDefault("endpoint", ""), lp) { HandshakeAt = hs == 0 ? null : hs };
    }
}
