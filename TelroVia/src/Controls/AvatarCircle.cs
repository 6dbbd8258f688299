/*
 * Draws a circular avatar from three layers stacked in one Grid cell: an ellipse that is either
 * the plain background or holds the photo, a letter, and a person icon. Show switches between
 * photo, letter and icon, and a new control starts out showing the icon over the plain ellipse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static TelroVia.Ui.Build;

namespace TelroVia.Controls;

/// <summary>A round avatar: a custom photo cropped to fill the circle, else the account's first
/// letter, else a person glyph.</summary>
public sealed class AvatarCircle : Grid
{
    private readonly Ellipse _face;
    private readonly TextBlock _letter;
    private readonly Icon _person;

    /// <summary>
    /// Text and icon scale with size, so at the default 64 the letter is about 27 units high and
    /// the icon about 29 units square.
    /// </summary>
    public AvatarCircle(double size = 64)
    {
        Width = Height = size;
        FlowDirection = FlowDirection.LeftToRight;

        _face = new Ellipse { Fill = Res("Surface3"), Stroke = Res("Line"), StrokeThickness = 1 };
        _letter = new TextBlock
        {
            FontSize = size * 0.42, FontWeight = FontWeights.SemiBold,
            Foreground = Res("Accent"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        _person = new Icon
        {
            Kind = "user", Width = size * 0.45, Height = size * 0.45,
            Foreground = Res("Muted"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Children.Add(_face); Children.Add(_letter); Children.Add(_person);
    }

    public void Show(ImageSource? photo, string? letter = null)
    {
        if (photo != null)
        {
            // UniformToFill scales the photo to cover the ellipse and crops whatever overflows, so
            // a non-square photo keeps its proportions.
            _face.Fill = new ImageBrush(photo) { Stretch = Stretch.UniformToFill };
            _letter.Visibility = _person.Visibility = Visibility.Collapsed;
        }
        else
        {
            _face.Fill = Res("Surface3");
            _letter.Text = letter ?? "";
            // Any non-null letter, even an empty one, replaces the icon; only a null letter brings
            // the icon back.
            _letter.Visibility = letter != null ? Visibility.Visible : Visibility.Collapsed;
            _person.Visibility = letter != null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
