/*
 * Builds shared pieces of the settings and workspace views: the connected-devices list with revoke
 * buttons, a toggle-switch check box, captioned notes, framed inputs and primary buttons. It also
 * holds static image caches and a generator that turns code point ranges into emoji strings. The
 * device list loads asynchronously and draws only if the user is still on its settings page.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    async Task FillDevices(StackPanel detail)
    {
        var rows = Json.Rows(await store.Api.Call("devices_list"), "devices");
        // The page is checked after the await because the user may have moved elsewhere while
        // devices_list ran. The old content stays until the new rows are ready.
        if (settingsPage != "Connected devices" || page != "Settings") return;
        detail.Children.Clear();
        foreach (var row in rows)
        {
            var panel = new DockPanel();
            Dock(panel, Glyph("monitor", accent, 22), System.Windows.Controls.Dock.Left);
            var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
            text.Children.Add(Text(Json.Name(row), 15, true));
            var stateLine = Text(Json.Text(row, "status") + " · " + Json.Text(row, "last_seen_at"), 12, false);
            stateLine.Foreground = muted;
            text.Children.Add(stateLine);
            // Revoke is offered only for active devices that are neither flagged current nor
            // carrying this client's device id.
            if (!Json.Flag(row, "current") && Json.Text(row, "device_uid") != store.Api.DeviceId && Json.Text(row, "status") == "active")
            {
                var uid = Json.Text(row, "device_uid"); var label = Json.Name(row);
                var revoke = BareButton(new TextBlock { Text = T("Revoke device"), Foreground = Brushes.IndianRed, Margin = new Thickness(0, 6, 0, 0) },
                    async () => {
                        // Nothing is sent unless the user answers Yes; after devices_revoke,
                        // ShowSettings rebuilds the page.
                        if (MessageBox.Show(this, T("Revoke device") + " «" + label + "»?", "RalroTra", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        await store.Api.Call("devices_revoke", new JsonObject { ["device_uid"] = uid }); ShowSettings();
                    });
                revoke.HorizontalAlignment = HorizontalAlignment.Left;
                text.Children.Add(revoke);
            }
            panel.Children.Add(text);
            // The card tint is the accent colour at alpha 10 of 255, a faint blue.
            detail.Children.Add(new Border { Child = panel, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(10, 10, 132, 255)) });
        }
    }

    /// <summary>
    /// Returns a check box restyled as a switch: a rounded track in the muted brush, a white knob,
    /// and the caption beside them. When IsChecked is true, the trigger paints the track named
    /// SwitchTrack in the accent colour and moves SwitchThumb to the right edge.
    /// </summary>
    CheckBox Check(string key, bool value, Action<bool> changed)
    {
        var box = new CheckBox { Content = T(key), IsChecked = value, Margin = new Thickness(0, 8, 0, 8), Foreground = ink, Cursor = Cursors.Hand };
        var track = new FrameworkElementFactory(typeof(Border), "SwitchTrack");
        track.SetValue(WidthProperty, 40.0); track.SetValue(HeightProperty, 24.0);
        track.SetValue(MarginProperty, new Thickness(0, 0, 12, 0));
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        track.SetValue(Border.BackgroundProperty, muted);
        var knob = new FrameworkElementFactory(typeof(Border), "SwitchThumb");
        knob.SetValue(WidthProperty, 18.0); knob.SetValue(HeightProperty, 18.0);
        knob.SetValue(MarginProperty, new Thickness(3));
        knob.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        knob.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        knob.SetValue(Border.BackgroundProperty, Brushes.White);
        track.AppendChild(knob);
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.AppendChild(track);
        var caption = new FrameworkElementFactory(typeof(ContentPresenter));
        caption.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // An underscore in the caption marks an access key, as on a standard check box.
        caption.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        panel.AppendChild(caption);
        var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = panel };
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty, accent, "SwitchTrack"));
        on.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right, "SwitchThumb"));
        template.Triggers.Add(on);
        box.Template = template;
        // changed runs on Click, which user clicks and keyboard toggles raise but setting
        // IsChecked in code does not. An indeterminate (null) state is reported as false.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    DockPanel IconNote(string icon, string key)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        Dock(panel, Glyph(icon, accent, 16), System.Windows.Controls.Dock.Left);
        var text = Note(key); text.Margin = new Thickness(10, 0, 0, 0); panel.Children.Add(text);
        return panel;
    }

    TextBlock Note(string key)
    {
        var text = Text(T(key), 14, false);
        text.Foreground = muted; text.Margin = new Thickness(0, 8, 0, 8);
        return text;
    }

    /// <summary>
    /// Clears the control's own margin and stretches it, so the rounded frame alone sets the
    /// spacing and width.
    /// </summary>
    Border Framed(FrameworkElement box)
    {
        box.Margin = new Thickness(0);
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        var frame = new Border { Child = box, CornerRadius = new CornerRadius(8), Background = panel,
            BorderBrush = LineBrush(), BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 12) };
        return frame;
    }

    /// <summary>
    /// A full-width BareButton with an accent face and a white, translated label.
    /// </summary>
    Button Primary(string label, Func<Task> action)
    {
        var face = new Border { Background = accent, CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10) };
        face.Child = new TextBlock { Text = T(label), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 15 };
        var button = BareButton(face, action);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// Switches to the Settings page and redraws the whole workspace.
    /// </summary>
    void RebuildSettings() { page = "Settings"; ShowWorkspace(); }

    /// <summary>
    /// Static, so these caches are shared by every window instance for the life of the process.
    /// </summary>
    static readonly Dictionary<string,BitmapImage> SymbolCache = new();
    static readonly Dictionary<string,BitmapSource> EmojiCache = new();

    /// <summary>
    /// Expands inclusive code point ranges into one string per usable character. Overlapping ranges
    /// produce repeats, which FillEmojis removes with Distinct.
    /// </summary>
    internal static string[] Emoji(params (int First, int Last)[] ranges)
    {
        var values = new List<string>();
        foreach (var range in ranges)
        for (var value = range.First; value <= range.Last; value++)
        {
            // Skin-tone modifiers U+1F3FB to U+1F3FF are skipped, as are values Rune rejects:
            // surrogates from 0xD800 to 0xDFFF and anything above 0x10FFFF.
            if (value is >= 0x1F3FB and <= 0x1F3FF || !Rune.IsValid(value)) continue;
            var rune = new Rune(value);
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(rune.Value);
            // Control characters and code points unassigned in the runtime's Unicode tables are
            // skipped.
            if (category == System.Globalization.UnicodeCategory.Control || category == System.Globalization.UnicodeCategory.OtherNotAssigned) continue;
            var character = rune.ToString();
            // Below 0x1F000, a U+FE0F variation selector is appended to request emoji
            // presentation. For example, 0x2600 yields U+2600 U+FE0F, while 0x1F600 stays a single
            // character.
            if (value < 0x1F000) character += "\uFE0F";
            values.Add(character);
        }
        return values.ToArray();
    }
}
