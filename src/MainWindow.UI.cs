/*
 * Small layout helpers: scrolling a viewer to its end after a layout pass, and showing a
 * placeholder only while a text or password box is empty.
 */
using System.Media;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Slider = System.Windows.Controls.Slider;
using TextBox = System.Windows.Controls.TextBox;
using WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;

namespace ObroZo;

public sealed partial class MainWindow
{
    static void ScrollToEnd(ScrollViewer viewer)
    {
        // Layout is updated first so the scroll extent includes content just added. Without it
        // ScrollToEnd can stop short.
        viewer.UpdateLayout();
        viewer.ScrollToEnd();
    }

    void TrackField(System.Windows.Controls.Control box, TextBlock ghost)
    {
        void Update()
        {
            // A box that is neither a TextBox nor a PasswordBox counts as not empty, so its
            // placeholder stays hidden.
            bool empty = box is TextBox text ? text.Text.Length == 0 : box is PasswordBox secret && secret.Password.Length == 0;
            ghost.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        if (box is TextBox input) input.TextChanged += (_, _) => Update();
        if (box is PasswordBox passwordBox) passwordBox.PasswordChanged += (_, _) => Update();
        // Runs once right away so the placeholder matches the box's starting content.
        Update();
    }
}
