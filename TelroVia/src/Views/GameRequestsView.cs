/*
 * Lets a signed-in user ask for support for a game and shows the requests they have already sent.
 * OnShown and Render rebuild the page inside _root, and the form and list controls built once in
 * the constructor are reused on each pass. Load and Send talk to _w.Svc and keep _requests up to
 * date, then RenderList redraws only the list. _requests stays null until the first successful
 * load, and it is cleared when the account identifier changes. Both Load and Send react to a 401
 * by calling _w.Poll and then re-rendering the whole page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.Build;

namespace TelroVia.Views;

/// The "درخواست بازی" page: a guest is asked to sign in; a signed-in user
/// requests support for a game and sees the requests sent so far.
public sealed class GameRequestsView : UserControl, IView
{
    /// <summary>
    /// Cleared and refilled on every Render, so it holds only the guest card, or the form card plus
    /// the list.
    /// </summary>
    DashPanel _root = new() { Auto = true };
    TextBox _name = Form.Field();
    TextBlock _supported = new() { Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, FontWeight = System.Windows.FontWeights.SemiBold };
    /// <summary>
    /// Render adds this same instance again each time, and RenderList only swaps its Content.
    /// </summary>
    ContentControl _list = new() { Focusable = false };
    readonly MainWindow _w;
    readonly FormInput _nameInput;
    readonly Button _send;
    readonly StackPanel _form;
    /// <summary>
    /// Null means not loaded yet. RenderList then shows a loading or error hint instead of rows.
    /// </summary>
    List<GameRequest>? _requests;
    /// <summary>
    /// The account identifier that _requests was loaded for. OnShown compares it with the current
    /// account.
    /// </summary>
    string? _listFor;
    /// <summary>
    /// Set while a send is in flight, so pressing Enter and clicking the button cannot both submit
    /// the same name.
    /// </summary>
    bool _busy;

    public GameRequestsView(MainWindow w)
    {
        _w = w;
        _name.MaxLength = 60;
        _nameInput = new("name", L.T("اسم بازی"), _name, hint: L.T("مثلاً Valorant یا Call of Duty"));
        // Enter submits just like the button. Marking the key handled keeps it from going any
        // further.
        _name.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await Send(); } };
        // Any edit resets the field's message, so an old validation or server error disappears as
        // the user types.
        _name.TextChanged += (_, _) => _nameInput.Show(null);

        _send = new Button
        {
            Style = StyleOf("BtnPrimary"),
            Content = IconText("send", L.T("ثبت درخواست")),
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
        };
        _send.Click += async (_, _) => await Send();

        var icon = RowIcon("gamepad", "Accent");
        DockPanel.SetDock(icon, Dock.Left);
        _supported.Margin = new System.Windows.Thickness(0, 0, 0, 14);

        // Built once and re-added by Render through Form.Detach, so text typed into _name survives
        // re-renders.
        _form = new()
        {
            Margin = new System.Windows.Thickness(16),
            Children =
            {
                new DockPanel
                {
                    Margin = new System.Windows.Thickness(0, 0, 0, 6),
                    Children =
                    {
                        icon,
                        new TextBlock { Text = GameRequest.Title, Style = StyleOf("RowTitle"), VerticalAlignment = System.Windows.VerticalAlignment.Center },
                    },
                },
                new TextBlock { Text = GameRequest.Intro, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new System.Windows.Thickness(0, 0, 0, 8) },
                _supported,
                _nameInput.View,
                _send,
            },
        };
        Content = _root;
    }

    public string Title => GameRequest.Title;

    /// <summary>
    /// Refresh reloads only the list. Load returns at once for a guest.
    /// </summary>
    public IReadOnlyList<TopAction> Actions =>
        [new TopAction("refresh", L.T("به‌روزرسانی"), () => Load(), false)];

    public async void OnShown()
    {
        // The request list is per-account: forget it if the account changed.
        if (_listFor != _w.S?.Identifier) { _requests = null; _listFor = _w.S?.Identifier; }
        // Draws straight away, showing the loading hint when _requests was just reset, before the
        // fetch finishes.
        Render();
        await Load();
    }

    void Render()
    {
        _root.Children.Clear();
        _supported.Text = Games.Supported(_w.Svc.Games);
        // With no session, or one that is not signed in, only the sign-in card is shown and the
        // form is skipped.
        if (_w.S is not { SignedIn: true })
        {
            var signIn = new Button
            {
                Style = StyleOf("BtnPrimary"),
                Content = L.T("ورود به حساب"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MinWidth = 160,
            };
            signIn.Click += (_, _) => _w.Go("login", back: true);
            _root.Children.Add(new Border
            {
                Style = StyleOf("Card"),
                Child = new StackPanel
                {
                    Margin = new System.Windows.Thickness(18, 16, 18, 18),
                    Children =
                    {
                        Build.Title(GameRequest.Title),
                        new TextBlock { Text = GameRequest.Intro, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 8) },
                        new TextBlock { Text = L.T("برای ثبت درخواست اول وارد حسابت شو."), Style = StyleOf("RowSub"), Margin = new System.Windows.Thickness(0, 0, 0, 12) },
                        signIn,
                    },
                },
            });
            return;
        }

        _root.Children.Add(new Border { Style = StyleOf("Card"), Child = Form.Detach(_form) });
        _root.Children.Add(Form.Detach(_list));
        RenderList();
    }

    void RenderList(string? error = null)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = L.T("درخواست‌های تو") + (_requests is not { } rs ? "" : " (" + Fmt.PersianDigits(rs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")"),
            Style = StyleOf("Section"),
        });
        // Before the first successful load, error replaces the loading text and turns it red. Once
        // rows exist, an error passed here is ignored.
        if (_requests is null)
        {
            body.Children.Add(new TextBlock
            {
                Style = StyleOf("Hint"), Margin = new System.Windows.Thickness(6, 0, 6, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = error ?? L.T("در حال گرفتن درخواست‌ها…"),
                Foreground = error is null ? Res("Muted") : Res("ErrText"),
            });
        }
        else if (_requests.Count == 0)
        {
            body.Children.Add(Empty("inbox", L.T("هنوز درخواستی ثبت نکرده‌ای.")));
        }
        else
        {
            var rows = new StackPanel();
            bool first = true;
            foreach (var r in _requests)
            {
                var text = new StackPanel();
                text.Children.Add(TitleWithChips(r.Name, Chip(GameRequest.StatusText(r.Status), GameRequest.StatusKind(r.Status), double.PositiveInfinity)));
                if (r.CreatedAt is { } t) text.Children.Add(Sub(Fmt.Ago(t)));
                // Requests with status "added" get a check icon and the "On" tint. Every other
                // status uses the muted gamepad look.
                rows.Children.Add(Row(r.Status == "added" ? "check" : "gamepad", text, null, first, r.Status == "added" ? "On" : "Muted", 64));
                first = false;
            }
            body.Children.Add(new Border { Style = StyleOf("Card"), Child = rows });
        }
        _list.Content = body;
    }

    async Task Load()
    {
        if (_w.S is not { SignedIn: true }) return;
        var (items, err) = await _w.Svc.GameRequests();
        // A 401 refreshes the session with Poll, then re-renders fully, since the user may now be
        // a guest.
        if (err?.Status == 401) { await _w.Poll(); Render(); return; }
        // A failed reload keeps the old list, so stale rows stay on screen rather than being
        // replaced by an error.
        if (items is not null) _requests = items;
        RenderList(items is not null ? null : err is not null ? GameRequest.ErrorText(err) : null);
    }

    async Task Send()
    {
        if (_busy) return;
        var msg = GameRequest.Check(_name.Text);
        // Check returns a message for an invalid name and null when it is fine. On failure, focus
        // goes back to the field.
        if (msg is not null) { _nameInput.Show(msg); FormParts.FocusSoon(_name); return; }
        _busy = true;
        _send.IsEnabled = false;
        try
        {
            // The cleaned name is what gets sent. The raw _name.Text is only checked.
            var (req, err) = await _w.Svc.RequestGame(GameRequest.Clean(_name.Text));
            if (req is null)
            {
                // This return runs inside try, so finally still clears _busy and re-enables the
                // button.
                if (err?.Status == 401) { await _w.Poll(); Render(); return; }
                _nameInput.Show(err is null ? L.T("درخواست ثبت نشد؛ دوباره امتحان کن") : GameRequest.ErrorText(err));
                return;
            }
            _name.Text = "";
            _nameInput.Show(null);
            // The new request goes to the top, and any entry with the same Id is dropped. For
            // example, [A(1), B(2)] plus a returned B(2) gives [B, A]. If the list was never
            // loaded, it becomes just [req].
            _requests = [req, .. (_requests ?? []).Where(x => x.Id != req.Id)];
            RenderList();
            _w.Toast(L.F("درخواست «{0}» ثبت شد؛ ممنون!", req.Name), "ok");
        }
        finally { _busy = false; _send.IsEnabled = true; }
    }
}
