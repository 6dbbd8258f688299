/*
 * Chooses an automatic route and decides when traffic should move between the game route and the
 * download route. Pick scans location kinds in policy order for the lowest-ping online choice and
 * maps the account's game and download activity to a target. SteamRoute and GameRoute keep timers
 * across calls and return a forced route (true enter, false leave, null keep). TrafficMeter
 * supplies the rates GameRoute compares by keeping per-connection counters between samples.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public static class AutoMode
{
    public const string Id = "auto";

    public static string Name => Ui.L.T("خودکار");
    public static string Hint => Ui.L.T("بهترین لوکیشن را برنامه خودش انتخاب می\u200Cکند");

    public static ServerChoice Choice()
        => new(Id, Name, "", "", true, null, false, "", false) { Auto = true };
    /// <summary>
    /// Keeps the saved id once migration is done, or for an imported or owner choice; otherwise
    /// switches to auto, flagging a migration only when the saved id was not already auto.
    /// </summary>
    public static (string locId, bool migrated) Migrate(string saved, bool done)
    {
        if (done) return (saved, false);
        if (saved == "imported" || GateInfo.IsOwnerChoice(saved)) return (saved, false);
        return (Id, saved != Id);
    }

    /// <summary>
    /// "location" matches entries that are none of gate, download, imported, auto or owner choice;
    /// "gate" needs the gate flag, no download flag and a "gate:" id prefix; other kind names match
    /// nothing.
    /// </summary>
    public static bool IsKind(ServerChoice c, string kind) => kind switch
    {
        "location" => (c.Gate || c.Download || c.Imported || c.Auto || GateInfo.IsOwnerChoice(c.Id)) == false,
        "gate" => c.Gate && !c.Download && c.Id.StartsWith("gate:", System.StringComparison.Ordinal),
        _ => false,
    };

    public static AutoDecision Pick(IReadOnlyList<ServerChoice> all, AccountInfo? a, AutoPolicy p)
    {
        ServerChoice? best = null, anyMatch = null, cap = null;
        foreach (var kind in p.KnownKinds())
        {
            var inKind = all.Where(c => IsKind(c, kind)).ToList();
            // The first tier-locked choice seen is kept so the fallback can report it when nothing
            // usable exists.
            cap ??= inKind.FirstOrDefault(c => c.TierLocked);
            inKind = inKind.Where(c => !c.TierLocked && !c.Manual).ToList();
            // A missing ping sorts last, so pings 40, null and 25 pick the 25 entry; finding any
            // online choice ends the scan of later kinds.
            best = inKind.Where(c => c.Online).OrderBy(c => c.PingMs ?? System.Double.MaxValue).FirstOrDefault();
            if (best is not null) break;
            // The first usable offline choice of the earliest kind is kept for when no kind has an
            // online one.
            anyMatch ??= inKind.FirstOrDefault();
        }
        best ??= anyMatch;
        var dlItem = all.FirstOrDefault(c => c.Download);
        var gameOn = a is null || a.Traffic.Active;
        if (gameOn && best is not null) return new(AutoTarget.Game, best);
        if (a?.Download is { Active: true } && dlItem is not null) return new(AutoTarget.Download, dlItem);
        if (best is not null) return new(AutoTarget.Subscription, best);
        // Nothing usable: report the tier cap, game or download flavoured, with the locked choice,
        // or Nothing with null.
        return new(cap is not null ? (gameOn ? AutoTarget.CappedByTier : AutoTarget.DlCappedByTier) : AutoTarget.Nothing, cap);
    }

    public static bool SteamWanted(AutoPolicy p, AccountInfo? a, bool downloadListed)
        => p.DownloadEnabled && a?.Download is { Active: true } && downloadListed;

    public static string SteamToast => Ui.L.T("دانلودهای Steam خودکار و سریع دانلود می\u200Cشوند تا از حجم بسته\u200Cی بازی\u200Cات کم نشود");
    public static string SteamToastShared => Ui.L.T("دانلودهای Steam خودکار و سریع دانلود می\u200Cشوند");
    public static string GameToast => Ui.L.T("دانلود آپدیت بازی، خودکار و سریع انجام می\u200Cشود");

    public static string SteamToastFor(AccountInfo? a)
        => a?.Download is { Shared: true } ? SteamToastShared : SteamToast;
}

public sealed class SteamRoute
{
    public static readonly System.TimeSpan RecheckOn = System.TimeSpan.FromMinutes(5);
    public static readonly System.TimeSpan RetrySoon = System.TimeSpan.FromSeconds(15);
    public static readonly System.TimeSpan RetryOff = System.TimeSpan.FromMinutes(2);
    public static readonly System.TimeSpan FreshFor = System.TimeSpan.FromSeconds(60);
    public const int MissesToLeave = 2;

    private System.DateTime _probedAt = System.DateTime.MinValue;
    private bool? _lastOk;
    private int _misses;

    public void Reset() { _probedAt = System.DateTime.MinValue; _lastOk = null; _misses = 0; }
    public bool? LastOk => _lastOk;

    /// <summary>
    /// Returns whether to probe now and a forced route. On the download route, two consecutive
    /// failed probes force leaving, and after one failure retries come after 15 seconds instead of
    /// 5 minutes. Off it, a live match blocks probing and a success under 60 seconds old forces
    /// entry.
    /// </summary>
    public (bool probe, bool? force) Decide(bool want, bool onDownload, bool matchLive, System.DateTime now)
    {
        if (!want) return (false, onDownload ? false : null);
        if (onDownload)
        {
            if (_misses >= MissesToLeave) return (false, false);
            return (now - _probedAt >= (_misses > 0 ? RetrySoon : RecheckOn), null);
        }
        if (matchLive) return (false, null);
        if (_lastOk == true && now - _probedAt < FreshFor) return (false, true);
        // Probes when untested or after a stale success; after a failure it waits two minutes.
        return ((_lastOk is not false) || now - _probedAt >= RetryOff, null);
    }

    public void Probed(bool ok, System.DateTime now)
    {
        _probedAt = now;
        _lastOk = ok;
        _misses = ok ? 0 : _misses + 1;
    }
}

public sealed class GameRoute
{
    public static readonly System.TimeSpan RetryAfterMiss = System.TimeSpan.FromMinutes(2);
    public const double PlayingUdpKbps = 64;

    private System.DateTime _missedAt = System.DateTime.MinValue;
    private System.DateTime? _heavySince;
    private System.DateTime? _quietSince;

    public void Reset()
    {
        _missedAt = System.DateTime.MinValue;
        _heavySince = null;
        _quietSince = null;
    }

    /// <summary>
    /// Blocks switching for two minutes and restarts the heavy-traffic timer.
    /// </summary>
    public void Missed(System.DateTime now)
    {
        _missedAt = now;
        _heavySince = null;
    }

    /// <summary>
    /// Playing means a live match or at least 64 kbps of game UDP. On download, TCP below QuietKbps
    /// held for QuietSeconds forces leaving; off it, TCP above StartKbps held for StartSeconds
    /// forces entry.
    /// </summary>
    public bool? Decide(
        bool want, bool onDownload, bool matchLive,
        double tcpKbps, double udpKbps, AutoPolicy p, System.DateTime now)
    {
        var playing = matchLive || udpKbps >= PlayingUdpKbps;

        if (onDownload)
        {
            _heavySince = null;
            if (!want || playing) { _quietSince = null; return false; }
            if (tcpKbps < p.QuietKbps)
            {
                _quietSince ??= now;
                if (now - _quietSince.Value >= System.TimeSpan.FromSeconds(p.QuietSeconds)) { _quietSince = null; return false; }
            }
            else _quietSince = null;
            return null;
        }

        _quietSince = null;
        if (!want || playing || now - _missedAt < RetryAfterMiss) { _heavySince = null; return null; }
        if (tcpKbps > p.StartKbps)
        {
            _heavySince ??= now;
            if (now - _heavySince.Value >= System.TimeSpan.FromSeconds(p.StartSeconds)) { _heavySince = null; return true; }
        }
        else _heavySince = null;
        return null;
    }
}

public sealed class TrafficMeter
{
    private Dictionary<string, long> _last = new(System.StringComparer.Ordinal);
    private System.DateTime? _at;

    public void Reset() { _last = new(); _at = null; }

    public (double gameKbps, double udpKbps) Sample(
        JsonArray connections, System.Collections.Generic.IEnumerable<string> gameExes, System.DateTime now)
    {
        var game = new HashSet<string>(gameExes, System.StringComparer.OrdinalIgnoreCase);
        // Steam processes are removed so their UDP never counts as play.
        game.ExceptWith(Engine.SteamProcesses);
        var next = new Dictionary<string, long>(System.StringComparer.Ordinal);
        long deltaGame = 0, deltaUdp = 0;
        foreach (var c in connections)
        {
            if (c is not JsonObject) continue;
            var id = JsonFile.Str(c, "id");
            if (string.IsNullOrEmpty(id)) continue;
            var meta = c["metadata"];
            var network = JsonFile.Str(meta, "network");
            long down = (long)(JsonFile.Num(c, "download") ?? 0);
            long up = (long)(JsonFile.Num(c, "upload") ?? 0);

            if (network == "tcp" && c["chains"] is JsonArray chains
                && chains.Any(x => x is JsonValue v && v.TryGetValue<string>(out var s) && s == "game-dl"))
            {
                // A new id counts from zero, and a counter that dropped adds nothing.
                deltaGame += System.Math.Max(0, down - _last.GetValueOrDefault(id));
                next[id] = down;
            }
            else if (network == "udp" && game.Contains(Path.GetFileName(JsonFile.Str(meta, "processPath") ?? "")))
            {
                var counted = down + up;
                deltaUdp += System.Math.Max(0, counted - _last.GetValueOrDefault(id));
                next[id] = counted;
            }
        }
        var dt = _at is { } prev ? (now - prev).TotalSeconds : 0;
        // Replacing the map drops connections that have closed.
        _last = next;
        _at = now;
        // The first call returns zeros; e.g. 500000 bytes over 2 s gives 2000 kbps.
        return dt <= 0 ? (0, 0) : (deltaGame * 8.0 / 1000 / dt, deltaUdp * 8.0 / 1000 / dt);
    }
}
