/*
 * Offers static builders and helpers shared by the step-by-step forms. They cover focus that waits
 * for the dispatcher, screen-reader announcements, and clipboard copy with a toast. They also
 * build a placeholder overlay, a code box, headings, notice cards, a two-step progress bar and a
 * question-with-link row. Each builder returns a new element that is not yet placed in any parent,
 * so callers must add it to the layout themselves.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>
/// واژگان مشترک فرمِ مرحله‌دار (ثبت‌نام، عبور، بازنشانی رمز): نوار پیشرفت، جعبهٔ
/// راهنما، کادر کد و دسترسی‌پذیری.
/// </summary>
public static class FormParts
{
    /// <summary>
    /// One base color reused by Gift and Steps at different alpha levels for the icon, fill and
    /// border.
    /// </summary>
    private static readonly Color Mint = Color.FromRgb(0x57, 0xF4, 0x9D);

    public static void FocusSoon(UIElement el)
    {
        // Queued at Input priority, which runs after pending Loaded and Render work, so an element
        // that was just added is laid out before it takes focus and scrolls into view.
        el.Dispatcher.BeginInvoke(() =>
        {
            el.Focus();
            (el as FrameworkElement)?.BringIntoView();
        }, DispatcherPriority.Input);
    }

    public static void Announce(UIElement el)
    {
        // Reuses the element's existing automation peer, or creates one if none exists. The event
        // is read only if the element has a live setting, as NewPasswordFields gives its notice
        // text.
        var peer = UIElementAutomationPeer.FromElement(el) ?? UIElementAutomationPeer.CreatePeerForElement(el);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    public static bool Copy(MainWindow w, string text, string done)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // The boolean result lets callers change their label only on success.
            Clipboard.SetText(text);
            w.Toast(done, "ok");
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            w.Toast(L.T("کپی نشد؛ دوباره امتحان کن"), "warn");
            return false;
        }
    }

    public static Grid CenteredPlaceholder(TextBox tb, string placeholder)
    {
        // The placeholder sits in the same grid cell as the text box. Being added second, it draws
        // on top, and turning off hit testing lets clicks pass through to the box.
        var slot = new Grid();
        var ph = new TextBlock
        {
            Text = placeholder,
            Foreground = Build.Res("Faint"),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 14,
        };
        tb.TextChanged += (_, _) => Sync();
        Sync();

        slot.Children.Add(tb);
        slot.Children.Add(ph);
        return slot;

        // Shows the placeholder only while the box is empty; it runs once at build time and then
        // on every text change.
        void Sync() => ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>کادر عددی شش‌رقمی؛ FlowDirection چپ به راست تا تایپ راست‌به‌چپ،
    /// اعداد را برعکس نچیند.</summary>
    public static TextBox CodeBox()
    {
        var tb = new TextBox
        {
            Style = Build.StyleOf("Field"),
            FlowDirection = FlowDirection.LeftToRight,
            Height = 56,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
        };
        Form.DigitsOnly(tb, 6);
        return tb;
    }

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeights.ExtraBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };

    public static Border Gift(string text)
    {
        var head = new DockPanel();
        var icon = new Icon
        {
            Kind = "gift",
            Width = 18,
            Height = 18,
            Foreground = new SolidColorBrush(Mint),
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 22,
        });

        return new Border
        {
            Child = head,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Background = new SolidColorBrush(Color.FromArgb(0x10, Mint.R, Mint.G, Mint.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, Mint.R, Mint.G, Mint.B)),
            BorderThickness = new Thickness(1),
        };
    }

    public static Border Warn(string text)
    {
        var head = new DockPanel();
        var icon = new Icon
        {
            Kind = "alert",
            Width = 18,
            Height = 18,
            Foreground = Build.Res("Warn"),
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFD, 0xE6, 0x8A)),
        });

        return new Border
        {
            Child = head,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Background = Build.Res("WarnSoft"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x73, 0xF5, 0x9E, 0x0B)),
            BorderThickness = new Thickness(1),
        };
    }

    public static StackPanel Steps(int current, params string[] labels)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 14) };
        for (var index = 0; index < labels.Length; index++)
        {
            var n = index + 1;
            // With current = 2 and two labels, step 1 is done and shows a check, while step 2 is
            // current and shows its number. Steps after current show muted numbers.
            var done = n < current;
            var now = n == current;
            var dot = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
            };
            dot.BorderBrush = now ? Build.Res("Accent") : done ? new SolidColorBrush(Color.FromArgb(0x80, Mint.R, Mint.G, Mint.B)) : Build.Res("LineStrong");
            dot.Background = now ? Build.Res("AccentSoft") : done ? new SolidColorBrush(Color.FromArgb(0x1A, Mint.R, Mint.G, Mint.B)) : Brushes.Transparent;
            dot.Child = done
                ? new Icon { Kind = "check", Width = 14, Height = 14, Foreground = new SolidColorBrush(Mint), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new TextBlock { Text = Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture)), FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = now ? Build.Res("Accent") : Build.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            bar.Children.Add(dot);
            bar.Children.Add(new TextBlock { Text = labels[index], FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = now ? Build.Res("Text") : Build.Res("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
            // Adds a connector only between steps, never after the last one.
            if (n < labels.Length) bar.Children.Add(new Border { Width = 32, Height = 1, Background = Build.Res("LineStrong"), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        // The accessible name has only two choices: current 1 picks one, and any other value picks
        // the other, whatever the number of labels.
        AutomationProperties.SetName(bar, current == 1 ? L.T("مرحله‌ی اول از دو") : L.T("مرحله‌ی دوم از دو"));
        return bar;
    }

    /// <summary>
    /// Returns a muted question with a link after it; the wrap panel lets the link move to the next
    /// line when space runs out.
    /// </summary>
    public static WrapPanel Ask(string question, string link, Action onClick) => new()
    {
        Margin = new Thickness(6, 14, 6, 0),
        Children =
        {
            new TextBlock { Text = question, Foreground = Build.Res("Muted"), FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
            Form.Link(link, onClick),
        },
    };
}
