/*
 * Form pieces: text and password boxes, labels with their error line, links, and the digit
 * helpers the sign-in and code screens use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TelroVia.Ui;

public static class Form
{
    /// <summary>A one-line text box (Enter stays with the caller); ltr for numbers, addresses and codes;
    /// grow stretches it across its row.</summary>
    public static TextBox Field(bool ltr = false, bool grow = false, bool singleLine = false)
    {
        var t = new TextBox { Style = Build.StyleOf("Field") };
        if (ltr) { t.FlowDirection = FlowDirection.LeftToRight; t.TextAlignment = TextAlignment.Left; }
        if (grow) t.HorizontalAlignment = HorizontalAlignment.Stretch;
        return t;
    }

    public static PasswordBox Password() => new() { Style = Build.StyleOf("Field"), FlowDirection = FlowDirection.LeftToRight };

    /// <summary>An error line, hidden until ShowErr gives it text.</summary>
    public static TextBlock Err() => new()
    {
        Foreground = Build.Res("ErrText"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 4, 2, 0), Visibility = Visibility.Collapsed,
    };

    public static void ShowErr(TextBlock err, string? text = null)
    {
        err.Text = text ?? "";
        err.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Marks a box as holding a wrong value.</summary>
    public static void Invalid(Control input, bool bad) => input.BorderBrush = bad ? Build.Res("Off") : Build.Res("Line");

    /// <summary>The label (with the action beside it when given), the input, its error line and hint.</summary>
    public static StackPanel Labeled(string label, UIElement input, TextBlock? err = null, string? ph = null, string? hint = null, FrameworkElement? action = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var title = new TextBlock { Text = label, Style = Build.StyleOf("Hint"), Margin = new Thickness(2, 0, 2, 6) };
        if (action == null) p.Children.Add(title);
        else
        {
            var d = new DockPanel();
            DockPanel.SetDock(action, Dock.Right);
            d.Children.Add(action);
            d.Children.Add(title);
            p.Children.Add(d);
        }
        p.Children.Add(ph != null && input is TextBox tb ? Views.FormParts.CenteredPlaceholder(tb, ph) : input);
        if (err != null) p.Children.Add(err);
        if (hint != null) p.Children.Add(new TextBlock { Text = hint, Foreground = Build.Res("Faint"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 2, 0) });
        return p;
    }

    /// <summary>Takes an element out of the panel it sits in, so it can be added to another.</summary>
    public static T Detach<T>(T el) where T : FrameworkElement
    {
        if (el.Parent is Panel p) p.Children.Remove(el);
        else if (el.Parent is Decorator d) d.Child = null;
        else if (el.Parent is ContentControl c) c.Content = null;
        return el;
    }

    public static TextBlock Link(string text, Action onClick)
    {
        var link = new Hyperlink(new Run(text)) { Foreground = Build.Res("Accent"), TextDecorations = null };
        link.Click += (_, _) => onClick();
        return new TextBlock(link) { Margin = new Thickness(0, 6, 0, 0) };
    }

    /// <summary>Persian and Arabic digits as Latin ones, surrounding spaces removed.</summary>
    public static string LatinDigits(string s) =>
        new string([.. s.Trim().Select(c => c is >= '۰' and <= '۹' ? (char)('0' + c - '۰') : c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c)]);

    /// <summary>Lets only up to max digits be typed or pasted into the box.</summary>
    public static void DigitsOnly(TextBox box, int max)
    {
        box.MaxLength = max;
        box.PreviewTextInput += (_, e) => e.Handled = !LatinDigits(e.Text).All(char.IsAsciiDigit);
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (!e.DataObject.GetDataPresent(typeof(string)) || !LatinDigits((string)e.DataObject.GetData(typeof(string))).All(char.IsAsciiDigit))
                e.CancelCommand();
        });
    }
}
