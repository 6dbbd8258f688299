/*
 * Shows service notices on the announcements page. Load paints the service's cached notices at
 * once, or a waiting hint when the cache is empty, then fetches fresh notices and renders again.
 * Every render marks each listed notice as seen and read in the preferences, saves them and
 * refreshes the window's bell before it builds one card per notice. AnnouncementLook turns a
 * notice's kind into an icon, a solid mark brush, a faint badge brush and an optional label. Cards
 * are built by static methods from the notice alone, so the view keeps no per-notice state.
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

/// <summary>The icon style, surface color and label for each kind.</summary>
public static class AnnouncementLook
{
    /// <summary>
    /// A null kind becomes "" and, like any other unknown kind, gets the "info" look. The lookup
    /// uses the dictionary's default comparer, so case must match exactly.
    /// </summary>
    public static (string Icon, SolidColorBrush Mark, SolidColorBrush Badge) Of(string kind) =>
        Looks.TryGetValue(kind ?? "", out var l) ? l : Looks["info"];

    /// <summary>
    /// "info" and any unknown kind return null, and Card then adds no kind chip.
    /// </summary>
    public static string? Label(string kind) => kind switch
    {
        "update" => L.T("نسخه‌ی جدید"),
        "warning" => L.T("هشدار"),
        "outage" => L.T("اختلال"),
        _ => null,
    };

    /// <summary>
    /// Only "update" gets the download icon. Every other kind, "info" included, gets the "external"
    /// icon.
    /// </summary>
    public static string ButtonIcon(string kind) => kind == "update" ? "download" : "external";

    /// <summary>
    /// "info" must stay a key, because Of falls back to it.
    /// </summary>
    private static readonly Dictionary<string, (string, SolidColorBrush, SolidColorBrush)> Looks = new()
    {
        ["info"] = Look("info", 32, 167, 230),
        ["update"] = Look("download", 87, 244, 157),
        ["warning"] = Look("alert-circle", 245, 158, 11),
        ["outage"] = Look("alert", 239, 68, 68),
    };

    private static (string, SolidColorBrush, SolidColorBrush) Look(string icon, byte r, byte g, byte b)
    {
        var mark = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Alpha 38 of 255 is about 15% opacity, so the badge is a faint tint of the mark color.
        // For example, warning's 245,158,11 becomes a pale amber behind the icon.
        var badge = new SolidColorBrush(Color.FromArgb(38, r, g, b));
        // Freezing makes these shared static brushes read-only, so every card can reuse the same
        // instances.
        mark.Freeze(); badge.Freeze();
        return (icon, mark, badge);
    }
}

public sealed class AnnouncementsView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly DashPanel _root = new() { Auto = true };
    /// <summary>
    /// Guards against overlapping loads: a refresh click while a fetch is still awaited returns at
    /// once and starts no second fetch.
    /// </summary>
    private bool _loading;

    public AnnouncementsView(MainWindow w) { _w = w; Content = _root; }

    public string Title => L.T("اطلاعیه‌ها");
    public IReadOnlyList<TopAction> Actions => new TopAction[]
    {
        new("refresh", L.T("به‌روزرسانی"), () => _ = Load(), Danger: false),
    };

    /// <summary>
    /// The page reloads each time it is shown. If the previous load is still running, the _loading
    /// guard drops the call.
    /// </summary>
    public async void OnShown() => await Load();

    private async Task Load()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // The cache paints at once; the fetch that follows replaces it.
            var cached = _w.Svc.Announcements;
            // With an empty cache the waiting hint stands in until the fetched list's Render
            // clears it.
            if (cached.Count > 0) Render(cached);
            else
            {
                _root.Children.Clear();
                _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = L.T("در حال گرفتن اطلاعیه‌ها…"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            }
            // If the fetch throws, the finally block still clears _loading so a later refresh can
            // retry, and the cached cards or the hint stay on screen.
            Render(await _w.Svc.LoadAnnouncements());
        }
        finally { _loading = false; }
    }

    private void Render(IReadOnlyList<AnnouncementInfo> list)
    {
        _root.Children.Clear();
        // Displaying a notice counts as reading it. Every listed id is marked seen and read, and
        // the change is saved, on the cached render and again on the fetched one. The bell is then
        // refreshed with the same list.
        _w.Svc.Prefs.MarkAnnouncementsSeen(list.Select(a => a.Id));
        _w.Svc.Prefs.MarkAnnouncementsRead(list.Select(a => a.Id));
        _w.Svc.Prefs.Save();
        _w.RefreshBell(list);
        if (list.Count == 0)
        {
            _root.Children.Add(Build.Empty("bell", L.T("فعلاً اطلاعیه‌ای نیست")));
            return;
        }
        foreach (var a in list) _root.Children.Add(Card(a));
    }

    /// <summary>One notice: the icon tile and, beside it, the title with chips under it.</summary>
    private static UIElement Card(AnnouncementInfo a)
    {
        // The kind's mark and badge brushes are reused for the icon tile, the kind chip and the
        // accent rail.
        var (icon, mark, badge) = AnnouncementLook.Of(a.Kind);
        var card = new StackPanel { Margin = new Thickness(16, 14, 18, 16) };

        var head = new DockPanel();
        var tile = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = badge, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Icon
            {
                Kind = icon, Width = 21, Height = 21, Foreground = mark,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(tile, Dock.Left);
        head.Children.Add(tile);

        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = a.Title, FlowDirection = L.FlowOf(a.Title),
            FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        });
        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Chips appear in this order: pinned, kind label, then date. The chip row is left out
        // entirely when none of them apply.
        if (a.Pinned) chips.Children.Add(Chip(L.T("سنجاق‌شده"), Res("Muted"), Res("Surface3")));
        var label = AnnouncementLook.Label(a.Kind);
        if (label != null) chips.Children.Add(Chip(label, mark, badge));
        if (a.CreatedAt != null)
            chips.Children.Add(new TextBlock
            {
                Text = Fmt.WhenIso(a.CreatedAt), FontSize = 12.5,
                Foreground = Res("Faint"), VerticalAlignment = VerticalAlignment.Center,
            });
        if (chips.Children.Count > 0) title.Children.Add(chips);
        head.Children.Add(title);
        card.Children.Add(head);

        // TextBox rather than TextBlock so the text can be selected.
        if (a.Body.Length > 0)
            card.Children.Add(new TextBox
            {
                Text = a.Body, FlowDirection = L.FlowOf(a.Body), IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Res("Muted"), FontSize = 14, Padding = new Thickness(0),
                Margin = new Thickness(0, 12, 0, 0),
                SelectionBrush = Res("Accent"),
            });

        // The button's URL is copied into a local, so the click handler holds only that string.
        if (a.Button is { } btn)
        {
            var b = new Button
            {
                Style = StyleOf(a.Kind == "update" ? "BtnPrimary" : "Btn"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 0), MinWidth = 150,
                Content = IconText(AnnouncementLook.ButtonIcon(a.Kind), btn.Label, 18),
            };
            // The button's content is an icon plus text, so the label is also set as the
            // automation name for screen readers.
            AutomationProperties.SetName(b, btn.Label);
            var url = btn.Url;
            b.Click += (_, _) => AppService.OpenUrl(url);
            card.Children.Add(b);
        }

        // The accent rail on the leading edge.
        var rail = new Border
        {
            BorderBrush = mark, BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(13),
            Child = card,
        };
        // The outer Card-styled border adds 12 units of space below each card.
        return new Border { Style = StyleOf("Card"), Margin = new Thickness(0, 0, 0, 12), Child = rail };
    }

    private static Border Chip(string text, System.Windows.Media.Brush fg, System.Windows.Media.Brush bg) =>
        new()
        {
            Background = bg, CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 1, 9, 1), Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = fg },
        };
}
