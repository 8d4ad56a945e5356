/*
 * Lets the user pick an image and uploads it as their own avatar through the store. It stores the
 * returned URL on the signed-in user row, clears the avatar cache and rebuilds the settings view.
 */
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    async Task ChangeAvatar()
    {
        var dialog = new OpenFileDialog { Filter = Avatars.Filter, Title = T("Select an image file") };
        if (dialog.ShowDialog() != true) return;
        var url = await store.ChangeAvatar(dialog.FileName);
        store.User!["avatar_url"] = url; Avatar.ClearCache(); ShowSettings();
    }
}
