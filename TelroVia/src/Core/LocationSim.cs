/*
 * Races a list of already-resolved locations against each other by sending real pings through each
 * one's own servers, and returns one verdict per location in table order. Run starts one thread
 * per target, with a semaphore limiting how many test at once and a linked token that fires on
 * caller cancellation or when the overall budget runs out. TestOne asks the caller's planner for
 * servers and tries up to three of them concurrently. TestServer walks each server's variants and
 * modes through TryOnce. The connection-mode memory is read before each server's attempts and
 * written after every usable probe.
 */
namespace TelroVia.Core;

/// <summary>The Location Sim test (مسابقه لوکیشن‌ها): every location
/// feature runs its chosen server through one real ping on the same
/// bar, and the results are placed side by side.
///
/// Probing needs sockets, so this lives in Core and takes its hooks from
/// the caller: Plan (the features' own path selection and tier gate),
/// Probe (one real ping through one server, honouring a cancellation
/// token), Recall/Remember (the per-network connection-mode memory) and
/// Log (the line that backs each result).</summary>
public static class LocationSim
{
    /// <summary>Targets tested at once. Parallelism changes how long the
    /// race takes, never what it finds — a location's load is its own.</summary>
    public const int MaxParallel = 8;

    /// <summary>Servers one location tries per feature — the feature's
    /// own pick plus two spares, so one sick server does not decide the
    /// whole location.</summary>
    public const int MaxServers = 3;

    /// <summary>How long one location may take before it stops starting
    /// new attempts (۴۵ ثانیه).</summary>
    public static readonly TimeSpan LocationBudget = TimeSpan.FromSeconds(45);

    /// <summary>The whole race stops being waited for after this
    /// (۹۰ ثانیه). The answers in hand still show.</summary>
    public static readonly TimeSpan TotalBudget = TimeSpan.FromSeconds(90);

    /// <summary>The generous first wait — a censored network is owed
    /// the same patience a real first tap gets (۱۵ ثانیه).</summary>
    public const double FirstWait = 15;

    /// <summary>A target is a feature, already resolved: its id, the name
    /// shown for it, and the country its servers sit in.</summary>
    public sealed record Target(string Id, string Name, string CountryCode);

    /// <summary>What the caller supplies. <paramref name="Plan"/> is the
    /// feature's own planner; <paramref name="Probe"/> is one real ping
    /// through one server with a mode and a first wait, stopped by the
    /// cancellation token; <paramref name="Recall"/> and
    /// <paramref name="Remember"/> are the per-network connection-mode
    /// memory; <paramref name="Log"/> takes the line backing each result.</summary>
    public sealed record Hooks(
        Func<Target, PlanResult> Plan,
        Func<TunnelConfig, string, double, CancellationToken, ProbeResult> Probe,
        Func<string, string, string> Recall,
        Action<string, string, string> Remember,
        Action<string> Log);

    /// <summary>What planning a location resolved to: the plan to race
    /// through, or the reason there is none — a subscription or tier
    /// requirement renders as its own result.</summary>
    public sealed record PlanResult(LocationPlan? Plan,
        LocationTestKind Why = LocationTestKind.Failed);

    /// <summary>What the race produced: one entry per finished target in
    /// table order, whether the caller cancelled, and whether the overall
    /// budget ran out.</summary>
    public sealed record Outcome(IReadOnlyList<SimScore.Entry> Entries, bool Cancelled,
        bool TimedOut);

    /// <summary>Tests every target, at most <see cref="MaxParallel"/> at
    /// once. Each location gets <paramref name="locationBudget"/> (default
    /// <see cref="LocationBudget"/>) and the whole race
    /// <paramref name="totalBudget"/> (default <see cref="TotalBudget"/>);
    /// a location still running when the race ends is left out of the
    /// result.</summary>
    public static Outcome Run(IReadOnlyList<Target> targets, string net, Hooks h,
        CancellationToken ct, Action<int, int>? progress = null,
        TimeSpan? locationBudget = null, TimeSpan? totalBudget = null)
    {
        // With no targets nothing runs, and the outcome only reports whether the caller had
        // already cancelled.
        if (targets.Count == 0) return new Outcome(Array.Empty<SimScore.Entry>(),
            ct.IsCancellationRequested, false);
        // One row per target; each task writes nothing but its own slot
        // and the progress count.
        var done = new System.Collections.Concurrent.ConcurrentDictionary<string, SimScore.Entry>();
        // The slot count is capped by both MaxParallel and the target count, so three targets get
        // three slots.
        using var gate = new SemaphoreSlim(Math.Max(1, Math.Min(MaxParallel, targets.Count)));
        using var fuse = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires for either reason, so every wait and probe below stops on a
        // caller cancel and on the total budget alike.
        fuse.CancelAfter(totalBudget ?? TotalBudget);
        var tok = fuse.Token;
        var finished = 0;
        // The per-location budget is measured separately inside TestOne, so one slow location
        // cannot use up another's time.
        var budget = locationBudget ?? LocationBudget;
        // The tasks are started with CancellationToken.None, so each one always runs; a target
        // that cannot get a slot before the token fires just returns and never reaches the Release
        // below.
        Task.WaitAll(targets.Select(t => Task.Factory.StartNew(() =>
        {
            // LongRunning gives a real thread per location.
            try { gate.Wait(tok); } catch (OperationCanceledException) { return; }
            try
            {
                SimScore.Entry entry;
                // An OperationCanceledException is not turned into a result; the target is dropped
                // from the outcome instead.
                try { entry = TestOne(t, net, h, tok, budget); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    h.Log($"شبیه‌ساز مسابقه {t.Name}: {ex.Message}");
                    entry = new SimScore.Entry(t.Id, t.Name, t.CountryCode,
                        LocationTestKind.Failed);
                }
                catch (OperationCanceledException) { return; }
                // An answer that arrives after the race ended is thrown away, even if TestOne
                // finished it, so a timeout never mixes late results into the table.
                if (tok.IsCancellationRequested) return;
                // Results are keyed by target id, so targets sharing an id all show whichever
                // entry was stored last.
                done[t.Id] = entry;
                // Usable entries also log their connection mode, and a missing mode is logged as
                // stun.
                h.Log($"شبیه‌ساز مسابقه {t.Name}: " + SimScore.Line(entry)
                    + (entry.Usable ? " · " + LocationTest.ModeWord(entry.Mode ?? "stun") : ""));
                // Interlocked gives each finishing target its own count from 1 to the total, and a
                // progress callback that throws is only logged.
                try { progress?.Invoke(Interlocked.Increment(ref finished), targets.Count); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { h.Log($"شبیه‌ساز مسابقه: {ex.Message}"); }
            }
            finally { gate.Release(); }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray());
        var cancelled = ct.IsCancellationRequested;
        // A caller cancel takes priority, so TimedOut is true only when the total budget alone
        // stopped the race.
        var timedOut = !cancelled && tok.IsCancellationRequested;
        if (timedOut)
            h.Log($"شبیه‌ساز مسابقه: وقت تمام شد؛ {done.Count} از {targets.Count} لوکیشن نتیجه داشت");
        // Rows follow the input order, and targets with no stored entry are filtered out by
        // OfType.
        return new Outcome(
            targets.Select(t => done.TryGetValue(t.Id, out var e) ? e : null).OfType<SimScore.Entry>().ToList(),
            cancelled, timedOut);
    }

    /// <summary>Probe one feature: its own plan decides the path and the
    /// servers; the cheapest measured server wins.</summary>
    public static SimScore.Entry TestOne(Target t, string net, Hooks h,
        CancellationToken ct, TimeSpan budget)
    {
        // Planning happens before the budget clock starts and cannot be cancelled, so the check
        // right after it catches a cancel that came during planning.
        var planned = h.Plan(t);
        if (ct.IsCancellationRequested)
            return new SimScore.Entry(t.Id, t.Name, t.CountryCode, LocationTestKind.Failed);
        var plan = planned.Plan;
        // Subscription or TierLocked is kept only when there is no plan at all; a plan with zero
        // configs reports Locked.
        if (plan is not { Configs.Count: > 0 })
            return new SimScore.Entry(t.Id, t.Name, t.CountryCode,
                planned.Plan == null && planned.Why is LocationTestKind.Subscription or LocationTestKind.TierLocked
                    ? planned.Why : LocationTestKind.Locked);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The location budget is shared by every server task for this location, and servers check
        // it only between attempts.
        bool over() => ct.IsCancellationRequested || clock.Elapsed > budget;
        // Up to three servers, probed concurrently; each walks its own
        // variants and modes in order.
        var servers = plan.Configs.Take(MaxServers).ToList();
        // Each server task writes only its own slot, so the array needs no locking.
        var results = new (SimScore.Entry? Entry, LocationTestKind Why)[servers.Count];
        // A single server is probed on the current thread rather than on a new one.
        if (servers.Count == 1)
            results[0] = TestServer(t, net, h, servers[0], ct, over);
        else
            Task.WaitAll(servers.Select((server, i) => Task.Factory.StartNew(() =>
                results[i] = TestServer(t, net, h, server, ct, over),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray());
        if (ct.IsCancellationRequested)
            return new SimScore.Entry(t.Id, t.Name, t.CountryCode, LocationTestKind.Failed);
        // Of the attempts that measure, the cheapest wins; of those that
        // do not, Worse picks the verdict with the strongest opinion.
        var measured = results.Select((r, i) => (r.Entry, servers[i].Label))
            .Where(x => x.Entry is not null).ToList();
        if (measured.Count > 0)
        {
            // OrderBy is stable, so when costs tie the earlier server wins, and the feature's own
            // pick comes first.
            var winner = measured.OrderBy(x => x.Entry!.Stats!.Cost).First();
            // The comparison line is logged only when several servers raced, and a server with no
            // usable entry shows its own failure kind.
            if (servers.Count > 1) h.Log($"شبیه‌ساز مسابقه {t.Name}: "
                + string.Join(" · ", results.Select((r, i) => $"{servers[i].Label} "
                    + SimScore.Line(r.Entry ?? new SimScore.Entry(t.Id, t.Name,
                        t.CountryCode, r.Why))))
                + " → بهترین " + winner.Label);
            return winner.Entry!;
        }
        // Worse keeps its first argument on a tie, so the fold starting at Failed gives, for
        // example, Cut from NoAnswer, Cut and Failed.
        var why = results.Aggregate(LocationTestKind.Failed, (w, r) => Worse(w, r.Why));
        // Silence earns one more generous try on the first server before
        // declaring that nobody answered.
        if (why == LocationTestKind.NoAnswer && !over())
        {
            // The retry uses the first expanded variant of the feature's own pick, with the
            // remembered mode for that host if there is one, otherwise the default order's first
            // mode.
            var server = plan.Configs[0].Expand()[0];
            var fallback = h.Recall(net, server.Host) is { } remembered
                ? FlowMode.Order(remembered)[0] : FlowMode.Order(null)[0];
            h.Log($"شبیه‌ساز مسابقه {t.Name}: یک بار دیگر امتحان می‌شود "
                + "(شاید سرور تازه این دستگاه را هنوز نشناخته)");
            var second = TryOnce(t, net, h, server, fallback, FirstWait, ct);
            // A usable retry is tagged with the first config's id, the same way TestServer tags
            // its winners.
            if (second.Usable) return second with { Server = plan.Configs[0].Id };
            // A failed retry can only strengthen the verdict, for instance from NoAnswer to Cut.
            why = Worse(why, second.Kind);
        }
        return new SimScore.Entry(t.Id, t.Name, t.CountryCode, why);
    }

    /// <summary>One server: every variant and remembered-first mode in
    /// order until one is usable, else the worst kind they showed.
    /// <paramref name="over"/> is the location's budget, checked between
    /// attempts only.</summary>
    static (SimScore.Entry? Entry, LocationTestKind Why) TestServer(Target t,
        string net, Hooks h, TunnelConfig server, CancellationToken ct, Func<bool> over)
    {
        // A server that expands to no variants or modes reports a plain Failed.
        var why = LocationTestKind.Failed;
        // The first attempt gets the generous wait, later ones 7 s.
        var first = true;
        foreach (var variant in server.Expand())
            foreach (var mode in FlowMode.Order(h.Recall(net, variant.Host)))
            {
                // The budget is skipped for the first attempt, so each server always gets at least
                // one probe even when the location's time is already spent.
                if (ct.IsCancellationRequested || (!first && over())) return (null, why);
                // The first attempt waits FirstWait (15) and each later one 7, so a server with
                // three modes can wait 15, then 7, then 7.
                var entry = TryOnce(t, net, h, variant, mode, first ? FirstWait : 7, ct);
                first = false;
                // The first usable attempt ends the walk, and remaining modes and variants are not
                // measured.
                if (entry.Usable) return (entry with { Server = server.Id }, why);
                why = Worse(why, entry.Kind);
            }
        return (null, why);
    }

    /// <summary>One probe, judged; a usable mode is remembered, a failure
    /// is logged with its reason.</summary>
    static SimScore.Entry TryOnce(Target t, string net, Hooks h, TunnelConfig path,
        string mode, double first, CancellationToken ct)
    {
        ProbeResult probe;
        // Probe errors other than cancellation become a failed probe that carries the error
        // message; a cancellation still propagates.
        try { probe = h.Probe(path, mode, first, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { probe = ProbeResult.Failed(ex.Message); }
        var entry = SimScore.Judge(t.Id, t.Name, t.CountryCode, probe, mode);
        // After cancellation, nothing is remembered or logged, so an interrupted probe neither
        // writes to the mode memory nor adds a failure line.
        if (ct.IsCancellationRequested) return entry;
        // The mode is remembered per network and host, which puts it first in FlowMode.Order the
        // next time that host is tried on this network.
        if (entry.Usable)
            h.Remember(net, path.Host, mode);
        else h.Log($"شبیه‌ساز مسابقه {t.Name} · {path.Label}"
            + (path.Via == "transit" ? " (از راه سرور ایران)" : "")
            + $" · {FlowMode.Name(mode)}: {SimScore.Line(entry)}"
            + (probe.Error is { Length: > 0 } e ? $" ({e})" : ""));
        return entry;
    }

    /// <summary>Of two failures, the one with an opinion wins: a channel's own
    /// <c>Cut</c> outranks a route's silence (<c>NoAnswer</c>), and any
    /// opinion outranks a plain failure.</summary>
    public static LocationTestKind Worse(LocationTestKind a, LocationTestKind b)
        => Rank(b) > Rank(a) ? b : a;

    /// <summary>One outcome's place in that order.</summary>
    static int Rank(LocationTestKind k) => k switch
    {
        LocationTestKind.Cut => 3,
        LocationTestKind.NoAnswer => 2,
        LocationTestKind.Subscription or LocationTestKind.TierLocked => 4,
        _ => 1,
    };
}
