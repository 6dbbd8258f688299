/*
 * The app's texts. Every text is written in Persian and is its own key: in English, T looks it
 * up in en.json beside the program and keeps the Persian text when there is no entry. English and
 * the reading direction are fixed at the start (Load), as the window is built once per language.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TelroVia.Ui;

public static class L
{
    private static Dictionary<string, string> _en = new();

    public static bool English { get; private set; }

    public static FlowDirection Flow => English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

    /// <summary>Sets the language ("fa" | "en") and, for English, reads en.json from the program's folder.</summary>
    public static void Load(string language)
    {
        English = language == "en";
        string file = Path.Combine(AppContext.BaseDirectory, "en.json");
        try { _en = English && File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new() : new(); }
        catch (Exception) { _en = new(); }
    }

    public static string T(string fa) => English && _en.TryGetValue(fa, out var en) ? en : fa;

    /// <summary>A text whose English depends on where it stands; en.json keys it "context|text".</summary>
    public static string C(string context, string fa) =>
        English && _en.TryGetValue(context + "|" + fa, out var en) ? en : T(fa);

    public static string F(string fa, params object?[] args) => string.Format(CultureInfo.InvariantCulture, T(fa), args);

    /// <summary>The direction of a text's first strong letter; the UI's direction when it has none.</summary>
    public static FlowDirection FlowOf(string? text)
    {
        foreach (char c in text ?? "")
        {
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC') return FlowDirection.RightToLeft;
            if (char.IsLetter(c)) return FlowDirection.LeftToRight;
        }
        return Flow;
    }

    /// <summary>Sets the direction on a view built in XAML and passes its fixed texts through T.</summary>
    public static void Tree(DependencyObject root)
    {
        if (root is FrameworkElement fe) fe.FlowDirection = Flow;
        Walk(root);
    }

    static void Walk(DependencyObject node)
    {
        switch (node)
        {
            case TextBlock tb when tb.Inlines.Count <= 1 && !string.IsNullOrEmpty(tb.Text): tb.Text = T(tb.Text); break;
            case ContentControl cc when cc.Content is string s: cc.Content = T(s); break;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject d) Walk(d);
    }
}
