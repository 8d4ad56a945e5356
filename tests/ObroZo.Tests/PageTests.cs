/*
 * Drives the Store members that the contacts, calls and settings pages use, with every account
 * signed up against the MessengerServer made for the running test. Register gives each account a
 * username from a counter shared by all tests, so accounts never collide within a run. The outbox,
 * incoming-call and call-room checks then read server replies through the Json helpers.
 */
using System.Text.Json.Nodes;
using System.Web;
using ObroZo.Core;
using ObroZo.Stubs;
using Xunit;

namespace ObroZo.Tests;

/// <summary>
/// The Store members and call types the contacts, calls and settings pages rely on, through the
/// server stand-in.
/// </summary>
public sealed class PageTests
{
    /// <summary>
    /// Static because xUnit builds a new PageTests for each test. Interlocked keeps the count
    /// atomic, so the third call yields page3.
    /// </summary>
    static int accounts;
    /// <summary>
    /// Each instance gets its own server, so Fail rules and send counts set in one test never reach
    /// another.
    /// </summary>
    readonly MessengerServer server = new();

    async Task<Store> Register()
    {
        Store store = new(new Api(server));
        string username = "page" + Interlocked.Increment(ref accounts);
        await store.Login(username, "correct horse", true, username);
        return store;
    }
    static int Id(Store store) => Json.Number(store.User, "id");

    [Fact]
    public async Task OpenUserReturnsTheDirectChatItOpened()
    {
        Store a = await Register(), b = await Register();
        // OpenUser both returns the direct conversation id and selects it.
        int opened = await a.OpenUser(Id(b));
        Assert.True(opened > 0);
        Assert.Equal(opened, a.Selected);
        Assert.Equal(Id(b), Json.Number(a.Conversations.Single(row => Json.Number(row, "id") == opened), "peer_id"));
        // B sees the row only after refreshing its own list.
        await b.Refresh();
        Assert.Contains(b.Conversations, row => Json.Number(row, "id") == opened);
    }

    [Fact]
    public async Task RetryPendingCountsTheSentMessagesAndAcknowledgeDropsOnlyConfirmedOnes()
    {
        Store a = await Register(), b = await Register();
        int conversation = await a.OpenUser(Id(b));
        // Both sends fail but stay queued. The first retry then sends two and the second finds
        // none.
        server.Fail("messages_send", 503, times: 2);
        await Assert.ThrowsAsync<ApiException>(() => a.Send("one", () => { }));
        await Assert.ThrowsAsync<ApiException>(() => a.Send("two", () => { }));
        Assert.Equal(2, await a.RetryPending());
        Assert.Equal(0, await a.RetryPending());
        await b.Choose(conversation);
        Assert.Equal(["one", "two"], b.Messages.Select(message => message.Text));

        server.Fail("messages_send", 503);
        await Assert.ThrowsAsync<ApiException>(() => a.Send("three", () => { }));
        // Only the unsent "three" lacks a server message id.
        OutboxEntry waiting = Assert.Single(a.OutgoingQueue(), entry => entry.MessageId <= 0);
        // Acknowledging an unconfirmed entry removes nothing. Acknowledging a confirmed one drops
        // the count from 3 to 2.
        a.Acknowledge(waiting.ClientId);
        Assert.Equal(3, a.OutgoingQueue().Count);
        OutboxEntry confirmed = a.OutgoingQueue().First(entry => entry.MessageId > 0);
        a.Acknowledge(confirmed.ClientId);
        Assert.Equal(2, a.OutgoingQueue().Count);
        Assert.DoesNotContain(a.OutgoingQueue(), entry => entry.ClientId == confirmed.ClientId);
        Assert.Contains(a.OutgoingQueue(), entry => entry.ClientId == waiting.ClientId);
    }

    [Fact]
    public async Task IncomingCallsParseOnlyRowsWithAPositiveId()
    {
        Store a = await Register(), b = await Register();
        int conversation = await a.OpenUser(Id(b));
        int call = Json.Number(await a.Api.Call("calls", new JsonObject { ["action"] = "start", ["conversation_id"] = conversation, ["kind"] = "video" }), "call_id");
        // OfType drops the rows that Parse turned into null, and Single needs exactly one ringing
        // call.
        IncomingCall ringing = Assert.Single(Json.Rows(await b.Api.Call("calls", null, new() { ["action"] = "incoming" }), "calls").Select(IncomingCall.Parse).OfType<IncomingCall>());
        Assert.Equal((call, Json.Text(a.User, "display_name"), "video"), (ringing.Id, ringing.Name, ringing.Kind));
        Assert.Equal("audio", IncomingCall.Parse(new JsonObject { ["id"] = call, ["kind"] = "audio" })!.Kind);
        // An id of 0 parses to null. A bare id and kind are otherwise enough, as the audio row
        // above shows.
        Assert.Null(IncomingCall.Parse(new JsonObject { ["id"] = 0, ["kind"] = "audio" }));
    }

    [Fact]
    public void CallRoomAddressStaysOnTheOriginAndEscapesItsValues()
    {
        // Left unescaped, these characters would split the query, walk the path or add a fragment.
        string peer = "Ann & Bob/../?call_id=9#x";
        Uri address = CallRoom.Address(12, 34, "video", "pt", true, peer);
        Assert.Equal(("https", Api.Origin.Host, true, "/web/call-room.php"), (address.Scheme, address.Host, address.IsDefaultPort, address.AbsolutePath));
        Assert.Equal("", address.Fragment);
        var query = HttpUtility.ParseQueryString(address.Query);
        // Exactly six keys come back, in this order. A leaked & or ? in peer would add more, and
        // true comes back as dark.
        Assert.Equal("conversation_id,call_id,kind,lang,theme,peer", string.Join(",", query.AllKeys));
        Assert.Equal(["12", "34", "video", "pt", "dark", peer], query.AllKeys.Select(key => query[key]));
    }
}
