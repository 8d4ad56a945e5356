using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObroZo.Core;

namespace ObroZo.Media;

/// <summary>
/// The compact face of one attachment: a kind mark (picture, voice, file) and the file name. The
/// file itself is not loaded.
/// </summary>
public static class AttachmentMedia
{
    public static void Render(Panel host, JsonNode? file, Thickness margin, Brush? accent)
    {
        string mime = Json.Text(file, "mime_type");
        string mark = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "🖼" : mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "🎤" : "📄";
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = mark, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 18, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = Json.Name(file), Foreground = accent ?? Brushes.Gray, Margin = new Thickness(8, 0, 0, 0), MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        host.Children.Add(new Border { Child = row, Margin = margin, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromArgb(18, 100, 130, 160)) });
    }
}

public static class UiText
{
    /// <summary>
    /// Reaction ids 1 to 4; any other id has no emoji.
    /// </summary>
    public static string Reaction(int id) => id switch { 1 => "👍", 2 => "❤️", 3 => "😂", 4 => "😮", _ => "" };
}

public static class MessageText
{
    /// <summary>
    /// The text that travels with a file of the message (its "text", e.g. a caption), or "".
    /// </summary>
    public static string Extract(JsonNode? data, JsonNode? file) => Json.Text(file, "text").Trim();
}
