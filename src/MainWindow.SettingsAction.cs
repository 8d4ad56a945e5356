/*
 * Adds a ghost-styled button that runs the given action to the panel held in content. If content
 * does not hold a Panel, the button is built but never shown.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace ObroZo;

public sealed partial class MainWindow
{
    void Action(string title, Action action)
    {
        var button = Button(title);
        button.Style = (Style)FindResource("GhostBtn");
        button.Margin = new Thickness(0, 0, 0, 8);
        button.Cursor = System.Windows.Input.Cursors.Hand;
        button.Click += (_, _) => action();
        (content.Content as Panel)?.Children.Add(button);
    }
}
