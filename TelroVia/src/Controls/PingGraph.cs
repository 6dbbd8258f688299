/*
 * Renders one match's samples as a chart of milliseconds over time, entirely in OnRender. It draws
 * gridlines with labels, red ticks for lost samples, a filled game-ping area and line, a dashed
 * tunnel-ping line, and a cursor with a readout box. Set supplies the samples and a summary whose
 * Game values and Lost indexes line up with the sample list by index. The cursor's time comes from
 * the mouse when it is inside the plot, else from a time pinned by FocusTime. Each render records
 * the sample the cursor snapped to, and the arrow keys step from that sample and pin its time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelroVia.Ui;
using static TelroVia.Ui.Build;

namespace TelroVia.Controls;

/// <summary>A Windows-style ping graph: drawn, not plotted, so it is crisp at any scale.
/// Green is the in-game ping, cyan the tunnel ping, and a hover marker snaps to the nearest
/// sample and reports every series so two lines can be read against each other.</summary>
public sealed class PingGraph : FrameworkElement
{
    private static readonly Brush GameBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)));
    private static readonly Brush TunBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE)));
    private static readonly Brush LossBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)));
    private static readonly Brush GridBrush = Res("Line");
    private static readonly Brush TextBrush = Res("Muted");
    private static readonly Brush HoverBrush = Res("Text");
    private static readonly Brush BoxBrush = Res("DialogBg");
    private static readonly Pen BoxPen = Frozen(new Pen(Res("LineStrong").CloneCurrentValue(), 1));
    private static readonly Brush CursorBrush = Res("Muted");
    private static readonly Brush AreaBrush = Frozen(new LinearGradientBrush(
        Color.FromArgb(51, 0x22, 0xC5, 0x5E), Color.FromArgb(0, 0x22, 0xC5, 0x5E), 90));
    private static readonly Typeface Face = new(new FontFamily(new Uri("pack://application:,,,/"),
        "./Assets/Fonts/#Vazirmatn"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(Face.FontFamily, FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);

    private TelroVia.Core.MatchData? _d;
    private TelroVia.Core.MatchSummary? _s;
    /// <summary>
    /// Mouse X in pixels, set on move and cleared on leave. While it lies inside the plot it takes
    /// precedence over _pinned.
    /// </summary>
    private double? _hover;
    private double? _pinned;
    /// <summary>
    /// Index of the sample under the cursor at the last render, or null when no cursor was drawn.
    /// </summary>
    private int? _cursorIndex;

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    public PingGraph()
    {
        // A ping chart needs its axis running left to right whatever the surrounding language — an
        // Arabic or Urdu UI must not flip it the way RTL layout flips an ordinary control.
        FlowDirection = FlowDirection.LeftToRight;
        Focusable = true;
        Cursor = Cursors.Cross;
        ClipToBounds = true;
    }

    public void Set(TelroVia.Core.MatchData d, TelroVia.Core.MatchSummary s)
    {
        _d = d; _s = s; InvalidateVisual();
    }

    /// <summary>Pins the marker to a specific moment, so the destination graph can begin
    /// exactly where the calculation page asked instead of at an arbitrary first point.</summary>
    public void FocusTime(double t)
    {
        _pinned = t;
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _hover = e.GetPosition(this).X; _pinned = null; InvalidateVisual();
    }
    protected override void OnMouseLeave(MouseEventArgs e) { _hover = null; InvalidateVisual(); }

    /// <summary>
    /// Taking focus on click is what lets the arrow keys reach OnKeyDown.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e) => Focus();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_d is null || _d.Samples.Count == 0) return;
        var n = _d.Samples.Count;
        // With no cursor yet, stepping starts from the last sample. Shift moves 30 samples at a
        // time, and both ends are clamped to the sample range.
        var i = _cursorIndex ?? n - 1;
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 30 : 1;
        if (e.Key == Key.Left) i = Math.Max(0, i - step);
        else if (e.Key == Key.Right) i = Math.Min(n - 1, i + step);
        else return;
        e.Handled = true;
        FocusTime(_d.Samples[i].T);
    }

    private FormattedText Text(string t, double size, Brush brush, bool bold = false,
        FlowDirection dir = FlowDirection.LeftToRight) =>
        new(t, System.Globalization.CultureInfo.InvariantCulture, dir,
            bold ? FaceBold : Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Places a caption by its visual edge, so Persian/Arabic labels can be centered or
    /// right-aligned as well as left-aligned.</summary>
    private void DrawText(DrawingContext dc, string t, double x, double y, Brush brush,
        TextAlignment align = TextAlignment.Left, double size = 11, bool bold = false,
        FlowDirection dir = FlowDirection.LeftToRight)
    {
        var ft = Text(t, size, brush, bold, dir);
        var width = ft.WidthIncludingTrailingWhitespace;
        var left = align switch
        {
            TextAlignment.Right => x - width,
            TextAlignment.Center => x - width / 2,
            _ => x
        };
        // Right-to-left text is drawn from its right edge, so the origin moves over by its width.
        if (dir == FlowDirection.RightToLeft) left += width;
        // The y argument is the label's vertical center, so the text moves up by half its height.
        dc.DrawText(ft, new Point(left, y - ft.Height / 2));
    }

    /// <summary>One series as a polyline, breaking at null so a dropped sample leaves a
    /// genuine gap rather than an interpolated lie.</summary>
    private static void Polyline(DrawingContext dc, IEnumerable<Point?> pts, Pen pen)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // A null point ends the current figure and the next point begins a new one, so a lone
            // point between two gaps strokes nothing.
            var open = false;
            foreach (var p in pts)
            {
                if (p is null) { open = false; continue; }
                if (open) c.LineTo(p.Value, isStroked: true, isSmoothJoin: true);
                else { c.BeginFigure(p.Value, isFilled: false, isClosed: false); open = true; }
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        // Painting the full area transparent makes it hit-testable, so mouse moves register over
        // empty parts of the chart.
        dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, w, h));
        if (w <= 0 || h <= 0) return;
        if (_d is null || _s is null || _d.Samples.Count == 0)
        {
            DrawText(dc, L.T("هنوز داده\u200Cای ثبت نشده"), w / 2, h / 2, TextBrush,
                TextAlignment.Center, 13, false, L.Flow);
            return;
        }
        var d = _d; var s = _s;

        const int padL = 46, padR = 14, padT = 14, padB = 28;
        var pw = w - padL - padR; var ph = h - padT - padB;
        // The time axis spans at least 60 seconds and otherwise ends at the last sample's time; X
        // maps 0 to padL and tmax to the plot's right edge.
        var tmax = Math.Max(60d, d.Samples[^1].T);
        var vals = s.Game.Concat(s.Tun).OfType<double>().ToList();
        var hi = vals.Count > 0 ? vals.Max() : 100;
        var step = hi <= 120 ? 25 : hi <= 300 ? 50 : hi <= 700 ? 100 : 250;
        // Example: a 130 ms peak picks a 50 ms step, and floor(143 / 50) + 1 = 3 steps give ymax
        // 150. An 80 ms peak gives a step of 25 and a ymax of 100, which is also the minimum.
        var ymax = Math.Max(100, step * (Math.Floor(hi * 1.1 / step) + 1));

        double X(double t) => padL + t / tmax * pw;
        // Values above ymax are clamped to the top edge rather than drawn outside the plot.
        double Y(double v) => padT + ph - Math.Min(v, ymax) / ymax * ph;

        for (var v = 0.0; v <= ymax; v += step)
        {
            dc.DrawRectangle(GridBrush, null, new Rect(padL, Math.Round(Y(v)), pw, 1));
            DrawText(dc, v.ToString(System.Globalization.CultureInfo.InvariantCulture),
                padL - 8, Y(v), TextBrush, TextAlignment.Right);
        }
        DrawText(dc, "ms", 6, padT - 4, TextBrush, size: 10);

        // Time gridlines step at the smallest whole-minute interval that keeps ten or fewer lines.
        var minor = new[] { 1, 2, 5, 10, 15, 30, 60 }.FirstOrDefault(m => tmax / 60.0 / m <= 10, 60) * 60;
        // For a 25-minute match, 1 and 2 minutes would give 25 and 12.5 lines, so 5 minutes is
        // chosen and t advances by 300 seconds. If even 60 minutes gives more than ten lines, 60
        // is used anyway.
        for (var t = 0.0; t <= tmax; t += minor)
        {
            dc.DrawRectangle(GridBrush, null, new Rect(Math.Round(X(t)), padT, 1, ph));
            DrawText(dc, Fmt.Clock(t), X(t), h - padT, TextBrush, TextAlignment.Center);
        }

        // Marks where a sample was lost, so a dropped packet is never drawn as if it had been carried.
        foreach (var i in s.Lost)
            dc.DrawRectangle(LossBrush, null,
                new Rect(X(d.Samples[i].T) - 1, h - padB - 8, 2.5, 8));

        // The game line sits under a translucent fill so the eye reads it as the headline.
        if (s.HasGame)
        {
            var area = new StreamGeometry();
            using (var c = area.Open())
            {
                var open = false; double lastX = 0;
                for (var i = 0; i < d.Samples.Count; i++)
                {
                    // A missing game value drops the area to the baseline at the last drawn X and
                    // closes it, so each unbroken run of values becomes its own shape standing on
                    // the plot's bottom edge.
                    if (s.Game[i] is not { } g) { if (open) { c.LineTo(new Point(lastX, h - padB), false, false); open = false; } continue; }
                    var px = X(d.Samples[i].T);
                    if (!open) { c.BeginFigure(new Point(px, h - padB), isFilled: true, isClosed: true); open = true; }
                    c.LineTo(new Point(px, Y(g)), false, false);
                    lastX = px;
                }
                if (open) c.LineTo(new Point(lastX, h - padB), false, false);
            }
            area.Freeze();
            dc.DrawGeometry(AreaBrush, null, area);
        }

        // Dash lengths are multiples of the pen width, so at 1.5 this gives dashes 5 units long
        // with 4-unit gaps.
        var tunPen = new Pen(TunBrush, 1.5) { DashStyle = new DashStyle(new[] { 3.3333333333333335, 2.6666666666666665 }, 0), LineJoin = PenLineJoin.Round };
        Polyline(dc, d.Samples.Select(x => x.Tunnel is { } v ? new Point(X(x.T), Y(v)) : (Point?)null), tunPen);

        if (s.HasGame)
        {
            // Round joins and caps keep a zigzag line smooth at its corners.
            var gamePen = new Pen(GameBrush, 2.2)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            Polyline(dc, d.Samples.Select((x, i) => s.Game[i] is { } g ? new Point(X(x.T), Y(g)) : (Point?)null), gamePen);
        }

        // Hover marker snapping to the nearest sample, with a value readout.
        double? pinned = null;
        // Inverts X to turn a mouse position inside the plot into a time. Outside the plot, or
        // with no mouse, the pinned time is used instead.
        if (_hover is { } mx && mx >= padL && mx <= w - padR)
            pinned = (mx - padL) / (w - padL - padR) * tmax;
        else if (_pinned is { } p) pinned = _pinned;
        // With neither, no cursor is drawn and the stored index is cleared, so the keys restart
        // from the last sample.
        if (pinned is not { } ht) { _cursorIndex = null; return; }

        // A linear scan for the smallest time distance. On a tie the earlier sample wins because
        // the comparison is strict.
        var idx = 0; var best = double.MaxValue;
        for (var i = 0; i < d.Samples.Count; i++)
        {
            var dist = Math.Abs(d.Samples[i].T - ht);
            if (dist < best) { best = dist; idx = i; }
        }
        _cursorIndex = idx;
        var sx = d.Samples[idx];
        var ex = X(sx.T);
        dc.DrawRectangle(CursorBrush, null, new Rect(Math.Round(ex), padT, 1, ph));
        var hg = s.Game[idx];
        if (hg is { } hv) dc.DrawEllipse(GameBrush, null, new Point(ex, Y(hv)), 4, 4);
        if (sx.Tunnel is { } ht2) dc.DrawEllipse(TunBrush, null, new Point(ex, Y(ht2)), 3, 3);

        var lines = new List<string> { L.F("دقیقه {0}", Fmt.Iso(Fmt.Clock(sx.T))) };
        if (s.HasGame) lines.Add(L.T("پینگ بازی: ") + (hg is { } gv ? Fmt.Ms(gv) : L.T("بدون پاسخ")));
        var mode = d.Mode;
        // Modes "direct" and "dns" pick the first label for the tunnel value; any other mode picks
        // the second.
        bool direct = mode is "direct" or "dns";
        lines.Add((direct ? L.T("روتر: ") : L.T("سرور mibeNo: ")) + (sx.Tunnel is { } tv ? Fmt.Ms(tv) : L.T("بدون پاسخ")));

        // The readout box is a little wider in English than in Persian.
        var boxW = L.English ? 165 : 150;
        // Each line takes 20 units plus 12 of padding, so three lines make a box 72 high.
        var boxH = 12 + 20 * lines.Count;
        // The box sits 12 units right of the cursor when it fits within the width, and 12 units to
        // its left otherwise.
        var gx = ex + 12 + boxW < w ? ex + 12 : ex - 12 - boxW;
        dc.DrawRoundedRectangle(BoxBrush, BoxPen, new Rect(gx, padT + 4, boxW, boxH), 8, 8);
        // The first line, the time, uses the muted brush at normal weight while the value lines
        // are bold. Text is anchored at the box's left inner edge when L.English is set and at its
        // right inner edge otherwise.
        for (var i = 0; i < lines.Count; i++)
            DrawText(dc, lines[i], L.English ? gx + 10 : gx + boxW - 10, padT + 24 + 20 * i,
                i == 0 ? TextBrush : HoverBrush,
                L.English ? TextAlignment.Left : TextAlignment.Right, 12, i > 0, L.Flow);
    }
}
