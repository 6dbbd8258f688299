/*
 * Builds the reusable pieces of the sign-up form: a password-and-confirm pair, a resend button
 * with a countdown, and a grid of single-choice chips. NewPasswordFields can fill both password
 * boxes with one generated value. It then shows that value in a notice card with a copy button,
 * and any hand edit collapses the card again. ResendButton keeps a UTC deadline and redraws itself
 * on each one-second tick of a dispatcher timer, staying disabled while counting down or while
 * Busy is set. ChoiceGrid maps each option id to a radio chip and reports the checked id through
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed class NewPasswordFields
{
    /// <summary>
    /// Used only to show the toast when the suggested value is copied.
    /// </summary>
    private readonly MainWindow _w;
    private readonly TextBlock _noticeText;
    private readonly Button _copy;
    /// <summary>
    /// Holds the generated value only while the notice card is showing; HideNotice sets it back to
    /// null, so the copy button does nothing after a hand edit.
    /// </summary>
    private string? _suggested;
    /// <summary>
    /// True while code itself writes the password boxes, so the PasswordChanged handlers do not
    /// treat the write as typing and collapse the notice that was just opened.
    /// </summary>
    private bool _filling;

    public NewPasswordFields(MainWindow w, string label, string confirmLabel)
    {
        _w = w;
        // Field initializers run before the constructor body, so _pass, _confirm and _shown
        // already exist here even though they are declared further down.
        _pass.MaxLength = 128;
        _confirm.MaxLength = 128;
        _shown.FontFamily = (FontFamily)Application.Current.FindResource("Mono");

        var suggest = new Button
        {
            Style = Build.StyleOf("BtnSm"),
            MinHeight = 30,
            Padding = new Thickness(10, 0, 10, 0),
            Foreground = Build.Res("Accent"),
            Content = Build.IconText("sparkles", L.T("پیشنهاد رمز ایمن"), 16),
        };
        AutomationProperties.SetName(suggest, L.T("پیشنهاد رمز ایمن"));
        suggest.Click += (_, _) => Suggest();

        // The suggest button and Hint go only to the first input; the confirm input gets neither.
        Password = new FormInput("password", label, _pass, null, null, Hint, suggest);
        Confirm = new FormInput("confirm", confirmLabel, _confirm, null, null, null, null);

        _noticeText = new TextBlock
        {
            Text = L.T("یک رمز ۱۲ کاراکتری ایمن گذاشتیم. آن را جایی امن نگه دار؛ برای ورود به اپ لازمش داری."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 22,
        };
        // The polite live setting lets Suggest's announcement read this text without cutting off
        // speech already in progress.
        AutomationProperties.SetLiveSetting(_noticeText, AutomationLiveSetting.Polite);

        var head = new DockPanel();
        var key = new Icon { Kind = "key", Width = 18, Height = 18, Foreground = Build.Res("Accent"), Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(key, Dock.Left);
        head.Children.Add(key);
        head.Children.Add(_noticeText);

        _copy = new Button { Style = Build.StyleOf("BtnSm"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _copy.Click += (_, _) =>
        {
            // The label switches to its copied state only when a suggestion exists and the
            // clipboard write succeeded; on failure it keeps the plain copy label.
            if (_suggested is { } value && FormParts.Copy(_w, value, L.T("رمز کپی شد"))) SetCopy(true);
        };
        var row = new DockPanel { Margin = new Thickness(28, 10, 0, 0) };
        DockPanel.SetDock(_copy, Dock.Right);
        row.Children.Add(_copy);
        row.Children.Add(new Border
        {
            Background = Build.Res("Surface2"),
            BorderBrush = Build.Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 12, 6),
            Child = _shown,
        });

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(row);

        Notice = new Border
        {
            Background = Build.Res("AccentSoft"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0x2F, 0xC8, 0xD8)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 14),
            Child = body,
            Visibility = Visibility.Collapsed,
        };

        // Gives the copy button its initial label and accessible name, since it is created without
        // content.
        SetCopy(false);
        // Both boxes share one handler, so editing either one drops the suggestion.
        _pass.PasswordChanged += (_, _) => Typed();
        _confirm.PasswordChanged += (_, _) => Typed();
    }

    public static string Hint => L.T("حداقل ۸ کاراکتر؛ ترکیب حروف بزرگ و کوچک انگلیسی، عدد و نماد امن‌تر است.");

    private readonly PasswordBox _pass = Form.Password();
    private readonly PasswordBox _confirm = Form.Password();
    /// <summary>
    /// Left-to-right flow keeps a Latin password in typed order inside the right-to-left UI, and
    /// long values end in an ellipsis instead of wrapping.
    /// </summary>
    private readonly TextBlock _shown = new TextBlock
    {
        FlowDirection = FlowDirection.LeftToRight,
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    public FormInput Password { get; }
    public FormInput Confirm { get; }
    public string Value => _pass.Password;
    public string Again => _confirm.Password;
    public Border Notice { get; }

    /// <summary>پاکسازیِ دو خانهٔ رمز و کادر یادآوری.</summary>
    public void Clear()
    {
        // Clearing raises PasswordChanged on both boxes. The flag mutes those events, and
        // HideNotice is then called exactly once below.
        _filling = true;
        _pass.Password = _confirm.Password = "";
        _filling = false;
        HideNotice();
    }

    private void Suggest()
    {
        var value = PasswordSuggest.New(12);
        _filling = true;
        // Both boxes get the same value, so the confirmation matches without any typing.
        _pass.Password = _confirm.Password = value;
        _filling = false;
        _suggested = value;
        _shown.Text = Fmt.Iso(value);
        // Resets a copied label left over from an earlier suggestion, so it cannot appear to refer
        // to the new value.
        SetCopy(false);
        Password.Show(null);
        Confirm.Show(null);
        Notice.Visibility = Visibility.Visible;
        // فرم در صفحه می‌ماند و نشانگر عوض نمی‌شود؛ بدون اعلام، صفحه‌خوان متوجه
        // تولید رمز تازه نمی‌شود.
        FormParts.Announce(_noticeText);
    }

    /// <summary>بازگشت به یک رمز دست‌ساز، کادر یادآوری را جمع می‌کند.</summary>
    private void Typed()
    {
        // Runs on every PasswordChanged. Only changes made outside Suggest and Clear hide the
        // card.
        if (!_filling) HideNotice();
    }

    private void HideNotice()
    {
        Notice.Visibility = Visibility.Collapsed;
        _suggested = null;
        // Empties the displayed value as well, so a collapsed card never holds the old suggestion
        // on screen.
        _shown.Text = "";
    }

    private void SetCopy(bool copied)
    {
        _copy.Content = Build.IconText(copied ? "check" : "copy", copied ? L.T("کپی شد") : L.T("کپی رمز"), 16);
        AutomationProperties.SetName(_copy, copied ? L.T("رمز کپی شد") : L.T("کپی رمز پیشنهادی"));
    }
}

/// <summary>
/// دکمهٔ ارسال دوبارهٔ کد با شمارش معکوس.
/// </summary>
public sealed class ResendButton
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// MinValue puts the deadline in the past, so Left starts at 0 and the button starts enabled.
    /// </summary>
    private DateTime _until = DateTime.MinValue;
    private bool _busy;

    public ResendButton(Func<Task> onClick)
    {
        Button = new Button { Style = Build.StyleOf("BtnSm"), HorizontalAlignment = HorizontalAlignment.Left };
        Button.Click += async (_, _) =>
        {
            // The handler never sets Busy itself; the button is blocked during a call only if the
            // caller sets Busy or calls Restart.
            if (Left > 0 || _busy) return;
            await onClick();
        };
        _timer.Tick += (_, _) => Sync();
        Sync();
    }

    public Button Button { get; }

    /// <summary>
    /// Rounds up so the label never reads 0 before the deadline. For example, 2.3 s remaining shows
    /// 3 and 0.1 s shows 1, and a passed deadline gives a negative value that Max clamps to 0.
    /// </summary>
    public int Left => Math.Max(0, (int)Math.Ceiling((_until - DateTime.UtcNow).TotalSeconds));

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            Sync();
        }
    }

    public void Restart(int seconds)
    {
        // Negative seconds clamp to 0; in that case Sync below stops the timer straight away and
        // the button stays enabled.
        _until = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
        _timer.Start();
        Sync();
    }

    private void Sync()
    {
        var left = Left;
        // Stops ticking once the countdown ends; Restart is what starts the timer again.
        if (left == 0) _timer.Stop();
        // The seconds are formatted invariantly and then converted by Fmt.PersianDigits, so the
        // count does not depend on the current culture.
        var text = left > 0
            ? L.F("ارسال دوباره تا {0} ثانیه‌ی دیگر", Fmt.PersianDigits(left.ToString(CultureInfo.InvariantCulture)))
            : L.T("ارسال دوباره‌ی کد");
        Button.Content = Build.IconText("refresh", text, 16);
        AutomationProperties.SetName(Button, text);
        // The button is enabled only when no time remains and no request is in flight.
        Button.IsEnabled = left == 0 && !_busy;
    }
}

/// <summary>
/// گزینه‌های یک پرسش به‌صورت دکمه‌های رادیویی در یک جدول.
/// </summary>
public sealed class ChoiceGrid : UniformGrid
{
    /// <summary>
    /// Keyed by option id. A repeated id replaces the earlier dictionary entry, but both chips stay
    /// in the grid.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _buttons = new();

    public event Action<string>? Changed;

    public ChoiceGrid(string question, IEnumerable<(string Id, string Label)> options, int columns = 2)
    {
        Columns = columns;
        Margin = new Thickness(-4, 0, -4, 0);
        // A per-instance group name keeps two grids in the same window from unchecking each
        // other's chips.
        var group = "choice-" + Guid.NewGuid().ToString("N");
        foreach (var (id, label) in options)
        {
            var button = new RadioButton
            {
                Style = Build.StyleOf("FilterChip"),
                GroupName = group,
                Margin = new Thickness(4, 0, 4, 8),
                MinHeight = 40,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 6, 12, 6),
                Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            };
            AutomationProperties.SetName(button, label);
            AutomationProperties.SetHelpText(button, question);
            // Checked fires both on a user click and when the Value setter checks a chip, so
            // setting Value also raises Changed.
            button.Checked += (_, _) => Changed?.Invoke(id);
            _buttons[id] = button;
            Children.Add(button);
        }
    }

    public string? Value
    {
        // When nothing is checked, FirstOrDefault returns a default pair whose Key is null.
        get => _buttons.FirstOrDefault(kv => kv.Value.IsChecked == true).Key;
        set
        {
            // A null or unknown id unchecks every chip; a known id checks only that chip.
            foreach (var (id, button) in _buttons) button.IsChecked = id == value;
        }
    }

    /// <summary>
    /// Falls back to the first chip when none is checked; First throws if the grid was built with
    /// no options.
    /// </summary>
    public RadioButton? FocusTarget => _buttons.Values.FirstOrDefault(b => b.IsChecked == true) ?? _buttons.Values.First();

    public void Invalid(bool on)
    {
        foreach (var button in _buttons.Values)
        {
            // ClearValue drops the local brush so the chip style's own border brush applies again.
            if (on) button.BorderBrush = Build.Res("Off");
            else button.ClearValue(Control.BorderBrushProperty);
        }
    }
}
