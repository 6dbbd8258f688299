/*
 * Screen for correcting the account holder's first and last name, with a banner showing the
 * account's current name warning. OnShown loads both boxes from the account and clears errors.
 * OnState redraws only the banner, so text being typed is not overwritten by a state update.
 * Submit sends the names to ChangeName. A saved or closed result refreshes state and leaves the
 * screen; any other result is routed to a field's error line or the general one.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed class RenameView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly TextBlock _warnTitle = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock _warnText = new()
    {
        Style = Build.StyleOf("RowSub"),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 21,
        Margin = new Thickness(0, 4, 0, 0),
    };
    /// <summary>
    /// Collapsed whenever the account has no NameWarning, so the screen can be shown without one.
    /// </summary>
    private readonly Border _warn;
    private readonly TextBox _first = Form.Field(), _last = Form.Field();
    private readonly TextBlock _firstErr = Form.Err(), _lastErr = Form.Err(), _err = Form.Err();
    private readonly Button _save;
    /// <summary>
    /// Blocks a second ChangeName call while one is pending.
    /// </summary>
    private bool _busy;

    public RenameView(MainWindow w)
    {
        _w = w;

        var root = new StackPanel();

        _warn = new Border
        {
            Background = Build.Res("OffSoft"),
            BorderBrush = Build.Res("Off"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 14),
        };
        var stack = new StackPanel();
        stack.Children.Add(_warnTitle);
        stack.Children.Add(_warnText);
        _warn.Child = stack;
        root.Children.Add(_warn);

        var card = new StackPanel { Margin = new Thickness(16) };
        card.Children.Add(new TextBlock
        {
            Text = NameWarning.Hint,
            Style = Build.StyleOf("RowSub"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });
        card.Children.Add(Form.Labeled(L.T("نام"), _first, _firstErr));
        card.Children.Add(Form.Labeled(L.T("نام خانوادگی"), _last, _lastErr));

        _save = new Button
        {
            Style = Build.StyleOf("BtnPrimary"),
            Content = NameWarning.Save,
            IsDefault = true,
        };
        _save.Click += async (_, _) => await Submit();
        card.Children.Add(_save);
        card.Children.Add(_err);
        root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = card });
        Content = root;
    }

    public string Title => NameWarning.Fix;

    /// <summary>
    /// Each showing replaces whatever was typed with the account's current names; with no state or
    /// account, both boxes start empty.
    /// </summary>
    public void OnShown()
    {
        var account = _w.S?.Account;
        _first.Text = account?.FirstName ?? "";
        _last.Text = account?.LastName ?? "";
        Form.ShowErr(_firstErr);
        Form.ShowErr(_lastErr);
        Form.ShowErr(_err);
        RenderWarning();
        FormParts.FocusSoon(_first);
    }

    public void OnState() => RenderWarning();

    private void RenderWarning()
    {
        var warning = _w.S?.Account?.NameWarning;
        _warn.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        _warnTitle.Text = warning?.Title ?? "";
        _warnText.Text = warning?.Message ?? "";

        // Title and message each get the direction that L.FlowOf gives for its own text, so the
        // two lines can differ.
        _warnTitle.FlowDirection = L.FlowOf(warning?.Title);
        _warnText.FlowDirection = L.FlowOf(warning?.Message);
    }

    private async Task Submit()
    {
        if (_busy) return;
        _busy = true;
        _save.IsEnabled = false;
        // All three error lines are reset before each request, so errors from an earlier attempt
        // do not linger.
        Form.ShowErr(_firstErr);
        Form.ShowErr(_lastErr);
        Form.ShowErr(_err);
        try
        {
            var result = await _w.Svc.ChangeName(_first.Text, _last.Text);
            // Both Saved and Closed leave the screen: Saved shows an "ok" toast, and Closed an
            // "info" one.
            if (result.Saved || result.Closed)
            {
                _w.Toast(result.Saved ? NameWarning.Saved : NameWarning.Closed,
                    result.Saved ? "ok" : "info");
                // Poll is awaited before Back, so the screen returned to sees the updated account.
                await _w.Poll();
                _w.Back();
                return;
            }

            // "firstName" and "lastName" pick that field's error line; any other value, null
            // included, uses the general line under the button.
            var box = result.Field switch
            {
                "firstName" => _firstErr,
                "lastName" => _lastErr,
                _ => _err,
            };
            Form.ShowErr(box, result.Error);

            // Focus the offending box so the error is not read from a region off-screen.
            var box2 = result.Field switch
            {
                "firstName" => _first,
                "lastName" => _last,
                _ => null,
            };
            // General errors leave focus where it is.
            if (box2 is not null) FormParts.FocusSoon(box2);
        }
        finally
        {
            _busy = false;
            _save.IsEnabled = true;
        }
    }
}
