using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObroZo.Core;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace ObroZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Set by the diagnostic start: the login page is shown and the rendering check closes the app.
    /// </summary>
    readonly bool startupCheck;
    /// <summary>
    /// The mode of the login page last shown; the page itself works from its parameter.
    /// </summary>
    bool register;
    readonly Preferences preferences;
    readonly AttachmentImages attachmentImages;

    // The window's own layout: the status line and the optional voice player dock at the bottom of
    // root, and pages fills the rest with either the login page or the workspace.
    readonly DockPanel root = new();
    readonly Grid pages = new();
    ContentControl content = new();
    readonly MediaElement voicePlayer = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual };
    string? voiceFile;

    // State of the window's life: set by Run, OnClosing, the tray exit and the session end.
    bool busy, closing, exitRequested, callPolling;
    DesktopTray? tray;
    readonly DispatcherTimer draftTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer callTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    readonly DispatcherTimer presenceTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Refreshes in the background, so new messages are noticed while the window is inactive or
    /// hidden in the tray.
    /// </summary>
    readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    readonly ConversationActivity activity = new();
    readonly List<CallWindow> calls = [];
    readonly Dictionary<int, Window> incomingWindows = [];
    readonly HashSet<int> dismissedCalls = [];

    // Theme, set by ApplyTheme.
    bool isDark;
    Brush background = Brushes.White;
    Brush ActiveBrush = Brushes.White;
    Brush GlassStroke = Brushes.LightGray;
    Color TextPrimaryColor = Colors.Black;

    // The chats page, built by ShowChats.
    TextBox? composer;
    readonly Dictionary<int, string> drafts = [];
    ListBox conversationList = new();
    bool updatingList, archiveOpen;
    string filter = "";
    Panel messageList = new StackPanel();
    ScrollViewer messageScroll = new();
    string messageSignature = "";
    readonly HashSet<int> selectedMessages = [];
    TextBlock chatTitle = new();
    TextBlock? chatPresence;
    Panel? chatAvatarHost;
    Panel pending = new StackPanel();
    bool emojiOpen;
    UIElement? emojiPanel;
    static Dictionary<string, string>? emojiResources;

    // The contacts and search pages.
    int contactSearch, searchTicket;
    TextBox peopleQuery = new();
    Panel peopleList = new StackPanel();
    Panel searchResults = new StackPanel();

    /// <summary>
    /// On a narrow settings page, shows the picked page instead of the menu.
    /// </summary>
    bool settingsDetail;

    TextBlock StatusText => status;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    string T(string key) => Translations.Get(key, preferences.Language);

    void SetStatus(string text) => status.Text = text;

    /// <summary>
    /// The error boundary of every action: an error is shown in the status line, translated. A 401
    /// means the session is gone, so it is forgotten and the login page shown. Background runs
    /// leave busy alone, so they never hold off the user's own actions.
    /// </summary>
    async Task Run(Func<Task> action, bool background = false)
    {
        if (!background) { busy = true; Cursor = Cursors.AppStarting; }
        try { await action(); }
        catch (ApiException error) when (error.Status == 401 && store.User != null)
        {
            store.ForgetSession();
            ResetDesktop();
            attachmentImages.Clear();
            page = "Chats";
            ShowLogin();
            SetStatus(T(error.Message));
        }
        catch (Exception error)
        {
            StartupLog.Write("action-failed", error);
            SetStatus(T(error.Message));
        }
        finally
        {
            if (!background) { busy = false; Cursor = null; }
        }
    }

    TextBlock Text(string value, double size = 14, bool bold = false) => new()
    {
        Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = ink, TextWrapping = TextWrapping.Wrap
    };

    TextBlock Label(string text, double size, FontWeight weight, Color color, Thickness? margin = null, double? lineHeight = null) =>
        Label(text, size, weight, new SolidColorBrush(color), margin, lineHeight);

    TextBlock Label(string text, double size, FontWeight weight, Brush color, Thickness? margin = null, double? lineHeight = null)
    {
        var label = new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = color, Margin = margin ?? new Thickness(0) };
        if (lineHeight is double height)
        {
            label.LineHeight = height;
            label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }
        return label;
    }

    /// <summary>
    /// A translated button whose click runs the action through Run; primary picks the accent look.
    /// </summary>
    Button Button(string key, Func<Task> action, bool primary)
    {
        var button = new Button
        {
            Content = T(key),
            Style = primary ? ButtonStyle(accent, Brushes.White, null) : (Style)FindResource("GhostBtn"),
            Margin = new Thickness(0, 6, 0, 6)
        };
        button.Click += async (_, _) => await Run(action);
        return button;
    }

    /// <summary>
    /// An accent button with text the caller has translated; the caller wires its click.
    /// </summary>
    Button Button(string text) => new() { Content = text, Style = ButtonStyle(accent, Brushes.White, null) };

    /// <summary>
    /// A button with no chrome of its own: the face is all that shows, and the whole face is
    /// clickable.
    /// </summary>
    Button BareButton(UIElement face, Func<Task> action)
    {
        var host = new FrameworkElementFactory(typeof(Border));
        host.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        host.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var button = new Button
        {
            Content = face, Background = Brushes.Transparent, Cursor = Cursors.Hand, FocusVisualStyle = null,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = host }
        };
        button.Click += async (_, _) => await Run(action);
        return button;
    }

    Style ButtonStyle(Brush fill, Brush text, Brush? stroke)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        face.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        face.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        face.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(presenter);
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = face }));
        style.Setters.Add(new Setter(BackgroundProperty, fill));
        style.Setters.Add(new Setter(ForegroundProperty, text));
        style.Setters.Add(new Setter(BorderBrushProperty, stroke ?? Brushes.Transparent));
        style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(stroke == null ? 0 : 1)));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(16, 8, 16, 8)));
        style.Setters.Add(new Setter(FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, .88));
        style.Triggers.Add(hover);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, .5));
        style.Triggers.Add(disabled);
        return style;
    }

    /// <summary>
    /// A vector icon drawn from GlyphData: the paths are laid out on a 24 px grid, stroked with the
    /// brush and scaled to the size.
    /// </summary>
    FrameworkElement Glyph(string name, Brush brush, double size)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(GlyphData(name)), Stroke = brush, StrokeThickness = 1.7,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        return new Viewbox { Width = size, Height = size, Child = new Canvas { Width = 24, Height = 24, Children = { path } }, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Docks the child on the side. A host that already has its fill child (the last one, with no
    /// side of its own) gets the new child before it, so the fill child keeps the rest of the space.
    /// </summary>
    void Dock(Panel host, UIElement child, System.Windows.Controls.Dock side = System.Windows.Controls.Dock.Left)
    {
        DockPanel.SetDock(child, side);
        int count = host.Children.Count;
        if (count > 0 && host.Children[count - 1].ReadLocalValue(DockPanel.DockProperty) == DependencyProperty.UnsetValue)
            host.Children.Insert(count - 1, child);
        else host.Children.Add(child);
    }

    ScrollViewer Scroll(UIElement child) => new()
    {
        Content = child, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
    };

    /// <summary>
    /// A themed text box holding the value; the hint names it for screen readers.
    /// </summary>
    TextBox Field(string value, string hint)
    {
        var field = new TextBox
        {
            Text = value, FontSize = 14, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 12),
            Foreground = ink, CaretBrush = ink, Background = panel, BorderBrush = LineBrush()
        };
        System.Windows.Automation.AutomationProperties.SetName(field, T(hint));
        return field;
    }

    /// <summary>
    /// A form row: the label shows inside the empty input as a hint, and hides once it is filled.
    /// </summary>
    UIElement Field(string label, System.Windows.Controls.Control input)
    {
        var ghost = new TextBlock
        {
            Text = label, FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158)),
            Margin = new Thickness(15, 0, 15, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
        };
        TrackField(input, ghost);
        System.Windows.Automation.AutomationProperties.SetName(input, label);
        return new Grid { Margin = new Thickness(0, 0, 0, 16), Children = { input, ghost } };
    }

    /// <summary>
    /// A login-form text box, sized like the password boxes beside it.
    /// </summary>
    TextBox Input(string placeholder, bool multiline)
    {
        var input = new TextBox
        {
            MinHeight = 46, Padding = new Thickness(13), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        System.Windows.Automation.AutomationProperties.SetName(input, placeholder);
        return input;
    }

    /// <summary>
    /// A search box in a themed frame.
    /// </summary>
    UIElement Input(TextBox box)
    {
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.Foreground = ink;
        box.CaretBrush = ink;
        box.Padding = new Thickness(6);
        return Framed(box.Parent as FrameworkElement ?? box);
    }

    Brush Tint() => BrushOf(isDark ? Color.FromArgb(56, 10, 132, 255) : Color.FromArgb(30, 10, 132, 255));

    Brush LineBrush() => BrushOf(isDark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0));

    Brush ColorBrush(string hex) => BrushOf((Color)ColorConverter.ConvertFromString(hex));

    static Brush BrushOf(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
