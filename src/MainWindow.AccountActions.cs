/*
 * Builds the account side panel: the profile block from AccountProfile, a danger-styled logout
 * button, and a small handle line under it.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ObroZo;

public sealed partial class MainWindow
{
    StackPanel AccountActions(string name, string image, string username, System.Windows.Media.Brush tone)
    {
        var panel = new StackPanel();
        panel.Children.Add(AccountProfile(name, image, store.Settings));
        var logout = Button(T("Logout"));
        logout.Style = (System.Windows.Style)FindResource("DangerBtn");
        logout.Height = 38;
        // Sets page back to Chats, starts the logout without awaiting it, and shows the login
        // screen at once.
        logout.Click += (_, _) => { page = "Chats"; _ = store.Logout(); ShowLogin(); };
        panel.Children.Add(logout);
        // An empty username shows the app name instead of a handle.
        panel.Children.Add(new TextBlock { Text = username.Length == 0 ? "ObroZo" : "@" + username, FontSize = 12, Foreground = tone });
        return panel;
    }
}
