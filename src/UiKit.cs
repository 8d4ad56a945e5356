using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObroZo;

/// <summary>
/// Small styled parts shared by the login page and the message menus.
/// </summary>
public static class UiKit
{
    public static TextBlock Text(string text, double size, FontWeight weight, Brush foreground, HorizontalAlignment alignment = HorizontalAlignment.Left) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = foreground,
        HorizontalAlignment = alignment, TextAlignment = alignment == HorizontalAlignment.Center ? TextAlignment.Center : TextAlignment.Left,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The picture an application resource holds under the key, in a square of the given size. No
    /// pictures ship with the app, so the fallback glyph usually stands in: drawn at glyphSize and
    /// scaled by scale.
    /// </summary>
    public static FrameworkElement Icon(string? resourceKey, string fallbackGlyph, double size, double glyphSize, double scale, HorizontalAlignment alignment)
    {
        if (resourceKey is not null && Application.Current?.TryFindResource(resourceKey) is ImageSource picture)
            return new Image { Source = picture, Width = size, Height = size, Stretch = Stretch.Uniform, HorizontalAlignment = alignment };
        var glyph = new TextBlock
        {
            Text = fallbackGlyph, FontSize = glyphSize, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(scale, scale)
        };
        return new Grid { Width = size, Height = size, HorizontalAlignment = alignment, Children = { glyph } };
    }
}
