/*
 * Part of the main window class that supplies icon lookup tables, native title-bar coloring,
 * circular composer tool buttons, page switching and draft saving. These methods read state held
 * on the window. isDark picks the light or dark brushes, and page chooses which view ShowPage
 * builds. store.Selected, drafts, draftTimer and composer together drive SaveDraft. The two name
 * switches take the same icon keys, so one key yields both a symbol file name and a vector path.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Foundation;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any unrecognized name falls back to the chat symbol rather than failing.
    /// </summary>
    private static string SymbolFile(string name) => name switch
    {
        "chat" => "bubble_left_and_bubble_right",
        "people" => "person_2",
        "phone" => "phone",
        "search" => "magnifyingglass",
        "photo" => "photo",
        "gear" => "gearshape",
        "compose" => "square_and_pencil",
        "pin" => "mappin",
        "mic" => "mic",
        "camera" => "camera",
        "clip" => "paperclip",
        "smile" => "face_smiling",
        "info" => "info_circle",
        "video" => "video",
        "send" => "paperplane_fill",
        "chevron" => "chevron_right",
        "back" => "chevron_left",
        "monitor" => "desktopcomputer",
        "key" => "key_fill",
        "lock" => "lock_shield",
        _ => "bubble_left_and_bubble_right"
    };

    /// <summary>
    /// Runs once the native window handle exists, which the DWM calls below need.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            // The handle is read here because it is not available before source initialization.
            nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int off = 0; DwmSetWindowAttribute(handle, 20, ref off, sizeof(int));
            int caption = 0x00F2F2F2; DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
            int titleText = 0x00111111; DwmSetWindowAttribute(handle, 36, ref titleText, sizeof(int));
        }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Returns WPF path markup strings. An unknown name yields a plain square outline, so a missing
    /// key still draws something visible.
    /// </summary>
    private static string GlyphData(string name) => name switch
    {
        "chat" => "M3 6.5h9.2A2.2 2.2 0 0 1 14.4 8.7v4.2a2.2 2.2 0 0 1-2.2 2.2H8.2L5.2 18v-2.9H3A2.2 2.2 0 0 1 .8 12.9V8.7A2.2 2.2 0 0 1 3 6.5z M11 9.2h8.2a2 2 0 0 1 2 2v3.4a2 2 0 0 1-2 2H18v2.2l-2.4-2.2h-4.6a2 2 0 0 1-2-2v-3.4a2 2 0 0 1 2-2z",
        "people" => "M8 8.2a2.6 2.6 0 1 0 0.01 0z M16.2 8.6a2.2 2.2 0 1 0 0.01 0z M3.2 17.2c.4-2.6 2.4-4 4.8-4s4.4 1.4 4.8 4 M13 13.6c1.8-.2 3.6.8 4.4 3.2",
        "phone" => "M6.2 3.2h2.2l1.2 2.8-1.6 1a11 11 0 0 0 5 5l1-1.6 2.8 1.2v2.2a2 2 0 0 1-2.2 2.2A14.2 14.2 0 0 1 4 5.4a2 2 0 0 1 2.2-2.2z",
        "search" => "M10 4.2a5.8 5.8 0 1 0 0.01 0z M14.6 14.6L20 20",
        "photo" => "M3 6.5h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2v-9a2 2 0 0 1 2-2z M2.2 15.5l4-3.6 2.6 2.2 3.2-3.4 5.6 5.2 M13.2 9.2a1.3 1.3 0 1 0 0.01 0z",
        "gear" => "M12 8.2a3.8 3.8 0 1 0 0.01 0z M12 2.4v2.2 M12 19.4v2.2 M4.2 6.4l1.8 1.2 M18 16.4l1.8 1.2 M2.4 12h2.2 M19.4 12h2.2 M4.2 17.6l1.8-1.2 M18 7.6l1.8-1.2",
        "monitor" => "M3 5h18v11H3z M8 20h8 M12 16v4",
        "key" => "M14 6a4 4 0 1 0-3.9 4.9L4 17v3h3l1.2-1.2L10 17l1.2-1.2",
        "lock" => "M7 11V8a5 5 0 0 1 10 0v3 M6 11h12v9H6z",
        "compose" => "M4 16.8V20h3.2L18.2 9 15 5.8z M13.6 7.2l3.2 3.2",
        "pin" => "M12 21s6-5.4 6-10a6 6 0 1 0-12 0c0 4.6 6 10 6 10z M12 11.2a1.6 1.6 0 1 0 0.01 0z",
        "mic" => "M12 3.2a2.6 2.6 0 0 1 2.6 2.6v5.2a2.6 2.6 0 1 1-5.2 0V5.8A2.6 2.6 0 0 1 12 3.2z M6.4 11.2a5.6 5.6 0 0 0 11.2 0 M12 16.8V21",
        "camera" => "M4 8h2.4l1.2-2h6.8l1.2 2H20a1.6 1.6 0 0 1 1.6 1.6v8.2A1.6 1.6 0 0 1 20 19.4H4a1.6 1.6 0 0 1-1.6-1.6V9.6A1.6 1.6 0 0 1 4 8z M12 16.4a3 3 0 1 0 0.01 0z",
        "clip" => "M8 12.2l5.6-5.6a3 3 0 0 1 4.2 4.2l-7.2 7.2a4.2 4.2 0 0 1-6-6l6.6-6.4",
        "smile" => "M12 4.2a7.8 7.8 0 1 0 0.01 0z M8.6 10.2h.01 M15.4 10.2h.01 M8.4 14.2a4.2 4.2 0 0 0 7.2 0",
        "info" => "M12 4.2a7.8 7.8 0 1 0 0.01 0z M12 11v5.2 M12 8.2h.01",
        "video" => "M3 7.2h11.2a1.6 1.6 0 0 1 1.6 1.6v6.4a1.6 1.6 0 0 1-1.6 1.6H3a1.6 1.6 0 0 1-1.6-1.6V8.8A1.6 1.6 0 0 1 3 7.2z M15.8 10.4L21 8v8l-5.2-2.4z",
        "send" => "M5 12h12 M12 6l6 6-6 6",
        "chevron" => "M8 5l6 7-6 7",
        "back" => "M16 5 L10 12 L16 19",
        _ => "M4 4h16v16H4z"
    };

    /// <summary>
    /// Alpha 217 of 255 is about 85% white on dark, and 184 of 255 is about 72% black on light. A
    /// new brush is built on each call.
    /// </summary>
    private Brush ComposerInk() => isDark
        ? new SolidColorBrush(Color.FromArgb(217, 255, 255, 255))
        : new SolidColorBrush(Color.FromArgb(184, 0, 0, 0));

    private Border CircleTool(string icon, string tip, Func<Task> action)
    {
        // A corner radius of half the 42 width makes the border a circle.
        var glyph = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
            Background = isDark ? ColorBrush("#383838") : Brushes.White,
            Child = Glyph(icon, ComposerInk(), 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = .12, Color = Colors.Black }
        };
        var button = BareButton(glyph, action); button.ToolTip = T(tip);
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        stack.Children.Add(button);
        // Only the pin tool gets a 12 by 6 triangle with its point facing down, filled like the
        // circle. The -1 top margin overlaps the circle by a pixel to hide the seam.
        if (icon == "pin") stack.Children.Add(new System.Windows.Shapes.Polygon { Points = [new(0,0), new(12,0), new(6,6)], Fill = isDark ? ColorBrush("#383838") : Brushes.White, Width=12, Height=6, HorizontalAlignment=System.Windows.HorizontalAlignment.Center, Margin=new(0,-1,0,0)});
        // The 5 side margins space adjacent tools 10 apart.
        return new Border { Child = stack, Margin = new Thickness(5,0,5,0) };
    }

    private async Task ShowPage()
    {
        // Only Calls and Shared media are awaited. Any page value not listed, not just Settings,
        // falls through to ShowSettings.
        switch (page)
        {
            case "Chats": ShowChats(); break;
            case "Contacts": ShowPeople(); break;
            case "Calls": await ShowCalls(); break;
            case "Shared media": await ShowMedia(); break;
            case "Search": ShowSearchPage(); break;
            default: ShowSettings(); break;
        }
    }

    private void SaveDraft()
    {
        // Stopping the timer first keeps a pending tick from saving again after this explicit
        // save.
        draftTimer.Stop();
        // Nothing is saved outside the Chats page, or when Selected is zero or negative.
        if (page != "Chats" || store.Selected <= 0) return;
        // The in-memory dictionary is updated before the store, so both hold the same text for
        // that chat.
        drafts[store.Selected] = composer!.Text;
        store.SaveDraft(store.Selected, composer.Text);
    }
}
