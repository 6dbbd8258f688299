/*
 * Builds and fills the page for a single recorded match, with a header, a two-network notice, the
 * graph with its legend, a grid of stat boxes, a ranked list of lag spikes, and the route text.
 * Open stores the match name and clears the graph, then OnShown calls Refresh. Refresh loads the
 * data off the UI thread and rebuilds every dynamic part from it. While the service reports the
 * match as live, Refresh arms a two-second timer whose tick calls Refresh again. Delete asks for
 * confirmation, removes the match and navigates back to the match list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.Build;
namespace TelroVia.Views;

public sealed class MatchView : UserControl, IView
{
    readonly MainWindow _w;
    readonly WrapPanel _head;
    readonly PingGraph _graph;
    readonly TextBlock _basis, _tunLabel;
    readonly Grid _stats;
    readonly StackPanel _spikes;
    readonly Border _twoNet;
    readonly TextBox _route;
    /// <summary>
    /// One-shot poll: the timer is started only at the end of a Refresh for a live match, and its
    /// tick stops it first, so timer-driven refreshes never overlap.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Name of the open match; null means nothing is open, either before Open or after Delete, and
    /// Refresh and Delete then do nothing.
    /// </summary>
    string? _name;

    public MatchView(MainWindow w)
    {
        _w = w;
        _head = new WrapPanel { Margin = new Thickness(4, 2, 4, 12) };
        _graph = new PingGraph { Height = 290 };
        _basis = new TextBlock { Foreground = Res("Faint"), FontSize = 12.5 };
        _tunLabel = new TextBlock { Foreground = Res("Muted"), FontSize = 12.5 };
        // The second legend item passes an empty label because its whole text lives in _tunLabel,
        // which Refresh sets per connection mode.
        var legend = new WrapPanel { Margin = new Thickness(10, 6, 10, 0),
            Children = { LegendItem(new Rectangle { Width = 18, Height = 3, Fill = Res("On") }, L.T("پینگ بازی "), _basis),
                          LegendItem(new Line { X1 = 0, X2 = 18, Y1 = 1, Y2 = 1, Stroke = Res("Accent"), StrokeThickness = 2,
                              StrokeDashArray = { 2.5, 2 }, Width = 18, Height = 3 }, "", _tunLabel),
                          LegendItem(new Rectangle { Width = 3, Height = 11, Fill = Res("Off"), RadiusX = 1, RadiusY = 1 }, L.T("بی‌پاسخ")) } };
        _stats = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        _stats.ColumnDefinitions.Add(new ColumnDefinition());
        _stats.ColumnDefinitions.Add(new ColumnDefinition());
        _spikes = new StackPanel();
        _twoNet = new Border { Visibility = Visibility.Collapsed, Background = Res("OnSoft"),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 12) };
        _route = new TextBox { IsReadOnly = true, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), Foreground = Res("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap, SelectionBrush = Res("Accent") };
        var page = new StackPanel();
        page.Children.Add(_head);
        page.Children.Add(_twoNet);
        page.Children.Add(new Border { Style = StyleOf("Card"), Margin = new Thickness(0), Child = new StackPanel
        {
            Margin = new Thickness(6, 8, 6, 10),
            Children = { _graph, legend }
        } });
        page.Children.Add(_stats);
        page.Children.Add(new TextBlock { Text = L.T("لحظه‌های لگ"), Style = StyleOf("Section") });
        page.Children.Add(new Border { Style = StyleOf("Card"), Child = _spikes });
        page.Children.Add(Card(Row("route", new StackPanel { Children = { Build.Title(L.T("مسیر و سرور")), _route } }, null, true, "Muted", 56)));
        Content = page;
        // The tick refreshes only while this view is the window's current one; otherwise the timer
        // stays stopped until OnShown calls Refresh again.
        _timer.Tick += async (_, _) => { _timer.Stop(); if (_w.CurrentView == this) await Refresh(); };
    }

    static WrapPanel LegendItem(FrameworkElement mark, string text, UIElement? extra = null)
    {
        var item = new WrapPanel { Margin = new Thickness(0, 0, 16, 6), VerticalAlignment = VerticalAlignment.Center };
        mark.Margin = new Thickness(0, 0, 6, 0); mark.VerticalAlignment = VerticalAlignment.Center;
        item.Children.Add(mark);
        item.Children.Add(new TextBlock { Text = text, Foreground = Res("Muted"), FontSize = 12.5 });
        if (extra != null) item.Children.Add(extra);
        return item;
    }

    public string Title => L.T("مسابقه");
    public IReadOnlyList<TopAction> Actions => new[] { new TopAction("trash", L.T("حذف این مسابقه"), Delete, true) };

    /// <summary>
    /// The graph is reset with empty data so the previous match is not drawn while the new one
    /// loads.
    /// </summary>
    public void Open(string name) { _name = name; _graph.Set(new MatchData(), new MatchSummary()); }

    public async void OnShown() => await Refresh();

    async Task Refresh()
    {
        // Stopping the timer here keeps a manual refresh and a pending tick from both running.
        _timer.Stop();
        if (_name == null) return;
        // The name is captured before the await so the result can be dropped if Open or Delete
        // changes _name during the load.
        var name = _name;
        var data = await Task.Run(() => Matches.Load(name));
        // Returning here also skips the timer restart at the end, so live polling stops if a load
        // returns nothing or is stale.
        if (data == null || name != _name) return;
        var (d, s) = data.Value;
        bool live = _w.Svc.IsLive(name);
        _head.Children.Clear();
        if (live)
        {
            var chip = Chip(L.T("در حال ثبت"), "live", double.PositiveInfinity);
            chip.Margin = new Thickness(0, 0, 6, 0);
            _head.Children.Add(chip);
        }
        _head.Children.Add(new TextBlock { Text = L.F("مسابقه‌ی {0} · مدت {1}", Fmt.When(d.Start, true), Fmt.Clock(s.Duration)),
            FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (d.MultiBytes is { } mb)
        {
            var multi = new DockPanel();
            var spark = new Icon { Kind = "zap", Width = 18, Height = 18, Foreground = Res("On"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(spark, Dock.Left);
            multi.Children.Add(spark);
            multi.Children.Add(new TextBlock { Text = TwoNetCard.MatchLine(mb, d.MultiKind), Foreground = Res("On"), FontSize = 13.5,
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            _twoNet.Child = multi;
            _twoNet.Visibility = Visibility.Visible;
        }
        else _twoNet.Visibility = Visibility.Collapsed;
        _basis.Text = s.UseIcmp ? L.T("(پینگ ICMP تا سرور مسابقه، هر ثانیه)") : L.T("(RTT اتصال TCP بازی، چون سرور مسابقه به پینگ جواب نمی‌دهد)");
        // A mode of "dns" also counts as direct, so both the label and the last stat describe the
        // home-router ping for it.
        bool dnsOnly = d.Mode == "dns", direct = d.Mode == "direct" || dnsOnly;
        _tunLabel.Text = (direct ? L.T("پینگ تا مودم/روتر خانه") : L.T("پینگ تا سرور mibeNo"));
        _graph.Set(d, s);
        _stats.Children.Clear(); _stats.RowDefinitions.Clear();
        (string h, string v, bool span)[] stats =
        {
            (L.T("پینگ بازی (میانگین / کمینه / بیشینه)"), s.Avg is { } a ? $"{Fmt.R(a)} / {Fmt.R(s.Min.GetValueOrDefault())} / {Fmt.R(s.Max.GetValueOrDefault())} ms" : "—", true),
            (L.T("۹۵٪ زمان پینگ کمتر از"), Ms(s.P95), false),
            (L.T("نوسان (jitter)"), s.Jitter is { } jt ? Fmt.D1(jt) + " ms" : "—", false),
            (L.T("بسته‌ی بی‌پاسخ"), Fmt.D1(s.Loss) + "%", false),
            ((direct ? L.T("پینگ تا مودم/روتر") : L.T("پینگ تا سرور mibeNo")), Ms(s.TunAvg), false)
        };
        // Layout trace for the five entries: the spanning first takes row 0 alone, entries two and
        // three fill row 1, and four and five fill row 2.
        int row = 0, col = 0;
        foreach (var (h, v, span) in stats)
        {
            // A spanning entry that arrives while the right cell is free moves down a row, leaving
            // that cell empty.
            if (span && col == 1) { row++; col = 0; }
            if (_stats.RowDefinitions.Count <= row) _stats.RowDefinitions.Add(new RowDefinition());
            var box = Stat(h, v);
            Grid.SetRow(box, row); Grid.SetColumn(box, col);
            if (span) Grid.SetColumnSpan(box, 2);
            // Only a left, non-spanning box gets an 8-unit right margin, giving the gap between
            // the two columns.
            box.Margin = new Thickness(0, 0, col == 0 && !span ? 8 : 0, 8);
            _stats.Children.Add(box);
            if (span || col == 1) { row++; col = 0; } else col = 1;
        }
        _spikes.Children.Clear();
        if (s.Spikes.Count == 0) _spikes.Children.Add(Row("check", TextPair(Build.Title(L.T("لگی ثبت نشد")), L.T("پینگ در تمام مسابقه نزدیک حالت عادی بود")),
            null, true, "Muted", 64));
        else
        {
            bool first = true;
            // Spikes rank by peak plus 1000 per unanswered second, so one lost second (score 1000)
            // outranks a 300 ms peak with no loss (score 300); only the top 15 are listed.
            foreach (var x in s.Spikes.OrderByDescending(x => x.Peak + 1000.0 * x.Lost).Take(15))
            {
                // A spike whose end equals its start shows a single time rather than a range.
                string when = Fmt.Iso(Fmt.Clock(x.Start)) + (x.End == x.Start ? "" : L.F(" تا {0}", Fmt.Iso(Fmt.Clock(x.End))));
                var bits = new List<string>();
                if (x.Peak > 0) bits.Add(L.F("پینگ تا {0}", Fmt.Ms(x.Peak)));
                if (x.Lost > 0) bits.Add(L.F("{0} ثانیه بی‌پاسخ", x.Lost));
                // The start time is copied to a local for the click handler, which focuses the
                // graph there and scrolls the window to the top.
                double st = x.Start;
                _spikes.Children.Add(RowButton(Row("alert", TextPair(Build.Title(L.F("دقیقه {0}", when)), string.Join(" · ", bits)), null, first, "Muted", 64),
                    () => { _graph.FocusTime(st); _w.ScrollToTop(); }));
                first = false;
            }
        }
        // Only the "reality" and "awg" modes have route names; AmneziaWG also notes FEC when it is
        // enabled, and any other mode gives a dash.
        string route = d.Mode switch { "reality" => "Reality", "awg" => "AmneziaWG" + (d.Fec ? " + FEC" : ""), _ => "—" };
        // dnsOnly is tested before direct because direct is also true in DNS mode.
        _route.Text = dnsOnly ? L.T("فقط DNS (بازی با اینترنت خودت، بدون سرور)")
                     : direct ? L.T("اینترنت مستقیم (بدون سرور)")
                     : $"{Fmt.Iso(route)} · {d.Location ?? ""} ({Fmt.Iso(d.Server ?? "")})";
        // The match server list is appended in every mode, including the direct ones.
        _route.Text += L.T(" · سرور مسابقه: ") + string.Join(L.T("، "), d.Peers.Select(Fmt.Iso));
        if (live) _timer.Start();
    }

    static Border Stat(string label, string val)
    {
        var stack = new StackPanel();
        // The value is laid out left to right so numbers, slashes and units keep their order, and
        // it is right-aligned in its box.
        stack.Children.Add(new TextBlock { Text = val, FontSize = 20, FontWeight = FontWeights.ExtraBold, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
        stack.Children.Add(new TextBlock { Text = label, Foreground = Res("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
        return new Border { Background = Res("Surface"), BorderBrush = Res("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 12, 14, 12), Child = stack };
    }

    async void Delete()
    {
        if (_name == null) return;
        var name = _name;
        // The confirmation text reads a time from the first ten characters of the name, so names
        // must start with ten digits or long.Parse throws.
        if (!await _w.Confirm(L.T("این مسابقه حذف شود؟"), Fmt.When(long.Parse(name[..10]), true), null)) return;
        try { await Task.Run(() => Matches.Delete(name)); }
        catch (Exception e) { _w.Toast(L.T("حذف نشد: ") + e.Message, "error"); }
        _name = null;
        _w.PopHistory();
        _w.Go("matches", false, false);
    }

    /// <summary>
    /// A null value gives a dash; otherwise the value is rounded by Fmt.R and followed by "ms".
    /// </summary>
    internal static string Ms(double? v) => v is { } x ? Fmt.R(x) + " ms" : "—";
}
