/*
 * Chooses which server or location to use, keeps locations that the account's subscription does
 * not open out of that choice, measures download paths, and fetches tunnel settings from the
 * service with a fallback to the cached copy. The account in _acct is read and changed only under
 * _acctLock, and the remembered best download path only under _dlLock. When an API error marks a
 * location as locked, the account is saved, and DropLockedChoice may move the saved preference to
 * automatic. State() builds one snapshot for the interface from all of this, and Power() decides
 * in a fixed order whether a press starts, stops or only warns.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using TelroVia.Ui;
using static TelroVia.Core.WinNet;

namespace TelroVia.Core;

public sealed partial class AppService
{
	void DropLockedChoice()
	{
		var saved = Prefs.ActiveServer;
		if (saved is null or "auto") return;
		var all = AllChoices();
		// Goes on only when LocationLocks.Saved maps the saved id to "auto" for the current
		// choices.
		if (LocationLocks.Saved(saved, all) is not "auto") return;
		var c = all.FirstOrDefault(c => c.Id == saved);
		// A saved id that is no longer in the list is left as it is, and no toast is shown.
		if (c is null) return;
		Prefs.ActiveServer = "auto";
		Prefs.Save();
		DropReady();
		Log.Write($"لوکیشن انتخاب‌شده ({c.Name}) برای اشتراک این حساب باز نیست ({c.Access?.Badge}); «خودکار» انتخاب شد");
		Toast(LocationLocks.MovedToAuto(c.Name), "info");
	}

	ServerChoice? LockedChoice(string id)
		=> AllChoices().FirstOrDefault(c => c.Id == id && c.TierLocked);

	void MarkLocationLocked(string id, string message, string? minTier)
	{
		// The check, the rewrite and the save happen under one lock, so another thread cannot swap
		// _acct in between; an id the account does not list changes nothing.
		lock (_acctLock)
		{
			if (_acct is null || !_acct.Servers.Any(s => s.Id == id)) return;
			_acct.Servers = LocationLocks.Lock(_acct.Servers, id, message, minTier);
			AccountStore.Save(_acct);
		}
		_pings.TryRemove(id, out _);
		Log.Write($"سایت گفت این لوکیشن برای اشتراک این حساب باز نیست ({(minTier ?? "-")})؛ دیگر امتحان نمی‌شود");
		// Runs outside the lock because it reads the choices and saves the preferences again.
		DropLockedChoice();
	}

	void AskLocationLock(ServerChoice c)
	{
		Log.Write($"{c.Name}: این لوکیشن برای اشتراک این حساب باز نیست ({c.Access?.Badge})");
		_locationLock = c;
		// The counter changes on each ask, so State() readers can tell a new ask apart even when
		// _locationLock holds the same choice as before.
		Interlocked.Increment(ref _locationLockAsks);
	}

	ServerChoice? DownloadPathChoice()
	{
		// Returns null unless the path preference is "download". Otherwise it uses the remembered
		// best path while it is younger than DownloadProbe.Fresh and still offered, then falls
		// back to the first download choice, or null when there is none.
		if (Prefs.PathPref != "download") return null;
		var chain = AllChoices().Where(c => c.Download).ToList();
		string? best;
		DateTime at;
		lock (_dlLock) { best = _dlBestId; at = _dlBestAt; }
		var c = best != null && DateTime.UtcNow - at < DownloadProbe.Fresh
			? chain.FirstOrDefault(c => c.Id == best) : null;
		return c ?? chain.FirstOrDefault();
	}

	(ServerChoice? Win, DownloadMeasure? Best) FindBestDownload(bool all, Action<double>? progress = null)
	{
		var chain = AllChoices().Where(c => c.Download).ToList();
		if (chain.Count == 0) return (null, null);
		// With all false, a fresh and still-offered winner is returned without measuring, and Best
		// is null.
		lock (_dlLock)
			if (!all && _dlBestId != null && DateTime.UtcNow - _dlBestAt < DownloadProbe.Fresh)
			{
				var known = chain.FirstOrDefault(c => c.Id == _dlBestId);
				if (known is not null) return (known, null);
			}
		// A lone path is returned without measuring unless every path is wanted.
		if (chain.Count == 1 && !all) return (chain[0], null);
		// Uses the current uplink while the tunnel is up, or otherwise looks one up.
		var uplink = Engine.State.Up ? Engine.Uplink : Engine.FindUplink();
		var order = DownloadProbe.Order(chain, c => c.PingMs);
		var done = new List<DownloadMeasure>();
		var i = 0;
		// Paths are tried in DownloadProbe.Order by ping. With all false, the loop stops at the
		// first path reaching 8 Mbps: if A gives 3 and B gives 9, C is never measured.
		foreach (var c in order)
		{
			i++;
			var gate = GateFor(c.Id);
			// Paths without a gate are skipped but still counted in i, so the log numbering
			// includes them.
			if (gate == null) continue;
			// A failed measurement is still recorded, with null values, so Best sees every path
			// that was tried.
			var m = DownloadProbe.Measure(gate, uplink, 3, 0, progress).M
				?? new DownloadMeasure(c.Id, null, null, null);
			done.Add(m);
			Log.Write($"آزمون دانلود سریع {i} از {order.Count}: {(m.Down is double d ? $"{d} Mbps" : "چیزی رد نشد")}");
			if (!all && m.Down is >= 8) break;
		}
		var best = DownloadProbe.Best(done);
		// The time is stamped even when best is null; this clears the id, so DownloadPathChoice
		// falls back to the first path.
		lock (_dlLock) { _dlBestId = best?.ChoiceId; _dlBestAt = DateTime.UtcNow; }
		if (best == null)
		{
			Log.Write("هیچ‌کدام از مسیرهای دانلود سریع جواب نداد؛ اولین مسیر فهرست امتحان می‌شود");
			return (chain[0], null);
		}
		if (best.Down is < 2) Log.Write("سرعت همه‌ی مسیرهای دانلود سریع روی این اینترنت پایین است");
		return (chain.FirstOrDefault(c => c.Id == best.ChoiceId), best);
	}
	(PingResult? Result, string? Error) DownloadTest(Action<SpeedUpdate> progress)
	{
		// One id, taken from the Unix seconds, tags every update of this run.
		var rid = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var blank = new PingResult(null, true, rid, null, null);
		// While the paths are searched, each progress value is sent as a "down" update on an empty
		// result, rounded to one decimal.
		var win = FindBestDownload(true, v => progress(new SpeedUpdate("down", blank with { Down = Math.Round(v, 1) }))).Win;
		if (win == null || GateFor(win.Id) is not { } gate)
			return (null, $"{DownloadServer.Name}{L.T(" الان در دسترس نیست")}");
		var uplink = Engine.State.Up ? Engine.Uplink : Engine.FindUplink();
		// The winner is then measured again with Measure's default settings, and that result is
		// the one reported.
		var (m, err) = DownloadProbe.Measure(gate, uplink);
		if (m == null) return (null, err ?? L.T("تست ناموفق بود"));
		var ping = Engine.PingGate(gate.Host, gate.Port).Ms;
		var r = new PingResult(ping, false, rid, m.Down, m.Up);
		// Updates go out in the order ping, down-done, done; the first hides Down and Up, the
		// second only Up, so those values appear step by step.
		progress(new SpeedUpdate("ping", r with { Down = null, Up = null }));
		progress(new SpeedUpdate("down-done", r with { Up = null }));
		Log.Write($"تست دانلود سریع: پینگ {(ping is double p ? $"{ping} ms" : "بدون پاسخ")}، دانلود {(m.Down is double d1 ? $"{m.Down} Mbps" : "ناموفق")}، آپلود {(m.Up is double u1 ? $"{m.Up} Mbps" : "ناموفق")}");
		Prefs.LastPing = r;
		Prefs.Save();
		progress(new SpeedUpdate("done", r));
		return (r, null);
	}

	public AppState State()
	{
		// The engine status is read only with admin rights; otherwise an empty Status is used.
		var st = Admin ? Engine.Status() : new Status();
		Usage.Tick();
		var toasts = new List<Toast>();
		while (_toasts.TryDequeue(out var t)) toasts.Add(t);
		AccountInfo? info;
		string? id;
		lock (_acctLock)
		{
			info = _acct?.Info;
			id = _acct?.Identifier;
		}
		var menu = Choices();
		// A download path wins while that preference is on. Otherwise DownloadServer.Pick uses the
		// saved id, with locked ids already mapped to "auto".
		var downloadChoice = DownloadPathChoice() ?? DownloadServer.Pick(menu, LocationLocks.Saved(Prefs.ActiveServer, menu));
		var preview = downloadChoice is { Auto: true }
			? AutoMode.Pick(AllChoices(), info, _policy) : null;
		var choice = downloadChoice is { Auto: true } ? preview!.Choice : downloadChoice;
		// A gate choice is never imported; a null choice counts as imported.
		var imported = choice?.Gate != true && (choice?.Imported == true || choice is null);
		return new AppState(
			st, Engine.Busy, Recorder.Live, toasts, Matches.Count(),
			GamepadBattery(), Log.Seq, Admin, Usage.Info, info,
			SignedIn: id != null, Identifier: id, ImportedName: ImportedName,
			Servers: menu, Active: choice?.Id, Update: _update, Imported: imported)
		{
			Announcements = _announcements,
			NewVideos = NewVideosNow(),
			NewAnswers = NewAnswersNow(),
			WifiLocation = WifiLocationNow(),
			OpenNat = OpenNatNow(),
			SubscriptionAsks = Interlocked.Read(ref _subscriptionAsks),
			SubscriptionAlert = _subscriptionAlert,
			LocationLockAsks = Interlocked.Read(ref _locationLockAsks),
			LocationLock = _locationLock,
			AutoSession = AutoSessionNow(),
			AutoPreview = preview,
			SteamOnDownload = Engine.SteamOnDownload,
			GameOnDownload = Engine.GameOnDownload,
			LocationTests = LocationTests(),
			Tips = TipsShown(),
			OtherMbps = OtherMbpsNow(),
			AutoFind = AutoFindNow(),
			ActiveChoice = downloadChoice,
			PathPref = Prefs.PathPref,
			DnsOnly = DnsOnlyOn,
			DnsOnlySince = _dnsOnlySince,
			DnsOnlyBusy = _dnsOnlyBusy,
			DnsOnlyNote = _dnsOnlyNote,
			Multi = Engine.MultiNow,
			TwoNet = MultiLink.On,
			Sharing = Engine.Sharing,
			SharedDevices = Engine.Sharing ? SharedDevicesNow() : [],
			ShareHotspot = Hotspot.State,
			ShareCable = Cable.State,
			SharePorts = Cable.Ports(),
			ShareDevice = Prefs.ShareDevice,
			ShareMethod = ShareMethodNow(),
			DnsOnlyAddresses = Prefs.DnsOnlyAddresses,
			DnsBoxes = Prefs.DnsBoxes,
			Nets = NetsNow(),
			Internet = InternetNow(),
			Net = NetNow(),
			Block = Block,
			BlockAtLogin = BlockAtLogin,
		};
	}

	public bool Power()
	{
		// True means the press was handled here; false is returned without admin rights or while
		// the engine is busy.
		if (!Admin) return false;
		if (_dnsOnlyBusy) return true;
		// حالت DNS: دکمه همان session را باز/بسته می‌کند؛ مستقل از responder/Busy گیم‌تونل
		if (_dnsOnly != null)
		{
			Bg(() => Toast(DnsOnlyStop().Msg, "info"));
			return true;
		}
		if (Prefs.PathPref == "dns" && !Direct && !Engine.State.Up && Engine.Busy == null)
		{
			if (NoGamePackageNow())
			{
				AskSubscription(L.T("فقط DNS"));
				return true;
			}
			Bg(() =>
			{
				var (ok, note) = DnsOnlyStart();
				Toast(note, ok ? "info" : "warn");
			});
			return true;
		}
		if (Prefs.PathPref == "download" && !Direct && !Engine.State.Up && DownloadPathChoice() == null)
		{
			Toast(L.T("برای حالت دانلود، اشتراک فعال لازم است"), "warn"); return true;
		}
		// A running automatic search is cancelled before anything else is started.
		if (CancelAutoFind(BestLocation.Cancelled, "info")) return true;
		if (Engine.Busy != null) return false;
		if (Engine.State.Up) Bg(Disconnect);
		else
		{
			if (!Direct)
			{
				var a = ActiveChoice();
				if (a is not null && LockedNow(a))
				{
					AskSubscription(a);
					return true;
				}
			}
			// ConnectBest is tried first, and TryStartFind only if it fails. A plain Connect runs
			// when both fail, or when the connection is direct, not automatic or in download mode.
			if (Direct || !AutoChosen || Prefs.PathPref == "download"
				|| !ConnectBest() && !TryStartFind(false))
				Bg(Connect);
		}
		return true;
	}

	// ---------- لوکیشن و تونل ----------

	(LocationPlan? Plan, string? Error) ResolvePlan(ServerChoice choice) => ResolvePlan(choice, out _);
	(LocationPlan? Plan, string? Error) ResolvePlan(ServerChoice choice, out int status)
	{
		var isLocation = false;
		lock (_acctLock) isLocation = _acct?.Servers.Any(s => s.Id == choice.Id && s.IsLocation) == true;
		// A server that is not a location gets one config, wrapped in a one-item plan.
		if (!isLocation)
		{
			var (one, err) = ResolveConfig(choice, out status);
			return one is null ? (null, err) : (new LocationPlan([one], 300), null);
		}
		return FetchLocationPlan(choice.Id, false, out status);
	}

	(LocationPlan? Plan, string? Error) FetchLocationPlan(string locationId, bool quiet)
		=> FetchLocationPlan(locationId, quiet, out _);

	(LocationPlan? Plan, string? Error) FetchLocationPlan(string locationId, bool quiet, out int status)
	{
		// status stays 0 on success and when the cache fallback is used.
		status = 0;
		AccountData? acct;
		lock (_acctLock) acct = _acct;
		if (acct is null) return (null, L.T("اول وارد حسابت شو"));
		try
		{
			// Blocks on the async call. Fresh configs replace the cached copy only while an
			// account is still signed in.
			var (plan, configs) = Api.LocationConfigs(acct.Token, locationId, acct.PublicKey, acct.PrivateKey).GetAwaiter().GetResult();
			lock (_acctLock)
				if (_acct is not null)
				{
					_acct.Configs[locationId] = configs;
					AccountStore.Save(_acct);
				}
			return (plan, null);
		}
		catch (ApiException ex) when (ex.Status == 401 && !quiet)
		{
			status = ex.Status;
			TokenRejected();
			return (null, L.T("این دستگاه از حسابت خارج شده؛ دوباره وارد شو"));
		}
		catch (ApiException ex) when (ex.IsNetwork || (ex.Status >= 500 && ex.Code != "server_offline"))
		{
			JsonObject? cached;
			lock (_acctLock) cached = acct.Configs.GetValueOrDefault(locationId);
			var fb = cached is null ? null : LocationPlan.Parse(cached, locationId, acct.PrivateKey);
			// The cached plan is used only when it parses and holds at least one config; otherwise
			// the network error is returned.
			if (fb?.Configs is not [_, ..]) return (null, ex.Message);
			Log.Write("سایت در دسترس نیست؛ از آخرین فهرست سرورهای این لوکیشن استفاده می‌شود");
			return (fb, null);
		}
		catch (ApiException ex)
		{
			status = ex.Status;
			var alert = PackageAlert.From(ex);
			if (alert is not null) _refusedAlert = alert;
			if (LocationLocks.From(ex) is var (m, mt)) MarkLocationLocked(locationId, m, mt);
			// Traffic errors reload the account unless the call is quiet.
			if (!quiet && ex.Code is "traffic_exhausted" or "traffic_expired" or "no_traffic")
				RefreshAccount();
			return (null, ex.Message);
		}
	}

	IReadOnlyList<TunnelConfig>? RefetchLocation(string choiceId)
	{
		bool isLoc;
		lock (_acctLock) isLoc = _acct?.Servers.Any(s => s.Id == choiceId && s.IsLocation) == true;
		if (!isLoc) return null;
		var (plan, why) = FetchLocationPlan(choiceId, quiet: true);
		if (plan is null) Log.Write("فهرست تازه‌ی سرورها گرفته نشد: " + why);
		// Acts only when the fetch failed, the choice is now locked and the tunnel is up. The
		// exchange on Since lets only one failure per session start the disconnect.
		if (plan is null && LockedChoice(choiceId) is { } c && Engine.State is { Up: true } s
			&& Interlocked.Exchange(ref _endedSession, s.Since) != s.Since)
		{
			// Read before the background work, so the later branch uses the mode in effect when
			// the lock was found.
			var auto = AutoChosen;
			Log.Write($"{c.Name} دیگر برای اشتراک این حساب باز نیست؛ قطع اتصال{(auto ? " و اتصال خودکار به لوکیشن دیگر" : "")}");
			Bg(() =>
			{
				Disconnect();
				// Nothing more happens once the app is closing.
				if (_closing) return;
				if (auto) Connect(null, 1);
				else AskLocationLock(c);
			});
		}
		return plan?.Configs;
	}


	(TunnelConfig? Config, string? Error) ResolveConfig(ServerChoice choice, out int status)
	{
		status = 0;
		AccountData? acct;
		lock (_acctLock) acct = _acct;
		if (acct is null) return (null, L.T("اول وارد حسابت شو"));
		try
		{
			// Same flow as FetchLocationPlan, but every 401 signs the device out and traffic
			// errors always reload the account.
			var config = Api.Config(acct.Token, choice.Id, acct.PublicKey, acct.PrivateKey).GetAwaiter().GetResult();
			lock (_acctLock)
				if (_acct is not null)
				{
					_acct.Configs[choice.Id] = config.ToCacheJson();
					AccountStore.Save(_acct);
				}
			return (config, null);
		}
		catch (ApiException ex) when (ex.Status == 401)
		{
			status = ex.Status;
			TokenRejected();
			return (null, L.T("این دستگاه از حسابت خارج شده؛ دوباره وارد شو"));
		}
		catch (ApiException ex) when (ex.IsNetwork || (ex.Status >= 500 && ex.Code != "server_offline"))
		{
			JsonObject? cached;
			lock (_acctLock) cached = acct.Configs.GetValueOrDefault(choice.Id);
			if (cached is null) return (null, ex.Message);
			Log.Write("سایت در دسترس نیست؛ از آخرین کانفیگ این سرور استفاده می‌شود");
			// A cached entry that no longer parses returns the network error instead.
			try { return (TunnelConfig.FromApi(cached, acct.PrivateKey), null); }
			catch (FormatException) { return (null, ex.Message); }
		}
		catch (ApiException ex)
		{
			status = ex.Status;
			var alert = PackageAlert.From(ex);
			if (alert is not null) _refusedAlert = alert;
			if (LocationLocks.From(ex) is var (m, mt)) MarkLocationLocked(choice.Id, m, mt);
			if (ex.Code is "traffic_exhausted" or "traffic_expired" or "no_traffic")
				RefreshAccount();
			return (null, ex.Message);
		}
	}

	/// <summary>
	/// Connects with the default arguments null and 0.
	/// </summary>
	void Connect() => Connect(null, 0);
}
