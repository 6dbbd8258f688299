/*
 * Arranges the visible child cards into rows of up to three equal columns. The column count comes
 * from the available width and is capped by MaxColumns. SpanOf gives each card's span, and the
 * measurement-free Rows method groups those spans into rows, widening each row's last card into
 * any leftover columns. Measure and arrange rebuild the same rows from the same children, so
 * arrange reuses the heights measured just before. Each row is as tall as its tallest card, with a
 * fixed gap between cards and between rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TelroVia.Controls;

/// <summary>The first page's dashboard: cards keep their shape and share a row, instead of
/// stacking into one endlessly tall column. A card carrying <see cref="SpanProperty"/> of 3 takes
/// the whole row. Rows are built left to right and start at x = 0.</summary>
public sealed class DashPanel : Panel
{
    public const double Gap = 12;
    public const double ThreeFrom = 860, TwoFrom = 580;

    /// <summary>How many columns a window of this width can hold.</summary>
    public static int ColumnsFor(double width) =>
        width >= ThreeFrom ? 3 : width >= TwoFrom ? 2 : 1;

    public static readonly DependencyProperty SpanProperty = DependencyProperty.RegisterAttached(
        "Span", typeof(int), typeof(DashPanel),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static void SetSpan(UIElement e, int v) => e.SetValue(SpanProperty, v);
    public static int GetSpan(UIElement e) => (int)e.GetValue(SpanProperty);

    /// <summary>Highest number of columns any card may take.</summary>
    public int MaxColumns { get; set; } = 3;

    /// <summary>When set, a control without its own Span takes a full row. A Border may still
    /// pair up, because Border is the card shell itself, used for narrow status cells.</summary>
    public bool Auto { get; set; }

    /// <summary>
    /// A locally set Span always wins. Otherwise Auto chooses between a full row, later clamped to
    /// the column count, and a single column.
    /// </summary>
    private int SpanOf(UIElement e) =>
        e.ReadLocalValue(SpanProperty) == DependencyProperty.UnsetValue
            ? Auto && e is not System.Windows.Controls.Border ? 3 : 1
            : GetSpan(e);

    private int Columns(double width) => Math.Min(MaxColumns, ColumnsFor(width));

    /// <summary>Cards with their span clamped and their row, independent of any measurement so
    /// the wrapping rule can be exercised without a live visual tree. <paramref name="spans"/>
    /// are the raw Span values, in order; each inner list is (index, width in columns).</summary>
    public static List<List<(int Index, int Span)>> Rows(IReadOnlyList<int> spans, int columns)
    {
        var rows = new List<List<(int, int)>>();
        var row = new List<(int, int)>();
        var cols = 0;
        for (var i = 0; i < spans.Count; i++)
        {
            // Clamping lets a 3-span card fit a 1- or 2-column layout, and gives a zero or
            // negative span one column.
            var span = Math.Clamp(spans[i], 1, columns);
            // Example with 3 columns and spans 1, 2, 1, 3: the first two cards fill row one
            // exactly and the third starts row two. The 3-span card then closes row two with 2
            // columns left, so card 2 widens to 3 and card 3 gets a row to itself.
            if (cols + span > columns)
            {
                CloseRow(rows, row, columns - cols);
                row = [];
                cols = 0;
            }
            row.Add((i, span));
            cols += span;
        }
        if (row.Count > 0) CloseRow(rows, row, columns - cols);
        return rows;
    }

    /// <summary>Widens the last card to fill its row, then adds the row.</summary>
    internal static void CloseRow(List<List<(int, int)>> rows, List<(int, int)> row, int left)
    {
        if (left > 0) row[^1] = (row[^1].Item1, row[^1].Item2 + left);
        rows.Add(row.Select(c => (c.Item1, c.Item2)).ToList());
    }

    /// <summary>Hidden cards take no cell — a dialog that is not open must not reserve space.</summary>
    private List<UIElement> Shown() =>
        InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    /// <summary>
    /// Splits the width left after the column gaps evenly, then adds back the gaps a spanning card
    /// covers; at 900 wide with 3 columns, one column is 292 and a span of 2 is 596.
    /// </summary>
    private static double WidthOf(double total, int columns, int span) =>
        Math.Max(0, (total - Gap * (columns - 1)) / columns * span + Gap * (span - 1));

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width is laid out as ThreeFrom, so the panel still gets up to three columns
        // and reports a finite width.
        var width = double.IsInfinity(available.Width) ? ThreeFrom : available.Width;
        var shown = Shown();
        var columns = Columns(width);
        double height = 0;
        var rows = Rows(shown.Select(SpanOf).ToList(), columns);
        foreach (var row in rows)
        {
            double rowH = 0;
            foreach (var (i, span) in row)
            {
                shown[i].Measure(new Size(WidthOf(width, columns, span), double.PositiveInfinity));
                rowH = Math.Max(rowH, shown[i].DesiredSize.Height);
            }
            height += rowH;
        }
        // The reported height is exactly what Arrange lays out: the tallest card of each row plus the gaps.
        return new Size(width, height + Gap * Math.Max(0, rows.Count - 1));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var shown = Shown();
        var columns = Columns(final.Width);
        double top = 0;
        foreach (var row in Rows(shown.Select(SpanOf).ToList(), columns))
        {
            var height = row.Max(c => shown[c.Index].DesiredSize.Height);
            double x = 0;
            foreach (var (i, span) in row)
            {
                var w = WidthOf(final.Width, columns, span);
                shown[i].Arrange(new Rect(x, top, w, height));
                x += w + Gap;
            }
            top += height + Gap;
        }
        return final;
    }
}
