/*
 * Sends the composed message and manages the strip of pending attachments. Enter in the composer
 * sends when store.ShouldSend allows it. Queued attachments are uploaded one at a time in the
 * background, and the strip is redrawn with a remove badge on each item.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;

namespace ObroZo;

public sealed partial class MainWindow
{
    async void SendMessage(object? sender = null, RoutedEventArgs? args = null)
    {
        await Run(async () =>
        {
            // The finally redraws the pending strip and the message list even when Send throws, so
            // a failed send still shows its result.
            try
            {
                await Send();
            }
            finally { UpdatePending(); RenderMessages(); }
        });
    }

    void ComposerKey(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter) return;
        // ShouldSend receives whether Shift is held and decides whether Enter sends. Only then is
        // the key marked handled; otherwise Enter is left to the text box.
        if (store.ShouldSend(false, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0))
        {
            args.Handled = true;
            SendMessage();
        }
    }

    void UpdatePendingQueue()
    {
        RenderPending();
        _ = Run(UploadAttachments, background: true);
    }

    async Task UploadAttachments()
    {
        // Nothing is uploaded while the queue is empty or no conversation is selected.
        if (store.Pending.Count == 0 || store.Selected <= 0) return;
        foreach (var item in store.Pending)
        {
            // Items that already have a file are skipped, so a second pass uploads only what is
            // left. A result without an id leaves file null, and a later pass tries that item
            // again.
            if (item.file != null) continue;
            byte[] bytes = await File.ReadAllBytesAsync(item.path);
            JsonObject? file = await store.Upload(Path.GetFileName(item.path), bytes);
            if (file?["id"] != null) item.file = file;
        }
        RenderPending();
    }

    void RenderPending()
    {
        pending.Children.Clear();
        pending.Visibility = store.Pending.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var item in store.Pending)
        {
            if (item.file != null) AttachmentMedia.Render(pending, item.file, new Thickness(6), FindResource("Brand") as System.Windows.Media.Brush);
            int id = item.id;
            var badge = new Button { Cursor = System.Windows.Input.Cursors.Hand, Content = "✕", Width = 20, Height = 20, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(124, -212, 4, 0), Padding = new Thickness(0) };
            // The badge removes the attachment by its id and then calls UpdatePending to refresh
            // the queue.
            badge.PreviewMouseLeftButtonUp += (_, _) =>
            {
                store.RemoveAttachment(id);
                UpdatePending();
            };
            pending.Children.Add(badge);
        }
    }
}
