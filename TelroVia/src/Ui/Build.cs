/*
 * The pieces the code-built views are made of: styles and brushes from the app's resources,
 * titles, sub lines, icon-and-text button content, list rows with an icon, chips, cards, empty
 * states and clickable rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;

namespace TelroVia.Ui;

public static class Build
{
    public static Style StyleOf(string key) => (Style)Application.Current.FindResource(key);
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    public static TextBlock Title(string text) => new() { Text = text, Style = StyleOf("RowTitle"), TextWrapping = TextWrapping.Wrap, FlowDirection = L.FlowOf(text) };
    public static TextBlock Sub(string text) => new() { Text = text, Style = StyleOf("RowSub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };

    public static StackPanel IconText(string icon, string text, double size = 16)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(new Icon { Kind = icon, Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    public static StackPanel TextPair(UIElement title, string sub)
    {
        var p = new StackPanel();
        p.Children.Add(title);
        p.Children.Add(Sub(sub));
        return p;
    }

    /// <summary>A list row: the icon in the tone's colour, the body, and an optional element at the end;
    /// rows after the first have a line above them.</summary>
    public static Border Row(string icon, UIElement body, UIElement? right, bool first, string tone = "Accent", double minHeight = 52, double trailingW = 0)
    {
        var dock = new DockPanel { LastChildFill = true };
        var mark = RowIcon(icon, tone);
        DockPanel.SetDock(mark, Dock.Left);
        dock.Children.Add(mark);
        // trailingW keeps the same room at the end of every row, whether it holds something or not.
        if (trailingW > 0) right = new Border { Width = trailingW, Child = right };
        if (right != null) { DockPanel.SetDock(right, Dock.Right); dock.Children.Add(right); }
        if (body is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(body);
        return new Border
        {
            MinHeight = minHeight, Padding = new Thickness(14, 8, 14, 8), Child = dock,
            BorderBrush = Res("Line"), BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
        };
    }

    public static Icon RowIcon(string icon, string tone) =>
        new() { Kind = icon, Foreground = Res(tone), Width = 20, Height = 20, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };

    public static Icon Chevron() => new()
    {
        Kind = L.English ? "chevron-right" : "chevron-left", Foreground = Res("Faint"), Width = 14, Height = 14,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
    };

    /// <summary>A small rounded label; kind "accent", "live", "on", "warn" or "off" picks its colours.</summary>
    public static Border Chip(string text, string kind, double maxWidth = 160)
    {
        var (fg, bg) = kind switch
        {
            "live" or "on" => ("On", "Surface2"), "warn" => ("Warn", "WarnSoft"), "off" => ("Off", "OffSoft"),
            "muted" => ("Muted", "Surface2"), _ => ("Accent", "AccentSoft"),
        };
        return new Border
        {
            Style = StyleOf("Chip"), Background = Res(bg), MaxWidth = maxWidth,
            Child = new TextBlock { Text = text, Foreground = Res(fg), FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
        };
    }

    /// <summary>A title with chips after it on the same line.</summary>
    public static TextBlock TitleWithChips(string title, params Border[] chips)
    {
        var t = Title(title);
        foreach (var c in chips) t.Inlines.Add(new System.Windows.Documents.InlineUIContainer(c) { BaselineAlignment = BaselineAlignment.Center });
        return t;
    }

    public static Border Card(params UIElement[] rows)
    {
        var p = new StackPanel();
        foreach (var r in rows) p.Children.Add(r);
        return new Border { Style = StyleOf("Card"), Child = p, Margin = new Thickness(0, 0, 0, 12) };
    }

    public static StackPanel Empty(string icon, string text)
    {
        var p = new StackPanel { Margin = new Thickness(0, 48, 0, 48), HorizontalAlignment = HorizontalAlignment.Center };
        p.Children.Add(new Icon { Kind = icon, Foreground = Res("Faint"), Width = 36, Height = 36, Margin = new Thickness(0, 0, 0, 12) });
        p.Children.Add(new TextBlock { Text = text, Foreground = Res("Muted"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        return p;
    }

    public static Button RowButton(UIElement row, Action onClick)
    {
        var b = new Button { Style = StyleOf("RowButton"), Content = row };
        b.Click += (_, _) => onClick();
        return b;
    }
}
