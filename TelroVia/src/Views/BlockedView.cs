/*
 * Shows the blocked-account page: a tinted lock, the block message, an optional name form and a
 * back-to-login button. The constructor builds every control once and starts with the name card
 * and the back button hidden. Render is called with the block state; it sets the message, shows
 * the name card when NameBlock is set and the back button when atLogin is true, and fills the form
 * once from a pending request. Submit sends the names through the service, then shows success or
 * puts the error under the field it names, and afterwards polls the window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.Build;

namespace TelroVia.Views;

/// <summary>The page shown while the account is blocked. What it asks depends on
/// <see cref="AccountBlock"/>'s flags.</summary>
public sealed class BlockedView : UserControl
{
    private readonly MainWindow _w;
    private readonly Border _nameCard;
    private readonly TextBlock _message = new()
    {
        FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center, LineHeight = 30, Margin = new Thickness(0, 18, 0, 0),
    };
    private readonly TextBox _first = Form.Field();
    private readonly TextBox _last = Form.Field();
    private readonly TextBlock _firstErr = Form.Err();
    private readonly TextBlock _lastErr = Form.Err();
    private readonly TextBlock _sent;
    private readonly TextBlock _err = Form.Err();
    private readonly Button _send;
    private readonly Button _back;
    /// <summary>
    /// _busy blocks a second submit and keeps Render from changing the send label mid-send. _filled
    /// limits the prefill from a pending request to once per view instance.
    /// </summary>
    private bool _busy, _filled;

    public BlockedView(MainWindow w)
    {
        _w = w;
        var page = new StackPanel();

        // A faint tint of the block's own color behind the lock.
        var shade = (SolidColorBrush)Res("Off");
        page.Children.Add(new Border
        {
            Width = 76, Height = 76, CornerRadius = new CornerRadius(38),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(38, shade.Color.R, shade.Color.G, shade.Color.B)),
            Child = new Icon
            {
                Kind = "lock", Width = 34, Height = 34, Foreground = shade,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        // Screen readers announce the message when it changes.
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        page.Children.Add(_message);

        var form = new StackPanel { Margin = new Thickness(16) };
        form.Children.Add(new TextBlock
        {
            Text = AccountBlock.NameTitle, FontSize = 16, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        });
        form.Children.Add(new TextBlock
        {
            Text = AccountBlock.NameHint, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap,
            LineHeight = 21, Margin = new Thickness(0, 0, 0, 14),
        });
        form.Children.Add(Form.Labeled(L.T("نام"), _first, _firstErr));
        form.Children.Add(Form.Labeled(L.T("نام خانوادگی"), _last, _lastErr));
        // IsDefault lets Enter press Send, so repeated Enter presses also reach Submit's _busy
        // check.
        _send = new Button { Style = StyleOf("BtnPrimary"), Content = AccountBlock.Send, IsDefault = true };
        _send.Click += async (_, _) => await Submit();
        form.Children.Add(_send);
        form.Children.Add(_err);
        _sent = new TextBlock
        {
            Text = AccountBlock.Sent, Foreground = Res("On"), FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        form.Children.Add(_sent);
        _nameCard = new Border
        {
            Style = StyleOf("Card"), Margin = new Thickness(0, 22, 0, 0), Visibility = Visibility.Collapsed,
            Child = form,
        };
        page.Children.Add(_nameCard);
        _back = new Button
        {
            Style = StyleOf("Btn"), Content = AccountBlock.BackToLogin,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0), Visibility = Visibility.Collapsed,
        };
        // The block is dismissed in the service before the window goes to login. The poll then
        // starts without being awaited.
        _back.Click += (_, _) => { _w.Svc.DismissBlock(); _w.Go("login"); _ = _w.Poll(); };
        page.Children.Add(_back);
        Content = page;
    }

    public void Render(AccountBlock b, bool atLogin)
    {
        _message.Text = b.Message;
        _message.FlowDirection = L.FlowOf(b.Message);
        _nameCard.Visibility = b.NameBlock ? Visibility.Visible : Visibility.Collapsed;
        _back.Visibility = atLogin ? Visibility.Visible : Visibility.Collapsed;
        // Only the first pending request fills the form, and only when both fields are empty, so
        // later Render calls never overwrite what the user typed.
        if (b.Pending is { } p && !_filled)
        {
            _filled = true;
            // The values we sent, so the user can correct them instead of retyping.
            if (_first.Text.Length == 0 && _last.Text.Length == 0)
            {
                _first.Text = p.FirstName; _last.Text = p.LastName;
            }
        }
        // During a send the label stays as it is. Otherwise it reads Send when no request is
        // pending and SendAgain once one is.
        if (!_busy) _send.Content = b.Pending == null ? AccountBlock.Send : AccountBlock.SendAgain;
    }

    private async Task Submit()
    {
        if (_busy) return;
        _busy = true;
        _send.IsEnabled = false;
        // All three errors are cleared and the success note is hidden, so each attempt shows only
        // its own outcome.
        Form.ShowErr(_firstErr, null); Form.ShowErr(_lastErr, null); Form.ShowErr(_err, null);
        _sent.Visibility = Visibility.Collapsed;
        try
        {
            // The names are sent exactly as typed. Checking is left to the service, whose result
            // reports Sent, or an Error with an optional Field.
            var r = await _w.Svc.SendBlockedName(_first.Text, _last.Text);
            if (r.Sent) _sent.Visibility = Visibility.Visible;
            else if (r.Error is { } e)
            {
                // Route the message to the field it describes, so the user sees what to fix.
                Form.ShowErr(r.Field == "firstName" ? _firstErr : r.Field == "lastName" ? _lastErr : _err, e);
                // A Field other than firstName or lastName puts the error under the button and
                // moves no focus.
                if (r.Field == "firstName") FormParts.FocusSoon(_first);
                else if (r.Field == "lastName") FormParts.FocusSoon(_last);
            }
        }
        finally { _busy = false; _send.IsEnabled = true; }
        // Poll runs after the button is re-enabled, on success or failure. If SendBlockedName
        // throws, the exception leaves Submit and this poll is skipped.
        await _w.Poll();
    }
}
