/*
 * Builds one list row for a file: its name, which plays the file when clicked, and a × button that
 * runs the caller's remove action. The name is drawn at 55% opacity unless Delivered or
 * Undelivered is true for the file.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    DockPanel FileRow(JsonObject file, Func<Task> remove)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var text = Text(Json.Name(file), 13, false);
        text.Opacity = Delivered(file) || Undelivered(file) ? 1 : .55;
        text.MouseLeftButtonUp += async (_, _) => await Run(() => PlayAudio(file), false);
        Dock(row, text);
        row.Children.Add(BareButton(new TextBlock { Text = "×", Foreground = muted }, remove));
        return row;
    }
}
