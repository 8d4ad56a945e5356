/*
 * Keeps one signed-in session and the conversation that is open: the account, the conversation
 * list, and the selected chat's members, decrypted messages and unsent attachments. Each
 * conversation's saved state lives as a JSON object in an IHistory keyed by conversation id. Login
 * or Restore leads to Activate, which loads this device's key and id, registers the device, opens
 * the account's history and runs Refresh. Choose and LoadMessages merge server pages into that
 * cached JSON, and Render decrypts the rows into ChatMessage values. Send records an outbox entry
 * before posting and then writes the sent row locally. Async methods snapshot the token, the
 * history object and sometimes the device id or selection first, and drop or reject results once
 * any of these has changed.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

public sealed partial class Store : IDisposable
{
    public Api Api { get; }
    public JsonObject? User { get; private set; }
    /// <summary>
    /// Id of the open conversation. Zero means none, and every method here treats a value of zero
    /// or less as no selection.
    /// </summary>
    public int Selected { get; private set; }
    /// <summary>
    /// Set from the server's has_more_before flag by LoadMessages and reset whenever the selection
    /// changes.
    /// </summary>
    public bool HasOlder { get; private set; }
    public List<JsonObject> Conversations { get; private set; } = [];
    public List<JsonObject> Members { get; private set; } = [];
    public List<ChatMessage> Messages { get; private set; } = [];
    /// <summary>
    /// Attachments already uploaded but not yet sent for the selected conversation. It mirrors that
    /// conversation's cached "pending_files" list and is exposed only through the read-only view
    /// below.
    /// </summary>
    private readonly List<JsonObject> pendingFiles = [];
    public IReadOnlyList<JsonObject> PendingFiles => pendingFiles.AsReadOnly();
    /// <summary>
    /// Refresh stores here the message of a non-401 failure from ReplayOutbox instead of throwing
    /// it.
    /// </summary>
    public string OutboxError { get; private set; } = "";
    /// <summary>
    /// This device's key pair for the current account, loaded in Activate. Because it is replaced
    /// on every account change, comparing references with a snapshot shows whether the session
    /// switched.
    /// </summary>
    private ECDiffieHellman? identity;
    /// <summary>
    /// Per-account cache, replaced in Activate and set to null in ForgetSession. Methods compare it
    /// by reference with a snapshot to detect a session change during an await.
    /// </summary>
    private IHistory? history;
    private int accountId;
    /// <summary>
    /// Checked by ForgetOutgoingConfirmation and RetryOutgoingQueue, which refuse to edit the queue
    /// while it is true.
    /// </summary>
    private bool replayingOutbox;
    /// <summary>
    /// Titles built from member names, keyed by conversation id. ResolveTitles copies them into
    /// rows whose title is empty.
    /// </summary>
    private readonly Dictionary<int, string> names = [];
    private readonly Dictionary<int, string> avatars = [];
    /// <summary>
    /// Conversation ids whose members have been fetched, so ResolveTitles does not ask for them
    /// again.
    /// </summary>
    private readonly HashSet<int> resolved = [];
    /// <summary>
    /// Highest message id already reported as read, per conversation, so MarkSelectedRead skips
    /// calls that would not move it forward.
    /// </summary>
    private readonly Dictionary<int, int> readReceipts = [];
    /// <summary>
    /// Ids of files sent in a message. They are filtered out of cached "pending_files" on later
    /// loads and draft saves, so a sent file cannot reappear as pending.
    /// </summary>
    private readonly HashSet<int> acknowledgedAttachments = [];
    /// <summary>
    /// Conversations whose draft reads as empty. LoadMessages blanks the cached draft for them, and
    /// SaveDraft removes the mark.
    /// </summary>
    private readonly HashSet<int> clearedDrafts = [];
    /// <summary>
    /// Time of the last voice upload. It spaces voice messages at least 8 seconds apart.
    /// </summary>
    private DateTimeOffset lastVoiceSent = DateTimeOffset.MinValue;
    /// <summary>
    /// RetryOutgoingQueue resets this to the earliest possible value before it replays.
    /// </summary>
    private DateTimeOffset nextOutboxReplay = DateTimeOffset.MinValue;
    /// <summary>
    /// Lets one LoadMessages run at a time, so two merges of the same cached conversation cannot
    /// interleave and overwrite each other's save.
    /// </summary>
    private readonly SemaphoreSlim historyLoadGate = new(1, 1);
    /// <summary>
    /// Under Wine the Api gets a ManagedHttpsHandler that writes its log lines to StartupLog.
    /// Otherwise it is given null.
    /// </summary>
    public Store() => Api = new Api(StartupCompatibility.IsWine() ? new ManagedHttpsHandler(line => StartupLog.Write(line)) : null);
    /// <summary>
    /// Builds a store already bound to an account and history, with no network calls. The account
    /// is deep-cloned, so later edits by the caller do not reach User.
    /// </summary>
    internal Store(Api api, ECDiffieHellman identity, IHistory history, JsonObject account)
    {
        Api = api;
        this.identity = identity;
        this.history = history;
        User = (JsonObject)account.DeepClone();
        accountId = Json.Number(account, "id");
    }
    /// <summary>
    /// Resumes a saved session: returns quietly when no token is stored, otherwise confirms it with
    /// "me" and activates the returned account. A missing user object throws.
    /// </summary>
    public async Task Restore()
    {
        byte[]? saved = Vault.Read("session");
        if (saved == null) return;
        Api.Token = Encoding.UTF8.GetString(saved);
        // Clears the byte copy of the token once the string has been made from it.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(saved);
        JsonObject response = await Api.Call("me");
        await Activate(response["user"] as JsonObject ?? throw new IOException("Invalid account response"));
    }
    /// <summary>
    /// Clears the token and device id first, so the login or register call carries nothing from an
    /// earlier session. When registering, a key from the vault's "pending-registration" slot
    /// supplies the public key sent with the request, and after success its private bytes are moved
    /// to the account's identity slot.
    /// </summary>
    public async Task Login(string username, string password, bool registering, string name)
    {
        Api.Token = "";
        Api.DeviceId = "";
        JsonObject body = new() { ["username"] = username.Trim(), ["password"] = password };
        ECDiffieHellman? registrationKey = registering ? Vault.Identity("pending-registration") : null;
        try
        {
            if (registrationKey != null)
            {
                body["display_name"] = name.Trim();
                body["public_key"] = MessageCrypto.PublicKey(registrationKey);
            }
            JsonObject response = await Api.Call(registering ? "register" : "login", body);
            JsonObject account = response["user"] as JsonObject ?? throw new IOException("Invalid account response");
            // A positive user id and a non-empty token are both required before anything is
            // written to the vault.
            if (Json.Number(account, "id") <= 0 || Json.Text(response, "token").Length == 0) throw new IOException("Invalid session response");
            if (registrationKey != null)
            {
                // Prefers the raw bytes stored under "pending-registration" and falls back to the
                // exported private scalar D. If neither is available, registration fails before
                // the session is saved.
                byte[] key = Vault.Read("pending-registration") ?? registrationKey.ExportParameters(true).D ?? throw new System.Security.Cryptography.CryptographicException("Private key is not available");
                // The key buffer is zeroed even when the write throws.
                try { Vault.Write($"identity-{Json.Number(account, "id")}", key); } finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
                // The pending slot is removed only after the key has been copied under the account
                // id.
                Vault.Remove("pending-registration");
            }
            Api.Token = Json.Text(response, "token");
            Vault.Write("session", Encoding.UTF8.GetBytes(Api.Token));
            await Activate(account);
        }
        finally { registrationKey?.Dispose(); }
    }
    /// <summary>
    /// Order matters here. The identity key and device id must exist before devices_register, the
    /// new history must be in place before Refresh, and User is set last, so a failure at any
    /// earlier step leaves User unchanged.
    /// </summary>
    private async Task Activate(JsonObject account)
    {
        int userId = Json.Number(account, "id");
        if (userId <= 0) throw new IOException("Invalid account response");
        accountId = userId;
        identity?.Dispose();
        identity = Vault.Identity($"identity-{userId}");
        byte[]? storedDevice = Vault.Read($"device-{userId}");
        // A device id is generated once per account and then persisted, so later sign-ins register
        // the same device_uid again.
        Api.DeviceId = storedDevice == null ? Guid.NewGuid().ToString() : Encoding.UTF8.GetString(storedDevice);
        if (storedDevice == null) Vault.Write($"device-{userId}", Encoding.UTF8.GetBytes(Api.DeviceId));
        await Api.Call("devices_register", new JsonObject { ["device_uid"] = Api.DeviceId, ["public_key"] = MessageCrypto.PublicKey(identity), ["label"] = "RalroTra for Windows" });
        // The old history is disposed before the new one is made, so Refresh sees the new
        // reference.
        history?.Dispose();
        history = new History(userId);
        await Refresh();
        User = (JsonObject)account.DeepClone();
    }
    public async Task Logout()
    {
        // The server call comes first. If it throws, ForgetSession does not run and the local
        // session stays.
        await Api.Call("logout", new JsonObject());
        ForgetSession();
    }
    public void ForgetSession()
    {
        // Only the session token is removed from the vault. The identity-{id} and device-{id}
        // entries remain, so the next sign-in to the same account reuses them.
        Vault.Remove("session");
        Api.Token = "";
        Api.DeviceId = "";
        User = null;
        identity?.Dispose();
        identity = null;
        history?.Dispose();
        history = null;
        Conversations.Clear();
        Members.Clear();
        Messages.Clear();
        pendingFiles.Clear();
        names.Clear();
        avatars.Clear();
        resolved.Clear();
        readReceipts.Clear();
        accountId = 0;
        Selected = 0;
        HasOlder = false;
        lastVoiceSent = DateTimeOffset.MinValue;
        acknowledgedAttachments.Clear();
        clearedDrafts.Clear();
    }
    /// <summary>
    /// Token and history are snapshotted and checked after each await, so a list from an older
    /// session is never stored. Outbox failures other than a 401 are kept in OutboxError and the
    /// refresh still succeeds. A 401 or any unlisted exception propagates.
    /// </summary>
    public async Task Refresh()
    {
        string token = Api.Token;
        IHistory? currentHistory = history;
        JsonObject response = await Api.Call("conversations_list");
        if (Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
        Conversations = Json.Rows(response, "conversations");
        await ResolveTitles();
        if (Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
        try { await ReplayOutbox(); }
        catch (ApiException error) when (error.Status != 401) { OutboxError = error.Message; }
        catch (Exception caught) when (caught is IOException or HttpRequestException or TaskCanceledException or System.Security.Cryptography.CryptographicException or JsonException) { OutboxError = caught.Message; }
    }
    /// <summary>
    /// Walks the outbox of every cached conversation and lists only keys that start with this
    /// device's id and a dash. A key is "device-hash", so entries queued by other devices are
    /// skipped.
    /// </summary>
    public List<OutboxEntry> OutgoingQueue()
    {
        if (history == null) return [];
        List<OutboxEntry> entries = [];
        foreach (int id in history.Conversations())
        {
            if (history.Load(id)["outbox"] is not JsonObject outbox) continue;
            foreach (KeyValuePair<string, JsonNode?> item in outbox)
            {
                if (!item.Key.StartsWith(Api.DeviceId + "-", StringComparison.Ordinal) || item.Value is not JsonObject entry) continue;
                // The stored entry either nests the request under "payload" or is the request
                // itself. Both shapes are read.
                JsonObject body = entry["payload"] as JsonObject ?? entry;
                entries.Add(new OutboxEntry(accountId, Api.DeviceId, id, item.Key, Json.Text(body, "client_message_id"), Json.Number(entry, "confirmed_message_id"), Json.Number(entry, "last_error_status")));
            }
        }
        return entries;
    }
    /// <summary>
    /// Removes a confirmed entry only while the snapshot in entry still matches. The account,
    /// device and replay state are checked first, then a positive confirmed id, the same stored
    /// confirmed id and the same client_message_id. Any mismatch throws instead of deleting.
    /// </summary>
    public void ForgetOutgoingConfirmation(OutboxEntry entry)
    {
        if (history == null || replayingOutbox || entry.Account != accountId || entry.Device != Api.DeviceId) throw new IOException("Queue is busy or the session changed. Refresh and try again.");
        JsonObject cached = history.Load(entry.Conversation);
        // An entry that is already gone is not an error.
        if (cached["outbox"] is not JsonObject outbox || outbox[entry.Key] is not JsonObject item) return;
        if (entry.MessageId <= 0 || Json.Number(item, "confirmed_message_id") != entry.MessageId || Json.Text(item["payload"] as JsonObject ?? item, "client_message_id") != entry.ClientId) throw new IOException("Queue changed. Refresh it first.");
        outbox.Remove(entry.Key);
        history.Save(entry.Conversation, cached);
    }
    /// <summary>
    /// Removes last_error_status, which OutgoingQueue reports as ErrorStatus, from each entry that
    /// has one, then replays at once. Unlike in Refresh, replay errors propagate to the caller.
    /// </summary>
    public async Task RetryOutgoingQueue()
    {
        if (replayingOutbox) throw new IOException("Queue is busy. Refresh and try again.");
        if (history == null) return;
        foreach (OutboxEntry entry in OutgoingQueue().Where(entry => entry.ErrorStatus > 0))
        {
            JsonObject cached = history.Load(entry.Conversation);
            if (cached["outbox"] is JsonObject outbox && outbox[entry.Key] is JsonObject item)
            {
                item.Remove("last_error_status");
                history.Save(entry.Conversation, cached);
            }
        }
        nextOutboxReplay = DateTimeOffset.MinValue;
        await ReplayOutbox();
    }
    /// <summary>
    /// Chooses conversations that have no peer_id, are not yet resolved, and either have an empty
    /// title or are direct. It takes at most 8 per call and fetches their members concurrently. A
    /// fetch that fails, except with a 401, just leaves that conversation unresolved for a later
    /// call.
    /// </summary>
    private async Task ResolveTitles()
    {
        string token = Api.Token;
        IHistory? currentHistory = history;
        await Task.WhenAll(Conversations.Where(row => !row.ContainsKey("peer_id") && !resolved.Contains(Json.Number(row, "id")) && (Json.Text(row, "title").Length == 0 || Json.Text(row, "type") == "direct")).Take(8).ToList().Select(async row =>
        {
            try
            {
                JsonObject response = await Api.Call("conversation_members", null, new() { ["conversation_id"] = Json.Number(row, "id").ToString() });
                List<JsonObject> people = Json.Rows(response, "members");
                if (Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
                // The title lists everyone except this account. For example, members 5, 9 and 12
                // seen by account 9 give the names of 5 and 12, joined by ", ".
                List<JsonObject> others = [.. people.Where(person => Json.Number(person, "id") != accountId)];
                names[Json.Number(row, "id")] = string.Join(", ", others.Select(Json.Name));
                if (Json.Text(row, "type") == "direct") avatars[Json.Number(row, "id")] = Json.Text(others.FirstOrDefault(), "avatar_url");
                resolved.Add(Json.Number(row, "id"));
            }
            catch (ApiException error) when (error.Status != 401) { }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }));
        if (Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
        // Fills in only empty titles and missing avatars, so names and avatars from the server are
        // kept.
        foreach (JsonObject row in Conversations)
        {
            if (Json.Text(row, "title").Length == 0 && names.TryGetValue(Json.Number(row, "id"), out string? value)) row["title"] = value;
            if (!row.ContainsKey("avatar_url") && avatars.TryGetValue(Json.Number(row, "id"), out string? avatar)) row["avatar_url"] = avatar;
        }
    }
    /// <summary>
    /// Drops the selection and its in-memory state. Cached history is left as it was.
    /// </summary>
    public void CloseChat()
    {
        Selected = 0;
        Members = [];
        Messages = [];
        HasOlder = false;
        pendingFiles.Clear();
    }
    /// <summary>
    /// Choosing the open conversation only reloads it. Otherwise the old state is saved, the new
    /// one is loaded, and its saved pending files are checked. There may be at most 8, each with a
    /// positive id and a key that decodes to 32 bytes, and each file_url must pass Api.DownloadUri,
    /// whose result is discarded. On any failure the old state comes back.
    /// </summary>
    public async Task Choose(int conversation)
    {
        if (conversation <= 0) throw new ArgumentException("Invalid conversation");
        if (conversation == Selected) { await LoadMessages(); return; }
        (int oldConversation, List<JsonObject> oldMembers, List<ChatMessage> oldMessages, bool oldHasOlder) = (Selected, Members, Messages, HasOlder);
        string token = Api.Token;
        IHistory? currentHistory = history;
        Selected = conversation;
        Members = [];
        Messages = [];
        HasOlder = false;
        try
        {
            await LoadMessages();
            // A later selection or session change wins, and this call leaves the state to it.
            if (Selected != conversation || Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
            List<JsonObject> files = (history == null ? null : Json.Rows(history.Load(conversation), "pending_files")) ?? [];
            List<JsonObject> visibleFiles = [.. files.Where(file => !acknowledgedAttachments.Contains(Json.Number(file, "id")))];
            if (visibleFiles.Count > 8 || visibleFiles.Any(file => Json.Number(file, "id") <= 0 || MessageCrypto.Decode(Json.Text(file, "key")).Length != 32)) throw new IOException("Invalid saved attachments");
            foreach (JsonObject file in visibleFiles) Api.DownloadUri(Json.Text(file, "file_url"));
            pendingFiles.Clear();
            pendingFiles.AddRange(visibleFiles);
        }
        catch
        {
            // Restores the previous chat only while this call still owns the selection and
            // session, so a newer Choose is not undone.
            if (Selected == conversation && Api.Token == token && ReferenceEquals(history, currentHistory)) (Selected, Members, Messages, HasOlder) = (oldConversation, oldMembers, oldMessages, oldHasOlder);
            throw;
        }
    }
    /// <summary>
    /// Renders the cached messages at once, then pages the server for changes. A normal load asks
    /// for messages after server_cursor, or for the latest when there is none. An older load asks
    /// before the smallest cached id. Each page reloads the cache, because Send may have saved
    /// meanwhile, then merges, saves and renders it again.
    /// </summary>
    public async Task LoadMessages(bool older = false)
    {
        int conversationId = Selected;
        IHistory? currentHistory = history;
        string token = Api.Token;
        ECDiffieHellman? currentIdentity = identity;
        if (conversationId <= 0 || currentHistory == null || currentIdentity == null) return;
        await historyLoadGate.WaitAsync();
        try
        {
            // The result is dropped if the selection, history, identity or token changed during an
            // await.
            bool Valid() => Selected == conversationId && ReferenceEquals(history, currentHistory) && ReferenceEquals(identity, currentIdentity) && Api.Token == token;
            if (!Valid()) return;
            JsonObject membersResponse = await Api.Call("conversation_members", null, new() { ["conversation_id"] = conversationId.ToString() });
            List<JsonObject> members = Json.Rows(membersResponse, "members");
            if (!Valid()) return;
            Members = members;
            string title = string.Join(", ", members.Where(member => Json.Number(member, "id") != Json.Number(User, "id")).Select(member => Json.Name(member)));
            names[conversationId] = title;
            JsonObject? row = Conversations.FirstOrDefault(item => Json.Number(item, "id") == conversationId);
            if (row != null && Json.Text(row, "title").Length == 0) row["title"] = title;
            JsonObject cached = currentHistory.Load(conversationId);
            List<JsonObject> serverRows = Json.Rows(cached, "messages");
            Messages = Render(serverRows, members);
            Dictionary<string, string> query = new() { ["conversation_id"] = conversationId.ToString(), ["limit"] = "200", ["deletion_cursor"] = Json.Number(cached, "deletion_cursor").ToString() };
            // An older load needs at least one cached row to anchor before_id. Otherwise it falls
            // through to the normal query.
            if (older && serverRows.Count > 0) query["before_id"] = serverRows.Min(row => Json.Number(row, "id")).ToString();
            else if (Json.Number(cached, "server_cursor") > 0) query["after_id"] = Json.Number(cached, "server_cursor").ToString();
            while (Valid())
            {
                JsonObject response = await Api.Call("messages_list", null, query);
                if (!Valid()) return;
                // Reloaded after the await, so rows another method saved in the meantime are kept
                // in the merge.
                cached = currentHistory.Load(conversationId);
                int beforeSync = Json.Number(cached, "server_cursor");
                cached = MergeHistory(cached, response, older);
                cached["members"] = Json.Array(members);
                // A cleared draft also removes itself from the stored copy while it is being
                // rewritten.
                if (clearedDrafts.Contains(conversationId)) cached["draft"] = "";
                cached["pending_files"] = Json.Array(Json.Rows(cached, "pending_files").Where(file => !acknowledgedAttachments.Contains(Json.Number(file, "id"))));
                currentHistory.Save(conversationId, cached);
                Messages = Render(Json.Rows(cached, "messages"), members);
                // Only a full load or an older page says whether more history exists. An
                // incremental after_id page says nothing about older history.
                if (older || !query.ContainsKey("after_id")) HasOlder = Json.Flag(response, "has_more_before");
                int serverCursor = Json.Number(cached, "server_cursor");
                // Paging goes on only while the server reports more and the cursor rose. For
                // example, a cursor of 500 with newest_id 700 asks next after 700, while a page
                // that leaves the cursor at 500 ends the loop, which prevents endless repeats.
                if (!older && Json.Flag(response, "has_more_after") && serverCursor > beforeSync) { query["after_id"] = serverCursor.ToString(); query["deletion_cursor"] = Json.Number(cached, "deletion_cursor").ToString(); }
                else break;
            }
        }
        finally { historyLoadGate.Release(); }
    }
    /// <summary>
    /// Reports the highest loaded message id as read, and only when that moves past the last
    /// receipt. For example, with a stored 40 and a loaded maximum of 45 it sends 45 and then sets
    /// unread_count to 0. A stored 45 sends nothing.
    /// </summary>
    public async Task MarkSelectedRead()
    {
        string token = Api.Token;
        IHistory? currentHistory = history;
        int conversation = Selected;
        if (conversation <= 0 || Messages.Count == 0) return;
        int lastRead = Messages.Max(message => message.Id);
        if (readReceipts.GetValueOrDefault(conversation) >= lastRead) return;
        await Api.Call("messages_receipt", new JsonObject { ["conversation_id"] = conversation, ["kind"] = "read", ["last_read_message_id"] = lastRead });
        if (Api.Token != token || !ReferenceEquals(history, currentHistory)) return;
        readReceipts[conversation] = lastRead;
        if (Conversations.FirstOrDefault(item => Json.Number(item, "id") == conversation) is { } row) row["unread_count"] = 0;
    }
    /// <summary>
    /// Pure merge of a server page into a copy of the cached object. Cached rows are deduplicated
    /// by id, keeping the last. Server rows replace rows with the same id, listed deletions are
    /// removed, and the result is sorted by id. Example: cached 1,2,3 with cursor 3, a page with
    /// rows 3 and 4, deleted 2 and newest_id 4 gives rows 1,3,4 with cursor 4.
    /// </summary>
    public static JsonObject MergeHistory(JsonObject cached, JsonObject result, bool older)
    {
        JsonObject merged = (JsonObject)cached.DeepClone();
        Dictionary<int, JsonObject> byId = Json.Rows(cached, "messages").GroupBy(row => Json.Number(row, "id")).ToDictionary(group => group.Key, group => group.Last());
        foreach (JsonObject message in Json.Rows(result, "messages")) byId[Json.Number(message, "id")] = message;
        foreach (JsonObject deleted in Json.Rows(result, "deleted_messages")) byId.Remove(Json.Number(deleted, "id"));
        merged["messages"] = Json.Array(byId.Values.OrderBy(row => Json.Number(row, "id")));
        merged["deletion_cursor"] = Math.Max(Json.Number(cached, "deletion_cursor"), Json.Number(result, "deletion_cursor"));
        // An older page's newest_id lies behind the cursor, so only forward loads may move it.
        if (!older) merged["server_cursor"] = Math.Max(Json.Number(cached, "server_cursor"), Json.Number(result, "newest_id"));
        return merged;
    }
    /// <summary>
    /// Decrypts each row with this device's key and the sender's public key. The key is taken from
    /// the row first, since Send stores it there, and otherwise from the matching member. A row
    /// that fails to decrypt becomes a locked message with a fixed text instead of throwing.
    /// </summary>
    private List<ChatMessage> Render(List<JsonObject> rows, List<JsonObject>? members = null) => rows.Select(row =>
    {
        string key = Json.Text(row, "sender_public_key");
        if (key.Length == 0) key = Json.Text((members ?? Members).FirstOrDefault(member => Json.Number(member, "id") == Json.Number(row, "sender_id")), "public_key");
        string text = "This message cannot be decrypted on this device.";
        bool locked = true;
        List<JsonObject> attachments = Json.Rows(row, "attachments");
        try
        {
            text = MessageCrypto.Decrypt(row, identity, key);
            locked = false;
            // After the "uzmedia1:" prefix comes JSON holding the real text and a key and name for
            // each file. They are copied into the matching attachment rows by id, or by position
            // when each list holds exactly one entry.
            if (text.StartsWith("uzmedia1:", StringComparison.Ordinal))
            {
                JsonObject data = JsonNode.Parse(text[9..]) as JsonObject ?? throw new IOException("Invalid attachment metadata");
                text = Json.Text(data, "text");
                List<JsonObject> sealedFiles = Json.Rows(data, "files");
                foreach (JsonObject file in attachments)
                {
                    JsonObject? sealedFile = sealedFiles.FirstOrDefault(item => Json.Number(item, "id") == Json.Number(file, "id"));
                    if (sealedFile == null && sealedFiles.Count == 1 && attachments.Count == 1) sealedFile = sealedFiles[0];
                    if (sealedFile != null)
                    {
                        file["key"] = Json.Text(sealedFile, "key");
                        if (Json.Text(sealedFile, "name").Length > 0) file["original_name"] = Json.Text(sealedFile, "name");
                    }
                }
            }
        }
        catch (Exception caught) when (caught is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException or JsonException or IOException) { text = "This message cannot be decrypted on this device."; locked = true; }
        // The raw row is kept in Data alongside the decrypted view.
        return new ChatMessage(Json.Number(row, "id"), Json.Number(row, "sender_id"), text, Json.Text(row, "created_at"), locked, attachments) { Data = row };
    }).ToList();
    /// <summary>
    /// Encrypts for the current member list, fetched fresh, and requires a key entry for this
    /// device so the sender can read its own message. A location cannot be combined with
    /// attachments. When there is no text, file or location, nothing happens.
    /// </summary>
    public async Task Send(string draft, Action accepted, string? location = null, bool preserveDraft = false, int? targetConversation = null, IReadOnlyList<JsonObject>? attachedFiles = null)
    {
        int conversation = targetConversation ?? Selected;
        if (conversation <= 0 || identity == null || User == null || history == null) return;
        IHistory currentHistory = history;
        ECDiffieHellman currentIdentity = identity;
        JsonObject account = User;
        string token = Api.Token;
        string device = Api.DeviceId;
        IReadOnlyList<JsonObject> attachments = attachedFiles ?? PendingFiles;
        if (location != null && attachments.Count > 0) throw new IOException("Send or clear attached files before sharing location");
        string text = draft.Trim();
        if (text.Length == 0 && attachments.Count == 0 && location == null) return;
        List<JsonObject> files = [.. attachments.Select(file => (JsonObject)file.DeepClone())];
        // Throws when history, token or device changed. Unlike other checks here it ignores the
        // selection, so a send keeps going after the user switches chats.
        void Valid() { if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed."); }
        JsonObject membersResponse = await Api.Call("conversation_members", null, new() { ["conversation_id"] = conversation.ToString() });
        Valid();
        List<JsonObject> members = Json.Rows(membersResponse, "members");
        if (Selected == conversation) Members = members;
        string clear = location ?? text;
        // With files, the plaintext becomes the prefix plus JSON carrying the text and each file's
        // id, key and name. The file keys therefore travel only inside the encrypted message.
        if (location == null && files.Count > 0) clear = "uzmedia1:" + new JsonObject { ["text"] = text, ["files"] = Json.Array(files.Select(file => new JsonObject { ["id"] = Json.Number(file, "id"), ["key"] = Json.Text(file, "key"), ["name"] = Json.Name(file) })) }.ToJsonString();
        JsonObject payload = MessageCrypto.Encrypt(clear, members, currentIdentity);
        payload["conversation_id"] = conversation;
        payload["client_message_id"] = Guid.NewGuid().ToString("N");
        payload["attachments"] = new JsonArray([.. files.Select(file => JsonValue.Create(Json.Number(file, "id")))]);
        if (!Json.Rows(payload, "keys").Any(row => Json.Number(row, "recipient_id") == Json.Number(account, "id") && Json.Text(row, "device_uid") == Api.DeviceId)) throw new System.Security.Cryptography.CryptographicException("This device is missing from conversation encryption keys. Sign in again before sending.");
        // The outbox key is the device id plus a SHA-256 of the plaintext, so resending the same
        // plaintext from this device finds the earlier entry. It then reuses that stored payload
        // and client_message_id, and skips the network call if a message id was already confirmed.
        string outgoingKey = Api.DeviceId + "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(clear)));
        JsonObject cachedConversation = currentHistory.Load(conversation);
        JsonObject outbox = cachedConversation["outbox"] as JsonObject ?? new JsonObject();
        int confirmedMessageId = 0;
        if (outbox[outgoingKey] is JsonObject existing)
        {
            confirmedMessageId = Json.Number(existing, "confirmed_message_id");
            payload = (JsonObject)(existing["payload"] as JsonObject ?? existing).DeepClone();
        }
        else
        {
            outbox[outgoingKey] = payload.DeepClone();
            cachedConversation["outbox"] = outbox.DeepClone();
            // The entry is saved before posting, so a send interrupted after the server accepted
            // it still leaves a record in the outbox.
            currentHistory.Save(conversation, cachedConversation);
        }
        JsonObject ownKey = Json.Rows(payload, "keys").FirstOrDefault(row => Json.Number(row, "recipient_id") == Json.Number(account, "id") && Json.Text(row, "device_uid") == Api.DeviceId) ?? throw new System.Security.Cryptography.CryptographicException("This device is missing from conversation encryption keys. Sign in again before sending.");
        JsonObject result = confirmedMessageId > 0 ? new JsonObject { ["message_id"] = confirmedMessageId } : await Api.Call("messages_send", payload);
        Valid();
        // Without a positive id it is unknown whether the server stored the message. The outbox
        // entry is kept, and the caller is told not to retry.
        if (Json.Number(result, "message_id") <= 0) throw new IOException("Send status is uncertain. Refresh before sending again; do not retry automatically.");
        foreach (JsonObject file in files) acknowledgedAttachments.Add(Json.Number(file, "id"));
        if (Selected == conversation) pendingFiles.RemoveAll(file => files.Any(sent => Json.Number(sent, "id") == Json.Number(file, "id")));
        try
        {
            JsonObject cached = currentHistory.Load(conversation);
            if (cached["outbox"] is JsonObject cachedOutbox) cachedOutbox.Remove(outgoingKey);
            List<JsonObject> serverRows = Json.Rows(cached, "messages").Where(row => Json.Number(row, "id") != Json.Number(result, "message_id")).ToList();
            // Keys are removed from the stored attachment rows. Render recovers them from the
            // decrypted metadata instead.
            foreach (JsonObject file in files) file.Remove("key");
            // The local row stores this device's encrypted key and public key, so Render can
            // decrypt it without a member list.
            serverRows.Add(new JsonObject { ["id"] = Json.Number(result, "message_id"), ["sender_id"] = Json.Number(account, "id"), ["ciphertext"] = Json.Text(payload, "ciphertext"), ["nonce"] = Json.Text(payload, "nonce"), ["encrypted_key"] = Json.Text(ownKey, "encrypted_key"), ["sender_public_key"] = MessageCrypto.PublicKey(currentIdentity), ["created_at"] = DateTimeOffset.UtcNow.ToString("O"), ["attachments"] = Json.Array(files) });
            cached["messages"] = Json.Array(serverRows.OrderBy(row => Json.Number(row, "id")));
            cached["pending_files"] = Json.Array(Json.Rows(cached, "pending_files").Where(file => !files.Any(sent => Json.Number(sent, "id") == Json.Number(file, "id"))));
            // The draft is cleared only if it still equals the sent text, so typing done during
            // the send is kept.
            if (location == null && !preserveDraft && Json.Text(cached, "draft").Trim() == text) cached["draft"] = "";
            currentHistory.Save(conversation, cached);
            if (Selected == conversation) Messages = Render(Json.Rows(cached, "messages"));
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException) { throw new IOException("Message was sent, but local history could not be saved. Do not send it again.", caught); }
        finally { if (Selected == conversation && ReferenceEquals(history, currentHistory) && Api.Token == token) accepted(); }
    }
    /// <summary>
    /// Uploads to the conversation that is selected at the moment of the call.
    /// </summary>
    public Task Attach(string path) => CaptureAttachmentUploader()(path);
    /// <summary>
    /// Snapshots the conversation, history, token and device now. The returned delegate then
    /// uploads to that conversation even if the selection changes, but throws if the session
    /// changes. The 8-file and 25 MB limits are checked before the file is read, and the bytes are
    /// zeroed afterwards.
    /// </summary>
    public Func<string, Task> CaptureAttachmentUploader()
    {
        int conversation = Selected;
        IHistory currentHistory = history ?? throw new IOException("Choose a conversation first");
        string token = Api.Token;
        string device = Api.DeviceId;
        if (conversation <= 0) throw new IOException("Choose a conversation first");
        return async path =>
        {
            if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed.");
            if (Json.Rows(currentHistory.Load(conversation), "pending_files").Count >= 8) throw new IOException("Maximum 8 attachments per message");
            if (new FileInfo(path).Length > 25L * 1024 * 1024) throw new IOException("File exceeds the 25 MB limit");
            byte[] bytes = await File.ReadAllBytesAsync(path);
            try { await AttachToConversation(bytes, Path.GetFileName(path), false, conversation, currentHistory, token, device); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        };
    }
    public async Task AttachBytes(byte[] bytes, string name, bool voice = false) => await AttachToConversation(bytes, name, voice, Selected, history ?? throw new IOException("Choose a conversation first"), Api.Token, Api.DeviceId);
    /// <summary>
    /// Encrypts the bytes with a fresh file key and uploads only the sealed bytes with a MIME type
    /// taken from the extension. Voice is always audio/mp4. The key and original name are added to
    /// the local pending entry, not to the upload, and that entry is appended to the cached pending
    /// list.
    /// </summary>
    private async Task<JsonObject> AttachToConversation(byte[] bytes, string name, bool voice, int conversation, IHistory currentHistory, string token, string device)
    {
        void Valid() { if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed."); }
        Valid();
        if (conversation <= 0) throw new InvalidOperationException("Choose a conversation first");
        if (Json.Rows(currentHistory.Load(conversation), "pending_files").Count >= 8) throw new IOException("Maximum 8 attachments per message");
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes, which fits in an int.
        if (bytes.LongLength > 25 * 1024 * 1024) throw new IOException("File exceeds the 25 MB limit");
        (byte[] sealedBytes, string key) = MessageCrypto.EncryptFile(bytes);
        string extension = Path.GetExtension(name).ToLowerInvariant();
        string mime = voice ? "audio/mp4" : extension switch { ".jpg" or ".jpeg" => "image/jpeg", ".heic" => "image/heic", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".pdf" => "application/pdf", ".mp4" => "video/mp4", ".txt" => "text/plain", _ => "application/octet-stream" };
        JsonObject uploaded = await Api.Upload(sealedBytes, name, conversation, false, mime, voice);
        Valid();
        if (Json.Number(uploaded, "id") <= 0) throw new IOException("Invalid file upload response");
        Api.DownloadUri(Json.Text(uploaded, "file_url"));
        uploaded["key"] = key;
        uploaded["original_name"] = name;
        if (voice) uploaded["mime_type"] = "audio/mp4";
        JsonObject cached = currentHistory.Load(conversation);
        List<JsonObject> files = Json.Rows(cached, "pending_files");
        files.Add(uploaded);
        cached["pending_files"] = Json.Array(files);
        currentHistory.Save(conversation, cached);
        // The in-memory list follows the cache only when this conversation is still open.
        if (Selected == conversation) { pendingFiles.Clear(); pendingFiles.AddRange(files); }
        return uploaded;
    }
    /// <summary>
    /// Replaces the selected conversation's pending files in both the cache and memory with deep
    /// copies, so later edits to the caller's objects change neither.
    /// </summary>
    private void SetPendingFiles(IEnumerable<JsonObject> files)
    {
        if (history == null || Selected <= 0) throw new IOException("Choose a conversation first");
        List<JsonObject> replacement = files.Select(file => (JsonObject)file.DeepClone()).ToList();
        JsonObject cached = history.Load(Selected);
        cached["pending_files"] = Json.Array(replacement);
        history.Save(Selected, cached);
        pendingFiles.Clear();
        pendingFiles.AddRange(replacement);
    }
    public void RemoveAttachment(int id) => SetPendingFiles(PendingFiles.Where(file => Json.Number(file, "id") != id));
    public void ClearAttachments() => SetPendingFiles([]);
    public Task SendVoice(byte[] bytes, Action accepted) => CaptureVoiceSender()(bytes, accepted);
    /// <summary>
    /// Snapshots the conversation and session like CaptureAttachmentUploader. The returned delegate
    /// sends one voice note as its own message. It requires no other pending files, at least 8
    /// seconds since the last voice upload, and a size from 800 to 2,097,118 bytes, then uploads
    /// and sends at once.
    /// </summary>
    public Func<byte[], Action, Task> CaptureVoiceSender()
    {
        int conversation = Selected;
        IHistory currentHistory = history ?? throw new IOException("Choose a conversation first");
        string token = Api.Token;
        string device = Api.DeviceId;
        if (conversation <= 0) throw new IOException("Choose a conversation first");
        return async (bytes, accepted) =>
        {
            if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed.");
            if (Json.Rows(currentHistory.Load(conversation), "pending_files").Count > 0) throw new IOException("Send or clear attached files before sending a voice message");
            if (DateTimeOffset.UtcNow - lastVoiceSent < TimeSpan.FromSeconds(8)) throw new IOException("Wait a moment before another voice message");
            if (bytes.Length < 800 || bytes.Length > 2_097_118) throw new IOException("Voice message is outside the server size limit");
            JsonObject uploaded = await AttachToConversation(bytes, "uzvoice-note.m4a", true, conversation, currentHistory, token, device);
            if (!ReferenceEquals(history, currentHistory) || Api.Token != token || Api.DeviceId != device) throw new OperationCanceledException("Session changed.");
            // The wait starts from a finished upload, even if the following send fails.
            lastVoiceSent = DateTimeOffset.UtcNow;
            // The uploaded file is passed explicitly, so other pending files are not used, and
            // preserveDraft keeps any typed draft.
            await Send("", () => { }, null, true, conversation, [uploaded]);
            if (ReferenceEquals(history, currentHistory) && Api.Token == token && Api.DeviceId == device) accepted();
        };
    }
    /// <summary>
    /// Needs the file's key before downloading. The result is rejected if the token or history
    /// changed while downloading.
    /// </summary>
    public async Task<byte[]> Download(JsonObject file)
    {
        string token = Api.Token;
        IHistory? currentHistory = history;
        if (Json.Text(file, "key").Length == 0) throw new System.Security.Cryptography.CryptographicException("This device does not have the attachment encryption key.");
        byte[] encrypted = await Api.DownloadFile(file);
        if (Api.Token != token || !ReferenceEquals(history, currentHistory)) throw new OperationCanceledException("Session changed.");
        return MessageCrypto.DecryptFile(encrypted, Json.Text(file, "key"));
    }
    public async Task Delete(int message)
    {
        // The conversation and session are taken before the call, so a switch while it waits
        // rewrites only the conversation the message was in, and a changed session none.
        int conversation = Selected;
        IHistory? currentHistory = history;
        await Api.Call("messages_delete", new JsonObject { ["message_id"] = message });
        if (!ReferenceEquals(history, currentHistory)) throw new OperationCanceledException("Session changed.");
        JsonObject cached = history!.Load(conversation);
        cached["messages"] = Json.Array(Json.Rows(cached, "messages").Where(row => Json.Number(row, "id") != message));
        history.Save(conversation, cached);
        // The view is redrawn only if that conversation is still open.
        if (Selected == conversation) Messages = Render(Json.Rows(cached, "messages"));
    }
    /// <summary>
    /// Creates the conversation, reloads the list and opens the new id. ResolveTitles is started
    /// without being awaited, so the method returns once the chat is open.
    /// </summary>
    public async Task CreateConversation(IEnumerable<int> ids, string title, bool group)
    {
        JsonObject created = await Api.Call("conversations_create", new JsonObject { ["type"] = group ? "group" : "direct", ["title"] = title, ["member_ids"] = new JsonArray([.. ids.Select(x => JsonValue.Create(x))]) });
        int id = Json.Number(created, "conversation_id");
        if (id <= 0) throw new IOException("Invalid conversation response");
        JsonObject response = await Api.Call("conversations_list");
        Conversations = Json.Rows(response, "conversations");
        await Choose(id);
        _ = ResolveTitles();
    }
    public async Task SaveProfile(string name, string username, string bio)
    {
        JsonObject response = await Api.Call("profile_update", new JsonObject { ["display_name"] = name, ["username"] = username, ["bio"] = bio });
        // User becomes the server's returned object, not a local edit.
        User = response["user"] as JsonObject ?? throw new IOException("Invalid profile response");
    }
    /// <summary>
    /// Accepts only .jpg, .jpeg, .png or .gif up to 8 MB. It uploads with conversation 0 and the
    /// avatar flag set, then copies the new URL into User.
    /// </summary>
    public async Task<string> ChangeAvatar(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string mime = extension switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", _ => throw new IOException("Choose a PNG, JPEG or GIF image") };
        if (new FileInfo(path).Length > 8L * 1024 * 1024) throw new IOException("Avatar exceeds the 8 MB limit");
        JsonObject uploaded = await Api.Upload(await File.ReadAllBytesAsync(path), Path.GetFileName(path), 0, true, mime);
        if (User != null) User["avatar_url"] = Json.Text(uploaded, "avatar_url");
        return Json.Text(uploaded, "avatar_url");
    }
    /// <summary>
    /// Applies the same type and size checks as ChangeAvatar but changes no local state.
    /// </summary>
    public async Task<string> ChangeConversationAvatar(string path, int conversation)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string mime = extension switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", _ => throw new IOException("Choose a PNG, JPEG or GIF image") };
        if (new FileInfo(path).Length > 8L * 1024 * 1024) throw new IOException("Avatar exceeds the 8 MB limit");
        JsonObject uploaded = await Api.UploadConversationAvatar(await File.ReadAllBytesAsync(path), Path.GetFileName(path), conversation, mime);
        return Json.Text(uploaded, "avatar_url");
    }
    /// <summary>
    /// Decrypts every cached conversation with its cached members and returns the attachments whose
    /// key could be recovered from the messages.
    /// </summary>
    public List<JsonObject> CachedAttachments()
    {
        if (history == null || identity == null) return [];
        return CachedConversations().SelectMany(conversation =>
        {
            JsonObject cached = history.Load(conversation);
            return Render(Json.Rows(cached, "messages"), Json.Rows(cached, "members"));
        }).SelectMany(message => message.Attachments).Where(file => Json.Text(file, "key").Length > 0).ToList();
    }
    private IEnumerable<int> CachedConversations() => history?.Conversations() ?? [];
    /// <summary>
    /// A cleared mark wins over the saved draft. With no history the draft is empty.
    /// </summary>
    public string ReadDraft(int conversation) => clearedDrafts.Contains(conversation) ? "" : (history == null ? null : Json.Text(history.Load(conversation), "draft")) ?? "";
    /// <summary>
    /// Saves only when the text changed or sent files still sit in the pending list, and prunes
    /// those files while saving. Saving also removes the cleared mark, so ReadDraft returns the
    /// stored text again.
    /// </summary>
    public void SaveDraft(int conversation, string draft)
    {
        if (history == null || conversation <= 0) return;
        JsonObject cached = history.Load(conversation);
        if (Json.Text(cached, "draft") != draft || Json.Rows(cached, "pending_files").Any(file => acknowledgedAttachments.Contains(Json.Number(file, "id"))))
        {
            cached["draft"] = draft;
            cached["pending_files"] = Json.Array(Json.Rows(cached, "pending_files").Where(file => !acknowledgedAttachments.Contains(Json.Number(file, "id"))));
            history.Save(conversation, cached);
        }
        clearedDrafts.Remove(conversation);
    }
    /// <summary>
    /// Decrypts all cached conversations and returns at most 200 matches, highest message id first.
    /// </summary>
    public List<MessageMatch> SearchHistory(string query)
    {
        if (history == null || identity == null || string.IsNullOrWhiteSpace(query)) return [];
        query = query.Trim();
        return CachedConversations().SelectMany(conversation =>
        {
            JsonObject cached = history.Load(conversation);
            return Render(Json.Rows(cached, "messages"), Json.Rows(cached, "members")).Where(message => Matches(message, query)).Select(message => new MessageMatch(conversation, message));
        }).OrderByDescending(match => match.Message.Id).Take(200).ToList();
    }
    /// <summary>
    /// Locked messages never match. The text and the attachment names are compared
    /// case-insensitively under the current culture.
    /// </summary>
    public static bool Matches(ChatMessage message, string query) => !message.Locked && !string.IsNullOrWhiteSpace(query) && (message.Text.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase) || message.Attachments.Any(file => Json.Name(file).Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)));
    public void Dispose() { identity?.Dispose(); history?.Dispose(); Api.Dispose(); }
}
