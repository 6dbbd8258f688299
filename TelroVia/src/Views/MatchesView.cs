/*
 * Lists recorded matches with their ping summary and keeps the list current while the view is on
 * screen. OnShown loads once and starts a three-second timer. Each tick reloads while this view is
 * the window's current view, and otherwise stops the timer until the next OnShown starts it again.
 * Load builds a signature from the list and the live recording file, and rebuilds the rows only
 * when it differs from the last one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using TelroVia.Core;
using TelroVia.Ui;
using WPF = System.Windows.Controls;
namespace TelroVia.Views;
 
public sealed class MatchesView : WPF.UserControl, IView
{
    private readonly MainWindow _w;
    private readonly WPF.Border _card;
    private readonly WPF.StackPanel _list = new();
    private readonly WPF.StackPanel _empty = Build.Empty("activity", L.T("هنوز مسابقه‌ای ثبت نشده."));
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The first Load always renders, because every built signature contains "|" and so never
    /// equals this empty start value.
    /// </summary>
    private string _sig = "";
 
    public MatchesView(MainWindow w)
    {
        _w = w;
        _card = new WPF.Border { Style = Build.StyleOf("Card"), Child = _list };
        var stack = new WPF.StackPanel();
        stack.Children.Add(new WPF.TextBlock
        {
            Style = Build.StyleOf("Lead"),
            Text = L.T("هر بار که بازی به سرور مسابقه‌ی Konami وصل می‌شود، برنامه هر ثانیه پینگ را ثبت می‌کند (تا وقتی برنامه روشن و برنامه باز است). روی هر مسابقه بزن تا گراف لحظه‌به‌لحظه‌اش را ببینی."),
        });
        stack.Children.Add(_empty);
        stack.Children.Add(_card);
        Content = stack;
        _timer.Tick += async (_, _) => { if (_w.CurrentView == this) await Load(); else _timer.Stop(); };
    }
 
    public string Title => L.T("گراف مسابقه‌ها (مخصوص ای‌فوتبال)");
 
    public async void OnShown()
    {
        await Load();
        _timer.Start();
    }
 
    private async Task Load()
    {
        // The match list is read on a worker thread. The live file name is used only while the
        // live session is active.
        var items = await Task.Run(Matches.List);
        var file = _w.S?.Live is { Active: true } lv ? lv.File : null;
        // مدت و میانگین هم در امضا می‌آیند تا اعداد به‌روز شوند.
        var sig = $"{file}|" + string.Join(",", items.Select(m => $"{m.Name}:{m.Duration}:{m.Avg}"));
        // Max, Loss and Spikes are not in the signature, so a change in only those leaves the rows
        // as they are.
        if (sig == _sig) return;
        _sig = sig;
 
        // Exactly one of the empty message and the card is visible.
        _empty.Visibility = items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        _card.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _list.Children.Clear();
 
        var first = true;
        foreach (var m in items)
        {
            // A match with no Avg shows only its duration. Otherwise a missing Max is shown as 0.
            var sub = m.Avg is null
                ? L.F("مدت {0} · بدون پاسخ", [Fmt.Clock(m.Duration)])
                : L.F("مدت {0} · میانگین {1} · بیشینه {2} · بی‌پاسخ {3}٪ · {4} لحظه‌ی لگ",
                    Fmt.Clock(m.Duration),
                    Fmt.Ms(m.Avg.Value),
                    Fmt.Ms(m.Max ?? 0),
                    Fmt.D1(m.Loss),
                    m.Spikes);
            // مسابقه‌ای که هنوز در جریان است با تراشه‌ی «در حال ثبت» نشان داده می‌شود.
            var title = m.Name == file
                ? Build.TitleWithChips(Fmt.When(m.Start), Build.Chip(L.T("در حال ثبت"), "live"!))
                : Build.Title(Fmt.When(m.Start));
            // Only the first row gets true for Build.Row's fourth argument.
            var row = Build.Row("activity", Build.TextPair(title, sub), Build.Chevron(), first, minHeight: 64);
            // The name is copied so each row opens its own match.
            var name = m.Name;
            _list.Children.Add(Build.RowButton(row, () => _w.OpenMatch(name)));
            first = false;
        }
    }
}
