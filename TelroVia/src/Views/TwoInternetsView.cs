/*
 * Builds a guide screen by filling a DashPanel with cards: a header with an optional status chip,
 * a list of detected adapters with main or second badges, one card per setup way, and a tips card.
 * Render records a signature string made from the current MultiLink status and the last background
 * scan. OnState and ScanAsync compare against that signature and rebuild only when it has changed.
 * While the control is visible, a three-second DispatcherTimer calls ScanAsync, which runs
 * MultiLink.Cards off the UI thread and uses a flag to skip overlapping scans.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.Build;
using F = TelroVia.Ui.Fmt;

namespace TelroVia.Views;

// «دو اینترنت» — راهنمای کاربر: درآمد، وضعیت فعلی، دیده‌شده‌ها، سه راه و نکته‌ها.
public sealed class TwoInternetsView : UserControl, IView
{
    readonly MainWindow _w;
    readonly DashPanel _root = new() { Auto = true };
    readonly DispatcherTimer _scan = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Holds the latest scan result and stays empty until the first scan finishes; Seen uses it
    /// only when the status itself carries no cards.
    /// </summary>
    IReadOnlyList<MultiLink.Card> _cards = Array.Empty<MultiLink.Card>();
    /// <summary>
    /// Signature of the data the current tree was built from, compared against Sig() to skip
    /// needless rebuilds.
    /// </summary>
    string _sig = "";
    /// <summary>
    /// Stays true while a scan is running, so a tick that arrives before the previous Task.Run
    /// completes returns at once instead of starting a second scan.
    /// </summary>
    bool _busy;

    public TwoInternetsView(MainWindow w)
    {
        _w = w;
        Content = _root;
        // DispatcherTimer ticks on the UI thread, so the code after the await in ScanAsync, which
        // assigns _cards and renders, also runs on the dispatcher.
        _scan.Tick += async (_, _) => await ScanAsync();
        IsVisibleChanged += (_, _) =>
        {
            // Scans as soon as the view becomes visible rather than waiting for the first tick;
            // the returned task is discarded, not awaited.
            if (IsVisible) { _ = ScanAsync(); _scan.Start(); }
            else _scan.Stop();
        };
        // The first build uses empty _cards and whatever status exists at construction time.
        Render();
    }

    public string Title => TwoNetGuide.MenuName;

    public void OnState()
    {
        // Repeated calls with unchanged status leave the existing tree untouched.
        if (Sig() != _sig) Render();
    }

    async Task ScanAsync()
    {
        // The check and the set both happen on the UI thread before the first await, so two ticks
        // cannot both pass this guard.
        if (_busy) return;
        _busy = true;
        try
        {
            _cards = await Task.Run(MultiLink.Cards);
            // A rescan returning the same IfIndex, Kind and Name triples produces the same
            // signature and keeps the current tree.
            if (Sig() != _sig) Render();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// With no window state S, the view renders as Status.Nothing, meaning no badges and no state
    /// chip.
    /// </summary>
    MultiLink.Status Multi => _w.S?.Multi ?? MultiLink.Status.Nothing;

    string Sig()
    {
        var m = Multi;
        // Joins every value Render reads, so equal strings mean an identical tree; for example
        // Ready, main 12, second 7 and two cards end in "|12:wifi:A,7:usb:B". A null GuideLine
        // joins as an empty field.
        var cards = m.Cards.Count > 0 ? m.Cards : _cards;
        return string.Join("|", m.State, m.Text, m.MainIfIndex, m.SecondIfIndex, TwoNetCard.GuideLine(m), string.Join(",", cards.Select(c => $"{c.IfIndex}:{c.Kind}:{c.Name}")));
    }

    void Render()
    {
        // Saved before building, so later comparisons refer to exactly what this tree shows.
        _sig = Sig();
        // The whole tree is discarded and rebuilt; there is no incremental update.
        _root.Children.Clear();
        var m = Multi;

        // کارت بالا: عنوان + نشان وضعیت + درآمد + نام حالت
        var head = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        var row = new WrapPanel();
        row.Children.Add(new Icon { Kind = "zap", Foreground = Res("Accent"), Margin = new Thickness(0, 0, 10, 0) });
        row.Children.Add(Build.Title(TwoNetGuide.MenuName));
        var badge = Chip(TwoNetCard.Best, "accent");
        badge.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(badge);
        head.Children.Add(row);
        head.Children.Add(new TextBlock { Text = TwoNetGuide.Intro, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 23, Margin = new Thickness(0, 8, 0, 0) });
        // The state chip appears only when some combined-connection state exists.
        if (m.State != MultiLink.State.Off) head.Children.Add(StateChip(m));
        var mode = TwoNetCard.GuideLine(m);
        // GuideLine can return null, in which case no mode line is added.
        if (mode != null)
            head.Children.Add(new TextBlock { Text = mode, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) });
        _root.Children.Add(new Border { Style = StyleOf("Card"), Child = head });

        _root.Children.Add(Seen(m));

        // سه راه مستقل
        _root.Children.Add(new TextBlock { Text = TwoNetGuide.WaysTitle, Style = StyleOf("Section"), Margin = new Thickness(4, 22, 4, 0) });
        foreach (var w in TwoNetGuide.Ways) _root.Children.Add(WayCard(w));

        // نکته‌ها
        var tipBody = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        var th = new StackPanel { Orientation = Orientation.Horizontal };
        th.Children.Add(new Icon { Kind = "info", Foreground = Res("Accent"), Margin = new Thickness(0, 0, 10, 0) });
        th.Children.Add(Build.Title(TwoNetGuide.TipsTitle));
        tipBody.Children.Add(th);
        foreach (var t in TwoNetGuide.Tips)
            tipBody.Children.Add(new TextBlock { Text = "• " + t, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 6, 0, 0) });
        _root.Children.Add(new Border { Style = StyleOf("Card"), Child = tipBody, Margin = new Thickness(0, 12, 0, 0) });
    }

    static Border StateChip(MultiLink.Status m)
    {
        // Ready and On get their own brush pairs; any other state falls back to the warning pair.
        var (soft, fg) = m.State switch
        {
            MultiLink.State.Ready => ("AccentSoft", "Accent"),
            MultiLink.State.On => ("OnSoft", "On"),
            _ => ("WarnSoft", "Warn"),
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Res(fg), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = m.Text, Foreground = Res(fg), FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        return new Border
        {
            Background = Res(soft),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = sp,
        };
    }

    /// <summary>بخش «چی دیده شده‌اند» + خط تشخیصی پایین همان بخش. توضیحات کاربر
    /// (متن خط تشخیصی) فارسی است؛ متن آزاد ویندوز مثل نام کارت مهار است.</summary>
    Border Seen(MultiLink.Status m)
    {
        // اگر وضعیت کارتی ندارد، کارت‌های اسکن زنده نشان داده می‌شوند.
        var cards = m.Cards.Count > 0 ? m.Cards : _cards;
        var body = new StackPanel();
        var head = new StackPanel { Margin = new Thickness(16, 14, 16, 6) };
        head.Children.Add(Build.Title(TwoNetGuide.SeenTitle));
        body.Children.Add(head);
        var first = true;
        foreach (var c in cards)
        {
            // Badges require a non-Nothing state. A card whose IfIndex equals MainIfIndex gets the
            // accent main badge; one matching SecondIfIndex gets the second badge, shown as live
            // when the state is On and as warn otherwise.
            var isMain = m.State != MultiLink.State.Off && m.MainIfIndex == c.IfIndex;
            var isSecond = m.State != MultiLink.State.Off && m.SecondIfIndex == c.IfIndex;
            var badge = isMain ? TwoNetGuide.Main : isSecond ? TwoNetGuide.Second : null;
            var badgeKind = badge == null ? "" : isMain ? "accent" : m.State == MultiLink.State.On ? "live" : "warn";
            // Any unrecognised kind falls back to the globe icon.
            var icon = c.Kind switch { "usb" => "phone", "wifi" => "wifi", "ethernet" => "cable", _ => "globe" };
            body.Children.Add(Row(icon,
                TextPair(Build.Title(MultiLink.FaName(c.Kind)), F.Iso(c.Name!)),
                badge == null ? null : Chip(badge, badgeKind),
                first, trailingW: 64));
            // After this line, first is false, so only the first Row call receives true.
            first = false;
        }

        // خط تشخیصی پایین همان بخش.
        var line = cards.Count == 0 ? TwoNetGuide.SeenNone
            : cards.Count == 1 ? TwoNetGuide.SeenOne
            : m.State == MultiLink.State.Off ? TwoNetGuide.SeenWhenOff
            : null;
        // Zero cards gives SeenNone and one card gives SeenOne, both in Warn. Two or more cards
        // with no combined state gives SeenWhenOff in Muted. Otherwise there is no line, and a
        // 10-unit spacer keeps the bottom gap.
        if (line != null)
        {
            body.Children.Add(new TextBlock
            {
                Text = line, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap,
                LineHeight = 22, Margin = new Thickness(16, 8, 16, 14),
                Foreground = cards.Count < 2 ? Res("Warn") : Res("Muted"),
            });
        }
        else body.Children.Add(new Border { Height = 10 });
        return new Border { Style = StyleOf("Card"), Child = body, Margin = new Thickness(0, 12, 0, 0) };
    }

    /// <summary>
    /// Delegates to TwoNetCard.Latin and is applied to every step text in WayCard.
    /// </summary>
    static string Latin(string t) => TwoNetCard.Latin(t);

    static Border WayCard(TwoNetWay way)
    {
        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        var head = new DockPanel();
        var icon = new Icon { Kind = way.Icon, Foreground = Res("Accent"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(new TextBlock { Text = way.Title, Style = StyleOf("RowTitle"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(head);
        body.Children.Add(new TextBlock { Text = way.Lead, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 6, 0, 4) });
        // Steps are numbered from 1; only the number prefix goes through F.PersianDigits, while
        // the step text goes through Latin.
        for (int i = 0; i < way.Steps.Length; i++)
            body.Children.Add(new TextBlock { Text = F.PersianDigits($"{i + 1}. ") + Latin(way.Steps[i]), TextWrapping = TextWrapping.Wrap, LineHeight = 23, Margin = new Thickness(0, 5, 0, 0) });
        return new Border { Style = StyleOf("Card"), Child = body, Margin = new Thickness(0, 12, 0, 0) };
    }
}
