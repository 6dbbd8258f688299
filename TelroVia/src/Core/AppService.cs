/*
 * Holds the automatic best-location search, the account block state and a few account calls of the
 * central service. TryStartFind checks that Auto can search and may republish a saved result for
 * this network; otherwise it registers a FindRun in _find and runs RunFind and FindCore. FindCore
 * pings the candidates in parallel, waits for a running location test, simulates matches with
 * plans fetched by SimPlan, and then decides. Results pass through PublishReady under _findLock,
 * which accepts only the run still held in _find, so CancelAutoFind and FindNetChanged keep
 * stopped runs from publishing. Block state comes from Api events and is guarded by _blockLock.
 * Account calls read the token under _acctLock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TelroVia.Ui;

namespace TelroVia.Core;

public sealed partial class AppService
{
    /// <summary>
    /// Guards the changes to _find, _ready, _readyNet and _readyAtMs, so a run ending and a result
    /// being published cannot interleave.
    /// </summary>
    private readonly object _findLock = new();
    /// <summary>
    /// The search in progress, or null. It is set and cleared only under _findLock. PublishReady
    /// and EndFind compare it by reference to tell a current run from a stopped one.
    /// </summary>
    private volatile FindRun? _find;
    // The finished pick: what the UI offers to connect.
    private volatile AutoFindResult? _ready;
    // The network key this result was picked on.
    private string? _readyNet;
    /// <summary>
    /// Unix milliseconds of the search that produced _ready. For a reused saved result this is the
    /// saved search's time, not the time it was republished. AutoFindNow ages the card from this
    /// value.
    /// </summary>
    private long _readyAtMs;
    // The network key of the uplink in use.
    private volatile string? _netKeyCache;

    // How many location plans the search may fetch in an hour.
    public const int SimFetchesPerHour = 40;

    // blocked-account state; set by the Api events from any request, watched by the UI
    private readonly object _blockLock = new();
    /// <summary>
    /// null means no block is known. OnAccepted, ClearBlock or DismissBlock set it back to null.
    /// </summary>
    private AccountBlock? _block;
    // the block came from our own sign-in attempt, not from a later request
    private bool _blockAtLogin;

    private readonly ConcurrentQueue<Toast> _toasts = new();

    private readonly object _acctLock = new();
    /// <summary>
    /// The last ping average per choice id. The search writes here as well as to its own per-run
    /// map, and a failed ping leaves the previous value.
    /// </summary>
    private readonly ConcurrentDictionary<string, double?> _pings = new();
    private volatile bool _closing;
    private AccountData? _acct;
    private volatile LatestInfo? _update;
    private DateTime _accountAt;
    private DateTime _serversAt;
    private DateTime _announcementsAt;
    private volatile IReadOnlyList<AnnouncementInfo> _announcements = Array.Empty<AnnouncementInfo>();
    private readonly SemaphoreSlim _announcementsLock = new(1, 1);
    private readonly ProblemReporter _problems;
    private readonly MatchReporter _matchReports;
    private readonly SearchReporter _searches;
    private volatile bool _matchGrace;
    private DateTime _latestAt;
    private DateTime _policyAt;
    private DateTime _gamesAt;
    private volatile AutoPolicy? _policy;
    private volatile bool _whatsNewDue;
    private DateTime _openNatAt;
    private bool? _openNat;
    private long _autoSince;
    private readonly SteamRoute _steamRoute = new();
    private readonly GameRoute _gameRoute = new();
    private readonly TrafficMeter _meter = new();
    private long _gameToastedSession;
    private long _routeSession;
    private long _toastedSession;
    private DateTime _reloadAt;
    private DateTime _verifyAt;
    private long _subscriptionAsks;
    private volatile PackageAlert? _subscriptionAlert;
    private volatile PackageAlert? _refusedAlert;
    private long _endedSession;
    private volatile IReadOnlyList<GateInfo>? _gates = [];
    private const bool HasImported = false;
    private const bool ImportedHasFec = false;
    private long _locationLockAsks;
    private volatile ServerChoice? _locationLock;
    private readonly object _dlLock = new();
    private string? _dlBestId;
    private DateTime _dlBestAt;
    private DateTime _wifiLocationAt;
    private bool? _wifiLocation;
    private readonly object _dnsOnlyLock = new();
    private LabDnsBackup? _dnsOnly;
    private long _dnsOnlySince;
    private volatile bool _dnsOnlyBusy;
    private volatile string? _dnsOnlyNote;
    private DateTime _tipsAt;
    private List<HealthTips.Tip>? _tipsDue;
    private readonly HealthTips.Load _otherLoad = new();
    private NetworkInterface? _loadNic;
    private int _loadNicIndex;
    private volatile IReadOnlyList<FoundGame>? _installed;
    private readonly Stopwatch _installedAt = new();
    private string? _installedSig;
    private int _installedBusy;
    private int _steamWait;
    private readonly InternetState _inet = new();
    private readonly Stopwatch _inetCards = new();
    private readonly Stopwatch _inetTest = new();
    private volatile bool _inetWifi;
    private int _inetBusy;
    private readonly object _testLock = new();
    private readonly Dictionary<string, LocationTestOutcome> _tests = new();
    private string? _testsNet;
    private string? _testRunning;
    private string? _probeServer;
    private CancellationTokenSource? _probeCts;
    private readonly Queue<DateTime> _testFetches = new();
    private int _netCheckQueued;
    private const int NetMaxServers = 3;
    private volatile NetRaw? _netBefore;
    private int _netBusy;
    private volatile bool _netForce;
    private readonly Stopwatch _netSince = Stopwatch.StartNew();
    private IReadOnlyList<MultiLink.Card>? _netCards;
    private long _netCardsAt;
    private DateTime _notifyAt;
    public volatile bool WindowInFront;
    private readonly PhotoCache _photo = new(PhotoCache.DefaultDir);
    private readonly object _photoLock = new();
    private int _photoBusy;
    private int _photoSyncing;
    private long _photoRev;
    private readonly Dictionary<string, (string, long)> _isp = new();
    private const long IspRetryMs = 180000L;
    private const int FirstMetric = 10;
    private const int HealthEchoes = 10;
    private volatile string? _healthDone;
    private int _healthBusy;
    public const string HotspotPrefix = "192.168.137.";
    private readonly object _sharedLock = new();
    private DateTime _sharedAt;
    private IReadOnlyList<SharedDevice>? _shared;
    private HashSet<string>? _sharedKnown;
    private readonly object _inboxLock = new();
    private List<VideoInfo>? _videos;
    private DateTime _videosAt;
    private List<TicketInfo>? _inboxTickets;
    private DateTime _inboxAt;
    private HashSet<string>? _inboxKnown;
    private VideoRelay? _videoRelay;

    /// <summary>
    /// Win32 call that gives the index of the interface with the best route to an IPv4 destination.
    /// It returns 0 on success and an error code otherwise.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
    private static extern int GetBestInterface(uint destination, out uint ifIndex);

    // Runs an account call with the saved token, read under the lock but never held across the
    // network call. A missing sign-in or a failed request comes back as the message.
    private async Task<(JsonNode? Body, string? Error)> WithAccount(Func<string, Task<JsonNode?>> call)
    {
        // The token is copied out so that _acctLock is released before the await.
        string token;
        lock (_acctLock)
        {
            // Nothing is sent when no one is signed in. The caller gets the sign-in message as the
            // error.
            if (_acct == null) return (null, L.T("اول وارد حسابت شو"));
            token = _acct.Token;
        }
        try
        {
            // Only ApiException is turned into a message. Any other exception reaches the caller.
            var body = await call(token).ConfigureAwait(false);
            return (body, null);
        }
        catch (ApiException ex)
        {
            // a network failure has its own line
            return (null, ex.IsNetwork
                ? L.T("سایت جواب نداد؛ کمی بعد دوباره امتحان کن")
                : ex.Message);
        }
    }

    // The account's bypass IPs: load the list, add this PC's, remove one. Every call returns the
    // list as the server sent it, so the editor only shows what the server returned.
    public async Task<(DnsIpList List, string? Error)> DnsIps()
    {
        // Parse also runs on the null body of a failed call, so each list method returns a list
        // together with the error.
        var (body, err) = await WithAccount(t => Api.DnsIps(t)).ConfigureAwait(false);
        return (DnsIpList.Parse(body), err);
    }

    public async Task<(DnsIpList List, string? Error)> AddDnsIp()
    {
        var (body, err) = await WithAccount(t => Api.RegisterDnsIp(t)).ConfigureAwait(false);
        return (DnsIpList.Parse(body), err);
    }

    public async Task<(DnsIpList List, string? Error)> RemoveDnsIp(string ip)
    {
        var (body, err) = await WithAccount(t => Api.RemoveDnsIp(t, ip)).ConfigureAwait(false);
        return (DnsIpList.Parse(body), err);
    }

    // Sends a one-time code to the address. null on success, otherwise the error message.
    public async Task<string?> SendEmailCode(string email)
    {
        var (_, err) = await WithAccount(t => Api.EmailStart(t, email)).ConfigureAwait(false);
        return err;
    }

    // Confirms the address with the code; on success the account is read again.
    public async Task<string?> VerifyEmail(string email, string code)
    {
        var (_, err) = await WithAccount(t => Api.EmailVerify(t, email, code)).ConfigureAwait(false);
        // The account is reloaded only when verification succeeded.
        if (err == null) RefreshAccount();
        return err;
    }

    /// <summary>
    /// The single clock for the search's timestamps (_readyAtMs and the saved result ages), in Unix
    /// milliseconds.
    /// </summary>
    static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The choices the search tests: searchable and not manual, so the result is always
    // something the user could have connected by hand.
    private List<ServerChoice> SearchCandidates()
        => AllChoices().Where(c => LocationLocks.Searchable(c) && !c.Manual).ToList();

    // Fills the cached network key from the current uplink unless it is already known.
    private void WarmNetKey()
    {
        try
        {
            // Does nothing once the app is closing or the key is already cached.
            if (_closing || _netKeyCache != null) return;
            var up = Engine.FindUplink();
            // _closing is checked again because finding the uplink can take time.
            if (up != null && !_closing) _netKeyCache = FlowMode.NetKey(up);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) { }
    }

    // The UI's read-only view: while a search runs show its progress; once a result is ready,
    // keep showing it until it is connected, the mode changes or it gets too old.
    private AutoFindInfo? AutoFindNow()
    {
        // A single read of the volatile field, so the rest works on one run even if another thread
        // clears _find meanwhile.
        var run = _find;
        if (run != null)
        {
            var elapsed = (DateTime.UtcNow - run.StartedAt).TotalSeconds;
            // The UI poll doubles as a watchdog: a run older than FindWatchdog is cancelled from
            // here with a warning, and nothing is shown.
            if (elapsed > FindWatchdog.TotalSeconds)
            {
                Log.Write("پیدا کردن بهترین لوکیشن بیش از حد طول کشید؛ متوقف شد");
                CancelAutoFind(BestLocation.Stuck, "warn");
                return null;
            }
            return new AutoFindInfo(AutoFindStage.Searching, run.Phase, run.Done, run.Total, elapsed, null);
        }
        // Quick check without the lock. The field is read again under the lock because another
        // thread may clear it in between.
        var card = _ready;
        if (card == null) return null;
        lock (_findLock)
        {
            card = _ready;
            if (card == null) return null;
            // connected already, mode switched, or past the reuse age: do not show the card
            if (!AutoChosen || Direct || Engine.State.Up || NowMs() - _readyAtMs > BestLocation.ReuseFor.TotalMilliseconds)
            {
                _ready = null;
                return null;
            }
        }
        // The Ready stage carries the card with zero progress counters.
        return new AutoFindInfo(AutoFindStage.Ready, "", 0, 0, 0d, card);
    }

    public bool Finding => _find != null;

    // Starts a search for the best location on this network, or shows a recent result for it.
    // false if Auto is not in a state to search at all.
    private bool TryStartFind(bool force)
    {
        // Any of these means Auto cannot search now, so the method returns false.
        if (_closing || Direct || !AutoChosen || Engine.State.Up) return false;
        var decision = AutoMode.Pick(AllChoices(), Account, _policy);
        // A search happens only when Pick names no target and returns a choice that is neither a
        // gate nor a download; a null choice also stops here.
        if (decision.Target != default || decision.Choice is not { Gate: false, Download: false })
            return false;
        var candidates = SearchCandidates();
        // With fewer than two candidates there is nothing to compare.
        if (candidates.Count < 2) return false;
        if (!NetCheck.HasNetworkNow())
        {
            Log.Write("بهترین لوکیشن: اینترنت کامپیوتر وصل نیست؛ چیزی شروع نشد");
            Toast(NetCheck.NoInternet, "error");
            // Returns true without a search: the request was answered with the no-internet toast.
            return true;
        }
        if (!force)
        {
            // Reuse needs the cached network key. When it is null, a full search starts, and
            // FindCore checks the saved result again once it knows the key.
            var net = _netKeyCache;
            if (net != null && SavedCard(net, candidates) is { } saved)
            {
                // Passing a null run publishes whatever _find holds.
                PublishReady(null, saved.Card, net, saved.AtMs);
                Log.Write("بهترین لوکیشن: نتیجه\u200Cی چند دقیقه پیش، " + saved.Card.Name);
                return true;
            }
        }

        var run = new FindRun();
        lock (_findLock)
        {
            // Another call started a run first, so that run is kept and this one is dropped.
            if (_find != null) return true;
            _find = run;
            // The old card is cleared so it never shows next to the progress of a new search.
            _ready = null;
        }
        Log.Write("پیدا کردن بهترین لوکیشن برای این اینترنت…");
        Bg(() => RunFind(run, force));
        return true;
    }

    // The server the last saved search found usable for this location on this network, if it
    // is still among the configs; null otherwise.
    private string? SimWinner(string locationId, IReadOnlyList<TunnelConfig> configs)
    {
        // With fewer than two configs there is no server to pick.
        if (configs.Count < 2) return null;
        var saved = SimScore.FromJson(Prefs.SimLast);
        var net = FlowMode.NetKey(Engine.Uplink ?? WinNet.FallbackUplink());
        // Without a saved search, or when it is not fresh for the current network key, null is
        // returned.
        if (saved == null || !saved.Fresh(net, NowMs()))
            return null;
        var entry = saved.Entries.FirstOrDefault(x => x.Selection == locationId && x.Usable);
        var server = entry?.Server;
        // The saved server must still be among the configs offered.
        return server != null && configs.Any(c => c.Id == server) ? server : null;
    }

    // A stored result for this network, if it can still be reused and names one of the
    // candidates; otherwise null.
    private (AutoFindResult Card, long AtMs)? SavedCard(string net, IReadOnlyList<ServerChoice> cands)
    {
        var raw = Prefs.SimLast;
        var saved = SimScore.FromJson(raw);
        if (saved == null || !BestLocation.CanReuse(saved, net, NowMs())) return null;
        // Reuse takes the stored simulation, the pings stored in the same raw JSON and the ids of
        // the current candidates.
        var card = BestLocation.Reuse(saved, BestLocation.PingsOf(raw), cands.Select(c => c.Id).ToList());
        if (card?.ChoiceId == null) return null;
        var c = cands.First(x => x.Id == card.ChoiceId);
        // Name and country code come from the current choice, so the card matches today's server
        // list.
        return (card with { Name = c.Name, CountryCode = c.CountryCode }, saved.AtMs);
    }

    // Publishes a result unless its run was stopped: nothing that finished late ever turns
    // the result on again. A null run publishes unconditionally.
    private bool PublishReady(FindRun? run, AutoFindResult card, string net, long atMs)
    {
        lock (_findLock)
        {
            // A cancelled or replaced run no longer equals _find, so its late result is discarded.
            if (run != null && !ReferenceEquals(_find, run)) return false;
            // Clearing _find ends the run, so Finding turns false at the same moment the card
            // appears.
            _find = null;
            _ready = card;
            _readyNet = net;
            _readyAtMs = atMs;
            return true;
        }
    }

    // Ends a run unless it was stopped already.
    private bool EndFind(FindRun run)
    {
        lock (_findLock)
        {
            // false when CancelAutoFind or PublishReady cleared the run first.
            if (!ReferenceEquals(_find, run)) return false;
            _find = null;
            return true;
        }
    }

    private void RunFind(FindRun run, bool force)
    {
        // The token is taken before the work starts, so the check after the finally still sees a
        // cancel.
        var ct = run.Cts.Token;
        var connect = false;
        try
        {
            connect = FindCore(run, force, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Write("پیدا کردن بهترین لوکیشن: " + ex.Message);
            // The warning shows only if this call ended the run, so a run that was already stopped
            // does not toast twice.
            if (EndFind(run)) Toast(BestLocation.Broke, "warn");
        }
        finally
        {
            // Ends the run on every path, including the returns that publish nothing. After a
            // publish it just returns false.
            EndFind(run);
        }
        // Connect runs after the finally, so _find is already null, and only if neither a cancel
        // nor shutdown came in.
        if (connect && !ct.IsCancellationRequested && !_closing)
            Connect(null, 0);
    }

    // The whole search: ping every candidate, run the match simulation on each, then decide.
    // true means there is nothing to search and a plain connect should follow.
    private bool FindCore(FindRun run, bool force, CancellationToken ct)
    {
        var up = Engine.FindUplink();
        if (up == null)
        {
            Log.Write("بهترین لوکیشن: کارت شبکه\u200Cی فیزیکی پیدا نشد؛ اتصال معمولی");
            // Without a physical uplink, true is returned so the caller connects normally.
            return true;
        }
        ct.ThrowIfCancellationRequested();
        var net = FlowMode.NetKey(up);
        // The key is cached, and stored on the run so that FindNetChanged can cancel this run if
        // the network changes.
        _netKeyCache = net;
        run.Net = net;
        // MinValue means never loaded. Servers and account are loaded first so the choices below
        // are current.
        if (_serversAt == DateTime.MinValue) RefreshServers();
        if (_accountAt == DateTime.MinValue) RefreshAccount();
        ct.ThrowIfCancellationRequested();

        // The same checks as TryStartFind, repeated because servers or account may have just
        // changed.
        var decision = AutoMode.Pick(AllChoices(), Account, _policy);
        var candidates = SearchCandidates();
        if (decision.Target != default || decision.Choice is not { Gate: false, Download: false } || candidates.Count < 2)
            return true;

        // The second chance to reuse a saved result, for starts where the network key was not
        // cached yet.
        if (!force && SavedCard(net, candidates) is { } saved)
        {
            if (PublishReady(run, saved.Card, net, saved.AtMs))
                Log.Write("بهترین لوکیشن: نتیجه\u200Cی چند دقیقه پیش، " + saved.Card.Name);
            // No connect follows. If PublishReady refused, the run had been stopped.
            return false;
        }

        run.Phase = "ping";
        var pings = new ConcurrentDictionary<string, double?>();
        // Each ping blocks, so each task is long-running with its own thread. WaitAll stops
        // waiting after PingMax, and pings still out are simply missing. The tasks take no token,
        // so cancellation is checked after the wait.
        Task.WaitAll(candidates.Select(c => Task.Factory.StartNew(() =>
        {
            try
            {
                // A ping that throws leaves its id out of the map, and the decision then gets null
                // for it.
                var avg = WinNet.PingStats(c.Host, 3, up.Src, 0.2).Avg;
                pings[c.Id] = avg;
                _pings[c.Id] = avg;
            }
            catch (Exception ex) when (ex is PingException or InvalidOperationException or SocketException) { }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray(), PingMax);
        ct.ThrowIfCancellationRequested();
        // A snapshot, so pings finishing after the timeout do not change what the decision sees.
        var pingsNow = new Dictionary<string, double?>(pings);

        // A location test already running gets up to 40 seconds to finish first.
        var wait = Stopwatch.StartNew();
        // Polls every 200 ms, and the wait on the token's handle ends at once on cancel.
        while (_testRunning != null && wait.Elapsed < TimeSpan.FromSeconds(40))
        {
            ct.WaitHandle.WaitOne(200);
            ct.ThrowIfCancellationRequested();
        }

        run.Total = candidates.Count;
        run.Phase = "sim";
        var targets = candidates.Select(c => new LocationSim.Target(c.Id, c.Name, c.CountryCode)).ToList();
        // The hooks give the simulation the plan fetch, a probe bound to the uplink's interface
        // index, and reading and saving the flow mode per network and host.
        var hooks = new LocationSim.Hooks(
            SimPlan,
            (path, mode, first, token) => AwgProbe.Run(path, mode, up.IfIndex, first, token, 20),
            (n, host) => Prefs.FlowModeFor(n, host),
            (n, host, mode) =>
            {
                Prefs.RememberFlowMode(n, host, mode);
                Prefs.Save();
            },
            Log.Write);
        // The progress callback may come from several threads. Max under the run's lock keeps Done
        // from going backwards.
        var outcome = LocationSim.Run(targets, net, hooks, ct, (done, _) =>
        {
            lock (run)
            {
                run.Done = Math.Max(run.Done, done);
            }
        });
        ct.ThrowIfCancellationRequested();

        // Locked choices are simulated but left out of the decision, so they are never offered.
        var found = candidates
            .Where(c => LockedChoice(c.Id) == null)
            .Select(c => new FindCandidate(c.Id, c.Name, c.CountryCode, pingsNow.GetValueOrDefault(c.Id)))
            .ToList();
        var card = BestLocation.Decide(outcome.Entries, found);
        // When nothing worked and the PC has no internet, the card gives the no-internet reason
        // instead of the simulation's.
        if (card.ChoiceId == null && !NetCheck.HasNetworkNow())
            card = card with { Reason = NetCheck.NoInternet, Note = null };
        var at = NowMs();
        // Only a real pick that is not ping-only is saved, so SavedCard never reuses a ping-only
        // guess.
        if (card.ChoiceId != null && !card.PingOnly)
        {
            Prefs.SimLast = BestLocation.ToJson(net, at, outcome.Entries, found);
            Prefs.Save();
        }
        // Logs only if the result was actually published.
        if (PublishReady(run, card, net, at))
        {
            Log.Write(card.ChoiceId == null
                ? "بهترین لوکیشن: هیچ لوکیشنی جواب نداد"
                : "بهترین لوکیشن: " + card.Name + "، " + card.Reason + (card.PingOnly ? " (فقط پینگ)" : ""));
        }
        return false;
    }

    private LocationSim.PlanResult SimPlan(LocationSim.Target t)
    {
        // Plan fetches are capped at SimFetchesPerHour. Past the cap the target fails without a
        // request.
        if (!TakeTestFetch(SimFetchesPerHour))
        {
            Log.Write("شبیه\u200Cساز مسابقه " + t.Name + ": تست\u200Cهای این یک ساعت زیاد بود");
            return new LocationSim.PlanResult(null, LocationTestKind.Failed);
        }
        var (plan, error) = FetchLocationPlan(t.Id, true, out var status);
        if (plan != null) return new LocationSim.PlanResult(plan, LocationTestKind.Failed);
        Log.Write($"شبیه\u200Cساز مسابقه {t.Name}: فهرست سرورها گرفته نشد ({error})");
        // A failed fetch is classed as tier-locked first, then forbidden on status 403, otherwise
        // unavailable.
        if (LockedChoice(t.Id) != null) return new LocationSim.PlanResult(null, LocationTestKind.TierLocked);
        return new LocationSim.PlanResult(null, status == 403 ? LocationTestKind.Forbidden : LocationTestKind.Unavailable);
    }

    /// <summary>
    /// The run is taken out under the lock, and the cancel happens outside it.
    /// </summary>
    private bool CancelAutoFind(string? why = null, string kind = "info")
    {
        FindRun? run;
        lock (_findLock)
        {
            run = _find;
            _find = null;
        }
        if (run == null) return false;
        try
        {
            // If the source was already disposed, there is nothing left to cancel.
            run.Cts.Cancel();
        }
        catch (ObjectDisposedException) { }
        Log.Write("پیدا کردن بهترین لوکیشن متوقف شد");
        if (why != null) Toast(why, kind);
        return true;
    }

    /// <summary>
    /// Leaves _readyAtMs unchanged; it is read only together with a non-null _ready.
    /// </summary>
    private void DropReady()
    {
        lock (_findLock)
        {
            _ready = null;
            _readyNet = null;
        }
    }

    // The uplink changed: remember its key, stop a search running on another network and
    // drop a result picked on another network.
    private void FindNetChanged(string net)
    {
        _netKeyCache = net;
        var run = _find;
        // A run whose Net is still null has not read the uplink yet and is not cancelled.
        if (run != null && run.Net != null && run.Net != net)
            CancelAutoFind(BestLocation.Broke, "warn");
        string? readyNet;
        lock (_findLock)
        {
            readyNet = _readyNet;
        }
        // A result whose network key differs from the new one is dropped, including one with a
        // null key.
        if (_ready != null && readyNet != net)
        {
            DropReady();
            Log.Write("شبکه عوض شد؛ نتیجه\u200Cی بهترین لوکیشن پاک شد");
        }
    }

    public bool ConnectBest()
    {
        var r = _ready;
        // r is one snapshot, so the card checked here is the card connected. The method refuses
        // without admin rights, a pick, an idle engine, or while a search runs or a tunnel is up.
        if (!Admin || r?.ChoiceId == null || Engine.Busy != null || _find != null || Engine.State.Up)
            return false;
        Bg(() => ConnectFound(r));
        return true;
    }

    public bool CancelSearch() => CancelAutoFind(BestLocation.Cancelled, "info");

    public bool FindAgain()
    {
        // The saved pick is cleared as well, so the forced search starts from nothing.
        if (!Admin || Engine.Busy != null || _find != null || Engine.State.Up) return false;
        DropReady();
        Prefs.SimLast = null;
        Prefs.Save();
        return TryStartFind(true);
    }

    private void ConnectFound(AutoFindResult r)
    {
        // The id is resolved again, because the location may have left the list or Auto may no
        // longer be chosen since the card was made.
        var choice = AutoChosen ? SearchCandidates().FirstOrDefault(x => x.Id == r.ChoiceId) : null;
        DropReady();
        if (choice == null)
        {
            Toast(BestLocation.Gone, "warn");
            // The saved result is cleared too, so the same vanished pick is not offered again.
            Prefs.SimLast = null;
            Prefs.Save();
            return;
        }
        Log.Write("خودکار: " + choice.Name + " (بهترین لوکیشن برای این اینترنت)");
        Connect(choice, 0);
    }

    public AccountBlock? Block
    {
        get
        {
            lock (_blockLock) return _block;
        }
    }

    public bool BlockAtLogin
    {
        get
        {
            lock (_blockLock) return _block != null && _blockAtLogin;
        }
    }

    private void WatchBlocks()
    {
        // These events can fire from any request's thread, which is why both handlers take
        // _blockLock.
        Api.Blocked += OnBlocked;
        Api.Accepted += OnAccepted;
    }

    private void OnBlocked(ApiException e)
    {
        var block = AccountBlock.From(e);
        // Ignored unless the error converts to a block and someone is signed in.
        if (block == null || !SignedIn) return;
        bool fresh;
        lock (_blockLock)
        {
            // Only the first block, or one that replaces a sign-in block, is logged and stops the
            // tunnels. Repeated errors just update the stored block.
            fresh = _block == null || _blockAtLogin;
            // A sign-in block is not passed to Keep as the previous block.
            _block = AccountBlock.Keep(block, _blockAtLogin ? null : _block);
            _blockAtLogin = false;
        }
        if (!fresh) return;
        Log.Write("حساب مسدود است: " + block.Message);
        Bg(StopForBlock);
    }

    private void OnAccepted()
    {
        lock (_blockLock)
        {
            // A sign-in block is not cleared by a later successful request, only by DismissBlock
            // or ClearBlock.
            if (_block == null || _blockAtLogin) return;
            _block = null;
        }
        Log.Write("مسدودی حساب برداشته شد");
        // Resetting the timestamps makes the account and server list load again.
        _accountAt = DateTime.MinValue;
        _serversAt = DateTime.MinValue;
    }

    // Stops what the site serves: its own tunnels and gates, and the DNS-only mode.
    private void StopForBlock()
    {
        var s = Engine.State;
        // Only the site's own connections are stopped: an awg tunnel that is not the imported
        // config, or a gate that is a site choice. Other connections stay up.
        if (s.Up && ((s.Mode == "awg" && s.ServerId != "imported") || (s.Mode == "gate" && GateInfo.IsSiteChoice(s.ServerId))))
            Disconnect();
        if (DnsOnlyOn) DnsOnlyStop();
    }

    private void ClearBlock()
    {
        lock (_blockLock)
        {
            _block = null;
            _blockAtLogin = false;
        }
    }

    private void BlockedAtSignIn(AccountBlock b)
    {
        lock (_blockLock)
        {
            _block = b;
            _blockAtLogin = true;
        }
        Log.Write("ورود انجام نشد: حساب مسدود است");
    }

    /// <summary>
    /// Only a sign-in block can be dismissed. A block reported by a later request stays until
    /// OnAccepted or ClearBlock.
    /// </summary>
    public void DismissBlock()
    {
        lock (_blockLock)
        {
            if (!_blockAtLogin) return;
            _block = null;
            _blockAtLogin = false;
        }
    }

    /// <summary>Sends the blocked account's corrected name with the block's rename token; the
    /// block the site answers with (now holding the pending name) replaces the shown one.</summary>
    public async Task<NameResult> SendBlockedName(string first, string last)
    {
        if (AccountBlock.Check(first, last) is { } bad) return new NameResult(false, bad.Item2, bad.Item1);
        string? token;
        lock (_blockLock) token = _block?.RenameToken;
        if (token == null) return new NameResult(false, L.T("این درخواست دیگر معتبر نیست؛ دوباره وارد شو"));
        try
        {
            var now = await Api.BlockedName(token, first, last).ConfigureAwait(false);
            lock (_blockLock) if (_block != null) _block = AccountBlock.Keep(now, _block);
            Log.Write("نام تازه برای بررسی مسدودی فرستاده شد");
            return new NameResult(true);
        }
        catch (ApiException ex) { return new NameResult(false, ex.Message, ex.Field); }
    }

    public async Task<NameChange> ChangeName(string first, string last)
    {
        // Rejected locally before any request. The check's second item becomes the message and its
        // first the field.
        if (AccountBlock.Check(first, last) is { } bad)
            return new NameChange(false, false, bad.Item2, bad.Item1);
        string token;
        lock (_acctLock)
        {
            if (_acct == null) return new NameChange(false, false, L.T("اول وارد حسابت شو"), null);
            token = _acct.Token;
        }
        try
        {
            var (firstName, lastName) = await Api.ChangeName(token, first, last).ConfigureAwait(false);
            // The cached account takes the names the server returned, its name warning is cleared,
            // and it is saved, all under _acctLock.
            lock (_acctLock)
            {
                if (_acct?.Info is { } info)
                {
                    _acct.Info = info with { FirstName = firstName, LastName = lastName, NameWarning = null };
                    AccountStore.Save(_acct);
                }
            }
            Log.Write("نام حساب اصلاح شد");
            _accountAt = DateTime.MinValue;
            return new NameChange(true, false, null, null);
        }
        catch (ApiException ex) when (ex.Status == 403 && ex.Code == "name_change_closed")
        {
            _accountAt = DateTime.MinValue;
            // The second flag marks that name changes are closed. The account is reloaded so that
            // its state updates.
            return new NameChange(false, true, NameWarning.Closed, null);
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            // A 401 rejects the saved token, and the server's message is returned.
            TokenRejected();
            return new NameChange(false, false, ex.Message, null);
        }
        catch (ApiException ex)
        {
            // The field is passed on only when the server names one of the two name fields.
            var field = ex.Field is "firstName" or "lastName" ? ex.Field : null;
            return new NameChange(false, false, ex.Message, field);
        }
    }
}
