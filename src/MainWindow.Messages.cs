/*
 * Builds and refreshes the chat window's WPF content: the conversation sidebar, the strip of
 * pending attachments, and the message list with its selection bar. It also drives sending and
 * attachment picking. Each render method clears its panel and rebuilds it from the store's current
 * state, so it can be called again after any change. Handlers on the built elements change the
 * store, the preferences or the shared selectedMessages set, then call the matching render method
 * again. RenderMessages skips the rebuild when a signature of the messages and the selection is
 * unchanged. Send touches the composer only if the same conversation and composer are still
 * current when the store's callback runs.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObroZo.Core;
using Microsoft.Win32;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole sidebar. It lists only conversations whose archived state matches
    /// archiveOpen and whose name contains filter, ignoring case. For example, with archiveOpen
    /// false and filter "la", a non-archived chat named "Plans" is listed and an archived one is
    /// not.
    /// </summary>
    private void RefreshSidebar()
    {
        // The flag stays raised during Clear and the SelectedItem assignment, both of which can
        // change the list's selection. The finally block lowers it even if building an item
        // throws.
        updatingList = true;
        try
        {
            conversationList.Items.Clear();
            // The query is lazy and is only evaluated by the foreach below.
            var chats = store.Conversations.Where(row =>
                preferences.ArchivedChats.Contains(ArchiveKey(Json.Number(row, "id"))) == archiveOpen &&
                Json.Name(row).Contains(filter, StringComparison.CurrentCultureIgnoreCase));
            foreach (var row in chats)
            {
                var stack = new StackPanel
                {
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                stack.Children.Add(Text(Json.Name(row), 15, true));
                // A type of "group" gets the group label; any other or missing type gets the
                // encrypted label.
                var subtitle = Text(T(Json.Text(row, "type") == "group" ? "Group conversation" : "Encrypted conversation"), 12);
                subtitle.Foreground = muted;
                subtitle.Margin = new Thickness(0, 6, 0, 0);
                stack.Children.Add(subtitle);
                var layout = new DockPanel { Margin = new Thickness(12) };
                Dock(layout, new Avatar(Json.Name(row), Json.Text(row, "avatar_url"), accent, 44), System.Windows.Controls.Dock.Left);
                // The unread badge is added only for a positive count, so zero shows nothing.
                if (Json.Number(row, "unread_count") > 0)
                {
                    var chip = new System.Windows.Controls.Border
                    {
                        Background = accent,
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(7, 3, 7, 3),
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    chip.Child = new TextBlock
                    {
                        Text = Json.Number(row, "unread_count").ToString(),
                        Foreground = Brushes.White,
                        FontSize = 12,
                        FontWeight = FontWeights.Bold
                    };

                    // The avatar and badge are docked before the text stack is added last, so the
                    // stack fills the space left between them.
                    Dock(layout, chip, System.Windows.Controls.Dock.Right);
                }
                layout.Children.Add(stack);
                
                // The open conversation's row gets the tinted background, and further down it also
                // becomes the list's selected item.
                var selected = Json.Number(row, "id") == store.Selected;
                var border = new System.Windows.Controls.Border
                {
                    Background = selected ? Tint() : Brushes.Transparent,
                    CornerRadius = new CornerRadius(14),
                    Child = layout
                };
                // Tag carries the conversation id for code that reads the selected item.
                var item = new ListBoxItem { Content = border, Tag = Json.Number(row, "id"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                var menu = new ContextMenu();
                var archive = new MenuItem { Header = T(archiveOpen ? "Unarchive" : "Archive") };
                archive.Click += (_, _) =>
                {
                    var key = ArchiveKey(Json.Number(row, "id"));
                    // Remove returns false when the key is absent, in which case it is added. One
                    // handler therefore both archives and unarchives. The change is saved, and the
                    // chat is closed if it is the one that is open.
                    if (!preferences.ArchivedChats.Remove(key)) preferences.ArchivedChats.Add(key);
                    preferences.Save(); if (store.Selected == Json.Number(row, "id")) store.CloseChat(); ShowChats();
                };
                menu.Items.Add(archive);
                item.ContextMenu = menu;
                conversationList.Items.Add(item);
                if (Json.Number(row, "id") == store.Selected)
                    conversationList.SelectedItem = item;
            }
            // A disabled placeholder appears when the filter or the archive view leaves nothing to
            // show, so it cannot be selected.
            if (conversationList.Items.Count == 0)
            {
                conversationList.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = T("No conversations yet"),
                        Foreground = muted,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 24, 0, 24)
                    },
                    IsEnabled = false,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                });
            }
        }
        finally
        {
            updatingList = false;
        }
    }

    /// <summary>
    /// The uploader is captured before the dialog opens. The free slot count is 8 minus the files
    /// already pending: with 5 pending, 3 slots remain, and picking 4 files throws. Every file is
    /// size-checked against 26214400 bytes (25 × 1024 × 1024) before any upload starts, so one
    /// oversized file aborts the whole batch. Exceptions reach the caller.
    /// </summary>
    private async Task PickAttachments(bool imagesOnly)
    {
        var upload = store.CaptureAttachmentUploader();
        var remainingSlots = 8 - store.PendingFiles.Count;
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = imagesOnly
                ? "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp"
                : "All files|*.*"
        };
        // A cancelled dialog returns without changing anything.
        if (dialog.ShowDialog(this) != true) return;
        if (dialog.FileNames.Length > remainingSlots)
            throw new IOException("Maximum 8 attachments per message");
        foreach (var file in dialog.FileNames)
            if (new FileInfo(file).Length > 26214400L)
                throw new IOException("File exceeds the 25 MB limit");
        try
        {
            // Uploads run one at a time, and the strip is refreshed after each one so progress
            // shows as it happens.
            foreach (var file in dialog.FileNames)
            {
                await upload(file);
                UpdatePending();
            }
        }
        finally
        {
            UpdatePending();   // shows any files that uploaded before a later one failed
        }
    }

    /// <summary>
    /// Wraps an icon in a round 36 px button with a faint background and a translated tooltip. The
    /// outer border adds a 4 px left gap between neighbouring chips.
    /// </summary>
    private Border HeaderChip(string icon, string tip, Func<Task> action)
    {
        var bubble = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0)),
            Child = Glyph(icon, ink, 15)
        };
        var button = BareButton(bubble, action); button.ToolTip = T(tip);
        return new Border { Child = button, Margin = new Thickness(4, 0, 0, 0) };
    }

    /// <summary>
    /// Rebuilds the pending-attachment strip. With no pending files the panel is left empty, so the
    /// strip's margin disappears too.
    /// </summary>
    private void UpdatePending()
    {
        pending.Children.Clear();
        if (store.PendingFiles.Count == 0) return;
        var strip = new WrapPanel { Margin = new Thickness(22, 8, 22, 0) };
        foreach (var file in store.PendingFiles)
        {
            // The id is captured per file so that each remove badge's closure removes its own
            // attachment.
            var id = Json.Number(file, "id");
            var item = new Grid { Width = 64, Height = 64, Margin = new Thickness(4) };
            // Images get a live thumbnail. Other files get a glyph: the mic for voice files, the
            // photo glyph for everything else.
            var thumb = new System.Windows.Controls.Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0)),
                Child = IsImage(file) ? new InlineImage(() => attachmentImages.Load(file), "", Json.Name(file)) { Width = 64, Height = 64 }
                    : Glyph(IsVoice(file) ? "mic" : "photo", muted, 22),
                ClipToBounds = true
            };
            item.Children.Add(thumb);
            // The negative top and right margins make the badge overhang the tile's corner.
            var remove = new System.Windows.Controls.Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, -4, 0),
                Child = new TextBlock { Text = "×", Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center }
            };
            remove.MouseLeftButtonUp += (_, _) => { store.RemoveAttachment(id); UpdatePending(); };
            remove.ToolTip = $"{T("Remove attachment")}: {Json.Name(file)}";
            item.Children.Add(remove);
            strip.Children.Add(item);
        }
        pending.Children.Add(strip);
    }

    /// <summary>
    /// The conversation, the text and the composer instance are captured before the await, because
    /// the user may switch chats or keep typing while the send is in progress.
    /// </summary>
    private async Task Send()
    {
        var conversation = store.Selected;
        var submitted = composer.Text;
        var expectedComposer = composer;
        await store.Send(submitted, () =>
        {
            // The callback does nothing if another conversation or another composer became current
            // in the meantime.
            if (store.Selected != conversation || !ReferenceEquals(composer, expectedComposer))
                return;
            // The composer is cleared only if its text still equals what was submitted, so text
            // typed after pressing send is kept. The draft timer is stopped and the conversation's
            // saved draft is dropped along with it.
            if (composer.Text == submitted)
            {
                composer.Clear();
                draftTimer.Stop();
                drafts.Remove(conversation);
            }
            UpdatePending();
        });
        // The message list is re-rendered and scrolled only if the user is still in the chat the
        // message went to.
        if (store.Selected == conversation)
        {
            RenderMessages();
            messageScroll.ScrollToEnd();
        }
    }

    private void RenderMessages()
    {
        if (store.Selected == 0)
        {
            messageList.Children.Clear();
            messageList.Children.Add(Text(T("Select a conversation"), 22));
            return;
        }

        chatTitle.Text = ChatTitle();

        // Selected ids that are no longer among the loaded messages are dropped, so counts and
        // copies cover only visible messages.
        selectedMessages.IntersectWith(store.Messages.Select(message => message.Id));

        // The signature covers each message's id, locked flag, text, attachment count and
        // selection state, plus HasOlder. A change to any other field, such as the date, does not
        // trigger a rebuild.
        var signature = string.Join("|", store.Messages.Select(message => $"{message.Id}:{message.Locked}:{message.Text}:{message.Attachments.Count}:{selectedMessages.Contains(message.Id)}")) + store.HasOlder;
        // The title is updated above even when the rebuild is skipped here.
        if (signature == messageSignature)
            return;
        // Measured before the list is cleared: the user counts as at the bottom when within 60 px
        // of it, or on the first render while the old signature is still empty.
        var atBottom = messageScroll.ScrollableHeight - messageScroll.VerticalOffset < 60 || messageSignature.Length == 0;
        messageSignature = signature;
        messageList.Children.Clear();
        if (store.HasOlder)
            messageList.Children.Add(Button("Load earlier messages", async () => { await store.LoadMessages(true); RenderMessages(); }, false));
        if (selectedMessages.Count > 0)
        {
            var actions = new WrapPanel();
            actions.Children.Add(Text($"{T("Selected")}: {selectedMessages.Count}", 14));
            actions.Children.Add(Button("Copy selected", () =>
            {
                // Copied messages appear in store order, not in the order they were selected.
                Clipboard.SetText(string.Join(Environment.NewLine, store.Messages.Where(message => selectedMessages.Contains(message.Id)).Select(message => CopyableText(message))));
                return Task.CompletedTask;
            }, false));
            actions.Children.Add(Button("Delete selected", DeleteSelected, false));
            actions.Children.Add(Button("Deselect", () =>
            {
                selectedMessages.Clear();
                RenderMessages();
                return Task.CompletedTask;
            }, false));
            messageList.Children.Add(actions);
        }
        foreach (var m in store.Messages)
        {
            var content = new StackPanel { MaxWidth = 520 };
            // A message is "mine" when its sender equals the signed-in user's id. Mine is
            // right-aligned with the blue tint.
            var mine = m.Sender == Json.Number(store.User, "id");
            var time = Text(Clock(m.Date), 10);
            time.Foreground = muted;
            time.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // Text with this prefix is treated as a shared location. If parsing fails, the raw
            // text is shown instead.
            if (m.Text.StartsWith("uzloc1:", StringComparison.Ordinal))
            {
                var coordinates = ParseLocation(m.Text);
                if (coordinates is not null)
                {
                    var (latitude, longitude) = coordinates.Value;
                    var map = new MapView { Width = 240, Height = 168, MinHeight = 0, IsHitTestVisible = false };
                    map.SetCenter(new GeoPoint(latitude, longitude));
                    var location = new System.Windows.Controls.Border
                    {
                        Width = 240, Height = 168, CornerRadius = new CornerRadius(16),
                        ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Hand,
                        Child = map
                    };
                    // Handled keeps the click from toggling the selection. Invariant formatting
                    // keeps a dot as the decimal separator whatever the current culture is.
                    location.MouseLeftButtonUp += (_, args) => { args.Handled = true; Process.Start(new ProcessStartInfo(FormattableString.Invariant($"https://www.openstreetmap.org/?mlat={latitude}&mlon={longitude}#map=16/{latitude}/{longitude}")) { UseShellExecute = true }); };
                    content.Children.Add(location);
                }
                else
                {
                    content.Children.Add(Text(m.Text, 14));
                }
            }
            else if (m.Text.Length > 0 && m.Text != "Attachment")
            {
                // Empty text and the literal "Attachment" show no text block. Locked text goes
                // through T, while unlocked text is shown exactly as sent.
                content.Children.Add(MessageText(m.Locked ? T(m.Text) : m.Text));
            }
            foreach (var file in m.Attachments)
            {
                // Voice is checked before image, so a file matching both renders as a voice
                // bubble.
                if (IsVoice(file))
                    content.Children.Add(VoiceBubble(file));
                else if (IsImage(file))
                {
                    var photo = new InlineImage(() => attachmentImages.Load(file), T("Loading…"), T("Preview unavailable")) { Width = 220, Height = 160 };
                    var previewGrid = new Grid { Width = 220, Height = 160 };
                    previewGrid.Children.Add(photo);

                    var download = new System.Windows.Controls.Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Cursor = System.Windows.Input.Cursors.Hand, Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 8, 8), Child = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 7 3 V 11 M 3 8 L 7 13 L 11 8"), Stroke = Brushes.White, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Width = 14, Height = 14, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                    // Handled stops the card's open-photo handler from also running. "Downloaded"
                    // is shown only when a non-empty path comes back.
                    download.MouseLeftButtonUp += async (_, args) => { args.Handled = true; await Run(async () => { if (await store.DownloadAttachment(file) is { Length: > 0 }) StatusText.Text = T("Downloaded"); }); };
                    previewGrid.Children.Add(download);

                    var card = new System.Windows.Controls.Border { Width = 220, Height = 160, CornerRadius = new CornerRadius(12), ClipToBounds = true, Background = new SolidColorBrush(Color.FromArgb(18, 100, 130, 160)), Cursor = System.Windows.Input.Cursors.Hand, Child = previewGrid };
                    // Handled stops the click from reaching the message border, whose handler
                    // would otherwise toggle the selection. The image is marked as viewed only
                    // after it was opened and only if the attachment has an id.
                    card.MouseLeftButtonUp += async (_, args) => { await OpenPhoto(file, photo, args); if (Json.NullableNumber(file, "id") is { } attachmentId) await Run(() => store.MarkAttachmentViewed(attachmentId), true); };
                    content.Children.Add(card);
                }
                else
                {
                    // Other files get a download button. If the saved file has an image extension,
                    // it is previewed after download.
                    var download = Button("↓ " + Json.Name(file), async () => { if (await store.DownloadAttachment(file) is { Length: > 0 } path) { StatusText.Text = T("Downloaded"); if (ImageExtensions.Contains(System.IO.Path.GetExtension(path))) PreviewReceivedImage(path); } }, false);
                    content.Children.Add(download);
                }
            }
            content.Children.Add(time);
            if (m.Locked)
                content.Children.Add(Glyph("lock", muted, 12));
            var border = new System.Windows.Controls.Border
            {
                Child = content,
                Tag = m.Id,
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(16),
                Background = mine ? new SolidColorBrush(Color.FromArgb(31, 10, 132, 255)) : new SolidColorBrush(Color.FromArgb(13, 0, 0, 0)),
                BorderBrush = accent,
                BorderThickness = new Thickness(selectedMessages.Contains(m.Id) ? 2 : 0)
            };
            border.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var menu = new ContextMenu();
            var copy = new MenuItem { Header = T("Copy") };
            copy.Click += (_, _) => Clipboard.SetText(CopyableText(m));
            menu.Items.Add(copy);
            var select = new MenuItem { Header = T(selectedMessages.Contains(m.Id) ? "Deselect" : "Select") };
            select.Click += (_, _) => { if (!selectedMessages.Add(m.Id)) selectedMessages.Remove(m.Id); RenderMessages(); };
            menu.Items.Add(select);
            if (m.Sender == Json.Number(store.User, "id"))
            {
                var delete = new MenuItem { Header = T("Delete") };
                delete.Click += (_, _) => _ = RequestDeleteMessages(new[] { m.Id });
                menu.Items.Add(delete);
            }
            border.ContextMenu = MessageMenu(m);
            // Clicking a bubble toggles its selection: Add returns false when the id is already
            // selected, in which case it is removed. The list is then re-rendered with the new
            // outline and bar.
            border.MouseLeftButtonUp += (_, _) => { if (!selectedMessages.Add(m.Id)) selectedMessages.Remove(m.Id); RenderMessages(); };
            border.Margin = new Thickness(0, 0, 0, 18);
            messageList.Children.Add(border);
        }
        if (atBottom)
        {
            // Scrolling is queued at Loaded priority so it runs after layout, once
            // ScrollableHeight includes the new children.
            Dispatcher.BeginInvoke(() => messageScroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private Panel MessageText(string value)
    {
        var panel = new WrapPanel { MaxWidth = 500 };
        var matches = Regex.Matches(value, @"https?://[^\s]+|@[A-Za-z0-9_]{2,}");
        int position = 0;
        foreach (Match match in matches)
        {
            if (match.Index > position) panel.Children.Add(Text(value[position..match.Index], 14));
            var text = Text(match.Value, 14); text.Foreground = accent; text.Cursor = System.Windows.Input.Cursors.Hand;
            // Mentions open the username without its @. Other matches are launched through the
            // shell, which opens them in the default handler.
            text.MouseLeftButtonUp += (_, args) => { args.Handled = true; if (match.Value.StartsWith("@", StringComparison.Ordinal)) OpenUsernameInChat(match.Value[1..]); else Process.Start(new ProcessStartInfo(match.Value) { UseShellExecute = true }); };
            panel.Children.Add(text);
            // Advancing past the match leaves only the text between matches for the next plain
            // run.
            position = match.Index + match.Length;
        }
        if (position < value.Length) panel.Children.Add(Text(value[position..], 14));
        return panel;
    }
}
