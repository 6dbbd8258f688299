/*
 * Builds the account page and keeps it current: a profile card with name, identifier, this
 * computer, plan usage, expiry and an optional download package, then a device list, email and
 * invite cards, the DNS-allowed IP card, and a footer whose two buttons leave the app. The
 * constructor creates every control once. OnShown and OnState, called by the main window, feed the
 * shared state in _w.S through Render, which updates texts in place and redraws the email, invite
 * and avatar parts only when their change key differs. Devices, DNS IPs and the photo each have
 * their own async load, guarded by a busy flag that drops overlapping calls. Photo and device
 * calls that answer status 401 poll state and send the app home.
 */
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelroVia.Views;

/// <summary>
/// Account page: the account in plain Persian (who she is, which computer this
/// is, the package and its expiry, what to do next) and the way out. Leaving
/// here logs the app out of TelroVia, so the confirmation has to spell out what
/// that means. Nothing on the page pays; purchase and payment history stay on
/// the site dashboard.
/// </summary>
public sealed class AccountView : UserControl, IView
{
	/// <summary>
	/// The main window. It supplies the shared state S, the service Svc, navigation, toasts and
	/// confirmation dialogs used throughout this page.
	/// </summary>
	readonly MainWindow _w;
	/// <summary>
	/// Render sets this to the account's FullName, or to a fixed fallback title when the name is
	/// null or empty.
	/// </summary>
	readonly TextBlock _name = new() { Style = Build.StyleOf("RowTitle") };
	// Shown under the name while the account's name needs editing
	// (NameWarning). The control is built once and only shown or hidden.
	readonly WrapPanel _nameFix = new() { Visibility = Visibility.Collapsed, Margin = new(0, 6, 0, 2) };
	/// <summary>
	/// Shows the profile's identifier when it is non-empty, otherwise the state's own identifier,
	/// otherwise an empty string.
	/// </summary>
	readonly TextBlock _ident = new() { Style = Build.StyleOf("RowSub") };
	readonly TextBlock _device = new() { Style = Build.StyleOf("RowSub") };
	/// <summary>
	/// Render fills this and _expiry from the account's Traffic on every state change.
	/// </summary>
	readonly TextBlock _traffic = new() { Style = Build.StyleOf("RowSub") };
	readonly TextBlock _expiry = new() { Style = Build.StyleOf("RowSub") };

	// A separate download package: its own row while she has one, so
	// what it is for is said where she is looking. Nothing here pays; buying
	// stays on the site.
	readonly TextBlock _download = new() { Style = Build.StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap };
	/// <summary>
	/// A property rather than a field, so L.T runs on each read. RenderDownload switches the row
	/// title between this text and the shared download server's name.
	/// </summary>
	static string DownloadTitle => L.T("بسته‌ی دانلود");
	readonly TextBlock _downloadTitle = Build.Title(DownloadTitle);
	/// <summary>
	/// Assigned inside the Card call in the constructor and kept so RenderDownload can collapse or
	/// show the whole row at once.
	/// </summary>
	readonly Border _downloadRow;
	readonly AvatarCircle _avatar = new(64);
	readonly Button _pick = new() { Style = Build.StyleOf("BtnSm"), Margin = new(0, 0, 8, 0) };
	readonly Button _removePhoto = new() { Style = Build.StyleOf("BtnSm"), Margin = new(0, 0, 8, 0) };
	// A refused, too-big or unreadable picture said nothing and looked
	// like nothing had been tried. Shown under the buttons, same place either way.
	readonly TextBlock _photoErr = new()
	{
		Foreground = Build.Res("ErrText"),
		FontSize = 12.5,
		TextWrapping = TextWrapping.Wrap,
		Margin = new(0, 8, 0, 0),
		Visibility = Visibility.Collapsed
	};
	/// <summary>
	/// Null means no stored picture. HasPhoto, the button labels and the remove button's visibility
	/// all follow it.
	/// </summary>
	ImageSource? _photoImage;
	/// <summary>
	/// -1 means nothing has been loaded yet. ShowPhoto sets it to the PhotoRev value read before
	/// its fetch.
	/// </summary>
	long _photoShown = -1;    // the picture the card is showing, by its change count
	bool _photoLoading;       // the picture is being taken from the store
	bool _photoBusy;          // a upload or a removal is in flight
	/// <summary>
	/// Holds the string built in RenderPhoto, in the form "change count|letter|busy".
	/// </summary>
	string? _avatarKey;       // last drawn picture plus letter, so polling redraws nothing

	// account/devices is a list, not status, so it has its own load-and-cache
	// path. The polling loop never calls it.
	readonly StackPanel _devices = new();
	readonly TextBlock _devicesCount = new()
	{
		Foreground = Build.Res("Muted"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Bottom
	};
	/// <summary>
	/// Kept across visits so a revisit shows the old list at once while a fresh one loads. A failed
	/// load leaves it in place.
	/// </summary>
	DeviceList? _list;        // last list the panel showed
	/// <summary>
	/// OnShown compares this with the state's identifier and clears the list and error when they
	/// differ.
	/// </summary>
	string? _listFor;         // whose list that is, so a switched account starts empty
	string? _devicesError;    // the last load failed with this, kept until a load succeeds
	bool _loading;            // a load is running

	/// <summary>
	/// A field so Logout can disable it while signing out and re-enable it afterwards.
	/// </summary>
	readonly Button _logout;

	// The email, invite and DNS cards. Each is drawn from its own
	// data and redrawn only when that changes, not by every poll.
	readonly Border _emailCard = new() { Style = Build.StyleOf("Card"), Visibility = Visibility.Collapsed };
	readonly Border _inviteCard = new() { Style = Build.StyleOf("Card"), Visibility = Visibility.Collapsed };
	readonly Border _dnsCard = new() { Style = Build.StyleOf("Card") };
	// What is typed in the email box, kept across a redraw so a rerender cannot
	// wipe it. Once the server has the address the account carries it anyway.
	string _emailTyped = "";   // the address typed or read back
	/// <summary>
	/// Null forces the next RenderEmail to redraw. The click handler clears it after each
	/// successful step.
	/// </summary>
	string? _emailKey;
	string? _inviteKey;        // the code and tallies on screen, tracked the same way
	/// <summary>
	/// Toggles after each successful click: false → send code → true → verify → false.
	/// </summary>
	bool _codeSent;            // a code is in the mail; the box wants it, not the address

	/// <summary>
	/// Null until the first successful DNS response. A failed later request does not clear it.
	/// </summary>
	DnsIpList? _dnsIps;        // last DNS list shown
	string? _dnsError;         // the last DNS request failed with this
	bool _dnsBusy;             // a DNS request is running

	/// <summary>
	/// Builds every control once. The order of the root's children is the order of the cards on the
	/// page: profile, devices, email, invite, DNS, footer, hint.
	/// </summary>
	public AccountView(MainWindow w)
	{
		_w = w;
		var root = new DashPanel { Auto = true };

		// The warning sits OUTSIDE the edit button so it is read even by
		// someone who never opens the dialog. WrapPanel keeps the button and a
		// long warning side by side when there is room and under each other when
		// there is not.
		var d = new StackPanel();
		// The name block stacks the name, the hidden warning chip with its edit button, and the
		// identifier.
		d.Children.Add(_name);
		_nameFix.Children.Add(new Border
		{
			Background = Build.Res("OffSoft"),
			BorderBrush = Build.Res("Off"),
			BorderThickness = new(1),
			CornerRadius = new(10),
			Padding = new(8, 2, 8, 3),
			Margin = new(0, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock
			{
				Text = NameWarning.NeedsEdit,
				Foreground = Build.Res("Off"),
				FontSize = 12,
				FontWeight = FontWeights.SemiBold
			}
		});
		var fix = new Button
		{
			Style = Build.StyleOf("BtnSm"),
			Content = Build.IconText("pencil", NameWarning.Edit),
			VerticalAlignment = VerticalAlignment.Center
		};
		// Asks the main window to navigate to its "rename" route. Nothing here edits the name
		// itself.
		fix.Click += (_, _) => _w.Go("rename");
		_nameFix.Children.Add(fix);
		d.Children.Add(_nameFix);
		d.Children.Add(_ident);

		// Who they are, this computer, what is included, when it ends. Wrapped in
		// a card because a bare stack of lines has no edges and low contrast;
		// a line with no route -- like this one -- reads as the status it
		// is, not as a button.
		root.Children.Add(Build.Card(ProfileRow(d),
			Line("monitor", L.T("این دستگاه"), _device),
			Line("package", L.T("حجم"), _traffic),
			Line("refresh", L.T("اعتبار"), _expiry),
			_downloadRow = Line("download", _downloadTitle, _download)));
		// _downloadRow only exists after the Card call has evaluated its arguments, so it can be
		// hidden only here. RenderDownload shows it once the account has a download package.
		_downloadRow.Visibility = Visibility.Collapsed;

		// _devices is cleared and refilled by RenderDevices. The card border itself never changes.
		var dcard = new Border { Style = Build.StyleOf("Card") };
		dcard.Child = _devices;
		// Cell puts the heading and card into one column of the dashboard grid. _devicesCount sits
		// at the heading's far side and shows "count of max".
		root.Children.Add(Cell(SectionHead(L.T("دستگاه‌های من"), _devicesCount), dcard));

		// Adds the email, invite and DNS cards between the device list and the footer.
		BuildExtras(root);

		// These two leave the page (the site in the browser, signing
		// out), so they sit together away from the things that stay in the app
		var foot = new UniformGrid { Columns = 2, Margin = new(0, 12, 0, 0) };
		var web = new Button
		{
			Style = Build.StyleOf("Btn"),
			Content = Build.IconText("external", L.T("داشبورد سایت")),
			Margin = new(0, 0, 4, 0)
		};
		// Opens the dashboard URL the account reports, falling back to the site's /dashboard path
		// while the state or account is missing.
		web.Click += (_, _) => AppService.OpenUrl(_w.S?.Account?.DashboardUrl ?? _w.Svc.SiteUrl("/dashboard"));
		_logout = new Button
		{
			Style = Build.StyleOf("BtnDanger"),
			Content = Build.IconText("logout", L.T("خروج از حساب")),
			Margin = new(4, 0, 0, 0)
		};
		// The handler awaits Logout, so its confirmation and sign-out run in order on the UI
		// thread.
		_logout.Click += async (_, _) => await Logout();
		foot.Children.Add(web);
		foot.Children.Add(_logout);
		root.Children.Add(foot);
		root.Children.Add(new TextBlock
		{
			Style = Build.StyleOf("Hint"),
			Text = L.T("خرید اشتراک و سابقه‌ی پرداخت‌ها در داشبورد سایت است. با خروج از حساب، دسترسی این دستگاه روی سرورها هم حذف می‌شود.")
		});
		Content = root;
	}

	/// <summary>
	/// The name block with the profile picture and its buttons beside
	/// it. The person and the picture are one identity, so they stay one group.
	/// </summary>
	Border ProfileRow(StackPanel who)
	{
		// Called only from the constructor, so each click handler below is attached exactly once.
		_avatar.Margin = new(0, 0, 14, 0);
		_avatar.VerticalAlignment = VerticalAlignment.Top;
		System.Windows.Automation.AutomationProperties.SetName(_avatar, ProfilePhoto.Title);
		_pick.Click += async (_, _) => await ChoosePhoto();
		_removePhoto.Click += async (_, _) => await RemovePhoto();
		// Sets the button labels before any state arrives: with no picture and not busy, the pick
		// button reads "Choose" and the remove button is collapsed.
		SyncPhotoButtons();

		var photo = new WrapPanel { Margin = new(0, 10, 0, 0) };
		photo.Children.Add(_pick);
		photo.Children.Add(_removePhoto);

		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(who);
		text.Children.Add(photo);
		text.Children.Add(_photoErr);
		text.Children.Add(new TextBlock
		{
			Style = Build.StyleOf("Hint"),
			Text = ProfilePhoto.Note,
			FontSize = 12.5,
			Margin = new(0, 8, 0, 0)
		});

		// The avatar is docked left and the text stack is the last child, so the text fills the
		// remaining width.
		var row = new DockPanel();
		DockPanel.SetDock(_avatar, Dock.Left);
		row.Children.Add(_avatar);
		row.Children.Add(text);
		return new Border
		{
			Child = row,
			Padding = new(14, 14, 14, 14),
			BorderBrush = Build.Res("Line"),
			BorderThickness = new(0)
		};
	}

	/// <summary>
	/// A picture counts as present only once ShowPhoto has decoded one.
	/// </summary>
	bool HasPhoto => _photoImage is not null;

	/// <summary>
	/// Draws the circle, but only when something it shows has changed.
	/// State arrives on every poll; rebuilding the image then would do nothing
	/// but make the page flicker.
	/// </summary>
	void RenderPhoto()
	{
		var letter = ProfilePhoto.Initial(_w.S?.Account?.FullName, _w.S?.Identifier);
		// The letter is part of the key only when no picture is shown, so a name change under a
		// picture redraws nothing. Example: change count 5, no picture, letter "M", idle gives
		// "5|M|False". Starting an upload gives "5|M|True", which differs, so the circle is
		// redrawn dimmed.
		var key = $"{_photoShown}|{(HasPhoto ? "" : letter)}|{_photoBusy}";
		if (key == _avatarKey) return;
		_avatarKey = key;

		_avatar.Show(_photoImage, letter);
		// Half opacity marks an upload or removal in progress.
		_avatar.Opacity = _photoBusy ? .5 : 1;
		SyncPhotoButtons();
	}

	void SyncPhotoButtons()
	{
		// Busy outranks the others: while busy the pick button reads "Working", otherwise "Change"
		// or "Choose" depending on HasPhoto.
		var label = _photoBusy
			? ProfilePhoto.Working
			: HasPhoto ? ProfilePhoto.Change : ProfilePhoto.Choose;
		_pick.Content = Build.IconText("camera", label, 16);
		System.Windows.Automation.AutomationProperties.SetName(_pick, label);

		_removePhoto.Content = Build.IconText("trash", ProfilePhoto.Remove, 16);
		System.Windows.Automation.AutomationProperties.SetName(_removePhoto, ProfilePhoto.Remove);
		_removePhoto.Visibility = HasPhoto ? Visibility.Visible : Visibility.Collapsed;

		// Both buttons are disabled while busy. ChoosePhoto and RemovePhoto also return early on
		// _photoBusy.
		_pick.IsEnabled = _removePhoto.IsEnabled = !_photoBusy;
	}

	/// <summary>Takes the stored picture down to a circle.</summary>
	async System.Threading.Tasks.Task ShowPhoto()
	{
		// Overlapping calls, from OnShown, OnState and the photo handlers, are dropped while a
		// load is running.
		if (_photoLoading) return;
		_photoLoading = true;
		try
		{
			// The change count is read before the fetch. If PhotoRev moves during the fetch,
			// _photoShown stays behind it and the next OnState loads again.
			var rev = _w.Svc.PhotoRev;
			// PhotoNow runs off the UI thread. Its result is a nullable tuple whose Item2 holds
			// the picture bytes, and null means no picture is stored.
			var stored = await System.Threading.Tasks.Task.Run(_w.Svc.PhotoNow);
			_photoImage = stored is { } p ? Images.FromBytes(p.Item2, 192) : null;
			_photoShown = rev;
			RenderPhoto();
		}
		finally
		{
			// Cleared in finally so a throwing fetch cannot block every later load.
			_photoLoading = false;
		}
	}

	void SetPhotoBusy(bool busy)
	{
		_photoBusy = busy;
		// Routes through RenderPhoto because busy is part of the avatar key, so toggling it always
		// redraws.
		RenderPhoto();   // draws the waiting state; or the removed one
	}

	/// <summary>
	/// Passing null hides the error line.
	/// </summary>
	void PhotoError(string? text) => Form.ShowErr(_photoErr, text);

	async System.Threading.Tasks.Task ChoosePhoto()
	{
		if (_photoBusy) return;
		// Clears the previous error before a new attempt.
		PhotoError(null);

		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Title = ProfilePhoto.Choose,
			Filter = TicketImages.DialogFilter,
			Multiselect = false,
			InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
		};
		// ShowDialog returns a nullable bool, and anything but true means cancelled. Busy is set
		// only after a file is chosen, so cancelling changes nothing on screen.
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		var file = dialog.FileName;

		SetPhotoBusy(true);
		try
		{
			byte[] bytes;
			try
			{
				// Size is checked before reading: reading a huge file just to
				// refuse it wastes time.
				bytes = await System.Threading.Tasks.Task.Run(() =>
				{
					// 40L * 1024 * 1024 is 41,943,040 bytes, computed as long. Throwing a
					// FormatException with the TooBig text reuses the catch below, which shows
					// that message.
					if (new System.IO.FileInfo(file).Length > 40L * 1024 * 1024)
						throw new FormatException(ProfilePhoto.TooBig);
					// Reads the whole file and hands it to Prepare. The returned bytes are what
					// gets uploaded.
					return ProfilePhoto.Prepare(System.IO.File.ReadAllBytes(file));
				});
			}
			catch (Exception ex) when (ex is FormatException or System.IO.IOException
				or UnauthorizedAccessException)
			{
				PhotoError(ex is FormatException ? ex.Message : ProfilePhoto.Unreadable);
				// This return still runs the outer finally, which clears busy and reloads the
				// stored picture.
				return;
			}

			var err = await _w.Svc.SetPhoto(bytes);
			// On 401 the state is polled and the app goes home. The finally block below still
			// runs.
			if (err?.Status == 401) { await _w.Poll(); _w.GoHome(); return; }
			if (err is not null)
				PhotoError(string.IsNullOrWhiteSpace(err.Message) ? ProfilePhoto.UploadFailed : err.Message);
			else _w.Toast(ProfilePhoto.Saved, "ok");
		}
		finally
		{
			// Runs on every path: success, server error, local read error or 401. The card is then
			// redrawn from the store, so it shows what is actually saved.
			SetPhotoBusy(false);
			await ShowPhoto();
		}
	}

	async System.Threading.Tasks.Task RemovePhoto()
	{
		if (_photoBusy) return;
		PhotoError(null);
		// Asks for confirmation before setting busy, so declining leaves the card untouched.
		if (!await _w.Confirm(ProfilePhoto.AskRemove, ProfilePhoto.AskRemoveBody, L.T("حذف"))) return;

		SetPhotoBusy(true);
		try
		{
			// Uses the same 401, error and toast handling as the upload, with its own fallback
			// message.
			var err = await _w.Svc.RemovePhoto();
			if (err?.Status == 401) { await _w.Poll(); _w.GoHome(); return; }
			if (err is not null)
				PhotoError(string.IsNullOrWhiteSpace(err.Message) ? ProfilePhoto.RemoveFailed : err.Message);
			else _w.Toast(ProfilePhoto.Removed, "ok");
		}
		finally
		{
			SetPhotoBusy(false);
			await ShowPhoto();
		}
	}

	// One row of the account card: a label and the text it shows. The live
	// contents stay addressable (name, device...) so rendering updates them
	// in place.
	static Border Line(string icon, string title, TextBlock live) => Line(icon, Build.Title(title), live);

	/// <summary>
	/// Stacks the title over the live text and passes it to Build.Row with the given icon and no
	/// trailing control.
	/// </summary>
	static Border Line(string icon, TextBlock title, TextBlock live)
	{
		var copy = new StackPanel();
		copy.Children.Add(title);
		copy.Children.Add(live);
		return Build.Row(icon, copy, null, false, "Muted");
	}

	// A section heading with an optional note at its far side.
	static DockPanel SectionHead(string title, TextBlock? note)
	{
		// The note is added first and docked right, so the title, added last, fills the rest of
		// the row.
		var head = new DockPanel { Margin = new(6, 22, 6, 8) };
		if (note is not null)
		{
			DockPanel.SetDock(note, Dock.Right);
			head.Children.Add(note);
		}
		head.Children.Add(new TextBlock
		{
			Text = title,
			FontSize = 13,
			FontWeight = FontWeights.Bold,
			Foreground = Build.Res("Muted")
		});
		return head;
	}

	// ───── two-level account (devices, photo, email, invite) ─────

	public string Title => L.T("حساب کاربری");

	/// <summary>
	/// A new array on each read. The refresh action starts RefreshNow and discards its task.
	/// </summary>
	public IReadOnlyList<TopAction> Actions =>
		new TopAction[] { new("refresh", L.T("به‌روزرسانی"), () => RefreshNow()) };

	public void OnShown()
	{
		// The DNS list is asked for again on every visit
		_dnsError = null;
		// Each visit resets the DNS error and asks again. The task is discarded because LoadDnsIps
		// keeps its own busy and error state.
		_ = LoadDnsIps();

		// A different identifier means another account, so its predecessor's list and error are
		// dropped before anything is drawn.
		if (_listFor != _w.S?.Identifier)
		{
			_list = null;
			_devicesError = null;
			_listFor = _w.S?.Identifier;
		}
		// Draws from cached data first, then starts the photo load and a full refresh.
		Render();
		RenderDevices();
		PhotoError(null);
		_ = ShowPhoto();
		RefreshNow();
	}

	public void OnState()
	{
		// Called on each state change. It stays cheap because the email, invite and avatar parts
		// are guarded by change keys.
		Render();
		// The stored picture can change while the profile changes, and a change
		// made elsewhere in the app must reach this card at once.
		if (_w.Svc.PhotoRev != _photoShown) _ = ShowPhoto();
	}

	async System.Threading.Tasks.Task RefreshNow()
	{
		// The device list is its own request, so it must not wait for the profile
		// one, which can be slow.
		var devices = LoadDevices();
		// The device request is already running. The account refresh runs off the UI thread, then
		// Poll brings the refreshed account into _w.S.
		await System.Threading.Tasks.Task.Run(_w.Svc.RefreshAccount);
		await _w.Poll();
		// Awaited last so both requests run side by side.
		await devices;
	}

	void Render()
	{
		var s = _w.S;
		// Without state there is nothing to show, so every control keeps its previous text.
		if (s is null) return;
		var a = s.Account;

		_name.Text = a?.FullName is { Length: > 0 } ? a.FullName : L.T("حساب mibeNo");
		// The warning chip and its edit button show whenever the account carries a NameWarning,
		// whatever its content.
		_nameFix.Visibility = a?.NameWarning is null ? Visibility.Collapsed : Visibility.Visible;
		_ident.Text = Fmt.Iso(a?.Identifier is { Length: > 0 } id ? id : s.Identifier ?? "");
		// Falls back to this machine's name when the account gives no device name.
		_device.Text = (a?.DeviceName ?? Environment.MachineName) + " · Windows";

		// Three cases. A traffic entry with no limit or a positive total shows usage. A missing
		// account shows the loading text. Anything else, such as a limited plan with TotalBytes 0,
		// shows the no-package text.
		_traffic.Text = a?.Traffic is { } te && (te.NoTrafficLimit || te.TotalBytes > 0)
			? PlanText.Usage(te)
			: a is null ? L.T("در حال گرفتن اطلاعات…") : L.T("بسته‌ای ثبت نشده");
		// An active plan shows its end date, another status shows the service's message for it,
		// and no traffic entry shows a dash.
		_expiry.Text = a?.Traffic is { } t ? t.Status == "active" ? PlanText.Until(t) : AppService.TrafficMessage(t.Status) : "—";

		RenderDownload(a?.Download);
		RenderExtras(a);
		RenderPhoto();
	}

	/// <summary>
	/// States that they have a separate download package and what it
	/// is for, so nobody reads the extra one as a replacement for the main
	/// plan. Hidden while there is none.
	/// </summary>
	void RenderDownload(TrafficInfo? d)
	{
		// The row is collapsed whenever the account has no download package.
		_downloadRow.Visibility = d is null ? Visibility.Collapsed : Visibility.Visible;
		if (d is null) return;

		_downloadTitle.Text = d.Shared ? DownloadServer.Name : DownloadTitle;
		// An inactive package shows only the status message. An active one is built in lines, for
		// example a limited trial with an expiry: trial title, then "usage · until", then the
		// trial note. An unlimited package or one with no expiry skips the date.
		if (d.Status != "active")
		{
			_download.Text = DownloadServer.Message(d);
			return;
		}
		// Say it is separate where it is used
		_download.Text = (d.Trial ? DownloadServer.TrialTitle + "\n" : "")
			+ PlanText.Usage(d)
			+ (d.Unlimited || d.ExpiresAt is null ? "" : " · " + PlanText.Until(d))
			+ "\n" + (d.Shared ? DownloadServer.SharedNote
				: d.Trial ? DownloadServer.TrialNote
				: L.T("فقط برای دانلود آپدیت‌ها کار می‌کند"));
	}

	// ─── devices ───

	async System.Threading.Tasks.Task LoadDevices()
	{
		// Drops overlapping calls from RefreshNow, the retry button and device removal.
		if (_loading) return;
		_loading = true;
		// First load: say it is being asked for instead of leaving the panel blank
		if (_list is null) RenderDevices();

		try
		{
			var (list, err) = await _w.Svc.Devices();
			// On 401 this returns without redrawing, since the app is leaving the page. The
			// finally block still clears _loading.
			if (err?.Status == 401) { await _w.Poll(); _w.GoHome(); return; }

			// Success replaces the list and clears the error. Failure keeps the old list and
			// stores an error: a 404 gets its own text, otherwise the server's message, otherwise
			// a generic one.
			if (list is not null) { _list = list; _devicesError = null; }
			else _devicesError = err?.Status == 404
				? L.T("فهرست دستگاه‌ها هنوز روی سایت فعال نشده؛ فعلاً از داشبورد سایت ببین.")
				: err?.Message ?? L.T("فهرست دستگاه‌ها گرفته نشد");
		}
		finally { _loading = false; }

		RenderDevices();
	}

	void RenderDevices()
	{
		// The panel is rebuilt from _list and _devicesError on every call.
		_devices.Children.Clear();

		// With no list yet, the count is blank and the panel holds either the loading row or the
		// error row with retry.
		if (_list is null)
		{
			_devicesCount.Text = "";
			if (_devicesError is null)
				_devices.Children.Add(Build.Row("monitor", Build.Sub(L.T("در حال گرفتن فهرست دستگاه‌ها…")), null, true, "Muted"));
			else
				_devices.Children.Add(DevicesError(_devicesError));
			return;
		}

		// Numbers are formatted with the invariant culture and then converted to Persian digits.
		// For example, 2 devices of a maximum of 5 reads "۲ از ۵ دستگاه".
		var max = Fmt.PersianDigits(_list.MaxDevices.ToString(System.Globalization.CultureInfo.InvariantCulture));
		_devicesCount.Text = L.F("{0} از {1} دستگاه", Fmt.PersianDigits(_list.Devices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)), max);

		// Only the first device row receives true for Build.Row's `first` argument.
		var first = true;
		foreach (var d in _list.Devices)
		{
			_devices.Children.Add(DeviceRow(d, first));
			first = false;
		}
		// A failed refresh over an existing list shows its error below the rows. The limit note
		// follows, with a top border only when there are device rows above it.
		if (_devicesError is not null) _devices.Children.Add(DevicesError(_devicesError));

		// The limit, stated where someone about to hit it will be
		_devices.Children.Add(new Border
		{
			BorderBrush = Build.Res("Line"),
			BorderThickness = new Thickness(0, _list.Devices.Count > 0 ? 1 : 0, 0, 0),
			Padding = new Thickness(14, 10, 14, 12),
			Child = new TextBlock
			{
				Style = Build.StyleOf("RowSub"),
				LineHeight = 21,
				Text = L.F("حداکثر {0} دستگاه هم‌زمان. اگر دستگاهی را دیگر استفاده نمی‌کنی، خارجش کن تا جا برای دستگاه تازه باز شود؛ برای همین کامپیوتر «خروج از حساب» پایین صفحه را بزن.", max)
			}
		});
	}

	Border DeviceRow(DeviceInfo d, bool first)
	{
		// Name first, then its status line. "This device" is a state;
		// only the other devices' rows get a remove button.
		var head = new WrapPanel();
		head.Children.Add(new TextBlock { Text = d.Name, Style = Build.StyleOf("RowTitle"), VerticalAlignment = VerticalAlignment.Center });
		if (d.Current)
		{
			var chip = Build.Chip(L.T("این دستگاه"), "accent");
			chip.Margin = new(8, 0, 0, 0);
			head.Children.Add(chip);
		}

		// The status line starts with the platform, adds the version when there is one, and ends
		// with a use note. The current device reads "right now". Other devices show how long ago
		// they were last seen; failing that, the sign-in date; failing that, "no recent use".
		var parts = new List<string> { d.PlatformName };
		if (d.AppVersion is { } ver) parts.Add(L.T("نسخه‌ی ") + Fmt.Iso(ver));
		parts.Add(!d.Current
			? d.LastSeenAt is null
				? d.CreatedAt is { } created ? L.T("ورود ") + Fmt.WhenIso(created) : L.T("بدون استفاده‌ی اخیر")
				: L.T("آخرین استفاده ") + Fmt.Ago(d.LastSeenAt)
			: L.T("همین حالا"));

		var copy = new StackPanel();
		copy.Children.Add(head);
		copy.Children.Add(Build.Sub(string.Join(Fmt.Sep, parts)));

		// Removing the computer this app runs on logs it out here, so it gets no
		// remove control at all; every other row offers one.
		Button? remove = null;
		// The click handler captures the device and its own button, so Remove can disable exactly
		// that button.
		if (!d.Current)
		{
			// The label alone cannot say which device it will remove
			remove = new Button
			{
				Style = Build.StyleOf("BtnSm"),
				Content = L.T("خارج کردن"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new(10, 0, 0, 0)
			};
			System.Windows.Automation.AutomationProperties.SetName(remove, L.F("خارج کردن «{0}» از حساب", d.Name));
			remove.Click += async (_, _) => await Remove(d, remove);
		}
		// Android devices get the phone icon. The current device's row uses the Accent colour
		// instead of Muted.
		return Build.Row(d.Android ? "phone" : "monitor", copy, remove, first, d.Current ? "Accent" : "Muted");
	}

	Border DevicesError(string message)
	{
		var retry = new Button { Style = Build.StyleOf("BtnSm"), Content = L.T("دوباره"), VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
		// Retry goes through LoadDevices, so it is ignored while a load is already running.
		retry.Click += async (_, _) => await LoadDevices();

		var msg = new TextBlock { Text = message, Style = Build.StyleOf("RowSub"), Foreground = Build.Res("ErrText") };
		// The last flag is true only when no device rows come before the error row.
		return Build.Row("alert-circle", msg, retry, _list?.Devices is not { Count: > 0 }, "Off");
	}

	async System.Threading.Tasks.Task Remove(DeviceInfo d, Button b)
	{
		// "Remove from your account" would read as deleting this computer's copy
		if (!await _w.Confirm(L.F("«{0}» از حسابت خارج شود؟", d.Name),
			L.T("دسترسی آن دستگاه همین حالا قطع می‌شود. برای استفاده‌ی دوباره، باید روی همان دستگاه دوباره وارد حسابت شوی."),
			L.T("خارج کردن"))) return;

		// Disabled once the removal is confirmed. The reload at the end rebuilds every row, this
		// button included.
		b.IsEnabled = false;
		var err = await _w.Svc.RemoveDevice(d.Id);
		// On 401 the app goes home without reloading the list.
		if (err?.Status == 401) { await _w.Poll(); _w.GoHome(); return; }

		if (err is null) _w.Toast(L.F("«{0}» از حسابت خارج شد", d.Name), "ok");
		else _w.Toast(err.Message, "error");

		// The server's list is authoritative, so it is reloaded after success and failure alike.
		await LoadDevices();   // refresh the list from the server either way
	}

	async System.Threading.Tasks.Task Logout()
	{
		// Say what leaving here does to the connection, and that coming back in
		// needs the password
		if (!await _w.Confirm(L.T("از حساب خارج می‌شوی؟"),
			L.T("اگر با حسابت وصل باشی اتصال قطع می‌شود. برای ورود دوباره رمز لازم است."),
			L.T("خروج"))) return;

		// Disabled to block a second sign-out while this one runs. The finally block enables it
		// again on every path.
		_logout.IsEnabled = false;
		try
		{
			// The service's Logout runs off the UI thread. The toast and navigation below wait for
			// it.
			await System.Threading.Tasks.Task.Run(_w.Svc.Logout);

			// The old account's device list must not flash in under the next one after signing back in
			_list = null;
			_devicesError = null;

			_w.Toast(L.T("از حساب خارج شدی"), "ok");
			// Poll brings the signed-out state into _w.S before going home.
			await _w.Poll();
			_w.GoHome();
		}
		finally
		{
			_logout.IsEnabled = true;
		}
	}

	void BuildExtras(Panel root)
	{
		// Email and invite stay collapsed until RenderEmail and RenderInvite find data for them.
		root.Children.Add(_emailCard);
		root.Children.Add(_inviteCard);

		// Cell, not SectionHead on its own: a bare head child sits at its
		// intrinsic width in this grid rather than across the column.
		root.Children.Add(Cell(SectionHead(L.T("آیپی برای DNS"), new TextBlock()), _dnsCard));
	}

	/// <summary>
	/// A header and its card as one column of the dashboard
	/// grid. Span 1 is written out so the intent is on the line.
	/// </summary>
	static StackPanel Cell(UIElement title, UIElement card)
	{
		// The object initializer adds both children to the StackPanel's Children collection.
		var c = new StackPanel { Children = { title, card } };
		DashPanel.SetSpan(c, 1);
		return c;
	}

	/// <summary>
	/// Each card is drawn once per change, not on every state tick.
	/// Rebuilding on every tick would wipe a half-typed email address.
	/// </summary>
	void RenderExtras(AccountInfo? a) { RenderEmail(a); RenderInvite(a?.Referral); }

	// A wrapped line of card text with some space above it.
	static TextBlock Word(string text, double top = 0) => new()
	{
		Text = text,
		Style = Build.StyleOf("RowSub"),
		TextWrapping = TextWrapping.Wrap,
		Margin = new(0, top, 0, 0)
	};

	void RenderEmail(AccountInfo? a)
	{
		// The card shows only when the account reports EmailSupported. Otherwise it is hidden and
		// left untouched.
		_emailCard.Visibility = a is { EmailSupported: true } ? Visibility.Visible : Visibility.Collapsed;
		if (a is not { EmailSupported: true }) return;

		// A null Email renders as empty, so before any step the key is "|False" and after a code
		// is sent it is "|True". Each change rebuilds the card once.
		var key = $"{a.Email}|{_codeSent}";
		if (key == _emailKey) return;
		_emailKey = key;

		var stack = new StackPanel { Margin = new(14, 12, 14, 14) };
		stack.Children.Add(Build.Title(L.T("ایمیل")));

		// Stored: show the address; there is nothing left to ask for.
		if (a.Email is { Length: > 0 } saved)
		{
			// A stored address ends the flow, so no field or button is added.
			stack.Children.Add(Word(Fmt.Iso(saved), 4));
			_emailCard.Child = stack;
			return;
		}

		var field = Form.Field(true);
		// Refilled from _emailTyped so a redraw keeps the address. It is read-only while a code is
		// pending, so verification sends the same address the code went to.
		field.Text = _emailTyped;
		field.Margin = new(0, 8, 0, 0);
		field.IsReadOnly = _codeSent;
		System.Windows.Automation.AutomationProperties.SetName(field, L.T("ایمیل"));
		stack.Children.Add(field);

		TextBox? code = null;
		if (_codeSent)
		{
			stack.Children.Add(Word(L.T("کدی که به ایمیلت رسید را بنویس:"), 8));
			code = Form.Field(true);
			code.Margin = new(0, 5, 0, 0);
			System.Windows.Automation.AutomationProperties.SetName(code, L.T("کد ایمیل"));
			stack.Children.Add(code);
		}

		var go = new Button
		{
			Style = Build.StyleOf("BtnSm"),
			Content = _codeSent ? L.T("تأیید ایمیل") : L.T("ثبت ایمیل (فرستادن کد)"),
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new(0, 10, 0, 0)
		};
		go.Click += async (_, _) =>
		{
			// The address is trimmed and stored before the call. An empty box does nothing and
			// leaves the button enabled.
			_emailTyped = field.Text.Trim();
			if (_emailTyped.Length == 0) return;
			go.IsEnabled = false;

			// The service returns an error string, null on success. The code box exists whenever
			// _codeSent is true, and its text is converted to Latin digits first.
			var err = _codeSent
				? await _w.Svc.VerifyEmail(_emailTyped, Form.LatinDigits(code!.Text))
				: await _w.Svc.SendEmailCode(_emailTyped);

			go.IsEnabled = true;
			// A failure is said in words
			if (err is not null) { _w.Toast(err, "warn"); return; }
			if (_codeSent) _w.Toast(L.T("ایمیل ثبت شد"), "success");
			// Only reached on success. It moves from sending to verifying, or from verifying back
			// to the start.
			_codeSent = !_codeSent;
			// Clearing the key lets the next render redraw the card for its next step
			_emailKey = null;
			// Poll brings the new Email into state, and the next render, with its cleared key,
			// redraws the card.
			await _w.Poll();
		};
		stack.Children.Add(go);
		_emailCard.Child = stack;
	}

	void RenderInvite(ReferralInfo? r)
	{
		// Hidden when the account has no referral data.
		_inviteCard.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
		if (r is null) return;

		// Redrawn only when the code or either tally changes.
		var key = $"{r.Code}|{r.Invited}|{r.Discounts}";
		if (key == _inviteKey) return;
		_inviteKey = key;

		var stack = new StackPanel { Margin = new(14, 12, 14, 14) };
		stack.Children.Add(Build.Title(L.T("کد دعوت")));
		// Set as a code or link, not inside a sentence
		stack.Children.Add(new TextBlock
		{
			Text = r.Code,
			FontSize = 22,
			FontWeight = FontWeights.ExtraBold,
			FlowDirection = FlowDirection.LeftToRight,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new(0, 6, 0, 0)
		});

		// The package invites earn is named in the sentence it is
		// spoken in, so nobody reads a count alone as guaranteed extra.
		stack.Children.Add(Word(Invite.Summary(r.Invited, r.Discounts), 4));

		var actions = new WrapPanel { Margin = new(0, 10, 0, 0) };
		// Both links go through Copy, which reports the outcome in a toast.
		actions.Children.Add(Form.Link(L.T("کپی کد"), () => Copy(r.Code)));
		actions.Children.Add(Form.Link(L.T("کپی لینک دعوت"), () => Copy(r.Url)));
		stack.Children.Add(actions);

		_inviteCard.Child = stack;
	}

	void Copy(string text)
	{
		try
		{
			// Clipboard.SetText can throw ExternalException when the clipboard cannot be opened.
			// That case is caught below.
			System.Windows.Clipboard.SetText(text);
			_w.Toast(L.T("کپی شد"), "success");
		}
		catch (System.Runtime.InteropServices.ExternalException)
		{
			// The clipboard is held by another process at the moment
			_w.Toast(L.T("کپی نشد؛ دوباره امتحان کن"), "warn");
		}
	}

	/// <summary>
	/// With no argument it fetches the list. The add and remove buttons pass their own service call
	/// instead, so all three share the busy flag, error handling and redraw.
	/// </summary>
	async System.Threading.Tasks.Task LoadDnsIps(
		Func<System.Threading.Tasks.Task<(DnsIpList? list, string? error)>>? call = null)
	{
		// Later calls are dropped while one runs, including delete clicks, whose buttons stay
		// enabled.
		if (_dnsBusy) return;
		_dnsBusy = true;
		// Redraws first so the add button shows its waiting label and is disabled.
		RenderDnsIps();
		var (list, err) = await (call ?? _w.Svc.DnsIps)();
		_dnsBusy = false;
		// Keep the list already on screen across a failed refresh: a stale list
		// beside a warning is better than an empty page beside one.
		_dnsIps = list ?? _dnsIps;
		// Null on success, so any earlier error is cleared.
		_dnsError = err;
		RenderDnsIps();
	}

	/// <summary>
	/// Rebuilds the whole card on each call from _dnsIps, _dnsError and _dnsBusy.
	/// </summary>
	void RenderDnsIps()
	{
		var stack = new StackPanel { Margin = new(14, 12, 14, 14) };

		// Said before the numbers, in one sentence, so nobody wonders whether
		// these are what their browsers will use
		stack.Children.Add(Word(L.T("DNS ما فقط به آیپی‌هایی جواب می‌دهد که اینجا ثبت کرده باشی (برای کنسول و آیفون)."), 0));

		if (_dnsIps is { } d)
		{
			foreach (var ip in d.Ips)
			{
				var row = new DockPanel { Margin = new(0, 8, 0, 0) };
				var del = new Button { Style = Build.StyleOf("BtnSm"), Content = L.T("حذف") };
				// Each delete button captures its own IP and hands the removal call to LoadDnsIps.
				del.Click += async (_, _) => await LoadDnsIps(() => _w.Svc.RemoveDnsIp(ip));
				DockPanel.SetDock(del, Dock.Right);
				row.Children.Add(del);
				row.Children.Add(new TextBlock
				{
					Text = Fmt.Iso(ip) + (ip == d.Current ? L.T("  (همین اینترنت)") : ""),
					VerticalAlignment = VerticalAlignment.Center
				});
				stack.Children.Add(row);
			}
		}

		if (_dnsError is not null) stack.Children.Add(Word(_dnsError, 6));

		var add = new Button
		{
			Style = Build.StyleOf("BtnSm"),
			Content = _dnsBusy ? L.T("صبر کن…") : L.T("ثبت آیپی همین اینترنت"),
			IsEnabled = !_dnsBusy,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new(0, 10, 0, 0)
		};
		// The add call goes through LoadDnsIps, which shows whatever list the server returns.
		add.Click += async (_, _) => await LoadDnsIps(_w.Svc.AddDnsIp);
		stack.Children.Add(add);

		// The DNS servers to type into the console or router, at most two
		if (_dnsIps is { Servers.Count: > 0 } ds)
			for (var i = 0; i < System.Math.Min(2, ds.Servers.Count); i++)
				stack.Children.Add(ServerBox(i == 0 ? L.T("DNS اصلی (Primary)") : L.T("DNS دوم (Secondary)"),
					ds.Servers[i]));

		// The DNS servers, at most the first two, are listed after the add button, then the
		// rebuilt stack replaces the card's content.
		_dnsCard.Child = stack;
	}

	// One address the person types into their console or router. A button each
	// rather than a copy-on-click line: what it copies is said beside it, and the
	// word "copy" is on the control itself.
	Border ServerBox(string label, string address)
	{
		var button = new Button { Style = Build.StyleOf("BtnSm"), Content = L.T("کپی"), VerticalAlignment = VerticalAlignment.Center };
		// The accessible name repeats the label, so each copy button says which address it copies.
		System.Windows.Automation.AutomationProperties.SetName(button, L.T("کپی") + " " + label);
		button.Click += (_, _) => Copy(address);
		DockPanel.SetDock(button, Dock.Right);

		var text = new DockPanel();
		text.Children.Add(button);
		var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		col.Children.Add(Word(label));
		col.Children.Add(new TextBlock
		{
			Text = Fmt.Iso(address),
			FontSize = 17,
			FontWeight = FontWeights.ExtraBold,
			Margin = new(0, 2, 0, 0)
		});
		text.Children.Add(col);

		return new Border
		{
			Child = text,
			Background = Build.Res("Surface2"),
			BorderBrush = Build.Res("LineStrong"),
			BorderThickness = new(1),
			CornerRadius = new(12),
			Padding = new(12, 8, 12, 8),
			Margin = new(0, 8, 0, 0)
		};
	}
}
