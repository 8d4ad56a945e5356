/*
 * Builds conversation lists as a search box followed by matching rows, which are rebuilt on each
 * edit. Devices, Users and Groups modes go to their own fillers; other modes filter conversations
 * by name. In Contacts mode a directory lookup can add an invitation row above the matches. On the
 * Groups page, conversations are narrowed by admin rights rebuilt from memberships and events.
 */
using System.Text.Json.Nodes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// On any page but Groups this returns the full conversation list. On Groups it starts from
    /// conversations where a membership row marks the user as admin, applies admin_changed events,
    /// and keeps rows that are groups or in that set.
    /// </summary>
    List<JsonObject> VisibleConversations()
    {
        if (page != "Groups") return store.Conversations;
        var ids = new HashSet<int>(store.My("is_admin").Select(row => Json.Number(row, "conversation_id")));
        // Only events about the current user with a numeric is_admin count. A value of 1 adds the
        // conversation id and any other number removes it, so for one conversation the last such
        // event in the order Events returns decides.
        foreach (var message in store.Events())
            if (message.Type == "admin_changed" && Json.Number(message.Payload, "user_id") == Json.Number(store.User, "id")
                && int.TryParse(Json.Text(message.Payload, "is_admin"), out var admin))
                { if (admin == 1) ids.Add(Json.Number(message.Payload, "conversation_id")); else ids.Remove(Json.Number(message.Payload, "conversation_id")); }
        return store.Conversations.Where(row => Json.Number(row, "is_group") == 1 || ids.Contains(Json.Number(row, "id"))).ToList();
    }

    async Task FillLists(string mode, StackPanel list)
    {
        if (mode == "Devices") { await FillDevices(list); return; }
        if (mode == "Users" || mode == "Groups") { await FillLocators(mode, list); return; }
        // Chats and Drafts always list every conversation; other modes go through
        // VisibleConversations, which filters only when the page is Groups.
        var rows = mode == "Chats" || mode == "Drafts" ? store.Conversations : VisibleConversations();
        var query = new TextBox { Margin = new Thickness(0) };
        PlaceholderText(query, mode == "Contacts" ? "Nickname" : mode == "Drafts" ? "Draft" : "Conversation");
        // keep counts the children up to and including the query box, so each refill removes only
        // the rows after it and the box keeps its text and focus.
        var keep = list.Children.Count + 1;
        list.Children.Add(Input(query));
        var fills = 0;
        async Task FillRows()
        {
            // A fill that a newer keystroke overtook adds nothing after its search returns.
            var mine = ++fills;
            list.Children.RemoveRange(keep, list.Children.Count - keep);
            var needle = query.Text.Trim();
            // Only Contacts mode queries the user directory, keeping at most its first result.
            // Other modes get an empty list and so never show an invitation row.
            var matches = mode != "Contacts" ? new List<JsonObject>() :
                Json.Rows(await store.Api.Call("locator_search", new JsonObject { ["locator"] = "ralrotra://users", ["query"] = needle, ["limit"] = 1000 })).FirstOrDefault() is { } found ? new List<JsonObject> { found } : new List<JsonObject>();
            if (mine != fills) return;
            var identityMatch = matches.FirstOrDefault();
            var existing = identityMatch is null ? null : store.Member(store.ConversationForIdentity(Json.Text(identityMatch, "identity_id")), store.User);
            // The invitation row appears when the user has no membership in the found identity's
            // conversation, or that membership has contact_added 0.
            if (identityMatch is not null && (existing is null || Json.Number(existing, "contact_added") == 0))
                await FillPeople(list, "Send invitation to", new List<JsonObject> { identityMatch }, async person => {
                    var result = await store.Api.Call("contact_directed_send", new JsonObject { ["identity_id"] = Json.Text(person, "identity_id") });
                    // If the reply is flagged existing, its conversation is opened; otherwise the
                    // workspace is redrawn.
                    if (Json.Flag(result, "existing")) SelectConversation(Json.Number(result, "conversation_id")); else ShowWorkspace();
                });
            // This is a case-insensitive substring match on the name. A blank query trims to
            // empty, which every name contains, so every row shows.
            var matching = rows.Where(row => Json.Name(row).Contains(needle, StringComparison.CurrentCultureIgnoreCase)).ToList();
            foreach (var row in matching)
            {
                var panel = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
                Dock(panel, new Avatar(row) { Margin = new Thickness(10, 0, 0, 0) });
                var open = BareButton(new TextBlock { Text = Json.Name(row), Foreground = accent }, () => { SelectConversation(Json.Number(row, "id")); return Task.CompletedTask; });
                open.Margin = new Thickness(10, 0, 0, 0);
                panel.Children.Add(open);
                list.Children.Add(panel);
            }
        }
        // Every edit refills through Run, and the direct call below draws the first list without
        // waiting for typing.
        query.TextChanged += async (_, _) => await Run(FillRows, true);
        await FillRows();
    }
}
