/*
 * Holds the window's shared state: the store, status line, current page and settings page names,
 * theme brushes, and a fixed blue accent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    readonly Store store;
    TextBlock status;
    string page = "Chats", settingsPage = "Appearance";
    Brush panel, ink, muted;
    readonly Brush accent = new SolidColorBrush(Color.FromRgb(10, 132, 255));
}
