using System.IO;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// An event row of the cached history, such as "admin_changed", with its payload.
/// </summary>
public sealed record StoreEvent(string Type, JsonNode? Payload);

public sealed partial class Store
{
    /// <summary>
    /// Finds or creates the direct chat with the user and selects it. The result is the chat that
    /// was opened.
    /// </summary>
    public async Task<int> OpenUser(int userId)
    {
        await CreateConversation([userId]);
        return Selected;
    }
    public Task Load(int conversation) => Choose(conversation);
    public Task CreateConversation(IEnumerable<int> ids) => CreateConversation(ids, "", false);
    /// <summary>
    /// The local history search as rows: the conversation id and title, the message text (or its
    /// attachment names), and the sender's name and picture.
    /// </summary>
    public Task<List<JsonObject>> Search(string text) => Task.Run(() => SearchHistory(text).Select(match =>
    {
        JsonObject? sender = Json.Rows(history?.Load(match.Conversation), "members").FirstOrDefault(member => Json.Number(member, "id") == match.Message.Sender);
        return new JsonObject
        {
            ["id"] = match.Conversation,
            ["title"] = Json.Name(Conversations.FirstOrDefault(row => Json.Number(row, "id") == match.Conversation)),
            ["message_text"] = match.Message.Text.Length > 0 ? match.Message.Text : string.Join(", ", match.Message.Attachments.Select(file => Json.Name(file))),
            ["sender_name"] = Json.Name(sender),
            ["avatar_path"] = Json.Text(sender, "avatar_url"),
        };
    }).ToList());
    /// <summary>
    /// Retries the outgoing queue and returns how many of its messages the server confirmed.
    /// </summary>
    public async Task<int> RetryPending()
    {
        int confirmed = OutgoingQueue().Count(entry => entry.MessageId > 0);
        await RetryOutgoingQueue();
        return OutgoingQueue().Count(entry => entry.MessageId > 0) - confirmed;
    }
    /// <summary>
    /// Forgets the confirmation of the queued message with that client id. An entry that is not
    /// confirmed yet stays queued.
    /// </summary>
    public void Acknowledge(string clientId)
    {
        foreach (OutboxEntry entry in OutgoingQueue().Where(entry => entry.ClientId == clientId && entry.MessageId > 0)) ForgetOutgoingConfirmation(entry);
    }
    /// <summary>
    /// Uploads a profile photo (kind "avatar") and returns the signed-in user with its new avatar_url.
    /// </summary>
    public async Task<JsonObject?> Upload(string kind, string path)
    {
        await ChangeAvatar(path);
        return User;
    }
    public ProfileCache Cache => new(this);
    public sealed class ProfileCache(Store store)
    {
        /// <summary>
        /// Copies a returned profile of the signed-in user onto User, so pages built afterwards
        /// show it. The user object itself is kept, because other parts compare it by reference.
        /// </summary>
        public Task PutUser(JsonObject? user)
        {
            if (user != null && store.User != null && !ReferenceEquals(user, store.User) && Json.Number(user, "id") == Json.Number(store.User, "id"))
                foreach ((string key, JsonNode? value) in user.ToList()) store.User[key] = value?.DeepClone();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// The signed-in user's own member rows, each with its conversation_id, where the flag is set.
    /// </summary>
    public List<JsonObject> My(string flag) => [.. CachedConversations().Select(conversation => Member(conversation, User)).OfType<JsonObject>().Where(row => Json.Flag(row, flag))];
    /// <summary>
    /// The cached member row of the user in the conversation, with its conversation_id, or null.
    /// </summary>
    public JsonObject? Member(int conversation, JsonObject? user)
    {
        if (history == null || conversation <= 0 || user == null) return null;
        JsonObject? row = Json.Rows(history.Load(conversation), "members").FirstOrDefault(member => Json.Number(member, "id") == Json.Number(user, "id"));
        if (row != null) row["conversation_id"] = conversation;
        return row;
    }
    /// <summary>
    /// The conversation whose row carries the identity, or 0 when there is none yet.
    /// </summary>
    public int ConversationForIdentity(string identityId) => identityId.Length == 0 ? 0 : Json.Number(Conversations.FirstOrDefault(row => Json.Text(row, "identity_id") == identityId), "id");
    /// <summary>
    /// The event rows of the cached history (rows that carry a payload), in message order.
    /// </summary>
    public List<StoreEvent> Events() => history == null ? [] : [.. CachedConversations().SelectMany(conversation => Json.Rows(history.Load(conversation), "messages"))
        .Where(row => row["payload"] is JsonObject).OrderBy(row => Json.Number(row, "id")).Select(row => new StoreEvent(Json.Text(row, "type"), row["payload"]))];
}
