using System.Text.Json.Nodes;
using ObroZo.Core;
using ObroZo.Stubs;
using Xunit;

namespace ObroZo.Tests;

/// <summary>
/// The window's start over the core: several accounts kept, switched and removed; presence; the
/// activity that drives new-message notifications.
/// </summary>
public sealed class SessionTests
{
    const string Password = "correct horse";
    readonly MessengerServer server = new();

    static int Id(JsonObject? user) => Json.Number(user, "id");

    [Fact]
    public async Task AccountsAreKeptSwitchedAndRemoved()
    {
        Vault.Remove("sessions");
        Store store = new(new Api(server));
        await store.Login("ada", Password, true, "Ada");
        int ada = Id(store.User);
        Assert.Single(store.Sessions);

        store.AddSession();
        Assert.Null(store.User);
        await store.Login("bob", Password, true, "Bob");
        int bob = Id(store.User);
        List<AccountSession> both = store.Sessions;
        Assert.Equal([bob, ada], both.Select(session => Id(session.User)));
        Assert.Same(store.User, both[0].User);

        // The kept account becomes current with its own session: the server answers it as Ada.
        await store.Api.Call("conversations_create", new JsonObject { ["type"] = "direct", ["title"] = "", ["member_ids"] = new JsonArray(ada) });
        store.SwitchSession(ada);
        Assert.Equal(ada, Id(store.User));
        await store.Refresh();
        int direct = Json.Number(Assert.Single(store.Conversations), "id");
        // The switched account sends with its own device, and the other account reads it.
        await store.Choose(direct);
        await store.Send("hello Bob", () => { });
        Assert.Equal(ada, Id((await store.Api.Call("me"))["user"] as JsonObject));
        Assert.Equal([ada, bob], store.Sessions.Select(session => Id(session.User)));

        // Signing out removes the current account only; the kept one can still be switched to, and
        // a restart restores it.
        await store.Logout();
        Assert.Equal([bob], store.Sessions.Select(session => Id(session.User)));
        store.SwitchSession(bob);
        Assert.Equal(bob, Id(store.User));
        await store.Choose(direct);
        Assert.Equal("hello Bob", Assert.Single(store.Messages).Text);
        Store restarted = new(new Api(server));
        await restarted.Restore();
        Assert.Equal(bob, Id(restarted.User));
        Assert.Equal([bob], restarted.Sessions.Select(session => Id(session.User)));
    }

    [Fact]
    public async Task PresenceReachesTheServerAndNewMessagesShowAsActivity()
    {
        Store ada = new(new Api(server)), bob = new(new Api(server));
        await ada.Login("ada", Password, true, "Ada");
        await bob.Login("bob", Password, true, "Bob");
        await ada.CreateConversation([Id(bob.User)], "", false);
        async Task<bool> AdaOnline() => Json.Flag(Json.Rows(await bob.Api.Call("conversation_members", null, new() { ["conversation_id"] = ada.Selected.ToString() }), "members").Single(member => Id(member) == Id(ada.User)), "is_online");

        await ada.Request("PUT", "/api/messenger/presence", new { visible = false });
        Assert.False(await AdaOnline());
        await ada.Request("PUT", "/api/messenger/presence", new { visible = true });
        Assert.True(await AdaOnline());
        // A retry posts nothing itself: the queue is sent as it was encrypted.
        await ada.Request("POST", $"/api/messenger/conversations/{ada.Selected}/messages", new { content = "plain" });
        Assert.Equal(0, server.Count("messages_send"));

        // Messages unread at sign-in are not new: the first update only takes the snapshot.
        ConversationActivity activity = new();
        await ada.Send("before", () => { });
        await bob.Refresh();
        Assert.Empty(activity.Update(bob.Conversations));
        await ada.Send("hello", () => { });
        await bob.Refresh();
        Assert.Equal([ada.Selected], activity.Update(bob.Conversations));
        await bob.Refresh();
        Assert.Empty(activity.Update(bob.Conversations));
    }
}
