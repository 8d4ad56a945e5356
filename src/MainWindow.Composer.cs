/*
 * Builds the visual for one chat message and its right-click menu. NewMessageBubble decides
 * ownership by comparing the sender with the signed-in user id. It renders attachments, text,
 * reaction pills, the time, an online dot and delivery ticks. Clicks toggle the shared
 * selectedMessages set and call RenderMessages. Reacting, from a pill or a menu item, writes the
 * reaction into the composer and goes through SendMessage. MessageMenu gives stored messages
 * reactions, copy, select, edit and delete, and gives a message without a positive id retry and
 * discard.
 */
using System.Media;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;

namespace ObroZo;

public sealed partial class MainWindow
{
    Border NewMessageBubble(ObroZo.Core.ChatMessage message)
    {
        bool mine = message.Sender == Json.Number(store.User, "id");
        var background = mine ? FindResource("Brand") as System.Windows.Media.Brush : System.Windows.Media.Brushes.White;
        var bubble = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, MaxWidth = mine ? 340 : 430, CornerRadius = new CornerRadius(8), Background = background, Padding = new Thickness(15, 13, 15, 11), Margin = new Thickness(0, 4, 0, 1), BorderThickness = mine ? new Thickness(0) : new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Black, Tag = message.Id };
        var stack = new StackPanel();
        stack.MouseRightButtonUp += (sender, args) => OpenContextMenu(bubble, args);
        bubble.ContextMenu = MessageMenu(message);
        // stickerOnly starts true for blank text and stays true only while every file is an image
        // with no extracted text. Blank text with no files also leaves it true.
        bool stickerOnly = string.IsNullOrWhiteSpace(message.Text);
        foreach (JsonNode? file in Json.Array(message.Data, "files"))
        {
            stickerOnly &= Json.String(file, "mime_type").StartsWith("image/", StringComparison.OrdinalIgnoreCase) && ObroZo.Media.MessageText.Extract(message.Data, file).Length == 0;
            AttachmentMedia.Render(stack, file, new Thickness(0, 0, 0, 6), mine ? System.Windows.Media.Brushes.White : FindResource("Brand") as System.Windows.Media.Brush);
        }
        // A sticker-only bubble drops its background, border and padding and narrows to 168.
        if (stickerOnly)
        {
            bubble.Background = System.Windows.Media.Brushes.Transparent;
            bubble.BorderThickness = new Thickness(0);
            bubble.Padding = new Thickness(0);
            bubble.MaxWidth = 168;
        }
        if (!string.IsNullOrWhiteSpace(message.Text))
        {
            // A deleted message with non-blank text shows a fixed notice in italics at reduced
            // opacity instead of its text.
            stack.Children.Add(new TextBlock { Text = message.Deleted ? "This message was deleted" : message.Text, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 14, Foreground = stickerOnly ? System.Windows.Media.Brushes.Black : mine ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black, FontStyle = message.Deleted ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, Opacity = message.Deleted ? .75 : 1 });
        }
        // Counts for the four reaction kinds, indexed by reaction id minus one. Ids outside 1 to 4
        // are ignored, and when an id repeats the larger count is kept.
        int[] reactionCounts = new[] { 0, 0, 0, 0 };
        foreach (JsonNode? item in Json.Array(message.Data, "reactions"))
            if (Json.Number(item, "reaction_id") is int id && id > 0 && id <= reactionCounts.Length) reactionCounts[id - 1] = Math.Max(reactionCounts[id - 1], Json.Number(item, "count"));
        int knownReactions = reactionCounts.Where(x => x > 0).Sum();
        // Any reaction_count above the sum of the known counts is treated as anonymous and put
        // into the first kind with no count. For example, counts 3,0,2,0 with reaction_count 7
        // leave 2 anonymous, giving 3,2,2,0. If all four kinds have counts, the extra is dropped.
        int anonymousReactions = Math.Max(0, Json.Number(message.Data, "reaction_count") - knownReactions);
        if (anonymousReactions > 0)
        {
            for (int i = 0; i < reactionCounts.Length; i++)
            {
                if (reactionCounts[i] > 0) continue;
                reactionCounts[i] = anonymousReactions;
                break;
            }
        }
        if (reactionCounts.Any(x => x > 0))
        {
            var reactions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            for (int i = 0; i < reactionCounts.Length; i++)
            {
                if (reactionCounts[i] <= 0) continue;
                int reaction = i + 1;
                var pill = new Border { Background = mine ? new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)) : new SolidColorBrush(Color.FromRgb(232, 236, 240)), CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 3, 8, 3), Margin = new Thickness(0, 0, 5, 0) };
                pill.Child = UiKit.Text(UiText.Reaction(reaction) + " " + reactionCounts[i], 13, System.Windows.FontWeights.Normal, mine ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black);
                pill.ToolTip = T("Click to change reaction");
                pill.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking a pill replaces the composer text with that reaction and sends it like
                // a normal message.
                pill.MouseLeftButtonUp += (_, _) => { composer.Text = UiText.Reaction(reaction); SendMessage(); };
                reactions.Children.Add(pill);
            }
            stack.Children.Add(reactions);
        }
        var time = new TextBlock { Text = FormatMessageDate(message.When) + (Json.Bool(message.Data, "edited") ? " • " + T("edited") : ""), FontSize = 11, Foreground = stickerOnly ? System.Windows.Media.Brushes.Gray : mine ? new SolidColorBrush(Color.FromArgb(185, 255, 255, 255)) : System.Windows.Media.Brushes.Gray, TextAlignment = TextAlignment.Right };
        var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The online dot shows only on others' messages, and only when the sender is among the
        // active group members and marked connected. With no member list there is no dot.
        if (!mine && (store.ActiveGroupMembers?.Any(member => Json.Number(member, "id") == message.Sender && Json.Bool(member, "connected")) ?? false))
            bottom.Children.Add(UiKit.Text("🟢 ", 12, System.Windows.FontWeights.Normal, System.Windows.Media.Brushes.Gray));
        bottom.Children.Add(time);
        bubble.Tag = message;
        // Selected messages get a thicker blue border in place of the default one.
        if (selectedMessages.Contains(message.Id))
        {
            bubble.BorderBrush = new SolidColorBrush(Color.FromRgb(31, 139, 255));
            bubble.BorderThickness = new Thickness(2);
        }
        bubble.MouseLeftButtonUp += (_, _) =>
        {
            // Add returns false when the id is already present, so one click toggles selection.
            // The whole list is then re-rendered to redraw the borders.
            if (!selectedMessages.Add(message.Id)) selectedMessages.Remove(message.Id);
            RenderMessages();
        };
        // Delivery marks show only on your own messages that have a server id.
        if (mine && message.Id > 0)
        {
            int read = Math.Max(0, Json.Number(message.Data, "read_count"));
            // The received count is clamped between the read count and the recipient count, the
            // latter never below the read count. For example, read 2, received 1 and recipients 3
            // give received 2.
            int received = Math.Clamp(Json.Number(message.Data, "received_count"), read, Math.Max(read, Json.Number(message.Data, "recipient_count")));
            // Shows two ticks when read, one when received, and a dot otherwise. The mark is
            // brighter when the id is at or below other_last_read_message_id of the selected
            // conversation.
            bottom.Children.Add(new TextBlock { Text = read > 0 ? " ✓✓" : received > 0 ? " ✓" : " •", FontSize = 11, Foreground = store.Selected > 0 && message.Id <= Json.Number(store.Conversations.FirstOrDefault(conversation => Json.Number(conversation, "id") == store.Selected), "other_last_read_message_id") ? System.Windows.Media.Brushes.WhiteSmoke : new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)) });
        }
        stack.Children.Add(bottom);
        bubble.Child = stack;
        return bubble;
    }

    static string? MessageAttributionName(ObroZo.Core.ChatMessage? message, bool group, bool mine)
    {
        string name = message?.SenderName.Trim() ?? "";
        // A name is returned only for others' messages in group chats, and never for a name
        // containing @.
        return group && !mine && name.Length > 0 && !name.Contains("@") ? name : null;
    }

    static string CopyableTextWithExtracts(ObroZo.Core.ChatMessage message)
    {
        List<string> parts = [];
        if (!string.IsNullOrWhiteSpace(message.Text)) parts.Add(message.Text.Trim());
        foreach (JsonNode? file in Json.Array(message.Data, "files"))
        {
            string text = ObroZo.Media.MessageText.Extract(message.Data, file);
            if (text.Length > 0) parts.Add(text);
        }
        return string.Join(Environment.NewLine, parts);
    }

    void OpenContextMenu(Border bubble, MouseButtonEventArgs args)
    {
        // The menu is placed against the window. Handled stops the right-click from travelling
        // further.
        if (bubble.ContextMenu == null) return;
        bubble.ContextMenu.PlacementTarget = this;
        bubble.ContextMenu.IsOpen = true;
        args.Handled = true;
    }

    ContextMenu MessageMenu(ObroZo.Core.ChatMessage message)
    {
        var menu = new ContextMenu();
        bool mine = message.Sender == Json.Number(store.User, "id");
        // Only messages with a positive id get the full menu. All others get Retry sending and
        // Delete attempt.
        if (message.Id > 0)
        {
            // The four items use reaction ids 1 to 4, the same ids NewMessageBubble counts.
            for (int i = 0; i < 4; i++)
            {
                int reaction = i + 1;
                var item = new MenuItem { Header = UiText.Reaction(reaction), Icon = UiKit.Icon(null, UiText.Reaction(reaction), 18, 15, 1, System.Windows.HorizontalAlignment.Center) };
                item.Click += (_, _) => { composer.Text = UiText.Reaction(reaction); SendMessage(); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var copy = new MenuItem { Header = T("Copy text"), Icon = UiKit.Icon(null, T("Copy text"), 18, 9, .5, System.Windows.HorizontalAlignment.Center) };
            copy.Click += (_, _) => System.Windows.Clipboard.SetText(CopyableTextWithExtracts(message));
            menu.Items.Add(copy);
            var mark = new MenuItem { Header = selectedMessages.Contains(message.Id) ? T("Deselect") : T("Select"), Icon = UiKit.Icon(null, T("Select message"), 18, 10, .9, System.Windows.HorizontalAlignment.Center) };
            mark.Click += (_, _) => { if (!selectedMessages.Add(message.Id)) selectedMessages.Remove(message.Id); RenderMessages(); };
            menu.Items.Add(mark);
            if (mine)
            {
                var edit = new MenuItem { Header = T("Edit message"), Icon = UiKit.Icon(null, "✎", 18, 11, 1, System.Windows.HorizontalAlignment.Center) };
                edit.Click += async (_, _) =>
                {
                    // Prompt returning null skips the edit. After an edit the messages are
                    // re-rendered before a silent refresh.
                    string? replacement = Prompt(T("Edit message"), message.Text);
                    if (replacement != null) await Run(async () => { await store.Edit(message, replacement); RenderMessages(); await store.RefreshSilently(); });
                };
                var delete = new MenuItem { Header = T("Delete message"), Icon = UiKit.Icon(null, "✕", 18, 9, 1, System.Windows.HorizontalAlignment.Center) };
                delete.Click += async (_, _) =>
                {
                    // Deletion goes ahead only after a Yes in the confirmation box.
                    if (MessageBox.Show(T("Delete this message?"), T("Delete message"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    await Run(async () => { await store.Delete(message); RenderMessages(); await store.RefreshSilently(); });
                };
                menu.Items.Add(edit);
                menu.Items.Add(delete);
            }
            return menu;
        }
        var retry = new MenuItem { Header = T("Retry sending"), Icon = UiKit.Icon(null, "↻", 18, 8, 1, System.Windows.HorizontalAlignment.Center) };
        retry.Click += async (_, _) => await Run(async () => { 
            // Retry posts the text and file ids again to the selected conversation, with a Retry
            // built from MessagePolicy.Key(), and then reloads the messages.
            _ = await store.Request("POST", "/api/messenger/conversations/" + store.Selected + "/messages", new { type = 0, content = message.Text, attachments = Json.Ids(message.Data, "files"), comment_id = 0 }, new ObroZo.Core.Retry(MessagePolicy.Key()));
            await store.LoadMessages();
        });
        var discard = new MenuItem { Header = T("Delete attempt"), Icon = UiKit.Icon(null, "✕", 18, 6, 1, System.Windows.HorizontalAlignment.Center) };
        discard.Click += async (_, _) => await Run(async () => { await store.DiscardFailed(message); RenderMessages(); });
        menu.Items.Add(retry);
        menu.Items.Add(discard);
        return menu;
    }
}
