using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Text.Json.Nodes;
using Windows.Foundation.Metadata;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using System.Runtime.InteropServices.WindowsRuntime;
namespace ObroZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Debounced people search for the Contacts page: each call takes a new ticket, and only the
    /// newest call that is still on Contacts after the wait and after the server reply rebuilds
    /// peopleList.
    /// </summary>
    async Task SearchPeople()
    {
        // Incrementing the shared counter makes every earlier pending search see a mismatched
        // ticket and quit.
        var ticket = ++contactSearch;
        var text = peopleQuery.Text;
        try
        {
            // The short pause lets a burst of keystrokes collapse into one server request.
            await Task.Delay(250);
        }
        catch(TaskCanceledException)
        {
            return;
        }
        if(ticket != contactSearch || page != "Contacts")return;
        List<JsonObject> users;
        try
        {
            // A blank query never reaches the server; it becomes an empty list so the hint note is
            // shown below.
            users = text.Trim().Length == 0 ? new List<JsonObject>() : Core.Json.Rows(await store.Api.Call("users_search",null,new Dictionary<string,string>{["q"]=text.Trim()}),"users");
        }
        catch(Exception ex)
        {
            // On failure the error goes to the status line and the previous results stay on
            // screen.
            SetStatus(ex.Message);
            return;
        }
        // Checked again after the network call, since a newer search may have started or the page
        // changed while this one was waiting on the server.
        if(ticket != contactSearch || page != "Contacts")return;
        peopleList.Children.Clear();
        // The signed-in user is removed by id, so a query matching only yourself ends with
        // "Nothing found".
        users = users.Where(user => Core.Json.Number(user,"id") != Core.Json.Number(store.User,"id")).ToList();
        if(users.Count == 0)
        {
            peopleList.Children.Add(CenterNote(text.Trim().Length == 0 ? "Search by username to find people." : "Nothing found"));
            return;
        }
        foreach(var user in users)
        {
            var id = Core.Json.Number(user,"id");
            var row = PersonRow(Core.Json.Name(user),"@"+Core.Json.Text(user,"username"),Core.Json.Text(user,"avatar_url"));
            // Clicking a person creates a conversation with just that user's id and then switches
            // to the Chats page.
            row.MouseLeftButtonUp += async(_,_) => await Run(async() =>
            {
                await store.CreateConversation([id]);
                page = "Chats";
                ShowWorkspace();
            });
            peopleList.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds a four-column grid whose cells are kept square-ish by a handler on the window's
    /// SizeChanged, so each call adds one more handler.
    /// </summary>
    UniformGrid StickerGrid()
    {
        var grid = new UniformGrid{Columns=4};
        SizeChanged += (_,_) =>
        {
            // Example: a grid 424 wide gives (424-24)/4 = 100; at 200 wide, 176/4 = 44 is raised
            // to the 48 minimum.
            var size = Math.Max(48,(grid.ActualWidth-24)/4);
            foreach(var child in grid.Children)
                if(child is FrameworkElement element)
                    element.Height = size;
        };
        return grid;
    }

    /// <summary>
    /// Rebuilds the preview panel from a message: its text if any, then a clickable tile for the
    /// first image or audio attachment that has a key.
    /// </summary>
    void MessagePreview(StackPanel preview,JsonObject message)
    {
        preview.Children.Clear();
        var text = Core.Json.Text(message,"text");
        if(text.Length > 0)
            preview.Children.Add(Text(text,12,false));
        // && binds tighter than ||, so both the image branch and the audio branch require a
        // non-empty key.
        var file = Core.Json.Array(message,"attachments")?.OfType<JsonObject>().FirstOrDefault(item => Core.Json.Text(item,"content_type").StartsWith("image/",StringComparison.OrdinalIgnoreCase) && Core.Json.Text(item,"key").Length > 0 || Core.Json.Text(item,"content_type").StartsWith("audio/",StringComparison.OrdinalIgnoreCase) && Core.Json.Text(item,"key").Length > 0);
        if(file != null)
        {
            var voice = Core.Json.Text(file,"content_type").StartsWith("audio/",StringComparison.OrdinalIgnoreCase);
            var border = new Border
            {
                Background = ActiveBrush,
                BorderBrush = GlassStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(0,4,0,0),
                Cursor = Cursors.Hand
            };
            if(voice)
            {
                var clip = new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(4)};
                clip.Children.Add(new TextBlock{Text="▶",Foreground=BrushOf(TextPrimaryColor),Margin=new Thickness(0,0,6,0),VerticalAlignment=VerticalAlignment.Center});
                // The label uses file_name, falls back to filename, and finally to "Voice
                // message".
                clip.Children.Add(Text(Core.Json.Text(file,"file_name",Core.Json.Text(file,"filename","Voice message")),12,false));
                border.Child = clip;
            }
            else
            {
                var image = new Image
                {
                    Width=360,
                    Height=175,
                    Stretch=System.Windows.Media.Stretch.UniformToFill
                };
                border.Child = image;
                // The load is not awaited, so the preview appears at once and the image fills in
                // when the bitmap arrives.
                _ = ShowPreviewImage(image,() => attachmentImages.Load(file));
            }
            border.MouseLeftButtonUp += async(_,_) =>
            {
                // Voice tiles play the clip; image tiles save the attachment instead.
                if(voice && Core.Json.Text(file,"key").Length > 0)
                    await Run(() => PlayAudio(file));
                else
                    await Run(() => SaveAttachment(file));
            };
            preview.Children.Add(border);
        }
    }

    static async Task ShowPreviewImage(Image image,Func<Task<BitmapSource>> load)
    {
        image.Source = await load();
    }

    /// <summary>
    /// Debounced global search: after 200 ms the newest call lists conversations whose name
    /// contains the text, then matching history messages.
    /// </summary>
    async Task Search(string text)
    {
        var ticket = ++searchTicket;
        var searchText = text.Trim();
        await Task.Delay(200);
        if(ticket != searchTicket || page != "Search")return;
        searchResults.Children.Clear();
        if(searchText.Length == 0)
        {
            searchResults.Children.Add(CenterNote("Search conversations and messages."));
            return;
        }
        // History search runs on the thread pool, and afterwards only the ticket is rechecked, not
        // the page.
        var matches = await Task.Run(() => store.SearchHistory(searchText));
        if(ticket != searchTicket)return;
        foreach(var row in store.Conversations.Where(row => Core.Json.Name(row).Contains(searchText,StringComparison.CurrentCultureIgnoreCase)))
        {
            var line = Text(Core.Json.Name(row),15,false);
            line.Margin = new Thickness(0,8,0,8);
            line.Cursor = Cursors.Hand;
            line.MouseLeftButtonUp += async(_,_) => await Run(async() =>
            {
                await store.Choose(Core.Json.Number(row,"id"));
                page = "Chats";
                ShowWorkspace();
            });
            searchResults.Children.Add(line);
        }
        foreach(var match in matches)
        {
            // Example: a 200-character message shows its first 180 characters plus an ellipsis.
            var snippet = match.Message.Text.Length > 180 ? match.Message.Text[..180]+"…" : match.Message.Text;
            // Attachment-only messages show their attachment names joined by commas.
            if(snippet.Length == 0)snippet = string.Join(", ",match.Message.Attachments.Select(file => Core.Json.Name(file)));
            var line = Text(snippet,14,false);
            line.Margin = new Thickness(8,8,8,8);
            line.Cursor = Cursors.Hand;
            line.MouseLeftButtonUp += async(_,_) => await Run(async() =>
            {
                await store.Choose(match.Conversation);
                page = "Chats";
                ShowWorkspace();
                // Deferred through the dispatcher so the chat's message borders exist before the
                // one whose Tag equals the message id is scrolled into view.
                Dispatcher.BeginInvoke(() => messageList.Children.OfType<Border>().FirstOrDefault(item => item.Tag is int id && id == match.Message.Id)?.BringIntoView());
            });
            searchResults.Children.Add(line);
        }
        // Reached only when neither a conversation name nor a message matched.
        if(searchResults.Children.Count == 0)
            searchResults.Children.Add(CenterNote("Nothing found"));
    }
}
