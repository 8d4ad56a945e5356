using System.IO;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// The Contacts page: the username search of SearchPeople, with the list modes of FillLists
    /// above its results.
    /// </summary>
    private void ShowPeople()
    {
        DockPanel shell = new() { Background = panel, Margin = new(18) };
        var (searchHost, box) = SearchBar("Search by username");
        searchHost.Margin = new(0, 0, 0, 12);
        Dock(shell, searchHost, System.Windows.Controls.Dock.Top);
        StackPanel rows = new();
        WrapPanel modes = new() { Margin = new(0, 0, 0, 12) };
        foreach (string mode in new[] { "Contacts", "Users", "Groups", "Drafts", "Chats" })
        {
            // FillLists appends to the list, so the results of the search or another mode are
            // cleared first.
            Button chip = BareButton(new TextBlock { Text = T(mode), Foreground = accent, FontSize = 14 }, async () =>
            {
                rows.Children.Clear();
                await FillLists(mode, rows);
            });
            chip.Margin = new(0, 0, 18, 0);
            modes.Children.Add(chip);
        }
        Dock(shell, modes, System.Windows.Controls.Dock.Top);
        shell.Children.Add(Scroll(rows));
        (peopleQuery, peopleList) = (box, rows);
        content.Content = shell;
        peopleQuery.TextChanged += async (_, _) => await SearchPeople();
        rows.Children.Add(CenterNote("Search by username to find people."));
    }

    /// <summary>
    /// The Search page: Search(string) looks through the decrypted history and the conversation
    /// titles as the text changes.
    /// </summary>
    private void ShowSearchPage()
    {
        DockPanel shell = new() { Background = panel, Margin = new(24) };
        var (searchHost, box) = SearchBar("Search conversations");
        Dock(shell, searchHost, System.Windows.Controls.Dock.Top);
        StackPanel results = new();
        shell.Children.Add(Scroll(results));
        searchResults = results;
        content.Content = shell;
        results.Children.Add(CenterNote("Search conversations and messages."));
        box.TextChanged += async (_, _) => await Run(() => Search(box.Text), true);
    }

    /// <summary>
    /// Adds the heading and one row per person (picture and name); a click on the name runs the
    /// action for that person. An empty list adds nothing.
    /// </summary>
    Task FillPeople(StackPanel list, string heading, List<JsonObject> people, Func<JsonObject, Task> action)
    {
        if (people.Count == 0) return Task.CompletedTask;
        list.Children.Add(Note(heading));
        foreach (var person in people)
        {
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            Dock(row, new Avatar(person) { Margin = new Thickness(10, 0, 0, 0) });
            var open = BareButton(new TextBlock { Text = Json.Name(person), Foreground = accent }, () => action(person));
            open.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(open);
            list.Children.Add(row);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a ralrotra://user?identity_id=… link: the conversation that carries the identity, or
    /// else a direct chat with the person found under it.
    /// </summary>
    async Task Start(string link)
    {
        var identity = HttpUtility.ParseQueryString(new Uri(link).Query)["identity_id"] ?? "";
        var conversation = store.ConversationForIdentity(identity);
        if (conversation > 0) await store.Choose(conversation);
        else if (Json.Rows(await store.Api.Call("common_search", null, new JsonObject { ["query"] = identity, ["types"] = "user", ["limit"] = 200 }))
            .FirstOrDefault(person => Json.Text(person, "identity_id") == identity && Json.Number(person, "id") != Json.Number(store.User, "id")) is { } person)
            await store.OpenUser(Json.Number(person, "id"));
        else throw new IOException("Contact not found");
        page = "Chats";
        ShowWorkspace();
    }

    /// <summary>
    /// A file is delivered once a message of the open chat carries it, and undelivered when it never
    /// got a server id; one still on its way is neither.
    /// </summary>
    bool Delivered(JsonObject file) => store.Messages.Any(message => message.Attachments.Any(sent => Json.Number(sent, "id") == Json.Number(file, "id")));
    bool Undelivered(JsonObject file) => Json.Number(file, "id") <= 0;
}
