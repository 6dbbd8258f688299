/*
 * Signs the user in with an identifier and password. When the account has no free device slot, it
 * offers the active devices so one can be signed out in this computer's place. Submit and the
 * per-device buttons both go through SignIn, which runs the login call off the UI thread and hands
 * any failure to Show. Show then opens either the device panel or the error text. The pair that
 * produced the device list is kept so a replacement reuses exactly it, and any user edit closes
 * the panel.
 */
using System.Windows;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using WPF = System.Windows.Controls;
namespace TelroVia.Views;
 
/// <summary>
/// ورود به حساب mibeNo. اگر سقف دستگاه‌های فعال حساب پر باشد، با همان رمز دستگاه‌ها
/// را نشان می‌دهیم و با تایید خود کاربر یکی را خارج می‌کنیم — رمز فقط در حافظه می‌ماند
/// و روی دیسک نمی‌رود.
/// </summary>
public sealed class LoginView : WPF.UserControl, IView
{
    private readonly MainWindow _w;
    private readonly WPF.TextBox _id = Form.Field(true);
    private readonly WPF.PasswordBox _pass = Form.Password();
    private readonly WPF.TextBlock _err = Form.Err();
    private readonly WPF.Button _submit;
    private readonly WPF.Border _limit;
    private readonly WPF.TextBlock _limitTitle = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly WPF.TextBlock _limitText = new()
    {
        Style = Build.StyleOf("RowSub"),
        LineHeight = 21,
        Margin = new Thickness(0, 4, 0, 0),
    };
    private readonly WPF.StackPanel _limitList = new();
    /// <summary>
    /// Identifier and password of the attempt that produced the shown device list. It is null
    /// whenever the panel is hidden, and then Replace returns without acting.
    /// </summary>
    private (string Id, string Pass)? _limitFor;
    private DeviceList? _shownLimit;
    /// <summary>
    /// True from the start of SignIn until its finally block. It is set before the first await, so
    /// a second Enter or click arriving meanwhile returns at once.
    /// </summary>
    private bool _busy;
    // وقتی فرم را از کد پر یا پاک می‌کنیم، رویداد ویرایش نباید سقف را ببندد.
    private bool _filling;
 
    public LoginView(MainWindow w)
    {
        _w = w;
        var root = new WPF.StackPanel();
 
        var head = new WPF.StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 18) };
        head.Children.Add(new WPF.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/TelroVia.Shared;component/Assets/logo.png")),
            Width = 96,
            Height = 96,
            Margin = new Thickness(0, 0, 0, 10),
        });
        head.Children.Add(new WPF.TextBlock { Text = L.T("ورود به حساب mibeNo"), FontSize = 20, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center });
        head.Children.Add(new WPF.TextBlock
        {
            Text = L.T("با شماره موبایل، ایمیل یا نام کاربری و رمز حسابت وارد شو"),
            Style = Build.StyleOf("RowSub"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        });
        root.Children.Add(head);
 
        var card = new WPF.StackPanel { Margin = new Thickness(16) };
        card.Children.Add(Form.Labeled(L.T("شماره موبایل، ایمیل یا نام کاربری"), _id,
            ph: "09120000000  /  user@mail.example"));
        card.Children.Add(Form.Labeled(L.T("رمز عبور"), _pass, _err));
 
        _submit = new WPF.Button
        {
            Style = Build.StyleOf("BtnPrimary"),
            Content = L.T("ورود"),
            IsDefault = true,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _submit.Click += async (_, _) => await Submit();
        card.Children.Add(_submit);
        root.Children.Add(new WPF.Border { Style = Build.StyleOf("Card"), Child = card });
 
        // محل نمایش دستگاه‌هایی که سقف را پر کرده‌اند.
        var liHead = new WPF.StackPanel { Margin = new Thickness(16, 14, 16, 6) };
        var liTitleRow = new WPF.DockPanel();
        var liIco = new Icon
        {
            Kind = "alert",
            Width = 20,
            Height = 20,
            Foreground = Build.Res("Warn"),
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        WPF.DockPanel.SetDock(liIco, WPF.Dock.Left);
        liTitleRow.Children.Add(liIco);
        var liText = new WPF.StackPanel();
        liText.Children.Add(_limitTitle);
        liText.Children.Add(_limitText);
        liTitleRow.Children.Add(liText);
        liHead.Children.Add(liTitleRow);
        // The assertive live setting lets screen readers speak the title as soon as it changes.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            _limitTitle,
            System.Windows.Automation.AutomationLiveSetting.Assertive
        );
 
        _limit = new WPF.Border
        {
            Style = Build.StyleOf("Card"),
            Visibility = Visibility.Collapsed,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x59, 0xF5, 0x9E, 0x0B)),
            Child = new WPF.StackPanel { Children = { liHead, _limitList } },
        };
        root.Children.Add(_limit);
 
        var links = new WPF.WrapPanel { Margin = new Thickness(4, 14, 4, 0) };
        links.Children.Add(Form.Link(L.T("ساخت حساب تازه"), () =>
        {
            _w.Go("register", add: true, replace: false);
        }));
        links.Children.Add(Form.Link(L.T("فراموشی رمز"), () =>
        {
            // The identifier goes through Form.LatinDigits, as in Submit, before it reaches the
            // recovery screen.
            _w.OpenForgot(Form.LatinDigits(_id.Text));
        }));
        root.Children.Add(links);
        root.Children.Add(new WPF.TextBlock
        {
            Style = Build.StyleOf("Hint"),
            Text = L.T("رمزت فقط برای ورود فرستاده می‌شود و روی این کامپیوتر ذخیره نمی‌شود. هر حساب هم‌زمان روی تعداد محدودی دستگاه فعال است؛ بعد از ورود، دستگاه‌هایت را در «حساب کاربری» همین برنامه می‌بینی و مدیریت می‌کنی."),
        });
 
        Content = root;
 
        _pass.KeyDown += (_, e) =>
        {
            // Enter in the password box submits. If the default button also fires, the _busy check
            // drops the second call.
            if (e.Key == System.Windows.Input.Key.Enter) _ = Submit();
        };
        // هر ویرایش فرم باید سقف را ببندد، وگرنه کلید «خروج و ورود» با شناسه‌ی کهنه می‌رفت.
        _id.TextChanged += (_, _) => Edited();
        _pass.PasswordChanged += (_, _) => Edited();
    }
 
    public string Title => L.T("ورود به حساب");
 
    /// <summary>
    /// Each time the view is shown, the old password, error and device panel are cleared. Focus
    /// goes to the identifier box when it is empty and otherwise to the password box, queued at
    /// Input priority instead of set at once.
    /// </summary>
    public void OnShown()
    {
        Form.ShowErr(_err, null);
        _filling = true;
        _pass.Password = "";
        _filling = false;
        HideLimit();
        _ = Dispatcher.BeginInvoke(() => (_id.Text.Length == 0 ? (System.Windows.Controls.Control)_id : _pass).Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }
 
    /// <summary>ورود دوباره با همان شناسه و رمز (پس از فعال‌سازی حساب).</summary>
    public void Continue(string identifier, string password, SignInResult result)
    {
        // The fields are filled under _filling so their change events do not close the panel that
        // Show is about to open. The result is then shown as if this view had made the attempt.
        _filling = true;
        _id.Text = identifier;
        _pass.Password = password;
        _filling = false;
        Show(result, identifier, password);
    }
 
    private void Edited()
    {
        if (!_filling) HideLimit();
    }
 
    private async Task Submit()
    {
        // This stops the text boxes from being read while a sign-in runs. SignIn checks again for
        // calls that come from Replace.
        if (_busy) return;
        await SignIn(Form.LatinDigits(_id.Text), _pass.Password, null);
    }
 
    /// <summary>
    /// replaceDeviceId is null for a normal attempt, and a device id when the user chose to sign
    /// that device out in this computer's place.
    /// </summary>
    private async Task SignIn(string id, string pass, string? replaceDeviceId)
    {
        if (_busy) return;
        _busy = true;
        Form.ShowErr(_err, null);
        _submit.IsEnabled = false;
        _submit.Content = L.T("در حال ورود…");
        // The device buttons are disabled too, so no replacement can start while this attempt
        // runs.
        _limitList.IsEnabled = false;
        try
        {
            // The login call runs on a worker thread. The code after the await resumes on the UI
            // thread.
            var result = await Task.Run(() => _w.Svc.Login(id, pass, replaceDeviceId));
            if (result.Ok)
            {
                // On success the password is cleared under _filling and the panel closed before
                // the status poll. GoAfterSignIn runs only after Poll completes.
                _filling = true;
                _pass.Password = "";
                _filling = false;
                HideLimit();
                _w.Toast(L.T("وارد حسابت شدی"), "ok");
                await _w.Poll();
                _w.GoAfterSignIn();
                return;
            }
            // Every result that is not Ok, a device limit included, goes to Show with the
            // credentials used, so a later replacement sends the same pair.
            Show(result, id, pass);
        }
        finally
        {
            // This runs even when Login or Poll throws, so the button is restored either way.
            _busy = false;
            _submit.IsEnabled = true;
            _submit.Content = L.T("ورود");
            _limitList.IsEnabled = true;
        }
    }
 
    /// <summary>
    /// A result with a Limit wins over any Error text: the error box is cleared and the device
    /// panel shown. Otherwise the panel closes, the error is shown and focus moves to the password
    /// box.
    /// </summary>
    private void Show(SignInResult r, string id, string pass)
    {
        var l = r.Limit;
        if (l != null)
        {
            // سقف دستگاه جای کادر خطا را می‌گیرد.
            Form.ShowErr(_err, null);
            ShowLimit(l, id, pass);
            return;
        }
        HideLimit();
        Form.ShowErr(_err, r.Error);
        _pass.Focus();
    }
 
    private void ShowLimit(DeviceList l, string id, string pass)
    {
        // Replace reads the credentials from here rather than from the text boxes, which the user
        // may have changed.
        _limitFor = (id, pass);
        _shownLimit = l;
        // MaxDevices is formatted with the invariant culture before PersianDigits converts it, so
        // a limit of 3 first becomes "3".
        _limitTitle.Text = L.F("این حساب روی {0} دستگاه فعال است", [Fmt.PersianDigits(l.MaxDevices.ToString(System.Globalization.CultureInfo.InvariantCulture))]);
        _limitText.Text = L.T("برای ورود از این کامپیوتر، یکی از دستگاه‌های زیر را از حسابت خارج کن تا این کامپیوتر جایش وارد شود. آن دستگاه برای استفاده‌ی دوباره باید از نو وارد حسابت شود.");
        // Rows from an earlier list are removed before the new ones are added.
        _limitList.Children.Clear();
 
        WPF.Button? first = null;
        foreach (var d in l.Devices)
        {
            var text = new WPF.StackPanel();
            text.Children.Add(new WPF.TextBlock { Text = d.Name, Style = Build.StyleOf("RowTitle") });
            text.Children.Add(Build.Sub(
                d.PlatformName + Fmt.Sep
                + (d.LastSeenAt != null ? L.T("آخرین استفاده ") + Fmt.Ago(d.LastSeenAt) : L.T("بدون استفاده‌ی اخیر"))));
 
            var replace = new WPF.Button
            {
                Style = Build.StyleOf("BtnSm"),
                Content = Build.IconText("logout", L.T("خروج این دستگاه و ورود اینجا"), 16),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
            };
            System.Windows.Automation.AutomationProperties.SetName(replace, L.F("خروج «{0}» و ورود اینجا", [d.Name]));
            // Each handler captures its own device, so a click replaces the device of that row.
            replace.Click += async (_, _) => await Replace(d);
            // Only the first device's button is kept, to receive focus.
            first ??= replace;
            text.Children.Add(replace);
 
            // Android devices get the phone icon and all others the monitor icon.
            _limitList.Children.Add(Build.Row(d.Android ? "phone" : "monitor", text, null, false, minHeight: 64));
        }
 
        _limit.Visibility = Visibility.Visible;
        // عنوان سقف را دوباره اعلام می‌کنیم تا روایت‌گر صفحه آن را بخواند.
        FormParts.Announce(_limitTitle);
        // With an empty device list the panel still opens, but no button gets focus.
        if (first != null) FormParts.FocusSoon(first);
    }
 
    /// <summary>
    /// Clearing _limitFor here is what makes a pending Replace on an old list do nothing.
    /// </summary>
    private void HideLimit()
    {
        _limitFor = null;
        _shownLimit = null;
        _limit.Visibility = Visibility.Collapsed;
        _limitList.Children.Clear();
    }
 
    private async Task Replace(DeviceInfo d)
    {
        // A running sign-in or a closed panel stops the replacement. The pattern also unpacks the
        // stored identifier and password.
        if (_busy || _limitFor is not (var id, var pass)) return;
        // The other device is signed out only after the user confirms in this dialog.
        if (!await _w.Confirm(
            L.F("«{0}» از حسابت خارج شود؟", [d.Name]),
            L.T("آن دستگاه همین حالا از حسابت خارج می‌شود و این کامپیوتر جایش وارد می‌شود. برای استفاده‌ی دوباره روی آن دستگاه، باید دوباره وارد حسابت شوی."),
            L.T("خروج و ورود")
        ))
        {
            return;
        }
        // The sign-in reruns with the stored pair and this device's Id as the device to replace.
        await SignIn(id, pass, d.Id);
    }
}
