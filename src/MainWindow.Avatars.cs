/*
 * Lets the user pick an image for the selected conversation's avatar and uploads it through the
 * store. It then writes the returned URL into the matching cached conversation row, if one exists,
 * and redraws the workspace.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    async Task ChangeConversationAvatar()
    {
        var dialog = new OpenFileDialog { Filter = Avatars.Filter, Title = T("Select an image file") };
        if (dialog.ShowDialog() != true) return;
        var url = await store.ChangeConversationAvatar(dialog.FileName, store.Selected);
        if (store.Conversations.FirstOrDefault(item => Json.Number(item, "id") == store.Selected) is { } conversation)
            conversation["avatar_url"] = url;
        // The avatar cache is cleared before redrawing, so the new image is fetched instead of a
        // cached one.
        Avatar.ClearCache(); ShowWorkspace();
    }
}
