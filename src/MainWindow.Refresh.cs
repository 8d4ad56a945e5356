/*
 * Reports presence to the server. A timer tick handler and the load and hide paths call
 * SendPresence, which PUTs a visible flag unless no user is signed in or the window is closing.
 */
using System.Media;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObroZo.Core;
using ObroZo.Media;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Slider = System.Windows.Controls.Slider;
using TextBox = System.Windows.Controls.TextBox;

namespace ObroZo;

public sealed partial class MainWindow
{
    async void UpdatePresence(object? sender, EventArgs args) => await SendPresence();

    async Task SendPresence(bool? forceVisible = null)
    {
        if (store.User == null || closing) return;
        // forceVisible true always reports visible and false always hidden. Null reports visible
        // only while the Chats page is showing.
        bool visible = forceVisible == true || forceVisible != false && page == "Chats";
        await Run(() => store.Request("PUT", "/api/messenger/presence", new { visible }));
    }
}
