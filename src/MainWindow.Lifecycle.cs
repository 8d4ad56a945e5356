/*
 * Handles window load, app activation and hiding. Loading restores the stored session, opens the
 * workspace or the login screen, and reports presence; the startup check mode skips the restore.
 * Activation runs Refresh, which reloads conversations and messages, redraws the chat page, and
 * plays a sound or shows a tray notice for new activity while the window is inactive.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    async void WindowLoaded(object? sender, RoutedEventArgs args)
    {
        StartupLog.Write("main-window-loaded");
        if (startupCheck)
        {
            ShowLogin();
            StartRenderingCheck();
            return;
        }

        // Only I/O, API, HTTP and cancellation errors are caught. On those the status is cleared
        // when no user was restored, and loading carries on.
        try { await store.Restore(); }
        catch (Exception error) when (error is IOException or ApiException or HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            if (store.User == null) SetStatus("");
        }

        // The window may have started closing while the restore was awaited.
        if (closing) return;

        if (store.User != null) ShowWorkspace();
        else ShowLogin();
        await SendPresence();
    }

    void ShowForRenderingCheck()
    {
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        Show();
        Activate();
    }

    async void AppActivated(object? sender, EventArgs args)
    {
        if (busy || store.User == null || closing) return;
        await Run(Refresh, true);
    }

    async Task Refresh()
    {
        await OpenPendingContact();
        // The newest id before the refresh is used afterwards to spot messages that are new.
        int newest = store.Messages.LastOrDefault()?.Id ?? 0;
        await store.Refresh();
        List<int> changed = activity.Update(store.Conversations);
        if (page == "Chats") RefreshSidebar();
        if (store.Selected > 0)
        {
            await store.LoadMessages(false);
        }

        // Read marks are sent only while the window is active and on the Chats page.
        if (IsActive && page == "Chats") await store.MarkSelectedRead();

        if (page == "Chats")
        {
            RefreshSidebar();
            RenderMessages();
            RefreshChatIdentity();
        }

        if (store.OutboxError.Length > 0) SetStatus(store.OutboxError);

        bool incomingMessage = store.Messages.Any(message => message.Id > newest && message.Sender != Json.Number(store.User, "id"));
        // The | operator binds tighter than &&, so this reads as !IsActive && (changed.Count > 0 |
        // incomingMessage).
        if (!IsActive && changed.Count > 0 | incomingMessage)
        {
            if (preferences.NotificationSound) SystemSounds.Asterisk.Play();
            if (preferences.DesktopNotifications) tray?.Notify("ObroZo", T("New messages"));
        }
    }

    async void HidePresence(object? sender, EventArgs args)
    {
        // Stops the presence timer, then reports presence with visible forced to false.
        presenceTimer.Stop();
        await SendPresence(false);
    }
}
