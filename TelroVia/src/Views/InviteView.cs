/*
 * Builds the referral page from the host window's current state and rebuilds it wholesale when
 * shown or when the referral object changes. OnShown draws at once from cached state and then
 * starts a refresh, which runs the account reload on a worker thread and then awaits the window's
 * poll. Render picks one of three layouts: a sign-in card when signed out, a waiting hint when
 * signed in without referral data, or two stat tiles, a summary and a card holding the code and
 * link with copy buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed class InviteView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly DashPanel _root = new() { Auto = true };
    /// <summary>
    /// Referral object drawn by the last Render, kept so OnState can skip rebuilding while the
    /// state still holds the same one.
    /// </summary>
    private ReferralInfo? _shown;

    public InviteView(MainWindow w) { _w = w; Content = _root; }

    public string Title => Invite.Title;

    /// <summary>
    /// The lambda discards the returned task, so the refresh runs without being awaited.
    /// </summary>
    public IReadOnlyList<TopAction> Actions => [new("refresh", L.T("به‌روزرسانی"), () => RefreshNow())];

    /// <summary>
    /// Render comes first so the page shows cached data immediately; RefreshNow is started but not
    /// awaited.
    /// </summary>
    public void OnShown() { Render(); RefreshNow(); }

    public void OnState()
    {
        // A signed-out state or missing account yields null here, which matches a null _shown and
        // causes no rebuild.
        if (_w.S?.Account?.Referral != _shown) Render();
    }

    private async Task RefreshNow()
    {
        var s = _w.S;
        if (s is null || !s.SignedIn) return;
        // The blocking account reload runs off the UI thread; the poll that follows resumes on the
        // caller's context.
        await Task.Run(_w.Svc.RefreshAccount);
        await _w.Poll();
    }

    private void Render()
    {
        _root.Children.Clear();
        var s = _w.S;
        // Recorded before branching so _shown matches what this pass drew, signed in or not.
        _shown = s?.Account?.Referral;
        if (s is null || !s.SignedIn)
        {
            var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
            panel.Children.Add(Build.Title(Invite.Title));
            panel.Children.Add(new TextBlock
            {
                Text = L.T("دوستانت را به ای بوستر دعوت کن و برای خرید بعدی‌ات تخفیف بگیر. برای دیدن کد دعوتت اول وارد حسابت شو."),
                Style = Build.StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12)
            });
            var join = new Button
            {
                Style = Build.StyleOf("BtnPrimary"), Content = L.T("ورود به حساب"),
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160
            };
            join.Click += (_, _) => _w.SignInThenReturn("invite");
            panel.Children.Add(join);
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = panel });
            return;
        }

        var r = _shown;
        // Signed in but referral data not loaded yet, so a waiting hint replaces the tiles.
        if (r is null)
        {
            _root.Children.Add(new TextBlock
            {
                Text = L.T("در حال گرفتن کد دعوت…"), Style = Build.StyleOf("Hint"),
                Margin = new Thickness(6, 4, 6, 0), TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // دو آمار: چند دعوت ثبت‌شده، چند تخفیف گرفته شده.
        var stats = new UniformGrid { Columns = 2 };
        // The 5-unit inner margins of the two tiles add up to a 10-unit gap between them.
        stats.Children.Add(Tile("users", r.Invited, Invite.SignedUpUnit, Invite.SignedUpLabel, "Accent", new Thickness(0, 0, 5, 0)));
        // The discount tile is colored only when at least one discount exists; zero uses the muted
        // brush.
        stats.Children.Add(Tile("gift", r.Discounts, Invite.DiscountsUnit, Invite.DiscountsLabel,
            r.Discounts > 0 ? "On" : "Muted", new Thickness(5, 0, 0, 0)));
        _root.Children.Add(stats);
        _root.Children.Add(new TextBlock
        {
            Text = Invite.Summary(r.Invited, r.Discounts), Style = Build.StyleOf("RowSub"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 10, 6, 0), LineHeight = 22
        });

        // کارت «این یعنی چی و چطور کار می\u200Cکنه» + خودِ کد و لینک با دکمه کپی.
        var card = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
        var hint = new DockPanel();
        var gift = new Icon { Kind = "gift", Foreground = Build.Res("Accent"), Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(gift, Dock.Left);
        hint.Children.Add(gift);
        // The offer text is appended after a space only when it is non-empty.
        hint.Children.Add(new TextBlock
        {
            Text = Invite.HowTo + (r.Offer.Length > 0 ? " " + r.Offer : ""),
            Style = Build.StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 22
        });
        card.Children.Add(hint);
        // The code row passes big as true, so it is drawn large and bold; the link row below uses
        // the small normal weight.
        card.Children.Add(CopyRow(L.T("کد دعوت"), r.Code, true, L.T("کپی کد"), L.T("کد دعوت کپی شد"), new Thickness(0, 14, 0, 0)));
        card.Children.Add(CopyRow(L.T("لینک دعوت"), r.Url, false, L.T("کپی لینک"), L.T("لینک دعوت کپی شد"), new Thickness(0, 10, 0, 0)));
        _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Margin = new Thickness(0, 14, 0, 10), Child = card });
    }

    /// <summary>
    /// Builds one stat card with the icon on the right, a large number plus unit beside it and the
    /// label underneath, all tinted by the given resource key.
    /// </summary>
    private static Border Tile(string icon, int n, string unit, string label, string brush, Thickness margin)
    {
        // یک نشان در گوشه: معنی کارت حتی قبل از خواندن متن روشن می‌شود.
        var panel = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        var head = new DockPanel();
        var badge = new Icon { Kind = icon, Foreground = Build.Res(brush), Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        // A muted tile keeps its grey badge but draws the number in the normal text brush, so a
        // zero count stays readable.
        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Build.Res(brush == "Muted" ? "Text" : brush)
        };
        // The count is formatted with invariant digits first and then passed through
        // Fmt.PersianDigits, so the output does not depend on the current culture.
        value.Inlines.Add(new Run(Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture))) { FontSize = 32, FontWeight = FontWeights.ExtraBold });
        value.Inlines.Add(new Run(" " + unit) { FontSize = 17, FontWeight = FontWeights.Bold });
        head.Children.Add(value);
        panel.Children.Add(head);
        panel.Children.Add(new TextBlock
        {
            Text = label, Style = Build.StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
        });
        var tile = new Border { Style = Build.StyleOf("Card"), Margin = margin, Child = panel };
        // Screen readers get the number, unit and label as one phrase, matching what the tile
        // shows.
        AutomationProperties.SetName(tile, Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture)) + " " + unit + " " + label);
        return tile;
    }

    /// <summary>ردیف «کد/لینک + دکمه کپی».</summary>
    private StackPanel CopyRow(string label, string value, bool big, string button, string done, Thickness margin)
    {
        var row = new StackPanel { Margin = margin };
        row.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Build.Res("Muted"), Margin = new Thickness(0, 0, 0, 6) });
        var line = new DockPanel();
        var copy = new Button
        {
            Style = Build.StyleOf("BtnSm"), Content = Build.IconText("copy", button, 16), MinWidth = 112,
            Margin = new Thickness(8, 0, 0, 0)
        };
        AutomationProperties.SetName(copy, button);
        // Each button captures its own value and confirmation message.
        copy.Click += (_, _) => FormParts.Copy(_w, value, done);
        DockPanel.SetDock(copy, Dock.Right);
        line.Children.Add(copy);
        // Left-to-right flow keeps codes and URLs in reading order whatever the surrounding
        // direction; long values are cut with an ellipsis while the tooltip carries the full text.
        var text = new TextBlock
        {
            Text = value, ToolTip = value, FlowDirection = FlowDirection.LeftToRight, FontSize = big ? 19 : 13.5,
            FontWeight = big ? FontWeights.ExtraBold : FontWeights.Normal,
            Foreground = Build.Res("Accent"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The accessible name is the label, not the value.
        AutomationProperties.SetName(text, label);
        line.Children.Add(new Border
        {
            Background = Build.Res("Surface2"), BorderBrush = Build.Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 0, 12, 0), MinHeight = 40, Child = text
        });
        row.Children.Add(line);
        return row;
    }
}
