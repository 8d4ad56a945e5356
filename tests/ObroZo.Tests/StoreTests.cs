/*
 * Checks the client core end to end by driving one or more Store objects, each with its own Api
 * over the MessengerServer made for the running test. The tests cover sign-up, sign-in, messaging,
 * attachments, voice notes, paging, drafts, search, outbox retries, profiles and error mapping.
 * Register creates a new account, SignIn opens a second Store on an existing one, and Pair puts
 * two accounts in one direct conversation that both have selected. File writes uploads into a
 * temporary folder for each test instance. Bytes repeats its content for a given seed, so
 * downloads can be compared byte for byte.
 */
using System.Text;
using System.Text.Json.Nodes;
using ObroZo.Core;
using ObroZo.Stubs;
using Xunit;

namespace ObroZo.Tests;

/// <summary>
/// What the core does, through Store as the program wires it up (an Api over the server stand-in,
/// then Login), with several accounts on one server.
/// </summary>
public sealed class StoreTests
{
    /// <summary>
    /// Every account shares one password, so SignIn can reuse it.
    /// </summary>
    const string Password = "correct horse";
    /// <summary>
    /// Static so usernames stay unique across the per-test instances that xUnit creates.
    /// </summary>
    static int accounts;
    readonly MessengerServer server = new();
    /// <summary>
    /// Each test instance gets its own folder for the files it hands to the uploaders.
    /// </summary>
    readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("obrozo-files-");

    async Task<Store> Register(string? name = null)
    {
        Store store = new(new Api(server));
        string username = "user" + Interlocked.Increment(ref accounts);
        // true registers a new account. The display name falls back to the username when none is
        // given.
        await store.Login(username, Password, true, name ?? username);
        return store;
    }
    async Task<Store> SignIn(Store account)
    {
        Store store = new(new Api(server));
        // false with an empty name signs in to the existing account, found by the username held in
        // its User.
        await store.Login(Json.Text(account.User, "username"), Password, false, "");
        return store;
    }
    static int Id(Store store) => Json.Number(store.User, "id");
    /// <summary>A and B in a direct conversation, both with it selected.</summary>
    async Task<(Store A, Store B, int Conversation)> Pair()
    {
        Store a = await Register(), b = await Register();
        // Creating the conversation selects it on A. B must Refresh to learn of it before it can
        // choose it.
        await a.CreateConversation([Id(b)], "", false);
        await b.Refresh();
        await b.Choose(a.Selected);
        return (a, b, a.Selected);
    }
    /// <summary>
    /// Returns the full path, which is what the avatar calls and uploaders take.
    /// </summary>
    string File(string name, byte[] bytes) { string path = Path.Combine(folder.FullName, name); System.IO.File.WriteAllBytes(path, bytes); return path; }
    /// <summary>
    /// A seeded Random gives the same bytes for the same seed, so content sent and downloaded can
    /// be compared.
    /// </summary>
    static byte[] Bytes(int length, int seed) { byte[] bytes = new byte[length]; new Random(seed).NextBytes(bytes); return bytes; }

    [Fact]
    public async Task AccountRegistersSignsInAgainRestoresAndLogsOut()
    {
        Store first = await Register("Ada");
        Assert.True(Id(first) > 0);
        Assert.Equal("Ada", Json.Text(first.User, "display_name"));
        // A second sign-in to the same account yields the same user id.
        Store again = await SignIn(first);
        Assert.Equal(Id(first), Id(again));
        // A new Store picks up the saved session without logging in.
        Store restored = new(new Api(server));
        await restored.Restore();
        Assert.Equal(Id(first), Id(restored));

        // A wrong password throws ApiException carrying the server's message.
        ApiException wrong = await Assert.ThrowsAsync<ApiException>(() => new Store(new Api(server)).Login(Json.Text(first.User, "username"), "wrong password", false, ""));
        Assert.Equal("Invalid username or password", wrong.Message);

        await restored.Logout();
        Assert.Null(restored.User);
        // Logout also clears the stored session, so the next Restore finds no user.
        Assert.Null(Vault.Read("session"));
        Store none = new(new Api(server));
        await none.Restore();
        Assert.Null(none.User);
    }

    [Fact]
    public async Task DirectAndGroupMembersReadDecryptedText()
    {
        var (a, b, direct) = await Pair();
        await a.Send("hello Bob", () => { });
        // B decrypts A's text. Locked being false shows B's device had a key.
        await b.LoadMessages();
        Assert.Equal(["hello Bob"], b.Messages.Select(m => m.Text));
        Assert.All(b.Messages, m => { Assert.False(m.Locked); Assert.Equal(Id(a), m.Sender); });
        // The direct conversation between the same two people is reused.
        await b.CreateConversation([Id(a)], "", false);
        // The existing id is selected again instead of a new conversation.
        Assert.Equal(direct, b.Selected);

        Store c = await Register();
        await a.CreateConversation([Id(b), Id(c)], "Team", true);
        int group = a.Selected;
        Assert.NotEqual(direct, group);
        // targetConversation sends to the group even though B still has the direct conversation
        // selected.
        await b.Send("from Bob", () => { }, targetConversation: group);
        await a.Send("hello team", () => { });
        await c.Refresh();
        Assert.Contains(c.Conversations, row => Json.Number(row, "id") == group && Json.Text(row, "title") == "Team");
        await c.Choose(group);
        // Both messages arrive in send order, with senders B then A.
        Assert.Equal(["from Bob", "hello team"], c.Messages.Select(m => m.Text));
        Assert.Equal([Id(b), Id(a)], c.Messages.Select(m => m.Sender));
    }

    [Fact]
    public async Task EditedMessageShowsTheNewTextOnBothSides()
    {
        var (a, b, _) = await Pair();
        await a.Send("see you at 5", () => { });
        await a.Send("bring the map", () => { });
        await b.LoadMessages();
        // Editing updates A's own list at once, without a reload.
        await a.Edit(a.Messages[0], "see you at 6");
        Assert.Equal(["see you at 6", "bring the map"], a.Messages.Select(m => m.Text));
        await b.LoadMessages();
        Assert.Equal(["see you at 6", "bring the map"], b.Messages.Select(m => m.Text));
        // The server flags the changed row as edited.
        Assert.True(Json.Bool(b.Messages[0].Data, "edited"));
    }

    [Fact]
    public async Task AttachmentIsDownloadedAndDecryptedByTheOtherSideOnlyUpToEightFiles()
    {
        var (a, b, conversation) = await Pair();
        byte[] content = Bytes(5000, 1);
        // The uploader only stages the file in PendingFiles. Send then takes the staged files and
        // clears the list.
        await a.CaptureAttachmentUploader()(File("report.pdf", content));
        Assert.Single(a.PendingFiles);
        await a.Send("the report", () => { });
        Assert.Empty(a.PendingFiles);

        await b.LoadMessages();
        ChatMessage message = Assert.Single(b.Messages);
        Assert.Equal("the report", message.Text);
        JsonObject file = Assert.Single(message.Attachments);
        Assert.Equal("report.pdf", Json.Text(file, "original_name"));
        // Download fetches and decrypts the file, and afterwards its key sits among the cached
        // attachments.
        Assert.Equal(content, await b.Download(file));
        Assert.Contains(b.CachedAttachments(), cached => Json.Number(cached, "id") == Json.Number(file, "id") && Json.Text(cached, "key").Length > 0);

        // The new uploader starts from an empty PendingFiles. The ninth file throws and the count
        // stays at 8.
        Func<string, Task> upload = a.CaptureAttachmentUploader();
        for (int i = 0; i < 8; i++) await upload(File($"photo{i}.png", Bytes(100, i)));
        IOException limit = await Assert.ThrowsAsync<IOException>(() => upload(File("ninth.png", Bytes(100, 9))));
        Assert.Equal("Maximum 8 attachments per message", limit.Message);
        Assert.Equal(8, a.PendingFiles.Count);
    }

    [Fact]
    public async Task VoiceNoteKeepsItsSizeWindowAndEightSecondSpacing()
    {
        var (a, b, _) = await Pair();
        Func<byte[], Action, Task> send = a.CaptureVoiceSender();
        int accepted = 0;
        // Both these sizes are refused before the accept callback runs.
        await Assert.ThrowsAsync<IOException>(() => send(Bytes(799, 1), () => accepted++));
        await Assert.ThrowsAsync<IOException>(() => send(Bytes(2_097_119, 2), () => accepted++));
        byte[] voice = Bytes(4000, 3);
        await send(voice, () => accepted++);
        // A second note straight after the accepted one is refused by the spacing rule, so
        // accepted stays 1.
        IOException spacing = await Assert.ThrowsAsync<IOException>(() => send(Bytes(4000, 4), () => accepted++));
        Assert.Equal("Wait a moment before another voice message", spacing.Message);
        Assert.Equal(1, accepted);

        await b.LoadMessages();
        JsonObject file = Assert.Single(Assert.Single(b.Messages).Attachments);
        // The note arrives as one audio/mp4 attachment holding the exact bytes sent.
        Assert.Equal("audio/mp4", Json.Text(file, "mime_type"));
        Assert.Equal(voice, await b.Download(file));
    }

    [Fact]
    public async Task OlderPagesDeletionsAndReadReceiptsReachTheOtherSide()
    {
        // With two messages per page, three sends need two pages. The first load gives the newest
        // two and sets HasOlder.
        server.PageLimit = 2;
        var (a, b, conversation) = await Pair();
        foreach (string text in new[] { "one", "two", "three" }) await a.Send(text, () => { });
        await b.LoadMessages();
        Assert.Equal(["two", "three"], b.Messages.Select(m => m.Text));
        Assert.True(b.HasOlder);
        // true fetches the older page and puts it before the loaded messages.
        await b.LoadMessages(true);
        Assert.Equal(["one", "two", "three"], b.Messages.Select(m => m.Text));
        Assert.False(b.HasOlder);

        // The deletion reaches B on its next load.
        await a.Delete(a.Messages.Single(m => m.Text == "two").Id);
        await b.LoadMessages();
        Assert.Equal(["one", "three"], b.Messages.Select(m => m.Text));

        await b.Refresh();
        // Two messages stay unread after the deletion: one and three.
        Assert.Equal(2, Json.Number(b.Conversations.Single(row => Json.Number(row, "id") == conversation), "unread_count"));
        await b.MarkSelectedRead();
        await b.Refresh();
        Assert.Equal(0, Json.Number(b.Conversations.Single(row => Json.Number(row, "id") == conversation), "unread_count"));
        await a.Refresh();
        // After B marks the conversation read, A sees B's last-read id as the newest message B
        // holds.
        Assert.Equal(b.Messages.Max(m => m.Id), Json.Number(a.Conversations.Single(row => Json.Number(row, "id") == conversation), "other_last_read_message_id"));
    }

    [Fact]
    public async Task DraftsSurviveSignInAndHistoryIsSearchable()
    {
        var (a, b, conversation) = await Pair();
        await a.Send("the quick brown fox", () => { });
        await a.Send("lazy dog", () => { });
        await a.CaptureAttachmentUploader()(File("invoice.pdf", Bytes(100, 2)));
        await a.Send("", () => { });
        await b.LoadMessages();
        // Drafts are kept per conversation and survive a new sign-in to the same account.
        b.SaveDraft(conversation, "reply later");
        Assert.Equal("reply later", b.ReadDraft(conversation));

        Store later = await SignIn(b);
        Assert.Equal("reply later", later.ReadDraft(conversation));
        // Search ignores case and reports the conversation that holds the match.
        MessageMatch match = Assert.Single(later.SearchHistory("BROWN"));
        Assert.Equal(conversation, match.Conversation);
        Assert.Equal("the quick brown fox", match.Message.Text);
        Assert.Empty(later.SearchHistory("zebra"));
        // A message without text is found by its file name.
        Assert.Equal("", Assert.Single(later.SearchHistory("invoice")).Message.Text);
        // Sending the draft's text clears the draft.
        await later.Send("reply later", () => { }, targetConversation: conversation);
        // Sending text equal to the draft empties the draft.
        Assert.Equal("", later.ReadDraft(conversation));
    }

    [Fact]
    public async Task RefusedSendStaysQueuedUntilRetriedOnce()
    {
        var (a, b, conversation) = await Pair();
        server.Fail("messages_send", 503);
        // The refused send throws with its status, and the message stays in the outbox.
        Assert.Equal(503, (await Assert.ThrowsAsync<ApiException>(() => a.Send("queued", () => { }))).Status);
        // The replay in Refresh is refused too: the entry keeps that status and is not sent again.
        server.Fail("messages_send", 500);
        await a.Refresh();
        // Refresh replays the queue, and the 500 replaces the stored status.
        Assert.Equal(500, Assert.Single(a.OutgoingQueue()).ErrorStatus);
        // The unchanged send count shows a refused entry is not replayed by a later Refresh.
        int sends = server.Count("messages_send");
        await a.Refresh();
        Assert.Equal(sends, server.Count("messages_send"));

        // An explicit retry sends the entry once. It then stays with a server message id and no
        // error status until ForgetOutgoingConfirmation drops it.
        await a.RetryOutgoingQueue();
        Assert.Equal(sends + 1, server.Count("messages_send"));
        OutboxEntry confirmed = Assert.Single(a.OutgoingQueue());
        Assert.True(confirmed.MessageId > 0);
        Assert.Equal(0, confirmed.ErrorStatus);
        await a.Refresh();
        Assert.Equal(sends + 1, server.Count("messages_send"));
        await b.LoadMessages();
        Assert.Equal(confirmed.MessageId, Assert.Single(b.Messages, m => m.Text == "queued").Id);
        a.ForgetOutgoingConfirmation(confirmed);
        Assert.Empty(a.OutgoingQueue());

        server.Fail("messages_send", 503);
        await Assert.ThrowsAsync<ApiException>(() => a.Send("lost line", () => { }));
        // With status 0, Refresh sets a reset message in OutboxError and leaves the entry's
        // ErrorStatus at 0.
        server.Fail("messages_send", 0);
        await a.Refresh();
        Assert.Equal("The connection was reset.", a.OutboxError);
        Assert.Equal(0, Assert.Single(a.OutgoingQueue()).ErrorStatus);
    }

    [Fact]
    public async Task ProfileAndAvatarsReachTheOtherMembers()
    {
        var (a, b, direct) = await Pair();
        string handle = "renamed" + Id(a);
        // Saving the profile updates User, including the new username.
        await a.SaveProfile("Alice Liddell", handle, "down the rabbit hole");
        Assert.Equal(handle, Json.Text(a.User, "username"));
        byte[] picture = Bytes(300, 7);
        await a.ChangeAvatar(File("me.png", picture));
        string avatar = Json.Text(a.User, "avatar_url");
        // The avatar URL downloads back to the same bytes.
        Assert.Equal(picture, await b.Api.Download(avatar));

        await b.LoadMessages();
        JsonObject member = b.Members.Single(m => Json.Number(m, "id") == Id(a));
        Assert.Equal(("Alice Liddell", "down the rabbit hole", avatar), (Json.Text(member, "display_name"), Json.Text(member, "bio"), Json.Text(member, "avatar_url")));

        await a.CreateConversation([Id(b)], "Book club", true);
        int group = a.Selected;
        // B's group row shows the URL returned here, while the direct row shows A's own avatar.
        string url = await a.ChangeConversationAvatar(File("club.gif", Bytes(200, 8)), group);
        await b.Refresh();
        Assert.Equal(url, Json.Text(b.Conversations.Single(row => Json.Number(row, "id") == group), "avatar_url"));
        Assert.Equal(avatar, Json.Text(b.Conversations.Single(row => Json.Number(row, "id") == direct), "avatar_url"));
    }

    [Fact]
    public async Task ErrorsSurfaceAsTheClientMapsThem()
    {
        Store a = await Register();
        // An HTML body with a 502 maps to a generic message that holds the status.
        server.Fail("conversations_list", 502, body: "<html>Bad gateway</html>");
        ApiException html = await Assert.ThrowsAsync<ApiException>(a.Refresh);
        Assert.Equal((502, "Server returned HTTP 502"), (html.Status, html.Message));
        // A 200 reply that carries an error still throws with that error text.
        server.Fail("conversations_list", 200, error: "Down for maintenance");
        Assert.Equal("Down for maintenance", (await Assert.ThrowsAsync<ApiException>(a.Refresh)).Message);

        // After a 429 with a one-second wait, the client refuses calls itself. The unchanged count
        // shows the second Refresh never reached the server.
        server.Fail("conversations_list", 429, retryAfter: 1);
        Assert.Equal(429, (await Assert.ThrowsAsync<ApiException>(a.Refresh)).Status);
        int calls = server.Count("conversations_list");
        Assert.Equal(429, (await Assert.ThrowsAsync<ApiException>(a.Refresh)).Status);
        Assert.Equal(calls, server.Count("conversations_list"));
        // 1100 ms outlasts the one-second wait, so the next Refresh reaches the server.
        await Task.Delay(1100);
        await a.Refresh();
        Assert.Equal(calls + 1, server.Count("conversations_list"));

        // A token the server does not know surfaces as 401.
        a.Api.Token = "expired";
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(a.Refresh)).Status);
    }

    [Fact]
    public async Task MessageWrappedForAnotherDeviceRendersLocked()
    {
        Store a = await Register(), b = await Register();
        await a.CreateConversation([Id(b)], "", false);
        await a.Send("for the old device", () => { });
        // B signs in on a new device: the first message carries no key for it.
        Vault.Remove($"device-{Id(b)}");
        // Removing the stored device makes this sign-in register another one.
        Store tablet = await SignIn(b);
        Assert.NotEqual(b.Api.DeviceId, tablet.Api.DeviceId);
        await a.Send("for both devices", () => { });
        await tablet.Choose(a.Selected);
        // Only the message sent after the new device existed decrypts. The first one is Locked and
        // shows a fixed text.
        Assert.Equal([true, false], tablet.Messages.Select(m => m.Locked));
        Assert.Equal("This message cannot be decrypted on this device.", tablet.Messages[0].Text);
        Assert.Equal("for both devices", tablet.Messages[1].Text);
    }
}
