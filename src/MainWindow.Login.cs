/*
 * Builds the sign-in and registration screen in place of the current page. A two-column grid holds
 * a brand panel on the left and the form on the right. Below a width of 760 it collapses to the
 * form alone. One method draws both modes: register adds a full name field, a confirmation box
 * with a live mismatch hint, and the 8 character rule. The mode tabs rebuild the screen by calling
 * it again. Submit checks the fields, calls store.Login, clears the password boxes in every case,
 * and opens the workspace only on success.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TextBox = System.Windows.Controls.TextBox;

namespace ObroZo;

public sealed partial class MainWindow
{
    void ShowLogin(bool register = false)
    {
        // The mode is also stored in the register field. The local functions below read the
        // parameter.
        this.register = register;
        pages.Children.Clear();

        var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(240, 242, 245)) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var form = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = 340 };
        var brandHost = new Grid();
        grid.SizeChanged += (_, _) =>
        {
            // Recomputed on every size change: 760 or wider shows the brand column, anything
            // narrower gives its width to the form.
            bool wide = grid.ActualWidth >= 760;
            grid.ColumnDefinitions[0].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            brandHost.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            if (grid.Tag is not (TextBlock heading, System.Windows.Controls.Image mark)) return;
            heading.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            mark.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
            form.Margin = new Thickness(wide ? 64 : 24);
        };

        // brandHost has no column set, so it sits in column 0, the column that shrinks to zero
        // when narrow.
        Grid.SetColumn(form, 1);
        brandHost.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Height = 4,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new LinearGradientBrush(Color.FromArgb(50, 31, 139, 255), Color.FromArgb(50, 54, 211, 153), 0)
        });
        var brandPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(64, 32, 64, 0) };
        var brandRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 30) };
        brandRow.Children.Add(UiKit.Icon("RalroTraIcon", "☄", 58, 17, 1.25, System.Windows.HorizontalAlignment.Left));
        brandRow.Children.Add(Label("RALROTRA", 27, System.Windows.FontWeights.Black, Color.FromRgb(31, 139, 255), new Thickness(13, 0, 5, 0), 34));
        var tagline = Label("M e s s e n g e r", 27, System.Windows.FontWeights.SemiBold, Color.FromRgb(20, 25, 35), new Thickness(0), 34);
        tagline.RenderTransform = new ScaleTransform(1.25, 1);
        brandRow.Children.Add(tagline);
        brandPanel.Children.Add(brandRow);
        var marketing = new StackPanel { Margin = new Thickness(0, 0, 0, 44), Width = 330, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        marketing.Children.Add(Label(T("powerful and unique"), 34, System.Windows.FontWeights.Bold, Color.FromRgb(20, 25, 35)));
        marketing.Children.Add(Label(T("Powerful and unique messenger from RALROTRA"), 17, System.Windows.FontWeights.Normal, Color.FromRgb(20, 25, 35)));
        brandPanel.Children.Add(marketing);
        var logos = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        logos.Children.Add(UiKit.Icon("TsresLogo", "◌", 106, 23, 1, System.Windows.HorizontalAlignment.Left));
        logos.Children.Add(new Border { Width = 1, Height = 230, Background = System.Windows.Media.Brushes.LightGray, Margin = new Thickness(-16, 24, 16, 0) });
        logos.Children.Add(UiKit.Icon("KytepLogo", "◈", 432, 80, 1, System.Windows.HorizontalAlignment.Left));
        brandPanel.Children.Add(logos);
        brandHost.Children.Add(brandPanel);
        grid.Children.Add(brandHost);
        grid.Children.Add(form);

        var formLogo = UiKit.Icon("TavsirNode", "✦", 68, 18, 1.34, System.Windows.HorizontalAlignment.Center);
        formLogo.Margin = new Thickness(0, 0, 0, 6);
        form.Children.Add(formLogo);

        var formBrandRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) };
        var formBrandName = Label("RALROTRA", 25, System.Windows.FontWeights.Black, Color.FromRgb(31, 139, 255), new Thickness(0, 0, 5, 0));
        formBrandName.VerticalAlignment = VerticalAlignment.Bottom;
        var formBrandWord = Label("MESSENGER", 25, System.Windows.FontWeights.Black, Color.FromRgb(20, 25, 35));
        formBrandWord.VerticalAlignment = VerticalAlignment.Bottom;
        var formTagline = Label(T("powerful and unique messenger"), 12, System.Windows.FontWeights.SemiBold, Color.FromRgb(97, 107, 119), new Thickness(0, 0, 0, 28));
        formTagline.VerticalAlignment = VerticalAlignment.Bottom;
        formBrandRow.Children.Add(formBrandName);
        formBrandRow.Children.Add(formBrandWord);
        formBrandRow.Children.Add(formTagline);
        form.Children.Add(formBrandRow);
        string welcome = register ? T("Welcome to OBROZO") : T("Sign in to OBROZO");
        form.Children.Add(Label(welcome, 12, System.Windows.FontWeights.SemiBold, Color.FromRgb(97, 107, 119), new Thickness(0, 0, 0, 24)));

        var selector = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        selector.ColumnDefinitions.Add(new ColumnDefinition());
        selector.ColumnDefinitions.Add(new ColumnDefinition());
        // AddMode draws one half of the tab selector. The left tab rounds its left corners and the
        // right tab its right corners.
        void AddMode(string text, bool picked, int column)
        { 
            var tab = new Border { Background = picked ? new SolidColorBrush(Color.FromRgb(31, 139, 255)) : System.Windows.Media.Brushes.White, BorderThickness = picked ? new Thickness(0) : new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42)), CornerRadius = new CornerRadius(column == 0 ? 8 : 0, column == 0 ? 0 : 8, column == 0 ? 0 : 8, column == 0 ? 8 : 0), Padding = new Thickness(0, 12, 0, 12), CacheMode = new BitmapCache(), Child = UiKit.Text(text, 14, picked ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, picked ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(20, 25, 35)), HorizontalAlignment.Center) };
            tab.Cursor = picked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
            // A tab rebuilds the screen in its mode only when that mode differs from the one
            // showing.
            tab.MouseLeftButtonUp += (_, _) => { if (register != picked) ShowLogin(picked); };
            Grid.SetColumn(tab, column); selector.Children.Add(tab);
        }
        // The second argument is the mode each tab opens: false for login, true for registration.
        AddMode(T("Log in"), false, 0);
        AddMode(T("Registration"), true, 1);
        form.Children.Add(selector);

        // In login mode name is a detached box that is never shown, so Submit can read name.Text,
        // which is then empty.
        TextBox name = register ? Input(T("Full name"), false) : new TextBox();
        if (register) form.Children.Add(Field(T("Full name"), name));
        TextBox username = Input(T("Username or email"), false);
        form.Children.Add(Field(T("Username or email"), username));
        var password = new PasswordBox { Height = 46, Padding = new Thickness(13), FontSize = 14 };
        form.Children.Add(Field(T("Password"), password));
        // The confirmation box exists in both modes so Submit and its finally can use it. It is
        // added to the form only when registering.
        var confirmation = new PasswordBox { Height = 46, Padding = new Thickness(13), FontSize = 14 };
        if (register)
        {
            form.Children.Add(Field(T("Password"), confirmation));
            var hint = Label(T("Minimum 8 characters"), 13, System.Windows.FontWeights.Normal, Color.FromRgb(97, 107, 119));
            hint.Margin = new Thickness(4, -10, 0, 16);
            form.Children.Add(hint);
            var mismatch = Label(T("Passwords do not match"), 12, System.Windows.FontWeights.SemiBold, Color.FromRgb(232, 92, 88), new Thickness(4, -10, 0, 14));
            mismatch.Visibility = Visibility.Collapsed;
            // The hint shows once the confirmation has text that differs from the password. It is
            // rechecked whenever either box changes.
            void Match(object? _, RoutedEventArgs __) => mismatch.Visibility = confirmation.Password.Length > 0 && confirmation.Password != password.Password ? Visibility.Visible : Visibility.Collapsed;
            confirmation.PasswordChanged += Match;
            password.PasswordChanged += Match;
            form.Children.Add(mismatch);
        }

        async Task Submit()
        {
            // A blank username or an empty password fails before any request is made.
            if (username.Text.Trim().Length == 0 || password.Password.Length == 0) throw new IOException("Enter username and password");
            // Registration also needs 8 or more characters and matching boxes. For example, 7
            // matching characters still fail.
            if (register && (password.Password.Length < 8 || password.Password != confirmation.Password)) throw new IOException("Use at least 8 characters and matching passwords");
            // Both password boxes are cleared whether Login succeeds or throws, so a failed
            // attempt means retyping. ShowWorkspace is reached only after success.
            try { await store.Login(username.Text, password.Password, register, name.Text); }
            finally { password.Clear(); confirmation.Clear(); }
            ShowWorkspace();
        }

        var primary = Button(register ? T("Create account") : T("Login"));
        primary.Height = 50;
        primary.Margin = new Thickness(0, 4, 0, 16);
        primary.Click += async (_, _) => await Run(Submit);
        // IsDefault lets Enter activate this button.
        primary.IsDefault = true;
        form.Children.Add(primary);
        // This line is plain text with no behaviour attached.
        var rememberMe = UiKit.Text(T("Remenber me"), 13, System.Windows.FontWeights.Normal, new SolidColorBrush(Color.FromRgb(139, 148, 158)), HorizontalAlignment.Center);
        rememberMe.Margin = new Thickness(0, -10, 0, 16);
        form.Children.Add(rememberMe);
        
        // The end year comes from the local clock when the screen is built.
        var copyright = Label("© 2022 - " + DateTime.Now.ToString("yyyy") + " RALROTRA System, version 1.0, All Right Reserved.", 13, System.Windows.FontWeights.Normal, new SolidColorBrush(Color.FromRgb(139, 148, 158)), new Thickness(0, -10, 0, 16));
        copyright.TextWrapping = System.Windows.TextWrapping.Wrap;
        copyright.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        form.Children.Add(copyright);
        if (register)
        {
            // In register mode the password boxes also submit on Enter themselves, marking the key
            // handled.
            password.KeyDown += async (_, args) => { if (args.Key == Key.Enter) { args.Handled = true; await Run(Submit); }};
            confirmation.KeyDown += async (_, args) => { if (args.Key == Key.Enter) { args.Handled = true; await Run(Submit); }};
        }
        pages.Children.Add(grid);
        // Focus starts on the first field of the current mode.
        if (register) name.Focus();
        else username.Focus();
    }
}
