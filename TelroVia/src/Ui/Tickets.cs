/*
 * The pieces of the support-ticket views: the status chip and a message bubble (the user's own on
 * one side in the accent tint, support's on the other).
 */
using System.Windows;
using System.Windows.Controls;
using TelroVia.Core;

namespace TelroVia.Ui;

public static class Tickets
{
    public static Border StatusChip(string status) => status switch
    {
        "answered" => Build.Chip(L.T("پاسخ داده شد"), "on"),
        "closed" => Build.Chip(L.T("بسته"), "muted"),
        _ => Build.Chip(L.T("در انتظار پاسخ"), "warn"),
    };

    /// <summary>One message: who wrote it (author overrides the message's), its text, its pictures and time.</summary>
    public static Border Bubble(TicketMessage m, bool mine, string? author, UIElement? pictures)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = author ?? (mine ? L.T("تو") : m.Author ?? L.T("پشتیبانی")), FontWeight = FontWeights.SemiBold, FontSize = 12.5, Foreground = Build.Res(mine ? "Accent" : "On") });
        if (m.Body.Length > 0)
            p.Children.Add(new TextBlock { Text = m.Body, TextWrapping = TextWrapping.Wrap, FlowDirection = L.FlowOf(m.Body), Margin = new Thickness(0, 4, 0, 0), LineHeight = 22 });
        if (pictures != null) p.Children.Add(pictures);
        p.Children.Add(new TextBlock { Text = Fmt.WhenIso(m.CreatedAt, true), Foreground = Build.Res("Faint"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0) });
        return new Border
        {
            Background = Build.Res(mine ? "AccentSoft" : "Surface"), BorderBrush = Build.Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(mine ? 40 : 0, 0, mine ? 0 : 40, 10),
            HorizontalAlignment = mine ? HorizontalAlignment.Left : HorizontalAlignment.Right, Child = p,
        };
    }
}
