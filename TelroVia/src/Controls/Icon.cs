/*
 * A small line icon by name ("bell", "check", …), drawn as the matching glyph of the Windows
 * "Segoe MDL2 Assets" font in the control's Foreground, sized to the control (16 by default).
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelroVia.Controls;

/// <summary>
/// Draws by overriding OnRender rather than using a template, so it has no child elements; the look
/// is set through Kind, Filled, Foreground and the control's size.
/// </summary>
public sealed class Icon : Control
{
    /// <summary>
    /// AffectsRender makes any change of Kind redraw the control through OnRender; the empty
    /// default matches no glyph, so nothing is drawn.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Also AffectsRender; it only changes the drawing for a Kind that has a "-fill" entry.
    /// </summary>
    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(Icon),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The solid form of the icon (a liked heart).</summary>
    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }

    /// <summary>
    /// A single typeface shared by every Icon instance.
    /// </summary>
    static readonly Typeface Face = new("Segoe MDL2 Assets");

    /// <summary>
    /// Lookup is case-sensitive, and several names share one glyph. "heart" is the only name with a
    /// "-fill" partner, so Filled changes nothing else.
    /// </summary>
    static readonly Dictionary<string, char> Glyphs = new()
    {
        ["activity"] = '\uE9D9', ["alert"] = '\uE7BA', ["alert-circle"] = '\uE783', ["bell"] = '\uEA8F', ["camera"] = '\uE722',
        ["check"] = '\uE73E', ["copy"] = '\uE8C8', ["download"] = '\uE896', ["external"] = '\uE8A7', ["gamepad"] = '\uE7FC',
        ["gift"] = '\uE88C', ["heart"] = '\uEB51', ["heart-fill"] = '\uEB52', ["image"] = '\uEB9F', ["inbox"] = '\uE715', ["info"] = '\uE946',
        ["key"] = '\uE8D7', ["lock"] = '\uE72E', ["logout"] = '\uE7E8', ["message"] = '\uE8BD', ["monitor"] = '\uE7F4',
        ["package"] = '\uE7B8', ["pencil"] = '\uE70F', ["play"] = '\uE768', ["power"] = '\uE7E8', ["refresh"] = '\uE72C',
        ["route"] = '\uE81D', ["send"] = '\uE724', ["share"] = '\uE72D', ["sparkles"] = '\uE945', ["trash"] = '\uE74D',
        ["user"] = '\uE77B', ["users"] = '\uE716', ["video"] = '\uE714', ["x"] = '\uE711', ["zap"] = '\uE945', ["gem"] = '\uE734',
        ["phone"] = '\uE8EA', ["wifi"] = '\uE701', ["smartphone"] = '\uE8EA', ["brand-windows"] = '\uE782', ["brand-xbox"] = '\uE7FC',
        ["brand-playstation"] = '\uE7FC', ["brand-switch"] = '\uE7FC', ["brand-android"] = '\uE8EA', ["brand-apple"] = '\uE8EA',
        ["menu"] = '\uE700', ["chevron-left"] = '\uE76B', ["chevron-right"] = '\uE76C', ["globe"] = '\uE774', ["cable"] = '\uE839',
    };

    /// <summary>
    /// Starts at 16 by 16, and stays out of focus and tab order so keyboard focus passes over it.
    /// </summary>
    public Icon() { Width = Height = 16; Focusable = false; IsTabStop = false; }

    protected override void OnRender(DrawingContext dc)
    {
        // Filled with Kind "heart" looks up "heart-fill"; otherwise Kind itself is used. An
        // unknown name returns without drawing.
        if (!Glyphs.TryGetValue(Filled && Glyphs.ContainsKey(Kind + "-fill") ? Kind + "-fill" : Kind ?? "", out var g)) return;
        // The glyph fits the shorter side, at least 1: a 16×24 control draws at 16, and a 0×0 one
        // at 1.
        var size = Math.Max(1, Math.Min(ActualWidth, ActualHeight));
        var text = new FormattedText(g.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size,
            Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the glyph's box: a width of 16 and a text width of 12 put x at 2.
        dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
    }
}
