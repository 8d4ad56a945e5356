using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    private Task<BitmapSource> LoadAttachmentImage(JsonObject file)
    {
        return attachmentImages.Load(file);
    }

    private async Task OpenPhoto(JsonObject file, InlineImage? photo,
        MouseButtonEventArgs args)
    {
        args.Handled = true;
        // An already decoded inline picture is shown directly without going through Run.
        if (photo?.Picture is not null)
        {
            ShowPhoto(Json.Name(file), photo.Picture);
            return;
        }
        await Run(() => PreviewImage(file), false);
    }

    private async void SaveAttachmentClicked(JsonObject file,
        MouseButtonEventArgs args)
    {
        args.Handled = true;
        await Run(() => SaveAttachment(file), false);
    }

    private async void DeleteAsync(string messageId)
    {
        await Run(async () =>
        {
            if (MessageBox.Show(this, T("Delete") + "?", "RalroTra",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await store.Delete(messageId);
            RenderMessages();
        }, false);
    }

    private void OpenMenu(ContextMenu menu, Border border, MouseButtonEventArgs args)
    {
        menu.PlacementTarget = border;
        menu.IsOpen = true;
        args.Handled = true;
    }
}
