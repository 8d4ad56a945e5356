using ObroZo.Core;
using ObroZo.Stubs;
using Xunit;

namespace ObroZo.Tests;

/// <summary>
/// The chat page's location sharing (send and draft), through Store over the server
/// stand-in.
/// </summary>
public sealed class ChatTests
{
    static int accounts;
    readonly MessengerServer server = new();

    async Task<Store> Register()
    {
        Store store = new(new Api(server));
        await store.Login("chat" + Interlocked.Increment(ref accounts), "correct horse", true, "");
        return store;
    }
    async Task<(Store A, Store B)> Pair()
    {
        Store a = await Register(), b = await Register();
        await a.CreateConversation([Json.Number(b.User, "id")], "", false);
        await b.Refresh();
        await b.Choose(a.Selected);
        return (a, b);
    }

    [Fact]
    public async Task LocationSentThroughChatReadsBackAsLocationText()
    {
        var (a, b) = await Pair();
        int chat = a.Selected;
        // The location goes to the chat it was given, not to the one selected now.
        await a.CreateConversation([Json.Number(b.User, "id")], "Other", true);
        await a.Send(store => new Chat(store).SendLocation(chat, Guid.NewGuid().ToString(), 41, 69));
        await b.LoadMessages();
        Assert.Equal("uzloc1:{\"lat\":41,\"lon\":69}", b.Messages.Single().Text);
    }

    [Fact]
    public async Task LocationDraftSurvivesReopeningTheChat()
    {
        var (a, _) = await Pair();
        int chat = a.Selected;
        Assert.True(a.Send(store => new Chat(store).DraftLocation(chat, "draft-1", -34, 151)).GetAwaiter().GetResult());
        a.CloseChat();
        Assert.Null(a.Draft);
        await a.Choose(chat);
        Assert.Equal(new LocationDraft("draft-1", -34, 151), a.Draft);
        // Sending a location replaces the draft.
        await a.Send(store => new Chat(store).SendLocation(chat, Guid.NewGuid().ToString(), -34, 151));
        Assert.Null(a.Draft);
    }
}
