/*
 * Builds the centred profile block for the account panel. A service setting cuts it down to the
 * name heading alone. Otherwise a signed-in user gets their display name and handle, an Edit
 * Account button and an Add Account button. When more than one session is stored, each session
 * also gets a clickable row that switches to it and reopens the workspace. A row uses a cached
 * avatar only for the active user and otherwise falls back to a letter badge.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfColors = System.Windows.Media.Colors;
using WpfSize = System.Windows.Size;
using ObroZo.Core;
using Button = System.Windows.Controls.Button;

namespace ObroZo;

public sealed partial class MainWindow
{
    UIElement AccountProfile(string name, string image, JsonObject? settings)
    {
        bool service = Json.Bool(settings, "service");
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = T(name), TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 15, FontWeight = FontWeights.Bold });
        // With service set, only the name heading is returned, even when a user is signed in.
        if (service) return panel;
        if (store.User != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Json.String(store.User, "display_name") + "\n@" + Json.String(store.User, "username"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(WpfColors.Gray),
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 10)
            });
            var edit = Button(T("Edit Account"));
            edit.MaxHeight = 35;
            edit.Click += (_, _) => ShowSettings("Account");
            panel.Children.Add(edit);
        }
        // Add Account shows once an account is signed in, and the session list once two are stored.
        if (store.User == null) return panel;
        var add = Button(T("Add Account"));
        add.MaxHeight = 35;
        add.Click += (_, _) =>
        {
            store.AddSession();
            ShowLogin();
        };
        panel.Children.Add(add);
        if (store.Sessions.Count <= 1) return panel;
        foreach (AccountSession session in store.Sessions)
        {
            var row = new Button
            {
                Height = 44,
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(7),
                Tag = session.User
            };
            var line = new DockPanel();
            row.Content = line;
            // Only the session whose User equals store.User looks for a cached avatar. Every other
            // session gets the letter badge.
            if (session.User == store.User)
            {
                // Errors from building the path or loading the image are swallowed. The row is
                // then left with no children, so the letter badge below takes its place.
                try
                {
                    // The file name is the user id plus .png inside Paths.Users, with int.MaxValue
                    // used in the name when the id is missing.
                    var cached = System.IO.Path.Combine(Paths.Users, Json.Number(session.User, "id", int.MaxValue) + ".png");
                    if (File.Exists(cached))
                        line.Children.Add(new Image { Width = 30, Height = 30, Source = new BitmapImage(new Uri(cached)), Margin = new Thickness(0, 0, 8, 0) });
                }
                catch { }
            }
            // The badge is the first character, upper-cased, of the name Json.String returns
            // (display_name, with the username passed as its fallback), or P when that is empty.
            // The Length > 0 pattern keeps [..1] from failing on an empty string.
            if (line.Children.Count == 0)
                line.Children.Add(new TextBlock
                {
                    Text = (Json.String(session.User, "display_name", Json.String(session.User, "username")) is { Length: > 0 } label ? label : "P")[..1].ToUpperInvariant(),
                    Width = 30,
                    Height = 30,
                    TextAlignment = TextAlignment.Center,
                    Padding = new Thickness(0, 7, 0, 0),
                    Background = (Brush)FindResource("Mint"),
                    Margin = new Thickness(0, 0, 8, 0)
                });
            
            var details = new StackPanel();
            details.Children.Add(new TextBlock { Text = Json.String(session.User, "display_name"), FontWeight = FontWeights.SemiBold });
            details.Children.Add(new TextBlock { Text = "@" + Json.String(session.User, "username"), Foreground = System.Windows.Media.Brushes.Gray, FontSize = 12 });
            line.Children.Add(details);
            row.Click += (_, _) =>
            {
                // Clicking a row switches to that session by its user id and rebuilds the
                // workspace, even when that session is already active.
                store.SwitchSession(Json.Number(session.User, "id"));
                ShowWorkspace();
            };
            panel.Children.Add(row);
        }
        return panel;
    }
}
