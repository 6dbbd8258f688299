/*
 * Runs a two-step password reset: step one checks a phone number or e-mail plus an image code and
 * asks the service to send a code, and step two checks that code and a new password and asks the
 * service to reset. ForgotView keeps both panels and swaps them inside one host, while `_busy`
 * stops a send and a save from running at once. FormInput pairs each control with its error line
 * and accessible help text, and FormInputs shows errors for a whole step and focuses the first bad
 * field. FormAlert is the message box above each step. CaptchaBox fetches the image and drops late
 * replies.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.L;

namespace TelroVia.Views;

// فراموشی رمز — مرحلهٔ یک: شماره موبایل یا ایمیل (همراه کد امنیتی تصویر، مثل ورود/ثبت‌نام)؛
// مرحلهٔ دو: کد ۶ رقمی + رمز تازه. خطای هر خانه کنار همان خانه، تمرکز خودکار و اعلام در جعبهٔ پیام.
public sealed class ForgotView : UserControl, IView
{
    /// <summary>
    /// Field names for each step, in form order. AuthRules.FieldOf uses them to decide whether a
    /// server error belongs on a field or in the step's alert box.
    /// </summary>
    private static readonly string[] IdentifierFields = ["identifier", "captcha"];
    private static readonly string[] ResetFields = ["code", "password", "confirm"];

    private readonly MainWindow _w;
    /// <summary>
    /// Holds either `_ask` or `_reset`. Other methods test `ReferenceEquals(_host.Content, _ask)`
    /// to learn which step is showing.
    /// </summary>
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly StackPanel _ask = new();
    private readonly StackPanel _reset = new();
    private readonly TextBox _id = Form.Field(singleLine: true);
    private readonly FormAlert _askAlert = new();
    private readonly CaptchaBox _captcha;
    private readonly FormInputs _askInputs;
    private readonly Button _send;
    private readonly TextBox _code = FormParts.CodeBox();
    private readonly NewPasswordFields _pw;
    private readonly FormAlert _resetAlert = new();
    private readonly FormInputs _resetInputs;
    private readonly TextBlock _sentTo = new() { Style = Build.StyleOf("RowSub"), LineHeight = 22, Margin = new Thickness(0, 0, 0, 14) };
    private readonly Border _spam;
    private readonly Button _save;
    private readonly ResendButton _resend;
    /// <summary>
    /// Shared by SendCode and Save, so a second click during an await returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The normalized identifier the last successful send went to. It is empty until then and after
    /// Reset, and Save refuses to run while it is empty.
    /// </summary>
    private string _identifier = "";

    public ForgotView(MainWindow w)
    {
        _w = w;
        _id.MaxLength = 254;
        _captcha = new CaptchaBox(w);
        _pw = new NewPasswordFields(w, T("رمز تازه"), T("تکرار رمز تازه"));

        // مرحلهٔ یک: شماره موبایل یا ایمیل (همراه کد امنیتی تصویر، مثل ورود/ثبت‌نام)، «ارسال کد»
        var idInput = new FormInput("identifier", T("شماره موبایل یا ایمیل"), _id, null, "09121234567",
            T($"یک کد شش\u200Cرقمی با پیامک برای تعیین رمز تازه فرستاده می\u200Cشود. اگر حسابت را قبلاً با ایمیل ساخته\u200Cای، همان ایمیل را بنویس."));
        // Collection-expression syntax works here because FormInputs has Add and is enumerable.
        // The order sets which field gets focus first on error.
        _askInputs = [idInput, _captcha.Input];
        _ask.Children.Add(_askAlert);
        var askBody = new StackPanel { Margin = new Thickness(16) };
        askBody.Children.Add(idInput.View);
        askBody.Children.Add(_captcha.Input.View);
        _send = new Button { Style = Build.StyleOf("BtnPrimary"), Content = T("ارسال کد"), IsDefault = true, Margin = new Thickness(0, 4, 0, 0) };
        _send.Click += async (_, _) => await SendCode();
        askBody.Children.Add(_send);
        _ask.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = askBody });
        _ask.Children.Add(FormParts.Ask(T("رمزت یادت آمد؟"), T("ورود"), () => _w.Go("login", transitionBack: true, focus: true)));

        // مرحلهٔ دو: کد شش رقمی + رمز تازه
        var codeInput = new FormInput("code", T("کد ۶ رقمی"), _code, FormParts.CenteredPlaceholder(_code, "------"));
        _resetInputs = [codeInput, _pw.Password, _pw.Confirm];
        _spam = FormParts.Warn(F("ایمیل کد ممکن است در پوشه\u200Cی {0} یا {1} باشد یا یکی دو دقیقه دیر برسد.", Fmt.Iso("Spam / Junk"), Fmt.Iso("Promotions")));
        var resetBody = new StackPanel { Margin = new Thickness(16) };
        resetBody.Children.Add(FormParts.Heading(T("کد و رمز تازه")));
        resetBody.Children.Add(_sentTo);
        resetBody.Children.Add(_spam);
        resetBody.Children.Add(_resetAlert);
        resetBody.Children.Add(codeInput.View);
        resetBody.Children.Add(_pw.Password.View);
        resetBody.Children.Add(_pw.Confirm.View);
        resetBody.Children.Add(_pw.Notice);
        _save = new Button { Style = Build.StyleOf("BtnPrimary"), Content = T("ذخیره\u200Cی رمز تازه"), IsDefault = true, Margin = new Thickness(0, 4, 0, 14) };
        _save.Click += async (_, _) => await Save();
        resetBody.Children.Add(_save);
        // Resend does not send directly. It returns to step one with a hint, because a new send
        // needs a newly typed image code, then focuses that code box.
        _resend = new ResendButton(() =>
        {
            ShowAsk(T("برای ارسال دوباره\u200Cی کد، کد امنیتی تصویر را وارد کن و «ارسال کد» را بزن."));
            FormParts.FocusSoon(_captcha.Input.Input);
            return Task.CompletedTask;
        });
        // Going back with a null message hides the alert box. The identifier box keeps its text so
        // it can be edited.
        var change = Form.Link(T("تغییر شماره یا ایمیل"), () => { ShowAsk(null); FormParts.FocusSoon(_id); });
        change.Margin = new Thickness(8, 0, 0, 0);
        var resendRow = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(_resend.Button, Dock.Left);
        DockPanel.SetDock(change, Dock.Right);
        resendRow.Children.Add(_resend.Button);
        resendRow.Children.Add(change);
        resetBody.Children.Add(resendRow);
        _reset.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = resetBody });

        _host.Content = _ask;
        Content = _host;
    }

    public string Title => T("فراموشی رمز");

    /// <summary>
    /// When step one is showing, a stale or failed image is replaced before use. Focus goes to the
    /// identifier box if it is empty, otherwise to the image code.
    /// </summary>
    public void OnShown()
    {
        if (ReferenceEquals(_host.Content, _ask))
        {
            if (_captcha.Stale) _ = _captcha.Refresh();
            FormParts.FocusSoon(_id.Text.Length == 0 ? _id : _captcha.Input.Input);
        }
        else FormParts.FocusSoon(_code);
    }

    public void Prefill(string identifier)
    {
        // Fills the box only if it is blank and step one is showing, so text the user already
        // typed is never overwritten.
        if (_id.Text.Trim().Length == 0 && ReferenceEquals(_host.Content, _ask)) _id.Text = identifier.Trim();
    }

    /// <summary>
    /// Clears every error and the typed code from step two before switching back, so a later return
    /// to step two starts clean. The image is refreshed if stale.
    /// </summary>
    private void ShowAsk(string? info)
    {
        _resetAlert.Show(null);
        _resetInputs.Clear();
        _code.Text = "";
        _askInputs.Clear(); // نتیجهٔ مانده‌ی مرحلهٔ ارسال، روی فرمِ تازهٔ شماره/ایمیل نچسبد
        _askAlert.Show(info, "info");
        _host.Content = _ask;
        _w.ScrollToTop();
        if (_captcha.Stale) _ = _captcha.Refresh();
    }

    private async Task SendCode()
    {
        // Errors are checked in order: a bad identifier hides any image-code error. The image code
        // is not required when the last fetch got a 404 (`Missing`).
        if (_busy) return;
        _askAlert.Show(null); // نتیجهٔ مرحلهٔ مانده
        var errors = new Dictionary<string, string>();
        if (!AuthRules.LooksLikeIdentifier(_id.Text)) errors["identifier"] = F("یک شماره موبایل ایرانی (مثل {0}) یا ایمیل درست بنویس.", AuthRules.PhoneExample);
        else if (_captcha.Value.Length == 0 && !_captcha.Missing) errors["captcha"] = T("عددهای تصویر را بنویس.");
        // Show returns true when any field has an error. It has then already marked the fields and
        // focused the first one.
        if (_askInputs.Show(errors)) return;

        _busy = true;
        _send.IsEnabled = false;
        _send.Content = T("در حال ارسال…");
        try
        {
            var identifier = Form.LatinDigits(_id.Text);
            var (sent, err) = await _w.Svc.ForgotPassword(identifier, _captcha.Id, _captcha.Value);
            // A fresh image is fetched after every attempt, whether it worked or not, so a retry
            // never reuses the old image code.
            _ = _captcha.Refresh();
            if (sent is null)
            {
                // سرور هنوز بازیابی رمز درون برنامه را ندارد ⇒ صفحهٔ فراموشی رمز سایت در مرورگر باز می‌شود
                if (err?.Status == 404)
                {
                    AppService.OpenUrl(_w.Svc.SiteUrl("/forgot-password"));
                    _askAlert.Show(T("بازیابی رمز در خود برنامه هنوز روی سایت فعال نشده؛ صفحه\u200Cی فراموشی رمز سایت را در مرورگر باز کردیم."), "info");
                    return;
                }
                // A server error tied to a field goes under that field. Any other failure goes in
                // the alert box, with a generic message when no error came back.
                if (err is not null && AuthRules.FieldOf(err, IdentifierFields) is { } efield) { _askInputs.Show(efield, err.Message); return; }
                _askAlert.Show(err?.Message ?? T("ارسال نشد؛ دوباره امتحان کن"));
                return;
            }
            _identifier = identifier;
            // The resend timer starts from the server's ResendIn before step two is shown.
            _resend.Restart(sent.ResendIn);
            ShowReset(sent.Channel);
        }
        finally
        {
            // Runs on every exit, including the early returns above, so the button always comes
            // back enabled with its original caption.
            _busy = false;
            _send.IsEnabled = true;
            _send.Content = T("ارسال کد");
        }
    }

    private void ShowReset(string channel)
    {
        // The `channel` value "email" picks the e-mail wording and shows the spam-folder note. Any
        // other value is treated as SMS.
        _sentTo.Text = F("اگر حسابی با {0} وجود داشته باشد، یک کد ۶ رقمی {1} برایش فرستادیم. کد تا ۱۰ دقیقه معتبر است.", Fmt.Iso(_identifier), channel == "email" ? T("به ایمیل") : T("با پیامک"));
        _spam.Visibility = channel == "email" ? Visibility.Visible : Visibility.Collapsed;
        _code.Text = "";
        _resetInputs.Clear();
        _resetAlert.Show(null);
        _host.Content = _reset;
        _w.ScrollToTop(); // فرم مرحلهٔ دوم از بالای صفحه دیده شود
        FormParts.FocusSoon(_code);
    }

    private async Task Save()
    {
        // A save is impossible before a send has succeeded (`_identifier` empty) or while a
        // request is running.
        if (_busy || _identifier.Length == 0) return;
        _resetAlert.Show(null); // نتیجهٔ مرحلهٔ مانده
        var errors = new Dictionary<string, string>();
        if (AuthRules.Code(_code.Text) is { } c) errors["code"] = c;
        // Password-rule errors are copied in under their own keys. FormInputs.Show drops any key
        // that is not one of the three reset field names.
        foreach (var (f, v) in AuthRules.NewPassword(_pw.Value, _pw.Again, true)) errors[f] = v;
        if (_resetInputs.Show(errors)) return;

        _busy = true;
        _save.IsEnabled = false;
        _save.Content = T("در حال ذخیره…");
        try
        {
            // Copied to locals because Reset below clears `_identifier` and the password fields
            // before the sign-in result is used.
            var identifier = _identifier;
            var password = _pw.Value;
            var err = await _w.Svc.ResetPassword(identifier, _code.Text, password);
            if (err is not null)
            {
                // A field-specific error stays on step two under that field. Other errors go in
                // the step's alert box.
                if (AuthRules.FieldOf(err, ResetFields) is { } field) _resetInputs.Show(field, err.Message); else _resetAlert.Show(err.Message);
                return;
            }
            // رمز عوض شد؛ با همان رمز، خودکار وارد می‌شود.
            var signIn = await Task.Run(() => _w.Svc.Login(identifier, password));
            // The form is cleared before navigation so that a later visit starts at an empty step
            // one.
            Reset();
            if (signIn.Ok)
            {
                _w.Toast(T("رمزت عوض شد و وارد حسابت شدی"), "ok");
                // Poll is awaited before moving on, so the next screen opens after it finishes.
                await _w.Poll();
                _w.GoAfterSignIn();
            }
            else
            {
                _w.Toast(T("رمزت عوض شد؛ حالا با رمز تازه وارد شو"), "ok");
                // The failed sign-in result is passed on with the same credentials, so the sign-in
                // flow can continue from where it stopped.
                _w.ContinueSignIn(identifier, password, signIn);
            }
        }
        finally
        {
            _busy = false;
            _save.IsEnabled = true;
            _save.Content = T("ذخیره\u200Cی رمز تازه");
        }
    }

    /// <summary>
    /// Returns to an empty step one and clears both alerts, all fields and the remembered
    /// identifier. It does not refresh the image; OnShown does that when the image is stale.
    /// </summary>
    private void Reset()
    {
        _id.Text = "";
        _code.Text = "";
        _pw.Clear();
        _askInputs.Clear();
        _resetInputs.Clear();
        _askAlert.Show(null);
        _resetAlert.Show(null);
        _identifier = "";
        _host.Content = _ask;
    }
}

// یک خانهٔ فرم: برچسب، خودِ خانه، خطای همان خانه و راهنما
public sealed class FormInput
{
    /// <summary>
    /// When `content` is given, it is shown in place of the bare input, so the placeholder is not
    /// passed on. The hint is then also set directly as the input's automation help text.
    /// </summary>
    public FormInput(string name, string label, Control input, FrameworkElement? content = null, string? placeholder = null, string? hint = null, FrameworkElement? action = null)
    {
        Name = name;
        Input = input;
        _hint = hint;
        AutomationProperties.SetName(input, label);
        View = Form.Labeled(label, content ?? input, Err, content is null ? placeholder : null, hint, action);
        if (content is not null && hint is not null) AutomationProperties.SetHelpText(input, hint);
        // The label is either the first child itself or the first TextBlock inside a DockPanel
        // there. Relabel edits that same TextBlock.
        Label = View.Children[0] as TextBlock ?? ((DockPanel)View.Children[0]).Children.OfType<TextBlock>().First();
    }

    public string Name { get; }
    public Control Input { get; }
    public TextBlock Err { get; } = Form.Err();
    public StackPanel View { get; }
    public TextBlock Label { get; }
    private readonly string? _hint;

    /// <summary>
    /// A null error clears the mark and puts the help text back to the hint. A non-null error
    /// replaces the help text, so screen readers read the error.
    /// </summary>
    public void Show(string? error)
    {
        Form.ShowErr(Err, error);
        Form.Invalid(Input, error is not null);
        AutomationProperties.SetHelpText(Input, error ?? _hint ?? "");
    }

    public void Relabel(string label) { Label.Text = label; AutomationProperties.SetName(Input, label); }
}

public sealed class FormInputs : IEnumerable<FormInput>
{
    public void Add(FormInput f) => _list.Add(f);

    public void Clear() { foreach (var f in _list) f.Show(null); }

    /// <summary>
    /// Every field is updated, so fields with no entry are cleared. With errors for code and
    /// confirm, both are marked and focus goes to code, the first in list order.
    /// </summary>
    public bool Show(IReadOnlyDictionary<string, string> errors)
    {
        FormInput? first = null;
        foreach (var f in _list)
        {
            var e = errors.GetValueOrDefault(f.Name);
            f.Show(e);
            if (e is not null && first is null) first = f;
        }
        if (first is not null) FormParts.FocusSoon(first.Input);
        return first is not null;
    }

    public bool Show(string name, string error) => Show(new Dictionary<string, string> { [name] = error });

    private readonly List<FormInput> _list = [];
    public IEnumerator<FormInput> GetEnumerator() => _list.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// جعبهٔ پیامِ ورود/ثبت‌نام/فراموشی رمز (بالای فرم، پس‌زمینه/رنگ/نماد وضعیت) — برای هر خطا و اطلاع.
public sealed class FormAlert : Border
{
    private readonly Icon _icon = new() { Width = 18, Height = 18, Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 22 };

    public FormAlert()
    {
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(14, 10, 14, 10);
        Margin = new Thickness(0, 0, 0, 14);
        Visibility = Visibility.Collapsed;
        var row = new DockPanel();
        DockPanel.SetDock(_icon, Dock.Left);
        row.Children.Add(_icon);
        row.Children.Add(_text);
        Child = row;
        // The assertive live setting makes screen readers interrupt to read new alert text.
        AutomationProperties.SetLiveSetting(_text, AutomationLiveSetting.Assertive);
    }

    public void Show(string? text, string kind = "error")
    {
        // Null or empty text hides the box. Callers use Show(null) to clear an old result.
        if (string.IsNullOrEmpty(text))
        {
            Visibility = Visibility.Collapsed;
            _text.Text = "";
            return;
        }
        // `kind` picks the colors and icon. Any value other than "ok" or "info", including the
        // default, gets the error style.
        var (bg, color, fg, icon, glow) = kind switch
        {
            "ok" => ("OnSoft", Color.FromArgb(0x59, 0x22, 0xc5, 0x5e), "Text", "check", "On"),
            "info" => ("AccentSoft", Color.FromArgb(0x59, 0x2f, 0xc8, 0xd8), "Text", "info", "Accent"),
            _ => ("OffSoft", Color.FromArgb(0x59, 0xef, 0x44, 0x44), "ErrText", "alert-circle", "Off"),
        };
        Background = Build.Res(bg);
        BorderBrush = new SolidColorBrush(color);
        _text.Foreground = Build.Res(fg);
        _icon.Kind = icon;
        _icon.Foreground = Build.Res(glow);
        _text.Text = text;
        Visibility = Visibility.Visible;
        FormParts.Announce(_text);
        // پس از چیده‌شدن، در دید بیاور
        Dispatcher.BeginInvoke(new Action(BringIntoView), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}

// کد امنیتی تصویر: تصویر، دکمهٔ تصویر جدید و خانهٔ نوشتن عددها.
public sealed class CaptchaBox
{
    private readonly MainWindow _w;
    private readonly Image _img = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _note = new()
    {
        FontSize = 11.5, Foreground = Build.Res("Faint"), TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
        FlowDirection = Flow,
    };
    private readonly Button _refresh;
    private readonly TextBox _box;
    private CaptchaInfo? _c;
    private DateTime _at;
    /// <summary>
    /// Raised by each Refresh call. A reply whose number is no longer current is dropped.
    /// </summary>
    private int _seq;

    public CaptchaBox(MainWindow w)
    {
        _w = w;
        _box = new TextBox { Style = Build.StyleOf("Field"), FlowDirection = FlowDirection.LeftToRight, Height = 62, FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
        Form.DigitsOnly(_box, 6);
        // Scales the image smoothly inside its fixed 182×62 frame.
        RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.HighQuality); // تصویر هم‌نسبت، نه پیکسل-تیزشده
        AutomationProperties.SetName(_img, T("کد امنیتی: عددهای داخل تصویر را در خانه\u200Cی کنار بنویس"));
        var grid = new Grid();
        grid.Children.Add(_img);
        grid.Children.Add(_note);
        var boxFrame = new Border
        {
            Width = 182,
            Height = 62,
            CornerRadius = new CornerRadius(10),
            Background = Build.Res("Surface2"),
            BorderBrush = Build.Res("LineStrong"),
            BorderThickness = new Thickness(1),
            Child = grid,
            FlowDirection = FlowDirection.LeftToRight,
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _refresh = new Button { Style = Build.StyleOf("Btn"), Width = 48, Height = 62, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 0), Content = new Icon { Kind = "refresh", Width = 20, Height = 20 }, ToolTip = T("تصویر جدید") };
        AutomationProperties.SetName(_refresh, T("تصویر جدید"));
        _refresh.Click += async (_, _) => await Refresh();

        var row = new DockPanel();
        DockPanel.SetDock(boxFrame, Dock.Left);
        DockPanel.SetDock(_refresh, Dock.Left);
        row.Children.Add(boxFrame);
        row.Children.Add(_refresh);
        row.Children.Add(FormParts.CenteredPlaceholder(_box, T("عددها")));
        Input = new FormInput("captcha", T("کد امنیتی"), _box, row);
    }

    public FormInput Input { get; }
    /// <summary>
    /// Empty when no valid image is loaded. SendCode still sends it with the typed value.
    /// </summary>
    public string Id => _c?.Id ?? "";
    public string Value => _box.Text; // متنِ همان خانه
    public bool Missing { get; private set; } // سرور کد امنیتی را نمی‌شناسد (۴۰۴)

    /// <summary>
    /// Stale when nothing valid is loaded, or when the image is older than ExpiresIn minus 20
    /// seconds, with a floor of 10. For example, ExpiresIn 120 goes stale after 100 s, and
    /// ExpiresIn 25 after Max(10, 5) = 10 s.
    /// </summary>
    public bool Stale => _c is null || DateTime.UtcNow - _at > TimeSpan.FromSeconds(Math.Max(10, _c.ExpiresIn - 20));

    public async Task Refresh()
    {
        // Clears the typed digits and the current image first, so an old code cannot be sent while
        // the new one loads.
        var seq = ++_seq;
        _box.Text = "";
        _c = null;
        _refresh.IsEnabled = false;
        _img.Source = null;
        _note.Text = "…";
        _note.Foreground = Build.Res("Faint");
        _note.Visibility = Visibility.Visible;
        var (c, err) = await _w.Svc.Captcha();
        // With two quick clicks, the first gets 1 and the second 2. When the first reply returns,
        // 1 ≠ 2, so it changes nothing and the button stays disabled until the second reply.
        if (seq != _seq) return;
        _refresh.IsEnabled = true;
        // Set from the latest reply only. An earlier 404 is forgotten once a fetch succeeds.
        Missing = err is not null && err.Status == 404;
        if (c is not null)
        {
            var img = Images.FromBytes(c.Image);
            // Bytes that cannot be decoded count as a failure. They fall through to the note,
            // which shows the generic message when no error came back.
            if (img is not null)
            {
                _c = c;
                _at = DateTime.UtcNow;
                _img.Source = img;
                _note.Visibility = Visibility.Collapsed;
                return;
            }
        }
        _note.Text = err?.Message ?? T("تصویر نمایش داده نشد؛ دوباره امتحان کن");
        _note.Foreground = Build.Res("ErrText");
    }
}
