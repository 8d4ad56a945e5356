using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// An attachment of the message being written, as the pending strip lists it. Every item already
/// carries its uploaded file, because attachments upload when they are picked.
/// </summary>
public sealed class PendingAttachment
{
    public string path = "";
    public JsonObject? file;
    public int id;
}

public sealed partial class Store
{
    /// <summary>
    /// Starts "long ago", so the first request for a location always asks the platform.
    /// </summary>
    public long LocationTime { get; private set; } = long.MinValue / 2;
    public (sbyte Latitude, int Longitude)? Location { get; private set; }
    public void Remember(sbyte latitude, int longitude) => (Location, LocationTime) = ((latitude, longitude), Environment.TickCount64);
    /// <summary>
    /// The location draft of the open conversation, or null when it has none.
    /// </summary>
    public LocationDraft? Draft => history == null || Selected <= 0 || history.Load(Selected)["location_draft"] is not JsonObject draft ? null
        : new(Json.Text(draft, "client_id"), (sbyte)Json.Number(draft, "lat"), Json.Number(draft, "lon"));
    /// <summary>
    /// Writes the conversation's location draft, or removes it when the draft is null; false when
    /// no account is open.
    /// </summary>
    internal bool KeepLocationDraft(int conversation, LocationDraft? draft)
    {
        if (history == null || conversation <= 0) return false;
        JsonObject cached = history.Load(conversation);
        if (draft == null && !cached.Remove("location_draft")) return true;
        if (draft != null) cached["location_draft"] = new JsonObject { ["client_id"] = draft.ClientId, ["lat"] = (int)draft.Latitude, ["lon"] = draft.Longitude };
        history.Save(conversation, cached);
        return true;
    }
    /// <summary>
    /// Runs an operation on this Store, e.g. store.Send(store => new Chat(store)…).
    /// </summary>
    public Task<bool> Send(Func<Store, Task<bool>> operation) => operation(this);
    public Task SendSelected(string text) => Send(text, () => { });
    /// <summary>
    /// Enter sends and Shift+Enter breaks the line, unless Enter is set to break lines.
    /// </summary>
    public bool ShouldSend(bool enterBreaksLine, bool shiftHeld) => !enterBreaksLine && !shiftHeld;
    /// <summary>
    /// Encrypts the new text for the conversation's current members, as Send does, and replaces
    /// the message on the server and in the local history. Attachments stay with the message.
    /// </summary>
    public async Task Edit(ChatMessage message, string text)
    {
        int conversation = Selected;
        if (conversation <= 0 || identity == null || User == null || history == null) return;
        IHistory currentHistory = history;
        ECDiffieHellman currentIdentity = identity;
        JsonObject account = User;
        string token = Api.Token;
        string device = Api.DeviceId;
        text = text.Trim();
        List<JsonObject> files = [.. message.Attachments.Where(file => Json.Text(file, "key").Length > 0)];
        if (text.Length == 0 && files.Count == 0) return;
        void Valid() { if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed."); }
        JsonObject membersResponse = await Api.Call("conversation_members", null, new() { ["conversation_id"] = conversation.ToString() });
        Valid();
        List<JsonObject> members = Json.Rows(membersResponse, "members");
        if (Selected == conversation) Members = members;
        string clear = files.Count == 0 ? text : "uzmedia1:" + new JsonObject { ["text"] = text, ["files"] = Json.Array(files.Select(file => new JsonObject { ["id"] = Json.Number(file, "id"), ["key"] = Json.Text(file, "key"), ["name"] = Json.Name(file) })) }.ToJsonString();
        JsonObject payload = MessageCrypto.Encrypt(clear, members, currentIdentity);
        payload["message_id"] = message.Id;
        JsonObject ownKey = Json.Rows(payload, "keys").FirstOrDefault(row => Json.Number(row, "recipient_id") == Json.Number(account, "id") && Json.Text(row, "device_uid") == device) ?? throw new CryptographicException("This device is missing from conversation encryption keys. Sign in again before sending.");
        await Api.Call("messages_edit", payload);
        Valid();
        JsonObject cached = currentHistory.Load(conversation);
        List<JsonObject> rows = Json.Rows(cached, "messages");
        foreach (JsonObject row in rows.Where(row => Json.Number(row, "id") == message.Id))
        {
            row["ciphertext"] = Json.Text(payload, "ciphertext");
            row["nonce"] = Json.Text(payload, "nonce");
            row["encrypted_key"] = Json.Text(ownKey, "encrypted_key");
            row["sender_public_key"] = MessageCrypto.PublicKey(currentIdentity);
            row["edited"] = true;
        }
        cached["messages"] = Json.Array(rows);
        currentHistory.Save(conversation, cached);
        if (Selected == conversation) Messages = Render(rows, members);
    }
    /// <summary>
    /// A refresh whose failures are left for the next one; a 401 still propagates.
    /// </summary>
    public async Task RefreshSilently()
    {
        try { await Refresh(); }
        catch (ApiException error) when (error.Status != 401) { }
        catch (Exception caught) when (caught is IOException or HttpRequestException or TaskCanceledException) { }
    }
    public Task LoadConversations() => Refresh();
    /// <summary>
    /// Removes this device's queued send of the message from the open conversation's outbox.
    /// </summary>
    public Task DiscardFailed(ChatMessage message)
    {
        if (history == null || replayingOutbox) throw new IOException("Queue is busy or the session changed. Refresh and try again.");
        string clientId = Json.Text(message.Data, "client_message_id");
        foreach (OutboxEntry entry in OutgoingQueue().Where(entry => entry.Conversation == Selected && clientId.Length > 0 && entry.ClientId == clientId))
        {
            JsonObject cached = history.Load(entry.Conversation);
            if (cached["outbox"] is JsonObject outbox && outbox.Remove(entry.Key)) history.Save(entry.Conversation, cached);
        }
        return Task.CompletedTask;
    }
    public async Task<JsonObject?> Upload(string name, byte[] bytes) => await AttachToConversation(bytes, name, false, Selected, history ?? throw new IOException("Choose a conversation first"), Api.Token, Api.DeviceId);
    public IReadOnlyList<PendingAttachment> Pending => [.. PendingFiles.Select(file => new PendingAttachment { path = Json.Name(file), file = file, id = Json.Number(file, "id") })];
    /// <summary>
    /// Decrypts the attachment into the user's Downloads folder and returns the saved path. An
    /// existing file is never replaced: "photo.jpg" becomes "photo (1).jpg", then "photo (2).jpg".
    /// </summary>
    public async Task<string?> DownloadAttachment(JsonObject file)
    {
        byte[] bytes = await Download(file);
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            string name = AttachmentName.Safe(Json.Name(file));
            string path = Path.Combine(folder, name);
            for (int copy = 1; File.Exists(path); copy++) path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({copy}){Path.GetExtension(name)}");
            Vault.AtomicWrite(path, bytes);
            return path;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// The server has no receipt for attachments, so the id is kept in the open conversation's
    /// local history.
    /// </summary>
    public Task MarkAttachmentViewed(int attachmentId)
    {
        if (history == null || Selected <= 0) return Task.CompletedTask;
        JsonObject cached = history.Load(Selected);
        JsonArray viewed = cached["viewed_attachments"] as JsonArray ?? [];
        if (viewed.Any(id => (int?)id == attachmentId)) return Task.CompletedTask;
        viewed.Add(attachmentId);
        cached["viewed_attachments"] ??= viewed;
        history.Save(Selected, cached);
        return Task.CompletedTask;
    }
    public async Task UpdateConversationAvatar(string path)
    {
        int conversation = Selected;
        string url = await ChangeConversationAvatar(path, conversation);
        if (Conversations.FirstOrDefault(row => Json.Number(row, "id") == conversation) is { } row) row["avatar_url"] = url;
    }
    public Task Delete(string message) => Delete(int.Parse(message));
    public Task Delete(ChatMessage message) => Delete(message.Id);
    /// <summary>
    /// The members of the open conversation when it is a group, each with its "connected" state;
    /// null otherwise.
    /// </summary>
    public IEnumerable<JsonObject>? ActiveGroupMembers => Json.Text(Conversations.FirstOrDefault(row => Json.Number(row, "id") == Selected), "type") == "group" ? Members : null;
}
