/*
 * Code-behind for the home screen. Render reads the AppState held by the main window and pushes it
 * into the power button, the server combo box, the mode line and the status and settings cards.
 * Click handlers run the window's service calls on background tasks, then await the window's Poll.
 * Cards built in code keep a signature string of what they last drew, so an unchanged state skips
 * the rebuild. The _rendering and _pathSync flags mark programmatic updates, so selection and
 * radio events raised by them are ignored. ServerItem is the bindable row model of the server list
 * and receives per-location test results through SetTest.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using Brushes = System.Windows.Media.Brushes;

namespace TelroVia.Views;

public partial class HomeView : UserControl, IView
{
    /// <summary>
    /// Target colours for SetVisual: OnColor for "on", WarnColor for "busy", and OffColor for any
    /// other key.
    /// </summary>
    static readonly Color OnColor = Color.FromRgb(0x22, 0xC5, 0x5E);
    static readonly Color OffColor = Color.FromRgb(0xEF, 0x44, 0x44);
    static readonly Color WarnColor = Color.FromRgb(0xF5, 0x9E, 0x0B);

    readonly MainWindow _w;
    /// <summary>
    /// One brush shared by Ring, PowerIcon and StateTitle (wired in the constructor), so animating
    /// its Color in SetVisual recolours all three together.
    /// </summary>
    readonly SolidColorBrush _state = new(OffColor);
    /// <summary>
    /// Last visual key applied; it starts empty, so the first SetVisual call always animates.
    /// </summary>
    string _visual = "";
    /// <summary>
    /// _rendering is true for the whole Render pass, _testing blocks a second ping test and late
    /// speed updates, and _openNatBusy blocks a second Open NAT request while one runs.
    /// </summary>
    bool _rendering, _testing, _openNatBusy;
    /// <summary>
    /// Four countdown digit blocks (days, hours, minutes, seconds), created on the first
    /// RenderCountdown call and then only updated.
    /// </summary>
    TextBlock[]? _count;
    /// <summary>
    /// Signatures of the last drawn DNS text, games list, network card and server list; a matching
    /// signature skips the rebuild.
    /// </summary>
    string _dnsShown = "", _gamesSig = "", _netSig = "", _serverSig = "";
    /// <summary>
    /// Widest target given to the search progress bar so far; the bar is only animated forward,
    /// never back.
    /// </summary>
    double _findBarTo;
    /// <summary>
    /// Network cards from the last RenderMulti, read later by the order buttons and the two-network
    /// switch.
    /// </summary>
    IReadOnlyList<MultiLink.Card> _nets = Array.Empty<MultiLink.Card>();
    /// <summary>
    /// Signatures of the mode mark, network order list, tips list and search result.
    /// </summary>
    string _markKey = "", _orderShown = "", _tipsSig = "", _findKey = "";
    /// <summary>
    /// True while RenderPathPref sets the radio buttons, so Path_Checked does not send those
    /// changes back to the service.
    /// </summary>
    bool _pathSync;
    /// <summary>
    /// Path choice made while connected that only applies on the next connection; RenderPathPref
    /// clears it once the tunnel is down.
    /// </summary>
    string? _pathLater;
    /// <summary>
    /// DNS boxes and fill button, created once by BuildDnsPanel on the first RenderDnsPanel call.
    /// </summary>
    TextBox? _dns1, _dns2;
    Button? _dnsOurs;

    /// <summary>
    /// Shows the countdown row when a time is left and hides it for null; the cells are built
    /// lazily on the first non-null call.
    /// </summary>
    void RenderCountdown(TimeSpan? left)
    {
        CountdownRow.Visibility = left == null ? Visibility.Collapsed : Visibility.Visible;
        if (left is not { } t) return;
        if (_count is null)
        {
            _count = new TextBlock[4];
            string[] names = [L.T("روز"), L.T("ساعت"), L.T("دقیقه"), L.T("ثانیه")];
            for (int i = 0; i < 4; i++)
            {
                _count[i] = new TextBlock
                {
                    FontSize = 20,
                    FontWeight = FontWeights.ExtraBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var cell = new StackPanel();
                cell.Children.Add(_count[i]);
                cell.Children.Add(new TextBlock
                {
                    Text = names[i],
                    FontSize = 11.5,
                    Foreground = Build.Res("Muted"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
                CountdownRow.Children.Add(new Border
                {
                    Background = Build.Res("Surface2"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(0, 6, 0, 6),
                    Margin = new Thickness(3, 0, 3, 0),
                    Child = cell,
                });
            }
        }
        // Days use the total day count, unpadded; the other parts are zero-padded to two digits.
        // For example, 1 day 2:03:04 gives "1", "02", "03", "04".
        int[] v = [(int)t.TotalDays, t.Hours, t.Minutes, t.Seconds];
        for (int i = 0; i < 4; i++)
            _count[i].Text = Fmt.PersianDigits(v[i].ToString(i == 0 ? "0" : "00", CultureInfo.InvariantCulture));
    }

    void RenderDnsPanel(AppState s)
    {
        // After this call all three DNS controls exist, which is why the lines below use the
        // null-forgiving operator.
        if (_dns1 == null) BuildDnsPanel();
        // DNS-only running without the tunnel locks the boxes and shows the active addresses;
        // while it is starting they are also read-only. Otherwise the boxes show the user's saved
        // entries.
        bool locked = s.DnsOnly && !s.Status.Up;
        bool busy = s.DnsOnlyBusy && !s.Status.Up;
        _dns1!.IsReadOnly = _dns2!.IsReadOnly = locked || busy;
        _dns1.Opacity = _dns2.Opacity = locked || busy ? 0.65 : 1;
        _dnsOurs!.IsEnabled = !locked && !busy;
        // A box the user is typing in is not refilled, so a state refresh does not overwrite their
        // edit.
        if (_dns1.IsKeyboardFocused || _dns2.IsKeyboardFocused) return;
        FillDns(locked ? s.DnsOnlyAddresses : s.DnsBoxes);
    }

    /// <summary>
    /// Stores the raw string in _dnsShown for SaveDns to compare, then splits it into the two
    /// boxes. For "a, b;c", the first box gets "a", the second gets "b", and "c" is dropped.
    /// </summary>
    void FillDns(string addresses)
    {
        _dnsShown = addresses;
        // Accepted separators are comma, space, Arabic comma and semicolon; empty pieces are
        // removed, so "a,, b" still gives two parts.
        string[] parts = addresses.Split([',', ' ', '،', ';'], StringSplitOptions.RemoveEmptyEntries);
        _dns1!.Text = parts.Length > 0 ? parts[0] : "";
        _dns2!.Text = parts.Length > 1 ? parts[1] : "";
    }

    /// <summary>
    /// Builds the help box with an icon title and one numbered line per step; numbers start at 1
    /// and go through Fmt.PersianDigits.
    /// </summary>
    Border SteamGuideBox()
    {
        var body = new StackPanel();
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var icon = new Icon
        {
            Kind = "info", Width = 16, Height = 16,
            Foreground = Build.Res("Accent"), Margin = new Thickness(0, 0, 8, 0),
        };
        DockPanel.SetDock(icon, Dock.Left);
        title.Children.Add(icon);
        title.Children.Add(new TextBlock
        {
            Text = SteamDnsGuide.Title, FontSize = 14, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(title);
        // One row per entry in SteamDnsGuide.Steps, so an empty array leaves only the title.
        for (int i = 0; i < SteamDnsGuide.Steps.Length; i++)
            body.Children.Add(new TextBlock
            {
                Text = Fmt.PersianDigits((i + 1).ToString(CultureInfo.InvariantCulture)) + ". " + SteamDnsGuide.Steps[i],
                Style = (Style)FindResource("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                Margin = new Thickness(0, 4, 0, 0),
            });
        return new Border
        {
            Background = Build.Res("Surface2"), BorderBrush = Build.Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(0, 0, 0, 12), Child = body,
        };
    }

    /// <summary>
    /// Creates the two DNS boxes, the fill button and the collapsible guide inside DnsAddrPanel. It
    /// runs only once, from RenderDnsPanel.
    /// </summary>
    void BuildDnsPanel()
    {
        // Each box saves on focus loss and on Enter. Both can fire for one edit; SaveDns's
        // comparison with _dnsShown makes the second call return early.
        TextBox field(string name)
        {
            var f = Ui.Form.Field(grow: true);
            AutomationProperties.SetName(f, name);
            f.LostFocus += (_, _) => SaveDns();
            f.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveDns(); };
            return f;
        }
        _dns1 = field(L.T("DNS اول"));
        _dns2 = field(L.T("DNS دوم"));
        _dnsOurs = new Button
        {
            Content = L.T("پر کردن با DNS ای بوستر"), Style = (Style)FindResource("BtnSm"),
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 10, 0, 0),
        };
        // Fills the boxes straight from Prefs.DnsBoxes after UseOurDns, so the new values appear
        // without waiting for the next state.
        _dnsOurs.Click += (_, _) =>
        {
            _w.Svc.UseOurDns();
            FillDns(_w.Svc.Prefs.DnsBoxes);
        };
        TextBlock hint(string text, double top) => new()
        {
            Text = text, Style = (Style)FindResource("RowSub"),
            Margin = new Thickness(0, top, 0, 5),
        };
        DnsAddrPanel.Children.Add(hint(L.T("DNS اول"), 0));
        DnsAddrPanel.Children.Add(_dns1);
        DnsAddrPanel.Children.Add(hint(L.T("DNS دوم"), 8));
        DnsAddrPanel.Children.Add(_dns2);
        DnsAddrPanel.Children.Add(_dnsOurs);

        // The guide starts collapsed; the toggle button below flips it between collapsed and
        // visible.
        var guide = SteamGuideBox();
        guide.Visibility = Visibility.Collapsed;
        guide.Margin = new Thickness(0, 8, 0, 0);
        var toggle = new Button
        {
            Content = L.T("راهنمای Steam"), Style = (Style)FindResource("BtnSm"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Foreground = Build.Res("Muted"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        toggle.Click += (_, _) => guide.Visibility = guide.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        DnsAddrPanel.Children.Add(toggle);
        DnsAddrPanel.Children.Add(guide);
    }

    /// <summary>
    /// Validates and saves the typed DNS addresses. It does nothing when the boxes are read-only or
    /// when the text matches what is shown.
    /// </summary>
    void SaveDns()
    {
        if (_dns1 == null || _dns2 == null || _dns1.IsReadOnly) return;
        // Blank boxes are dropped, so typing only in the second box saves a single address.
        var typed = new[] { _dns1.Text.Trim(), _dns2.Text.Trim() }.Where(x => x.Length > 0).ToList();
        string joined = string.Join(", ", typed);
        // Normalises the shown string the same way as the typed one. For example, a shown "a ,b"
        // becomes "a, b", which equals typed "a" and "b" joined, so nothing is saved.
        string shown = string.Join(", ", _dnsShown.Split([',', ' ', '،', ';'], StringSplitOptions.RemoveEmptyEntries));
        if (joined == shown) return;
        foreach (string box in typed)
        {
            (var servers, string? problem) = LabDns.ParseAddresses(box);
            // Each box must parse to exactly one address. The first failing box shows a toast and
            // nothing is saved, even if the other box was valid.
            if (problem != null || servers.Count != 1)
            {
                _w.Toast(problem ?? L.T("در هر کادر فقط یک آدرس بنویس"), "warn");
                return;
            }
        }
        // Updated before the service call, so a later focus loss with the same text does not send
        // it again.
        _dnsShown = joined;
        _w.Svc.SetDnsOnlyAddresses(joined);
    }

    /// <summary>
    /// Rebuilds the installed-games list only when the set of games or their launch targets change.
    /// </summary>
    void RenderGames(AppState s)
    {
        Status c = s.Status;
        // Games are listed only while the tunnel is up or DNS-only is running; otherwise the empty
        // list hides the card.
        var games = c.Up || (s.DnsOnly && !c.Up) ? _w.Svc.InstalledGames : Array.Empty<FoundGame>();
        bool any = games.Count > 0;
        GamesCard.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Signature is each game's id plus its launch value, joined with "|"; an empty list gives
        // "", which also clears the rows once.
        var sig = any ? string.Join("|", games.Select(f => f.Game.Id + f.Launch)) : "";
        if (sig == _gamesSig) return;
        _gamesSig = sig;
        GamesList.Children.Clear();
        if (!any) return;
        bool first = true;
        // At most 12 games get rows; the first row has a larger top margin to separate it from the
        // card title.
        foreach (FoundGame found in games.Take(12))
        {
            var row = new DockPanel { Margin = new Thickness(0, first ? 12 : 10, 0, 0) };
            first = false;
            var play = new Button
            {
                Content = L.T("اجرا"),
                Style = (Style)FindResource("BtnSm"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 72,
            };
            AutomationProperties.SetName(play, L.T("اجرای ") + found.Game.Name);
            play.Click += (_, _) =>
            {
                // Each launch result maps to its own toast: started, waiting for Steam to connect,
                // or failed.
                switch (_w.Svc.LaunchGame(found))
                {
                    case AppService.LaunchResult.Started:
                        _w.Toast(L.F("{0} اجرا می‌شود…", found.Game.Name), "success");
                        break;
                    case AppService.LaunchResult.WaitingForSteam:
                        _w.Toast(L.F("استیم در حال وصل شدن است؛ بعد از وصل شدن، {0} خودش اجرا می‌شود…", found.Game.Name), "info");
                        break;
                    default:
                        _w.Toast(L.T("اجرای بازی ممکن نشد؛ از خود بازی بازش کن."), "error");
                        break;
                }
            };
            DockPanel.SetDock(play, Dock.Right);
            row.Children.Add(play);

            FrameworkElement icon;
            // Uses the game's own icon bitmap when GameIcons has one; otherwise a muted gamepad
            // icon, inset by a margin to fit the 40-pixel tile.
            if (GameIcons.Get(found.Exe) is { } bmp) icon = new Image { Source = bmp, Width = 36, Height = 36, Stretch = System.Windows.Media.Stretch.Uniform };
            else icon = new Icon { Kind = "gamepad", Width = 24, Height = 24, Margin = new Thickness(6), Foreground = Build.Res("Muted") };
            var tile = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
                Background = Build.Res("Surface2"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = icon,
            };
            if (icon is Image) icon.HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(tile, Dock.Left);
            row.Children.Add(tile);
            row.Children.Add(new TextBlock
            {
                Text = found.Game.Name,
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = L.English ? TextAlignment.Left : TextAlignment.Right,
            });
            GamesList.Children.Add(row);
        }
    }

    /// <summary>
    /// Syncs the theme and language radio buttons with the saved preferences.
    /// </summary>
    void RenderLook()
    {
        Prefs p = _w.Svc.Prefs;
        ThemeDark.IsChecked = !p.LightTheme;
        ThemeLight.IsChecked = p.LightTheme;
        LangFa.IsChecked = p.Language == "fa";
        LangEn.IsChecked = p.Language == "en";
    }

    /// <summary>
    /// The clicked radio button decides the theme. Re-clicking the current one returns early;
    /// otherwise the preference is saved before the restart prompt, so it persists even if the user
    /// picks "later".
    /// </summary>
    async void Theme_Click(object sender, RoutedEventArgs e)
    {
        bool light = sender == ThemeLight;
        if (light == _w.Svc.Prefs.LightTheme) return;
        _w.Svc.Prefs.LightTheme = light;
        _w.Svc.Prefs.Save();
        await Reopen();
    }

    /// <summary>
    /// Same flow as Theme_Click: any sender other than LangEn means "fa", and the choice is saved
    /// before Reopen asks.
    /// </summary>
    async void Lang_Click(object sender, RoutedEventArgs e)
    {
        string lang = sender == LangEn ? "en" : "fa";
        if (lang == _w.Svc.Prefs.Language) return;
        _w.Svc.Prefs.Language = lang;
        _w.Svc.Prefs.Save();
        await Reopen();
    }

    // رنگ تم و راست/چپ بودن‌ِ زبان را WPF موقع ساخت پنجره می‌بندد و
    // تعویض سریع خراب می‌شود؛ راه رسمی، باز کردن دوباره برنامه است.
    async Task Reopen()
    {
        // The message adds a warning that the connection drops when the tunnel is up or DNS-only
        // is active.
        var ask = _w.Confirm(L.T("برنامه دوباره باز شود؟"),
                _w.S?.Status.Up == true || _w.S?.DnsOnly == true
                    ? L.T("برای دیدن تغییر، برنامه بسته و باز می‌شود و اتصال قطع می‌شود.")
                    : L.T("برای دیدن تغییر، برنامه بسته و باز می‌شود."),
                L.T("باز کردن دوباره"));
        // The button style and cancel label are set after Confirm is called and before its answer
        // is awaited.
        _w.ModalOk.Style = Build.StyleOf("BtnPrimary");
        _w.ModalCancel.Content = L.T("بعداً");
        // Restarts only if the user confirms; "later" keeps the saved preference and the current
        // window.
        if (await ask)
            ((App)Application.Current).RestartElevated();
    }

    /// <summary>
    /// Shows the pre-connection quality card only when nothing else is busy, the tunnel is down,
    /// the internet is fine, and a measurement exists or one is running.
    /// </summary>
    void RenderNet(AppState s, bool busyElsewhere)
    {
        NetView n = s.Net;
        bool on = !busyElsewhere && !s.Status.Up && s.Internet.Kind == InternetState.Kind.Ok
                  && (n.Before != null || n.Busy);
        NetCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // Signature is the busy flag plus the measurement time in ticks, so a new measurement or a
        // busy flip redraws the card. For example, "True|" while the first check runs.
        string sig = n.Busy + "|" + n.Before?.At.Ticks;
        if (sig == _netSig) return;
        _netSig = sig;
        NetBody.Children.Clear();
        NetBeforeView(n);
    }

    /// <summary>
    /// A null title from InternetState means the connection is fine, so the banner is hidden and
    /// the rest is skipped.
    /// </summary>
    void RenderInternet(InternetView v)
    {
        string? title = InternetState.Title(v.Kind, v.Wifi);
        InternetBanner.Visibility = title == null ? Visibility.Collapsed : Visibility.Visible;
        if (title == null) return;
        InternetTitle.Text = title;
        InternetHint.Text = InternetState.Hint(v.Kind, v.Wifi);
        BtnNetSettings.Content = InternetState.Settings;
        // The banner's accessible name combines the title and the hint.
        AutomationProperties.SetName(InternetBanner, title + ". " + InternetHint.Text);
    }

    void NetSettings_Click(object sender, RoutedEventArgs e) => _w.Svc.OpenNetworkSettings();

    /// <summary>
    /// Formats an integer with invariant digits, then passes it through Fmt.PersianDigits.
    /// </summary>
    static string Digits(int n) => Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Draws a round score badge of diameter size, with ring and text tinted by the score grade's
    /// tone resource. With no score, it shows a dash in the muted colour. At size 64 the corner
    /// radius is 32 and the font is about 23.
    /// </summary>
    FrameworkElement ScoreBadge(int? score, double size = 64)
    {
        Brush accent = score is { } i ? Build.Res(NetScore.Grade(i).Tone) : Build.Res("Muted");
        var badge = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            BorderThickness = new Thickness(3), BorderBrush = accent,
            Background = Build.Res("Surface2"), VerticalAlignment = VerticalAlignment.Center,
        };
        badge.Child = new TextBlock
        {
            Text = score is { } n ? Digits(n) : "–",
            FontSize = size * 0.36, FontWeight = FontWeights.ExtraBold, Foreground = accent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        return badge;
    }

    /// <summary>
    /// Secondary wrapped text line in the RowSub style, with a configurable top gap.
    /// </summary>
    TextBlock Small(string text, double top = 4) => new()
    {
        Text = text, Style = (Style)FindResource("RowSub"), TextWrapping = TextWrapping.Wrap,
        LineHeight = 21, Margin = new Thickness(0, top, 0, 0),
    };

    /// <summary>
    /// Small button with a right margin. quiet makes it borderless and muted, used for the retry
    /// action under a good score.
    /// </summary>
    Button SmallButton(string text, Action click, bool quiet = false)
    {
        var b = new Button
        {
            Content = text, Style = (Style)FindResource("BtnSm"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        if (quiet)
        {
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
            b.Foreground = Build.Res("Muted");
        }
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Clears the network signature so the next RenderNet redraws, then starts a new check without
    /// waiting for it.
    /// </summary>
    void Again()
    {
        _netSig = "";
        _ = Task.Run(() => _w.Svc.NetCheckAgain());
    }

    void Measuring(string text)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(new Icon { Kind = "activity", Width = 18, Height = 18, Foreground = Build.Res("Accent"), Margin = new Thickness(0, 0, 8, 0) });
        p.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        NetBody.Children.Add(p);
    }

    /// <summary>
    /// Fills NetBody for one of three cases: no result yet shows a measuring line, Dead shows a
    /// no-answer message with retry, and otherwise it shows a score badge with numbers.
    /// </summary>
    void NetBeforeView(NetView net)
    {
        NetRaw? before = net.Before;
        if (before == null)
        {
            Measuring(L.T("در حال سنجش کیفیت اینترنت تو…"));
            return;
        }
        if (before.Dead)
        {
            NetBody.Children.Add(new TextBlock { Text = L.T("کیفیت اینترنت تو"), Style = (Style)FindResource("RowSub") });
            NetBody.Children.Add(new TextBlock
            {
                Text = L.T("پاسخی از اینترنت نیامد"), FontSize = 18, FontWeight = FontWeights.ExtraBold,
                Foreground = Build.Res("Off"), Margin = new Thickness(0, 2, 0, 0),
            });
            var retry = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            retry.Children.Add(SmallButton(net.Busy ? L.T("در حال سنجش…") : L.T("سنجش دوباره"),
                Again));
            NetBody.Children.Add(retry);
            return;
        }
        // Outside the Dead case the score is read with the null-forgiving operator.
        int score = before.Score!.Value;
        var (grade, tone) = NetScore.Grade(score);
        var summary = new DockPanel();
        var badge = ScoreBadge(score);
        DockPanel.SetDock(badge, Dock.Left);
        summary.Children.Add(badge);
        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = L.T("کیفیت اینترنت تو (بدون ای بوستر)"), Style = (Style)FindResource("RowSub") });
        text.Children.Add(new TextBlock
        {
            Text = grade, FontSize = 20, FontWeight = FontWeights.ExtraBold,
            Foreground = Build.Res(tone), Margin = new Thickness(0, 2, 0, 0),
        });
        var numbers = new List<string>();
        // Ping appears only when measured; jitter and loss are always listed, joined with " · ".
        if (before.Ping is { } ping) numbers.Add(L.T("پینگ ") + Fmt.Ms(ping));
        numbers.Add(L.T("نوسان ") + Fmt.Ms(before.Jitter));
        numbers.Add(L.T("افت بسته ") + NetScore.Percent(before.Loss));
        text.Children.Add(Small(string.Join(" · ", numbers), 2));
        summary.Children.Add(text);
        NetBody.Children.Add(summary);

        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The retry label changes to "measuring…" while a check is busy; the button itself stays
        // clickable.
        row.Children.Add(SmallButton(net.Busy ? L.T("در حال سنجش…") : L.T("سنجش دوباره"),
            Again, quiet: true));
        NetBody.Children.Add(row);
    }

    /// <summary>
    /// Updates the two-network switch and order list. Live multi-link cards win when there are any;
    /// otherwise the detected networks are used.
    /// </summary>
    void RenderMulti(AppState s)
    {
        Status c = s.Status;
        _nets = s.Multi.Cards.Count > 0 ? s.Multi.Cards : s.Nets;
        bool ok = TwoNetUsable(s);
        // The multi-link state counts only while connected; when down it is passed as Off, so the
        // switch reflects the saved preference and the network count.
        var sw = TwoNetCard.Switch(s.TwoNet, _nets.Count, c.Up ? s.Multi.State : MultiLink.State.Off, ok);
        SwTwoNet.IsChecked = sw.On;
        SwTwoNet.IsEnabled = ok;
        SwTwoNet.Opacity = ok ? 1 : 0.4;
        TwoNetState.Text = sw.Word;
        TwoNetState.Foreground = Build.Res(sw.Tone);
        // The main interface comes from the multi-link when connected, otherwise from the system's
        // current main interface.
        RenderOrder(c.Up, c.Up ? s.Multi.MainIfIndex : AppService.MainIfIndexNow());
    }

    /// <summary>
    /// Two networks are unusable on a DNS-only path (active, starting, or chosen while down) and on
    /// a download path, whether chosen or in use through a gate download server. For example,
    /// PathPref "download" gives false even when disconnected.
    /// </summary>
    static bool TwoNetUsable(AppState s)
    {
        Status c = s.Status;
        bool onlyDns = !c.Up && (s.DnsOnly || s.DnsOnlyBusy || s.PathPref == "dns");
        bool dl = s.PathPref == "download" || c.Up && c.Mode == "gate" && GateInfo.IsDownloadChoice(c.ServerId);
        return !onlyDns && !dl;
    }

    /// <summary>
    /// Lists networks in priority order only when there are two or more. Each row after the first
    /// gets a button to move it to the top; the first row is bold.
    /// </summary>
    void RenderOrder(bool connected, int? main)
    {
        IReadOnlyList<MultiLink.Card> shown = _nets.Count >= 2
            ? AppService.InOrder(_nets, main) : Array.Empty<MultiLink.Card>();
        var rows = shown.Select((c, i) =>
        {
            string isp = _w.Svc.IspOf(c, connected);
            return Fmt.PersianDigits((i + 1).ToString(CultureInfo.InvariantCulture))
                 + ". " + MultiLink.FaName(c.Kind) + (isp.Length > 0 ? " · " + isp : "");
        }).ToList();
        // Signature is the row texts plus the interface indexes, so a reorder with identical
        // labels still redraws.
        string sig = string.Join("\n", rows) + "|" + string.Join(",", shown.Select(x => x.IfIndex));
        if (sig == _orderShown) return;
        _orderShown = sig;
        TwoNetOrder.Children.Clear();
        TwoNetOrder.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < shown.Count; i++)
        {
            var card = shown[i];
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (i > 0)
            {
                var up = new Button
                {
                    Style = Build.StyleOf("BtnSm"),
                    Content = L.T("اول شود"),
                    Margin = new Thickness(8, 0, 0, 0),
                };
                AutomationProperties.SetName(up, L.F("{0} اول شود", rows[i]));
                // Each button captures its own card, so the click moves that network first.
                up.Click += async (_, _) => await PutFirst(card);
                DockPanel.SetDock(up, Dock.Right);
                row.Children.Add(up);
            }
            row.Children.Add(new TextBlock
            {
                Text = rows[i],
                FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = i == 0 ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Build.Res(i == 0 ? "Text" : "Muted"),
            });
            TwoNetOrder.Children.Add(row);
        }
    }

    /// <summary>
    /// Reordering is refused while connected. _nets is copied to a local before the background call
    /// because a later RenderMulti can replace the field.
    /// </summary>
    async Task PutFirst(MultiLink.Card card)
    {
        if (_w.S?.Status.Up == true)
        {
            _w.Toast(L.T("برای عوض کردن ترتیب، اول اتصال را قطع کن"), "warn");
            return;
        }
        IReadOnlyList<MultiLink.Card> cards = _nets;
        (bool ok, string msg) = await Task.Run(() => _w.Svc.MakeFirst(cards, card));
        _w.Toast(msg, ok ? "success" : "warn");
        await _w.Poll();
    }

    void TwoNetGuide_Click(object sender, RoutedEventArgs e) => _w.Go("twonet");

    /// <summary>
    /// Ticking turns two networks on. With fewer than two networks the box is unticked again: a
    /// switched-off phone connection is restored if possible, otherwise the missing second network
    /// is requested. Unticking drops the second network.
    /// </summary>
    async void SwTwoNet_Click(object sender, RoutedEventArgs e)
    {
        if (SwTwoNet.IsChecked == true)
        {
            await Task.Run(() => _w.Svc.SetTwoNet(true));
            if (_nets.Count < 2)
            {
                SwTwoNet.IsChecked = false;
                if (await Task.Run(() => _w.Svc.RestorePhoneNet()))
                    _w.Toast(L.T("اینترنت گوشی دوباره روشن شد"), "success");
                else
                    await TurnOnSecond();
            }
        }
        else
        {
            IReadOnlyList<MultiLink.Card> cards = _nets;
            // Main interface chosen the same way as in RenderMulti: the multi-link's while
            // connected, the system's otherwise.
            int? main = _w.S?.Status.Up == true ? _w.S.Multi.MainIfIndex : AppService.MainIfIndexNow();
            (bool ok, string msg) = await Task.Run(() => _w.Svc.DropSecondNet(cards, main));
            _w.Toast(msg, ok ? "success" : "warn");
        }
        // Polls after either branch, so the switch is redrawn from the resulting state.
        await _w.Poll();
    }

    /// <summary>
    /// Asks which kind of second network is missing and handles it: Wi-Fi is switched on directly,
    /// a phone opens a guide prompt, and anything else asks to connect the computer first.
    /// </summary>
    async Task TurnOnSecond()
    {
        switch (TwoNetCard.Missing(_nets.Select(c => c.Kind).ToList()))
        {
            case SecondNet.Wifi:
                // Only a true result counts as success; false or null shows a warning and opens
                // the Windows Wi-Fi settings page.
                bool? wifi = await Task.Run(Wlan.TurnOn);
                if (wifi == true)
                    _w.Toast(L.T("وای‌فای روشن شد؛ چند ثانیه صبر کن تا وصل شود"), "success");
                else
                {
                    _w.Toast(L.T("وای‌فای از اینجا روشن نشد؛ از تنظیمات ویندوز روشنش کن"), "warn");
                    AppService.OpenUrl("ms-settings:network-wifi");
                }
                break;
            case SecondNet.Phone:
                var ask = _w.Confirm(TwoNetCard.MissingTitle, TwoNetCard.MissingText, TwoNetCard.MissingGuide);
                _w.ModalOk.Style = Build.StyleOf("BtnPrimary");
                _w.ModalCancel.Content = L.T("بستن");
                // The guide page opens only when the user accepts the prompt.
                if (await ask) _w.Go("twonet");
                break;
            default:
                _w.Toast(L.T("اول کامپیوتر را به اینترنت وصل کن"), "warn");
                break;
        }
    }

    /// <summary>
    /// Wires the power button's press, hover and enabled feedback, and re-renders when the two
    /// progress tracks resize, because their fills are sized from ActualWidth.
    /// </summary>
    public HomeView(MainWindow w)
    {
        _w = w;
        InitializeComponent();
        L.Tree(this);
        if (L.English) ThemeLight.Content = L.C("theme", "روشن");
        FindTrack.FlowDirection = UsageTrack.FlowDirection = L.Flow;
        // The three shared-brush consumers; SetVisual animates _state to recolour them together.
        Ring.Stroke = _state;
        PowerIcon.Foreground = _state;
        StateTitle.Foreground = _state;
        // Press shrinks the face to 97%; release or leaving the button restores full size, so a
        // drag off the button does not leave it shrunk.
        Power.PreviewMouseLeftButtonDown += (_, _) => PressScale(0.97);
        Power.PreviewMouseLeftButtonUp += (_, _) => PressScale(1);
        Power.MouseLeave += (_, _) => PressScale(1);
        Power.IsEnabledChanged += (_, _) => PowerFace.Opacity = Power.IsEnabled ? 1 : 0.5;
        // Hover grows the glow blur from 60 to 80, and leaving returns it to 60, the XAML starting
        // value.
        Power.MouseEnter += (_, _) => PowerGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Anim(80, .15));
        Power.MouseLeave += (_, _) => PowerGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Anim(60, .15));
        UsageTrack.SizeChanged += (_, _) => Render();
        FindTrack.SizeChanged += (_, _) => Render();
        ((Panel)SettingsPanel.Parent).Children.Remove(SettingsPanel);
    }

    public string Title => L.T("خانه");
    public FrameworkElement Settings => SettingsPanel;

    /// <summary>
    /// Eased-out animation to a target value over the given seconds, used for the press scale and
    /// hover glow.
    /// </summary>
    static DoubleAnimation Anim(double to, double sec) =>
        new(to, TimeSpan.FromSeconds(sec)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

    /// <summary>
    /// Animates both scale axes together, so the button shrinks evenly.
    /// </summary>
    void PressScale(double s)
    {
        PowerScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Anim(s, .15));
        PowerScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Anim(s, .15));
    }

    /// <summary>
    /// Shows the version line and the last saved ping result, not marked as a fresh test.
    /// </summary>
    public void Init(string version, PingResult? last)
    {
        Version.Text = "mibeNo " + version + " · Windows";
        ShowPing(last, false);
    }

    /// <summary>
    /// Switches the power button between "on", "busy" and anything else (off). The same key as last
    /// time returns early, so repeated renders do not restart the animations.
    /// </summary>
    void SetVisual(string v)
    {
        if (v == _visual) return;
        _visual = v;
        Color to = v == "on" ? OnColor : v == "busy" ? WarnColor : OffColor;
        var dur = TimeSpan.FromMilliseconds(240);
        _state.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(to, dur));
        foreach (var g in new[] { PowerGlow, RingGlow, IconGlow })
            g.BeginAnimation(DropShadowEffect.ColorProperty, new ColorAnimation(to, dur));

        // Passing null removes the running loops first; without this, the "on" pulse would keep
        // running after switching to off or busy.
        RingGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        RingGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        BusyRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        Ring.Visibility = v == "busy" ? Visibility.Collapsed : Visibility.Visible;
        BusyRing.Visibility = v == "busy" ? Visibility.Visible : Visibility.Collapsed;
        // Busy shows the dashed ring spinning one full turn every 0.9 seconds in place of the
        // solid ring.
        if (v == "busy")
            BusyRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        else if (v == "on")
        {
            // On makes the ring glow pulse: blur 22 to 34 and opacity 0.4 to 0.75, over 1.6
            // seconds each way, repeating forever.
            RingGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                new DoubleAnimation(22, 34, TimeSpan.FromSeconds(1.6))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                      EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            RingGlow.BeginAnimation(DropShadowEffect.OpacityProperty,
                new DoubleAnimation(0.4, 0.75, TimeSpan.FromSeconds(1.6))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                      EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        }
    }

    /// <summary>
    /// Pushes each testable row's latest location test result; an id missing from the dictionary
    /// clears that row's result.
    /// </summary>
    void SetTests(IReadOnlyDictionary<string, LocationTestView> tests)
    {
        foreach (object o in ServerSelect.Items)
            if (o is ServerItem it && it.Testable)
                it.SetTest(tests.GetValueOrDefault(it.Id));
    }

    /// <summary>
    /// Handles the per-row test button. The click is marked handled so it stops here, and the row
    /// shows "running" only if the service accepted the test.
    /// </summary>
    async void Test_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: ServerItem { Testable: true } item }) return;
        if (!await Task.Run(() => _w.Svc.TestLocation(item.Id))) return;
        item.SetTest(new LocationTestView(LocationTest.Running));
    }

    /// <summary>
    /// Row text is the name plus either the offline word or the ping. Ping appears only for an
    /// online server with a known ping that is not tier-locked. The separator depends on L.English.
    /// </summary>
    static string ChoiceText(ServerChoice c)
    {
        var parts = new List<string> { c.Name };
        if (!c.Online) parts.Add(L.C("server", "خاموش"));
        else if (c.PingMs is { } ms && !c.TierLocked) parts.Add(Fmt.Ms(ms));
        return string.Join(L.English ? Fmt.Sep : " · ", parts);
    }

    /// <summary>
    /// Rebuilds the combo box only when something shown or the active id changes. It is called from
    /// Render, so selection events raised by Clear and SelectedItem are ignored through _rendering.
    /// </summary>
    void SetServers(List<ServerChoice> list, string active)
    {
        // Each server contributes its id, text, country, gate, lock and access values; "#" plus
        // the active id is appended.
        string sig = string.Join("|", list.Select(s => $"{s.Id},{ChoiceText(s)},{s.CountryCode},{s.Gate},{s.Locked},{s.Access}")) + "#" + active;
        if (sig == _serverSig) return;
        _serverSig = sig;
        ServerSelect.Items.Clear();
        // With no servers, a disabled placeholder row with an empty Id is added;
        // ServerSelect_Changed ignores it.
        if (list.Count == 0)
            ServerSelect.Items.Add(new ServerItem { Text = L.T("سروری نیست"), Enabled = false, MarkVisibility = Visibility.Collapsed });
        foreach (var s in list)
        {
            var item = ServerItem.Of(s);
            ServerSelect.Items.Add(item);
            if (s.Id == active) ServerSelect.SelectedItem = item;
        }
        // When the active id matched no row, the first row is selected so the box never shows
        // empty.
        if (ServerSelect.SelectedIndex < 0)
            ServerSelect.SelectedIndex = 0;
    }

    /// <summary>
    /// Always sets the mode text, but replaces the mark only when its key changes. For example,
    /// country "de" gives key "#de", a download server "#download", auto "#auto", no country
    /// otherwise "#", and no server "".
    /// </summary>
    void SetModeLine(string mode, ServerChoice? server)
    {
        ModeText.Text = mode;
        string cc = Countries.Normalize(server?.CountryCode) ?? "";
        string key = server == null ? "" : cc.Length > 0 ? "#" + cc : server.Download ? "#download" : server.Auto ? "#auto" : "#";
        if (key == _markKey) return;
        _markKey = key;
        ModeMark.Visibility = server == null ? Visibility.Collapsed : Visibility.Visible;
        // A flag (globe fallback) is shown for a known country or a plain server; download and
        // auto servers without a country get their own accent icon.
        ModeMark.Child = server == null ? null
            : cc.Length > 0 || (!server.Download && !server.Auto) ? Flags.View(server.CountryCode, 36, "globe")
            : new Icon
            {
                Kind = server.Auto ? "sparkles" : "download", Width = 26, Height = 26,
                Foreground = Build.Res("Accent")
            };
    }

    /// <summary>
    /// Rebuilds tip rows only when the ordered list of tip ids changes. Card visibility and the
    /// other-traffic line are refreshed on every call.
    /// </summary>
    void RenderTips(AppState s)
    {
        string sig = string.Join(",", s.Tips.Select(t => t.Id));
        if (sig != _tipsSig)
        {
            _tipsSig = sig;
            TipsList.Children.Clear();
            foreach (var t in s.Tips)
            {
                var row = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                row.Children.Add(new TextBlock
                {
                    Text = t.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                });
                row.Children.Add(new TextBlock
                {
                    Text = t.Why, Style = (Style)FindResource("RowSub"),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                });
                // The tip travels in Tag, so one shared handler serves every action button.
                var act = new Button
                {
                    Content = t.Action, Style = (Style)FindResource("BtnSm"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Tag = t,
                };
                act.Click += TipAction_Click;
                row.Children.Add(act);
                TipsList.Children.Add(row);
            }
            TipsTitle.Text = HealthTips.CardTitle(s.Tips.Count);
        }
        TipsCard.Visibility = s.Tips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The other-traffic card shows only when OtherMbps has a value.
        OtherLoadCard.Visibility = s.OtherMbps is { } mb ? Visibility.Visible : Visibility.Collapsed;
        if (s.OtherMbps is { } mbps) OtherLoadText.Text = HealthTips.LoadText(mbps);
    }

    /// <summary>
    /// Opens the tip's page through the shell. If Windows refuses (Win32Exception), a toast
    /// explains instead. The tips are rechecked either way.
    /// </summary>
    void TipAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HealthTips.Tip tip }) return;
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(tip.Page) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _w.Toast(L.T("تنظیمات ویندوز باز نشد؛ از Settings خودت این مورد را درست کن"), "warn");
        }
        _w.Svc.RecheckTips();
    }

    /// <summary>
    /// Snoozes the tips and hides the card at once. Clearing the signature makes returning tips
    /// rebuild their rows.
    /// </summary>
    void TipsLater_Click(object sender, RoutedEventArgs e)
    {
        _w.Svc.SnoozeTips();
        _tipsSig = "";
        TipsCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the permission chips. The location row is hidden when its state is unknown (null). The
    /// Open NAT chip hides for null, but its button stays and reads "allow".
    /// </summary>
    void RenderPermissions(AppState s)
    {
        SetChip(AdminChip, AdminChipText, s.Admin);
        BtnAdmin.Visibility = s.Admin ? Visibility.Collapsed : Visibility.Visible;
        LocationRow.Visibility = s.WifiLocation is null ? Visibility.Collapsed : Visibility.Visible;
        if (s.WifiLocation is { } loc)
        {
            SetChip(LocationChip, LocationChipText, loc);
            BtnLocation.Visibility = loc ? Visibility.Collapsed : Visibility.Visible;
        }
        OpenNatChip.Visibility = s.OpenNat is null ? Visibility.Collapsed : Visibility.Visible;
        if (s.OpenNat is { } nat) SetChip(OpenNatChip, OpenNatChipText, nat);
        BtnOpenNat.Content = s.OpenNat == true ? OpenNat.Revoke : OpenNat.Allow;
        // Open NAT can be changed only with admin rights and when no request is running.
        BtnOpenNat.IsEnabled = s.Admin && !_openNatBusy;
    }

    /// <summary>
    /// Flips Open NAT from its current state. The busy flag and disabled button block repeat clicks
    /// until the request and the following poll finish.
    /// </summary>
    async void OpenNat_Click(object sender, RoutedEventArgs e)
    {
        if (_openNatBusy) return;
        bool allow = _w.S?.OpenNat != true;
        _openNatBusy = true;
        BtnOpenNat.IsEnabled = false;
        try
        {
            _ = await Task.Run(() => _w.Svc.SetOpenNat(allow));
            await _w.Poll();
        }
        finally
        {
            _openNatBusy = false;
            // In finally, so the flag clears even if the request throws; the button returns only
            // for an admin.
            BtnOpenNat.IsEnabled = _w.S?.Admin == true;
        }
    }

    /// <summary>
    /// Green "given" or warning "not given" text and background for a permission chip.
    /// </summary>
    void SetChip(Border chip, TextBlock text, bool given)
    {
        text.Text = given ? L.T("داده شده") : L.T("داده نشده");
        text.Foreground = (Brush)FindResource(given ? "On" : "Warn");
        chip.Background = (Brush)FindResource(given ? "OnSoft" : "WarnSoft");
    }

    void Admin_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).RestartElevated();

    /// <summary>
    /// Opens the Windows location privacy page, or shows the path in a toast if that fails, then
    /// rechecks permissions.
    /// </summary>
    void Location_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _w.Toast(L.T("تنظیمات ویندوز باز نشد؛ از Settings › Privacy & security › Location اجازه بده"), "warn");
        }
        _w.Svc.RecheckPermissions();
    }

    /// <summary>
    /// Sends a user's server choice to the service. Programmatic changes during Render and the
    /// empty-id placeholder are ignored. A rejected choice clears the signature, so the next render
    /// rebuilds the list and reselects the real active server.
    /// </summary>
    async void ServerSelect_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_rendering || ServerSelect.SelectedItem is not ServerItem { Id: { Length: > 0 } id }) return;
        if (!await Task.Run(() => _w.Svc.SelectServer(id))) _serverSig = "";
        await _w.Poll();
    }

    /// <summary>
    /// Returns true when no other VPN is found. Otherwise it asks with a warning-styled dialog. On
    /// "ok", Windows-native VPN connections among those found are disconnected before going on;
    /// cancel returns false.
    /// </summary>
    async Task<bool> OtherVpnOk()
    {
        List<VpnDetect.Other> found = await Task.Run(VpnDetect.Find);
        if (found.Count == 0) return true;
        var ask = _w.Confirm(VpnDetect.Title, VpnDetect.Text, VpnDetect.Ok(found));
        _w.ModalOk.Style = Build.StyleOf("BtnPrimary");
        _w.ModalCancel.Content = VpnDetect.Cancel;
        _w.ModalIcon.Kind = "alert";
        _w.ModalIcon.Foreground = Build.Res("Warn");
        _w.ModalIconBox.Background = Build.Res("WarnSoft");
        _w.ModalIconBox.Visibility = Visibility.Visible;
        _w.ModalCard.MaxWidth = 460;
        if (!await ask) return false;
        if (found.Any(o => o.Windows))
            await Task.Run(() => VpnDetect.DisconnectWindows(found));
        return true;
    }

    /// <summary>
    /// Runs the same path as a click on the power button.
    /// </summary>
    public void PressPower() => Power_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Power button flow. A running best-location search goes straight to Power with no prompts.
    /// Otherwise the code asks about a running game or recording, then checks for other VPNs. It
    /// sets a busy label and renders it at once, then runs Power and polls.
    /// </summary>
    async void Power_Click(object sender, RoutedEventArgs e)
    {
        AutoFindInfo? find = _w.S?.AutoFind;
        if (find is { Stage: AutoFindStage.Searching })
        {
            await Task.Run(() => _w.Svc.Power());
            await _w.Poll();
            return;
        }
        // The DNS path covers both DNS-only running and the DNS route being chosen.
        bool dnsPath = _w.S?.PathPref == "dns" || _w.S?.DnsOnly == true;
        if (GameBusy.ShouldAsk(_w.S?.Status.Up == true, _w.S?.DnsOnly == true,
                _w.Svc.Recorder.Live.Active, _w.Svc.Recorder.Searching)
            && !await _w.Confirm(GameBusy.Title, GameBusy.Body, GameBusy.Ok))
            return;
        // The other-VPN check runs only before connecting a tunnel: not already up, no search
        // result pending, and not on the DNS path.
        if (find == null && _w.S?.Status.Up != true && !dnsPath && !await OtherVpnOk())
            return;
        // The busy label is the disconnecting constant when up or DNS-only, a DNS trial message
        // when the DNS path is chosen, and "connecting" otherwise.
        _w.PendingBusy = _w.S?.Status.Up == true || _w.S?.DnsOnly == true ? AppService.Disconnecting
            : _w.S?.PathPref == "dns" ? L.T("در حال امتحان DNS…")
            : L.T("در حال اتصال…");
        Render();
        try
        {
            await Task.Run(() => _w.Svc.Power());
            await _w.Poll();
        }
        finally { _w.PendingBusy = null; }
    }

    /// <summary>
    /// Counts servers that pass LocationLocks.Searchable.
    /// </summary>
    static int SearchableCount(AppState s) => s.Servers.Count(LocationLocks.Searchable);

    public void OnState() => Render();

    /// <summary>
    /// Full redraw from the current AppState; it does nothing until a state exists. The order
    /// matters: the visual key, power enablement and server list come before the mode line, the
    /// cards, and the details and settings.
    /// </summary>
    public void Render()
    {
        AppState? s = _w.S;
        if (s == null) return;
        Status c = s.Status;
        // The service's busy text wins; otherwise the window's pending label covers the gap before
        // the service reports it.
        string? busy = s.Busy ?? _w.PendingBusy;
        bool searching = s.AutoFind is { Stage: AutoFindStage.Searching };
        AutoFindResult? found = s.AutoFind is { Stage: AutoFindStage.Ready } f ? s.AutoFind.Result : null;
        bool directReq = _w.Svc.Direct;
        // While connected, the real mode decides "direct"; while down, the requested direct
        // setting does.
        bool direct = c.Up ? c.Mode == "direct" : directReq;
        // Falls back to looking up the active id when no active choice object is given.
        ServerChoice? active = s.ActiveChoice ?? s.Servers.FirstOrDefault(x => x.Id == s.Active);
        // An imported profile or any gate server counts as signed in, so the sign-in card is
        // hidden for them too.
        bool signedIn = s.SignedIn || s.ImportedName != null || s.Servers.Any(x => x.Gate);

        _rendering = true;
        try
        {
            bool onlyDns = s.DnsOnly && !c.Up;
            bool dnsBusy = s.DnsOnlyBusy && !c.Up;
            // Busy, searching or DNS-only starting give "busy"; connected or DNS-only running give
            // "on"; anything else is off.
            SetVisual(busy != null || searching || dnsBusy ? "busy" : c.Up || onlyDns ? "on" : "off");
            AdminBanner.Visibility = s.Admin ? Visibility.Collapsed : Visibility.Visible;
            RenderInternet(s.Internet);
            SignInCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            if (s.Update is { } nu)
            {
                UpdateBanner.Visibility = Visibility.Visible;
                UpdateText.Text = L.F("نسخه‌ی جدید mibeNo ({0}) آماده است", Fmt.Iso(nu.Version));
            }
            else UpdateBanner.Visibility = Visibility.Collapsed;
            // Needs admin and no DNS-only start. During a search the button stays enabled so it
            // can stop the search. Otherwise it needs not busy plus something to act on: a server,
            // direct mode, a connection, DNS-only, or the DNS path.
            Power.IsEnabled = s.Admin && !dnsBusy && (searching || busy == null
                && (active != null || _w.Svc.Direct || c.Up || onlyDns || s.PathPref == "dns"));
            SetServers(s.Servers, s.Active);
            SetTests(s.LocationTests);
            ServerSelect.IsEnabled = busy == null && !searching && s.Servers.Count > 0;
            // An auto choice is resolved to the location its preview picked, for the mode line and
            // usage card.
            ServerChoice? resolved = active is { Auto: true } ? s.AutoPreview?.Choice : active;

            string state;
            ServerChoice? modeServer = null;
            bool dnsOnly = onlyDns || dnsBusy || (!c.Up && s.PathPref == "dns");
            // Mode label priority: DNS-only, then direct, then download (either running through a
            // gate download server or chosen as the path), then auto.
            string mode = dnsOnly ? L.T("فقط DNS")
                : direct ? Engine.DirectName
                : c.Up && c.Mode == "gate" && GateInfo.IsDownloadChoice(c.ServerId) ? L.T("دانلود")
                : s.PathPref == "download" ? L.T("دانلود")
                : AutoMode.Name;
            // No server mark for DNS-only or direct. When connected, the server actually in use is
            // shown; otherwise the resolved choice.
            if (!dnsOnly && !direct) modeServer = c.Up
                ? s.Servers.FirstOrDefault(x => x.Id == c.ServerId) ?? active
                : resolved ?? active;
            // State priority: DNS-only starting, DNS-only running, searching, busy (disconnecting
            // or connecting), connected (direct gets its own word), then disconnected.
            if (dnsBusy) state = L.T("در حال اتصال…");
            else if (onlyDns) state = L.T("متصل");
            else if (searching) state = BestLocation.Title;
            else if (busy != null) state = busy == AppService.Disconnecting ? L.T("در حال قطع…") : L.T("در حال اتصال…");
            else if (c.Up) state = !direct
                ? c.Healthy == false ? L.T("متصل (در حال بازیابی…)") : L.T("متصل")
                : L.T("ضدلگ فعال");
            else state = L.T("قطع");
            StateTitle.Text = state;
            StateTitle.FontSize = searching ? 18 : 24;
            SetModeLine(mode, modeServer);

            RenderAutoFind(s.AutoFind, s.Servers);
            // The quality card is treated as busy elsewhere while anything is running or a search
            // result waits, which hides it.
            RenderNet(s, busy != null || searching || found != null || dnsBusy);
            RenderGames(s);
            RenderMulti(s);
            RenderTips(s);
            RenderPermissions(s);
            RenderUsage(s, resolved ?? active);
            RenderSubscription(s, active);

            // Handshake age is shown only for the "awg" mode while up; null means no handshake
            // yet.
            DHs.Text = c.Up && c.Mode == "awg"
                ? c.HandshakeAge == null ? L.T("هنوز انجام نشده")
                  : L.F("{0} ثانیه پیش", c.HandshakeAge)
                : "—";
            // Byte counters are shown for "awg" and "gate" modes only; other states get a dash.
            DTx.Text = c.Up && c.Mode is "awg" or "gate"
                ? Fmt.Iso(Fmt.Bytes(c.Rx) + " / " + Fmt.Bytes(c.Tx)) : "—";
            UsageInfo u = s.Usage;
            DUsage.Text = L.F("امروز {0} · این ماه {1} (دریافت {2}، ارسال {3})",
                Fmt.Size(u.Today), Fmt.Size(u.Month), Fmt.Size(u.MonthRx), Fmt.Size(u.MonthTx));
            // A running game with connections bypassing the tunnel triggers the warning colour and
            // message.
            bool leak = c.Game > 0 && c.Bypass > 0;
            DGame.Foreground = (Brush)FindResource(leak ? "Warn" : "Muted");
            DGame.Text = leak ? L.F("هشدار: {0} اتصال بازی خارج از تونل است؛ بازی را ببند و دوباره اجرا کن (اول وصل شو، بعد بازی را باز کن)", c.Bypass)
                : c.Game > 0 ? c.Up && c.Mode != "direct" ? L.T("در حال اجرا · ترافیکش از تونل می‌رود") : L.T("در حال اجرا · بدون تونل")
                : L.T("اجرا نشده");
            Geo? geo = c.Geo;
            DGeo.Text = c.Up ? geo != null
                ? Fmt.Iso(geo.Country + " (" + geo.Cc + ")" + (geo.City != "" ? " · " + geo.City : "") + " · " + geo.Ip)
                : L.T("در حال بررسی…") : "—";
            // During a live recording the row shows elapsed time and the latest match ping;
            // otherwise it shows the recorded match count.
            LiveInfo live = s.Live;
            if (live.Active)
            {
                double? p = live.Last?.MatchPing;
                DMatch.Text = L.F("در حال ثبت · دقیقه {0}", Fmt.Dur(live.Elapsed))
                            + (p is { } v ? L.F(" · پینگ {0}", Fmt.Ms(v)) : "");
                DMatch.Foreground = (Brush)FindResource("On");
                DMatch.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                DMatch.Foreground = (Brush)FindResource("Muted");
                DMatch.FontWeight = FontWeights.Normal;
                DMatch.Text = s.Matches > 0
                    ? L.F("در هر مسابقه خودکار ثبت می‌شود · {0} مسابقه ثبت شده", s.Matches)
                    : L.T("در هر مسابقه خودکار ثبت می‌شود (هنوز مسابقه‌ای ثبت نشده)");
            }

            Prefs pr = _w.Svc.Prefs;
            RenderLook();
            RenderPathPref(s, c.Up);
            SwAuto.IsChecked = pr.Autoconnect;
            SwWifi.IsChecked = pr.WifiGuard;
            SwPriority.IsChecked = pr.GamePriority;
            SwQuiet.IsChecked = pr.QuietUpload;
            SwNotify.IsChecked = pr.Notifications;
            PadCard.Visibility = s.Pads.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (s.Pads.Count > 0)
            {
                // The pad with the lowest Level drives the battery. Wired fills all 4 bars;
                // otherwise Level+1 bars are filled. For example, Level 1 fills 2 bars and counts
                // as low, so they use the Off colour.
                Pad worst = s.Pads.MinBy(p => p.Level)!;
                int filled = worst.Wired ? 4 : worst.Level + 1;
                string[] steps = [L.C("battery", "خیلی کم"), L.C("battery", "کم"), L.C("battery", "متوسط"), L.C("battery", "پر")];
                PadSub.Text = worst.Wired ? L.T("سیمی (شارژ نمی‌خواهد)")
                    : L.F("باتری: {0}", worst.Level is >= 0 and < 4 ? steps[worst.Level] : "");
                bool low = !worst.Wired && worst.Level <= 1;
                var on = (Brush)FindResource(low ? "Off" : "On");
                for (int i = 0; i < BatteryBars.Children.Count; i++)
                    ((Border)BatteryBars.Children[i]).Background =
                        i < Math.Min(4, filled) ? on : Build.Res("Idle");
            }
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// Shows plan usage for the route in use or chosen. The download-related controls are hidden
    /// first, so every early return leaves them hidden unless set below.
    /// </summary>
    void RenderUsage(AppState s, ServerChoice? active)
    {
        BtnDownloadPlans.Visibility = Visibility.Collapsed;
        DlCard.Visibility = Visibility.Collapsed;
        if (!s.SignedIn)
        {
            UsageCard.Visibility = Visibility.Collapsed;
            return;
        }
        UsageCard.Visibility = Visibility.Visible;
        Status c = s.Status;
        // While connected, download means a gate download server is in use; while down, the active
        // choice is a download server.
        bool dl = c.Up ? c.Mode == "gate" && GateInfo.IsDownloadChoice(c.ServerId) : active is { Download: true };
        UsageIcon.Kind = dl ? "download" : "package";
        RenderDownloadCard(s, dl);
        OutageHint.Visibility = s.Account?.Notice is { Outage: true } ? Visibility.Visible : Visibility.Collapsed;
        BtnDashboard.Visibility = Visibility.Visible;
        UsageTrack.Visibility = Visibility.Visible;
        TrafficInfo? t = dl ? s.Account?.Download : s.Account?.Traffic;
        BtnDownloadPlans.Visibility = dl && s.Account != null && DownloadServer.OffersPlans(t)
            ? Visibility.Visible : Visibility.Collapsed;
        // The countdown appears only for an active plan; any other status passes null and hides
        // the row.
        RenderCountdown(t is { Status: "active" } ? PlanText.Left(t, DateTimeOffset.UtcNow) : null);
        // No traffic info: with an account on the download route it means no download access;
        // otherwise the account data is still loading.
        if (t == null)
        {
            UsageTitle.Text = dl ? DownloadServer.Name : L.T("بسته‌ی ترافیک");
            UsageSub.Text = dl && s.Account != null ? L.T("این حساب دانلود سریع ندارد") : L.T("در حال گرفتن اطلاعات حساب…");
            UsageFill.Width = 0;
            UsageNote.Text = dl && s.Account != null ? DownloadServer.NoAccess : "";
            return;
        }
        var (fraction, tone) = PlanText.Bar(t, DateTimeOffset.UtcNow);
        // The fill is the plan fraction times the track's current width. For example, 0.25 of 320
        // gives 80. Track resizes re-render to keep it in step.
        UsageFill.Width = Math.Max(0, UsageTrack.ActualWidth * fraction);
        UsageFill.Background = (Brush)FindResource(tone);
        UsageTitle.Text = dl ? DownloadServer.Title(t) : t.Status switch
        {
            "active" => L.T("بسته‌ی ترافیک فعال"),
            "exhausted" => L.T("حجم بسته تمام شده"),
            "expired" => L.T("مهلت بسته تمام شده"),
            _ => L.T("بسته‌ی فعالی نداری"),
        };
        UsageSub.Text = PlanText.Usage(t);
        if (t.Status == "active")
        {
            // Notes are joined by newlines, with empty ones dropped: a no-end line for unlimited
            // or undated plans, plus the download note.
            UsageNote.Text = string.Join("\n", new[]
            {
                t.Unlimited || t.ExpiresAt == null ? PlanText.NoEnd : "",
                dl ? DownloadServer.ActiveNote(t) : "",
            }.Where(x => x.Length > 0));
            return;
        }
        UsageNote.Text = dl ? DownloadServer.Message(t) : AppService.TrafficMessage(t.Status);
    }

    /// <summary>
    /// Shows the separate download-plan card only when signed in, not already on the download
    /// route, and the download plan is active or a trial.
    /// </summary>
    void RenderDownloadCard(AppState s, bool onMain)
    {
        if (!s.SignedIn || onMain) return;
        if (s.Account?.Download is not { } d || !(d.Active || d.Trial)) return;
        DlCard.Visibility = Visibility.Visible;
        DlTitle.Text = DownloadServer.CardTitle;
        DlSub.Text = DownloadServer.CardLine(d);
        DlSub.Visibility = DlSub.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnDlPlans.Visibility = DownloadServer.OffersPlans(d) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hidden when signed out or when the active server is imported. Otherwise it shows one of
    /// three states: active subscription, lapsed subscriber, or never subscribed.
    /// </summary>
    void RenderSubscription(AppState s, ServerChoice? active)
    {
        if (!s.SignedIn || active is { Imported: true })
        {
            SubCard.Visibility = Visibility.Collapsed;
            return;
        }
        SubCard.Visibility = Visibility.Visible;
        SubscriptionInfo sub = s.Account?.Subscription ?? SubscriptionInfo.None;
        SubIcon.Kind = Tiers.IconOf(sub.Active ? sub.PlanTier : null);
        SubIcon.Foreground = sub.Active ? Tiers.Brush(sub.PlanTier, 255) : (Brush)FindResource("Muted");
        if (sub.Active)
        {
            SubTitle.Text = L.F("اشتراک {0}", sub.PlanName ?? Tiers.Name(sub.PlanTier));
            string until = sub.ExpiresAt is { } at ? L.F("فعال تا {0}", Fmt.WhenIso(at, false)) : L.T("فعال");
            TrafficInfo? traffic = s.Account?.Traffic;
            // The unlimited label is prefixed only when the traffic plan is active with no traffic
            // limit.
            SubSub.Text = traffic is { Active: true, NoTrafficLimit: true } ? PlanText.Unlimited + " · " + until : until;
            // The "diamond" tier gets a renew label; every other active tier gets an upgrade
            // label.
            BtnPlans.Content = sub.PlanTier == "diamond" ? L.T("تمدید پلن") : L.T("ارتقای پلن");
            return;
        }
        if (sub.Subscriber)
        {
            SubTitle.Text = L.T("اشتراکت تمام شده");
            SubSub.Text = L.T("برای حجم و مهلت بیشتر، اشتراک تازه بگیر");
            BtnPlans.Content = L.T("اشتراک‌ها");
            return;
        }
        SubTitle.Text = L.T("اشتراک حجمی یا نامحدود");
        SubSub.Text = L.T("حجم بیشتر از بسته‌ی رایگان، یا نامحدود برای بازی و دانلود");
        BtnPlans.Content = L.T("اشتراک‌ها");
    }

    /// <summary>
    /// Draws the best-location search card: hidden for null, a progress bar while searching, and a
    /// result panel when ready. Both cached values reset when the card hides.
    /// </summary>
    void RenderAutoFind(AutoFindInfo? f, IReadOnlyList<ServerChoice> servers)
    {
        if (f == null)
        {
            FindCard.Visibility = Visibility.Collapsed;
            _findKey = "";
            _findBarTo = 0;
            return;
        }
        FindCard.Visibility = Visibility.Visible;
        if (f.Stage == AutoFindStage.Searching)
        {
            FindBusyPanel.Visibility = Visibility.Visible;
            FindReadyPanel.Visibility = Visibility.Collapsed;
            _findKey = "";
            FindProgress.Text = BestLocation.ProgressText(f.Phase, f.Done, f.Total);
            FindCancel.Content = BestLocation.Cancel;
            // Target width is the track width times the search fraction. For example, 0.5 of 300
            // gives 150; a later smaller value such as 140 is ignored, so the bar never shrinks.
            double to = Math.Max(0, FindTrack.ActualWidth * BestLocation.Fraction(f.Phase, f.Done, f.Total, f.ElapsedSeconds));
            if (to > _findBarTo)
            {
                _findBarTo = to;
                FindFill.BeginAnimation(WidthProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(900)));
            }
            return;
        }
        // Reset here so the next search starts its bar from zero.
        _findBarTo = 0;
        FindBusyPanel.Visibility = Visibility.Collapsed;
        FindReadyPanel.Visibility = Visibility.Visible;
        // Outside Searching the result is read with the null-forgiving operator.
        AutoFindResult r = f.Result!;
        // With no choice id the search failed: the reason is shown in the large line, the flag,
        // head and badge are hidden, and the main button becomes "search again".
        bool ok = r.ChoiceId != null;
        LocationAccess? access = ok ? servers.FirstOrDefault(c => c.Id == r.ChoiceId)?.Access : null;
        // The key covers every field drawn below, including the access level looked up from the
        // current server list.
        string key = $"{r.ChoiceId}|{r.CountryCode}|{r.Name}|{r.Reason}|{r.Note}|{access}";
        if (key == _findKey) return;
        _findKey = key;
        FindBadge.Child = access == null ? null : LocationBadge.Chip(access);
        FindBadge.Visibility = access == null ? Visibility.Collapsed : Visibility.Visible;
        FindFlagBox.Child = ok ? Flags.View(r.CountryCode, 40, "globe") : null;
        FindFlagBox.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        FindHead.Text = ok ? BestLocation.ReadyTitle : "";
        FindHead.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        FindLoc.Text = ok ? r.Name : r.Reason;
        FindLoc.FontSize = ok ? 20 : 15;
        FindReason.Text = ok ? r.Reason : "";
        FindReason.Visibility = FindReason.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FindNote.Text = ok ? r.Note ?? "" : "";
        FindNote.Visibility = FindNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FindConnect.Content = ok ? BestLocation.ConnectTo(r.Name) : BestLocation.Again;
        FindConnect.SetValue(AutomationProperties.NameProperty, FindConnect.Content);
        FindAgain.Content = BestLocation.Again;
        FindAgain.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
    }

    async void FindCancel_Click(object sender, RoutedEventArgs e)
    {
        await Task.Run(() => _w.Svc.CancelSearch());
        await _w.Poll();
    }

    /// <summary>
    /// With a result, it connects to it under a "connecting" label; without one, it starts a new
    /// search. Render runs first so the label shows at once.
    /// </summary>
    async void FindConnect_Click(object sender, RoutedEventArgs e)
    {
        bool found = _w.S?.AutoFind?.Result?.ChoiceId != null;
        if (found) _w.PendingBusy = L.T("در حال اتصال…");
        Render();
        try
        {
            await Task.Run(() => found ? _w.Svc.ConnectBest() : _w.Svc.FindAgain());
            await _w.Poll();
        }
        finally { _w.PendingBusy = null; }
    }

    async void FindAgain_Click(object sender, RoutedEventArgs e)
    {
        await Task.Run(() => _w.Svc.FindAgain());
        await _w.Poll();
    }

    void MatchRow_Click(object sender, RoutedEventArgs e) => _w.Go("matches");
    void SignIn_Click(object sender, RoutedEventArgs e) => _w.Go("login");
    void Register_Click(object sender, RoutedEventArgs e) => _w.Go("register");
    void Plans_Click(object sender, RoutedEventArgs e) => _w.Go("plans");
    void Dashboard_Click(object sender, RoutedEventArgs e) =>
        AppService.OpenUrl(_w.S?.Account?.DashboardUrl ?? _w.Svc.SiteUrl("/dashboard"));

    void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_w.S?.Update is { } u) _w.Svc.OpenUpdate(u);
    }

    static string NextConnect { get => L.T("از اتصال بعدی اعمال می‌شود"); }

    /// <summary>
    /// Shows the "applies on next connection" hint when later is true, and the DNS panel only for
    /// the "dns" path.
    /// </summary>
    void ShowPathNote(string pref, bool later)
    {
        PathHintText.Text = NextConnect;
        PathHintText.Visibility = later ? Visibility.Visible : Visibility.Collapsed;
        DnsAddrPanel.Visibility = pref == "dns" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the path radio buttons under _pathSync, so their Checked events are not treated as user
    /// choices. Once disconnected, any pending later-hint is dropped.
    /// </summary>
    void RenderPathPref(AppState s, bool up)
    {
        string pref = s.PathPref;
        _pathSync = true;
        PathAuto.IsChecked = pref == "auto";
        PathDns.IsChecked = pref == "dns";
        PathDownload.IsChecked = pref == "download";
        _pathSync = false;
        if (!up) _pathLater = null;
        ShowPathNote(pref, _pathLater == pref);
        RenderDnsPanel(s);
    }

    /// <summary>
    /// Sends the picked path to the service without waiting, then decides whether to show the
    /// later-hint.
    /// </summary>
    void Path_Checked(object sender, RoutedEventArgs e)
    {
        if (_pathSync || _rendering) return;
        if (sender is not RadioButton { Tag: string pref }) return;
        _ = Task.Run(() => _w.Svc.SetPathPref(pref));
        bool dl = pref == "download" || _w.S?.PathPref == "download";
        // The hint applies only while connected, for a non-DNS choice, and when neither the new
        // nor the current path is download. For example, picking "auto" while connected on another
        // path shows "applies next connection".
        _pathLater = _w.S?.Status.Up == true && pref != "dns" && !dl ? pref : null;
        ShowPathNote(pref, _pathLater != null);
    }

    /// <summary>
    /// Each settings switch reads its own checked state on the UI thread and saves it in the
    /// background without waiting.
    /// </summary>
    void SwAuto_Click(object sender, RoutedEventArgs e)
    {
        bool on = SwAuto.IsChecked == true;
        _ = Task.Run(() => _w.Svc.SetAutoconnect(on));
    }

    void SwWifi_Click(object sender, RoutedEventArgs e)
    {
        bool on = SwWifi.IsChecked == true;
        _ = Task.Run(() => _w.Svc.SetWifiGuard(on));
    }

    void SwNotify_Click(object sender, RoutedEventArgs e)
    {
        bool on = SwNotify.IsChecked == true;
        _ = Task.Run(() => _w.Svc.SetNotifications(on));
    }

    void SwPriority_Click(object sender, RoutedEventArgs e)
    {
        bool on = SwPriority.IsChecked == true;
        _ = Task.Run(() => _w.Svc.SetGamePriority(on));
    }

    void SwQuiet_Click(object sender, RoutedEventArgs e)
    {
        bool on = SwQuiet.IsChecked == true;
        _ = Task.Run(() => _w.Svc.SetQuietUpload(on));
    }

    /// <summary>
    /// Runs one ping and speed test. It is refused while a connection change is busy. The result
    /// area resets to placeholders before the run.
    /// </summary>
    async void Ping_Click(object sender, RoutedEventArgs e)
    {
        if (_testing) return;
        if ((_w.S?.Busy ?? _w.PendingBusy) != null)
        {
            _w.Toast(L.T("صبر کن تا اتصال کامل شود، بعد تست بگیر"), "warn");
            return;
        }
        _testing = true;
        BtnPing.IsEnabled = false;
        SetPingValue("…", false);
        SpeedRow.Visibility = Visibility.Visible;
        DownValue.Text = "…";
        UpValue.Text = "…";
        PingSub.Text = L.T("در حال اندازه‌گیری پینگ");
        try
        {
            (PingResult? r, string? err) = await Task.Run(() => _w.Svc.PingAndSpeed(
                u => Dispatcher.BeginInvoke(() => OnSpeed(u))));
            // On failure the last saved ping is shown again, with the service's error or a generic
            // warning.
            if (r == null) { ShowPing(_w.Svc.Prefs.LastPing, false); _w.Toast(err ?? L.T("تست پینگ ناموفق بود"), "warn"); }
            else ShowPing(r, true);
        }
        catch (Exception ex) { ShowPing(_w.Svc.Prefs.LastPing, false); _w.Toast(L.T("تست ناموفق بود: ") + ex.Message, "warn"); }
        finally { _testing = false; BtnPing.IsEnabled = true; }
    }

    void OnSpeed(SpeedUpdate u)
    {
        // Updates posted with BeginInvoke can arrive after the test finished; they are dropped
        // here so they cannot overwrite the final result.
        if (!_testing) return;
        PingResult r = u.Result;
        // Phases in order: "ping" sets the ping value, "down" and "up" show live speeds, and
        // "down-done" fixes the download value (or "failed") before the upload starts.
        switch (u.Phase)
        {
            case "ping":
                SetPingValue(r.Ms != null ? Fmt.R(r.Ms.Value) + " ms" : L.T("بدون پاسخ"), r.Ms == null);
                PingSub.Text = L.T("در حال اندازه‌گیری سرعت دانلود…");
                break;
            case "down":
                if (r.Down != null) DownValue.Text = Fmt.Mbps(r.Down.Value);
                break;
            case "down-done":
                DownValue.Text = r.Down != null ? Fmt.Mbps(r.Down.Value) : L.T("ناموفق");
                PingSub.Text = L.T("در حال اندازه‌گیری سرعت آپلود…");
                break;
            case "up":
                if (r.Up != null) UpValue.Text = Fmt.Mbps(r.Up.Value);
                break;
        }
    }

    /// <summary>
    /// No answer uses a smaller font in the Off colour; a value uses a large font in the On colour.
    /// </summary>
    void SetPingValue(string text, bool none)
    {
        PingValue.Visibility = Visibility.Visible;
        PingValue.Text = text;
        PingValue.FontSize = none ? 20 : 32;
        PingValue.Foreground = (Brush)FindResource(none ? "Off" : "On");
    }

    /// <summary>
    /// Row model for the server combo box. Most fields are set once through init; only the test
    /// fields change later, through SetTest.
    /// </summary>
    public sealed class ServerItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Opacity of tier-locked rows, applied through FadeOpacity on the whole row.
        /// </summary>
        public const double LockedOpacity = 0.45;

        public event PropertyChangedEventHandler? PropertyChanged;
        public string Id { get; init; } = "";
        public string Text { get; init; } = "";
        public bool Enabled { get; init; } = true;
        public ImageSource? Flag { get; init; }
        public string CountryName { get; init; } = "";

        public Visibility MarkVisibility { get; init; }
        /// <summary>
        /// The mark icon shares the grid cell with the flag image and appears only when there is no
        /// flag.
        /// </summary>
        public Visibility GlobeVisibility => Flag is null ? Visibility.Visible : Visibility.Collapsed;
        public string MarkIcon { get; init; } = "globe";
        /// <summary>
        /// Globe is muted, download and sparkles use the accent colour, and any other icon (such as
        /// "route") uses the warning colour.
        /// </summary>
        public Brush MarkBrush => Build.Res(MarkIcon switch
        {
            "globe" => "Muted",
            "download" or "sparkles" => "Accent",
            _ => "Warn",
        });
        public string Hint { get; init; } = "";
        public Visibility HintVisibility => Hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public bool Locked { get; init; }

        /// <summary>
        /// The lock shows for either a subscription lock or a tier lock.
        /// </summary>
        public Visibility LockVisibility => !Locked && !TierLocked ? Visibility.Collapsed : Visibility.Visible;

        public bool TierLocked { get; init; }
        public double FadeOpacity => TierLocked ? LockedOpacity : 1;
        public LocationAccess? Access { get; init; }
        /// <summary>
        /// Badge colours come from the minimum tier at three alphas: 255 for text and icon, 36 for
        /// fill, 102 for border.
        /// </summary>
        public string BadgeText => Access?.Badge ?? "";
        public string BadgeIcon => LocationBadge.IconOf(Access?.MinTier);
        public Brush BadgeBrush => LocationBadge.Brush(Access?.MinTier, 255);
        public Brush BadgeFill => LocationBadge.Brush(Access?.MinTier, 36);
        public Brush BadgeFrame => LocationBadge.Brush(Access?.MinTier, 102);
        public Visibility BadgeVisibility => Access is null ? Visibility.Collapsed : Visibility.Visible;

        public bool Testable { get; init; }
        public Visibility TestVisibility => Testable ? Visibility.Visible : Visibility.Collapsed;
        public string TestLabel => LocationTest.Button;
        public string TestA11yName => LocationTest.Button + " " + Text;
        string _testText = "";
        public string TestText => _testText;
        public Visibility TestTextVisibility => _testText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool _testing;
        LocationTestKind? _testKind;
        /// <summary>
        /// While a test runs the colour is muted. Afterwards pass is On, no answer is Off, a cut or
        /// subscription result is Warn, and anything else is muted.
        /// </summary>
        public Brush TestBrush => Build.Res(!_testing ? _testKind switch
        {
            LocationTestKind.Pass => "On",
            LocationTestKind.NoAnswer => "Off",
            LocationTestKind.Cut or LocationTestKind.Subscription => "Warn",
            _ => "Muted",
        } : "Muted");
        /// <summary>
        /// The test button is disabled for disabled rows and while a test runs.
        /// </summary>
        public bool TestEnabled => Testable && Enabled && !_testing;

        /// <summary>
        /// A view with a null Kind means the test is running, and a null view clears the result.
        /// Notifications for the four dependent bindings are raised only when something changed.
        /// </summary>
        public void SetTest(LocationTestView? v)
        {
            string text = v?.Text ?? "";
            bool testing = v is { Kind: null };
            LocationTestKind? kind = v?.Kind;
            if (text == _testText && testing == _testing && kind == _testKind) return;
            _testText = text;
            _testing = testing;
            _testKind = kind;
            foreach (var p in new[] { "TestText", "TestTextVisibility", "TestBrush", "TestEnabled" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        /// <summary>
        /// Joins the row text with its country, hint, badge, lock titles and test result, each
        /// after a comma separator.
        /// </summary>
        public override string ToString() =>
            (CountryName.Length > 0 ? L.F("{0}، {1}", Text, CountryName) : Text)
            + (Hint.Length > 0 ? L.F("، {0}", Hint) : "")
            + (BadgeText.Length > 0 ? L.F("، {0}", BadgeText) : "")
            + (TierLocked ? L.T("، ") + LocationLocks.Title : "")
            + (Locked ? L.T("، ") + SubscriptionDialog.Title : "")
            + (_testText.Length > 0 ? L.F("، {0}: {1}", LocationTest.Button, _testText) : "");

        /// <summary>
        /// Builds one of four row shapes: owner gate route, download, regular location, and auto.
        /// Only regular locations get a flag, country, locks, access badge and a test button;
        /// tier-locked ones get no test button.
        /// </summary>
        public static ServerItem Of(ServerChoice c) => !c.Auto
            ? GateInfo.IsOwnerChoice(c.Id)
                ? new ServerItem { Id = c.Id, Text = ChoiceText(c), Enabled = true, MarkIcon = "route" }
                : c.Download
                    ? new ServerItem { Id = c.Id, Text = ChoiceText(c), Enabled = true, MarkIcon = "download" }
                    : new ServerItem { Id = c.Id, Text = ChoiceText(c), Enabled = c.Online || c.Imported,
                        Flag = Flags.Source(c.CountryCode),
                        CountryName = Countries.NameOf(c.CountryCode) ?? "", Locked = c.Locked,
                        Testable = LocationTest.Testable(c) && !c.TierLocked,
                        TierLocked = c.TierLocked,
                        Access = c.Access }
            : new ServerItem { Id = c.Id, Text = c.Name, Enabled = true, MarkIcon = "sparkles", Hint = AutoMode.Hint };
    }
}
