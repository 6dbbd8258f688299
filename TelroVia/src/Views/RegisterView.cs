/*
 * Two-step sign-up screen that swaps a details form and a code-entry panel inside one host.
 * SubmitDetails checks the fields locally and sends them with the captcha to RegisterStart. On
 * success it keeps the pending registration and the phone, starts the resend countdown and shows
 * the code panel. SubmitCode sends the pending id, the code and that same phone to RegisterVerify,
 * then Reset clears everything before moving on. Resend and SubmitCode do nothing until a
 * successful SubmitDetails has set _sent, and a shared _busy flag keeps the two submit handlers
 * from running at the same time.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed class RegisterView : UserControl, IView
{
    private readonly MainWindow _w;
    /// <summary>
    /// Holds either _details or _codeStep; OnShown compares its Content by reference to tell which
    /// step is showing.
    /// </summary>
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly StackPanel _details = new();
    private readonly StackPanel _codeStep = new();
    private readonly TextBox _first = Form.Field(), _last = Form.Field(), _phone = Form.Field(ltr: true);
    private readonly TextBox _email = Form.Field(ltr: true), _ref = Form.Field(ltr: true);
    private readonly NewPasswordFields _pw;
    private readonly CaptchaBox _captcha;
    private readonly FormInputs _inputs;
    private readonly FormAlert _alert = new();
    private readonly Button _submit;
    private readonly TextBox _code = FormParts.CodeBox();
    private readonly FormAlert _codeAlert = new();
    private readonly TextBlock _sentTo = new()
    {
        Style = Build.StyleOf("RowSub"),
        LineHeight = 22,
        Margin = new Thickness(0, 0, 0, 14),
    };
    private readonly FormInput _codeInput;
    private readonly Button _verify;
    private readonly ResendButton _resend;
    /// <summary>
    /// Null until RegisterStart succeeds and again after Reset; SubmitCode and Resend return at
    /// once while it is null.
    /// </summary>
    private RegisterStarted? _sent;
    /// <summary>
    /// The phone as normalised at submit time, so later edits in the phone box do not change what
    /// RegisterVerify receives; also the shown target when the server sends no masked identifier.
    /// </summary>
    private string _sentPhone = "";
    /// <summary>
    /// Shared by SubmitDetails and SubmitCode so a double click or a repeated Enter cannot send a
    /// second request while one is pending.
    /// </summary>
    private bool _busy;

    public RegisterView(MainWindow w)
    {
        _w = w;
        _first.MaxLength = 50;
        _last.MaxLength = 50;
        _phone.MaxLength = 20;
        _email.MaxLength = 254;
        _ref.MaxLength = 20;
        // Upper-casing here only affects what is shown; SubmitDetails upper-cases the value again
        // with ToUpperInvariant after converting digits.
        _ref.CharacterCasing = CharacterCasing.Upper;

        _pw = new NewPasswordFields(w, L.T("رمز عبور"), L.T("تکرار رمز عبور"));
        _captcha = new CaptchaBox(w);
        var first = new FormInput("firstName", L.T("نام"), _first);
        var last = new FormInput("lastName", L.T("نام خانوادگی"), _last);
        var phone = new FormInput("phone", L.T("شماره موبایل"), _phone,
            placeholder: "09121234567", hint: L.T("کد تأیید شش‌رقمی با پیامک به همین شماره فرستاده می‌شود."));
        var email = new FormInput("email", L.T("ایمیل (اختیاری)"), _email,
            placeholder: "you@gmail.com", hint: L.T("اگر بنویسی، می‌توانی با ایمیل هم وارد شوی."));
        var referral = new FormInput("ref", L.T("کد دعوت (اختیاری)"), _ref,
            hint: L.T("اگر دوستی تو را دعوت کرده، کد او را بنویس."));
        // The key given to each FormInput matches the keys used in the errors dictionary and in
        // DetailFields, which is how both local and server errors reach the right field.
        _inputs = [first, last, phone, email, _pw.Password, _pw.Confirm, referral, _captcha.Input];

        _details.Children.Add(FormParts.Steps(1, L.T("اطلاعات حساب"), L.T("تأیید کد")));
        _details.Children.Add(FormParts.Gift(L.T("با ثبت‌نام، بسته‌ی رایگان هدیه می‌گیری و همان لحظه بازی می‌کنی.")));
        _details.Children.Add(_alert);
        var card = new StackPanel { Margin = new Thickness(16, 16, 16, 12) };
        var names = new Grid();
        names.ColumnDefinitions.Add(new ColumnDefinition());
        names.ColumnDefinitions.Add(new ColumnDefinition());
        first.View.Margin = new Thickness(0, 0, 6, 14);
        last.View.Margin = new Thickness(6, 0, 0, 14);
        Grid.SetColumn(last.View, 1);
        names.Children.Add(first.View);
        names.Children.Add(last.View);
        card.Children.Add(names);
        card.Children.Add(phone.View);
        card.Children.Add(email.View);
        card.Children.Add(_pw.Password.View);
        card.Children.Add(_pw.Confirm.View);
        card.Children.Add(_pw.Notice);
        card.Children.Add(referral.View);
        card.Children.Add(_captcha.Input.View);
        _submit = new Button
        {
            Style = Build.StyleOf("BtnPrimary"),
            Content = L.T("ادامه و دریافت کد"),
            IsDefault = true,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The handler awaits SubmitDetails, so exceptions surface on the UI thread instead of
        // being lost on an unobserved task.
        _submit.Click += async (_, _) => await SubmitDetails();
        card.Children.Add(_submit);
        card.Children.Add(Terms());
        _details.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = card });
        _details.Children.Add(FormParts.Ask(
            L.T("حساب داری؟"), L.T("ورود"),
            () => _w.Go("login", reset: true, back: true)));

        _codeInput = new FormInput("code", L.T("کد ۶ رقمی"), _code, FormParts.CenteredPlaceholder(_code, "------"));
        _codeStep.Children.Add(FormParts.Steps(2, L.T("اطلاعات حساب"), L.T("تأیید کد")));
        var codeCard = new StackPanel { Margin = new Thickness(16) };
        codeCard.Children.Add(FormParts.Heading(L.T("کد تأیید را وارد کن")));
        codeCard.Children.Add(_sentTo);
        codeCard.Children.Add(_codeAlert);
        codeCard.Children.Add(_codeInput.View);
        _verify = new Button
        {
            Style = Build.StyleOf("BtnPrimary"),
            Content = L.T("تأیید و ساخت حساب"),
            IsDefault = true,
            Margin = new Thickness(0, 4, 0, 14),
        };
        _verify.Click += async (_, _) => await SubmitCode();
        codeCard.Children.Add(_verify);
        // The button calls Resend when clicked; its countdown is set through Restart after each
        // send.
        _resend = new ResendButton(Resend);
        var edit = Form.Link(L.T("ویرایش اطلاعات"), ShowDetails);
        edit.Margin = new Thickness(8, 0, 0, 0);
        var footer = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(_resend.Button, Dock.Left);
        DockPanel.SetDock(edit, Dock.Right);
        footer.Children.Add(_resend.Button);
        footer.Children.Add(edit);
        codeCard.Children.Add(footer);
        _codeStep.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = codeCard });

        _host.Content = _details;
        Content = _host;
    }

    public string Title => L.T("ساخت حساب تازه");

    public void OnShown()
    {
        // On the details step the captcha is refreshed only when stale, and focus moves only when
        // the first-name box is empty, so returning to a half-filled form does not jump the caret.
        if (ReferenceEquals(_host.Content, _details))
        {
            if (_captcha.Stale) _captcha.Refresh();
            if (_first.Text.Length == 0) FormParts.FocusSoon(_first);
        }
        else FormParts.FocusSoon(_code);
    }

    private TextBlock Terms()
    {
        // Each link opens a page of the site in the browser and carries its text as the automation
        // name, so screen readers announce it.
        Hyperlink Link(string text, string path)
        {
            var run = new Run(text);
            var link = new Hyperlink(run) { Foreground = Build.Res("Accent") };
            link.Click += (_, _) => AppService.OpenUrl(_w.Svc.SiteUrl(path));
            AutomationProperties.SetName(link, text);
            return link;
        }
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 12.5,
            Foreground = Build.Res("Muted"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        block.Inlines.Add(L.T("با ثبت\u200cنام، "));
        block.Inlines.Add(Link(L.T("قوانین استفاده"), "/terms"));
        block.Inlines.Add(L.T(" و "));
        block.Inlines.Add(Link(L.T("حریم خصوصی"), "/privacy"));
        block.Inlines.Add(L.T(" را می\u200cپذیری."));
        return block;
    }

    /// <summary>برای تصحیح اطلاعات فرم به گام اول برمی\u200cگردیم؛ پیام\u200cهای قدیمی پاک می\u200cشوند.</summary>
    private void ShowDetails()
    {
        _codeAlert.Show(null);
        _codeInput.Show(null);
        _host.Content = _details;
        _w.ScrollToTop();
        if (_captcha.Stale) _captcha.Refresh();
        FormParts.FocusSoon(_first);
    }

    private void ShowCode()
    {
        // Uses the server's MaskedIdentifier when it is non-empty; for null or "" it falls back on
        // the stored phone, e.g. 09121234567.
        var sIdentifier = _sent!.MaskedIdentifier is { Length: > 0 } s ? s : _sentPhone;
        // Only the channel value "email" picks the e-mail wording; any other value, null included,
        // uses the text-message wording.
        var SentWhere = _sent.Channel == "email" ? L.T("به ایمیل") : L.T("با پیامک به");
        _sentTo.Text = L.F("یک کد ۶ رقمی {0} {1} فرستادیم. کد تا ۱۰ دقیقه معتبر است.",
            SentWhere, Fmt.Iso(sIdentifier));
        // The code box and its errors are cleared so a code typed for an earlier send is not
        // carried over.
        _code.Text = "";
        _codeInput.Show(null);
        _codeAlert.Show(null);
        _host.Content = _codeStep;
        _w.ScrollToTop();
        FormParts.FocusSoon(_code);
    }

    private async Task SubmitDetails()
    {
        if (_busy) return;
        _alert.Show(null);
        var errors = AuthRules.SignUp(_first.Text, _last.Text, _phone.Text, _email.Text, _pw.Value, _pw.Again);
        // An empty captcha is reported only when the captcha is not Missing; when it is Missing,
        // an empty value goes through.
        if (_captcha.Value.Length == 0 && !_captcha.Missing)
            errors["captcha"] = L.T("عددهای تصویر را بنویس.");
        // Stops here when Show reports field errors, so nothing is sent.
        if (_inputs.Show(errors)) return;

        _busy = true;
        _submit.IsEnabled = false;
        _submit.Content = L.T("در حال ارسال…");
        try
        {
            // Phone and referral are passed through LatinDigits before sending; empty optional
            // e-mail and referral become null in the form.
            var phone = Form.LatinDigits(_phone.Text);
            var email = _email.Text.Trim();
            var referral = Form.LatinDigits(_ref.Text).ToUpperInvariant();
            var form = new SignUpForm(_first.Text.Trim(), _last.Text.Trim(), phone,
                email.Length > 0 ? email : null, _pw.Value, referral.Length > 0 ? referral : null);
            var (sent, error) = await _w.Svc.RegisterStart(form, _captcha.Id, _captcha.Value);
            // Every RegisterStart call, successful or not, is followed by a new captcha, so a
            // retry after any error submits a fresh one.
            _captcha.Refresh();
            if (sent is null)
            {
                if (error is { Status: 404 })
                {
                    // A server without the in-app registration endpoint: fall back on the site.
                    AppService.OpenUrl(_w.Svc.SiteUrl("/register"));
                    _alert.Show(L.T("ثبت‌نام در خود برنامه هنوز روی سایت فعال نشده؛ صفحه‌ی ثبت‌نام سایت را در مرورگر باز کردیم."), "info");
                    // The form stays on the details step with its values kept.
                    return;
                }

                // A server error that maps to one of DetailFields is shown under that field;
                // anything else goes to the general alert.
                if (error is { } e && AuthRules.FieldOf(e, DetailFields) is { } field)
                {
                    _inputs.Show(field, e.Message);
                    return;
                }

                // A null error still gets a generic message, so a failure is never silent.
                _alert.Show(error?.Message ?? L.T("ارسال نشد؛ دوباره امتحان کن"), "error");
                return;
            }

            // These must be set before ShowCode, which reads _sent with a null-forgiving operator
            // and falls back on _sentPhone.
            _sent = sent;
            _sentPhone = phone;
            _resend.Restart(sent.ResendIn);
            ShowCode();
        }
        finally
        {
            // Runs on every return path and on exceptions, so the button is never left disabled
            // with its busy label.
            _busy = false;
            _submit.IsEnabled = true;
            _submit.Content = L.T("ادامه و دریافت کد");
        }
    }

    private async Task SubmitCode()
    {
        if (_busy || _sent is not { } sent) return;
        _codeAlert.Show(null);
        var code = _code.Text;
        // The code is checked locally first, so a malformed code never reaches the server.
        if (AuthRules.Code(code) is { } problem)
        {
            _codeInput.Show(problem);
            FormParts.FocusSoon(_code);
            return;
        }

        _codeInput.Show(null);
        _busy = true;
        _verify.IsEnabled = false;
        _verify.Content = L.T("در حال ساخت حساب…");
        try
        {
            // Copied to a local before Task.Run so the background call does not read the field.
            var phone = _sentPhone;
            // RegisterVerify runs on a pool thread, and the await resumes on the UI thread before
            // any control is touched.
            var error = await Task.Run(() => _w.Svc.RegisterVerify(sent.PendingId, code, phone));
            if (error is not null)
            {
                // Errors about the code go under the code box with focus returned to it; other
                // errors use the panel alert.
                if (AuthRules.FieldOf(error, ["code"]) is not null)
                {
                    _codeInput.Show(error.Message);
                    FormParts.FocusSoon(_code);
                }
                else _codeAlert.Show(error.Message, "error");
                return;
            }

            // Reset runs before navigation, so the password, code and pending state do not survive
            // into the next visit, which starts on the details step.
            Reset();
            _w.Toast(L.T("حسابت ساخته شد"), "ok");
            await _w.Poll();
            _w.GoAfterSignIn();
        }
        finally
        {
            _busy = false;
            _verify.IsEnabled = true;
            _verify.Content = L.T("تأیید و ساخت حساب");
        }
    }

    /// <summary>
    /// Guarded by the button's own Busy flag rather than _busy, so a resend can run while no submit
    /// is in progress.
    /// </summary>
    private async Task Resend()
    {
        if (_sent is not { } sent) return;
        _codeAlert.Show(null);
        _resend.Busy = true;
        try
        {
            var (wait, error) = await _w.Svc.RegisterResend(sent.PendingId);
            if (error is not null)
            {
                // A rate-limit error with RetryAfter restarts the countdown from that value;
                // without it, the countdown is left as it was.
                if (error.RetryAfter is { } retry) _resend.Restart(retry);
                _codeAlert.Show(error.Message, "error");
                return;
            }

            _resend.Restart(wait);
            _codeAlert.Show(L.T("کد تازه فرستاده شد."), "info");
        }
        finally
        {
            _resend.Busy = false;
        }
    }

    private void Reset()
    {
        // Clears the six plain boxes; the passwords are cleared through _pw, and the captcha is
        // left as it is.
        foreach (TextBox b in new[] { _first, _last, _phone, _email, _ref, _code })
            b.Text = "";
        _pw.Clear();
        _inputs.Clear();
        _alert.Show(null);
        _codeAlert.Show(null);
        _sent = null;
        _sentPhone = "";
        _host.Content = _details;
    }

    /// <summary>
    /// Server error fields that SubmitDetails places under a details field; the code step checks
    /// only "code".
    /// </summary>
    private static readonly string[] DetailFields =
    [
        "firstName", "lastName", "phone", "email", "password", "confirm", "ref", "captcha",
    ];
}
