// MessengerServer: a small in-memory stand-in for the program's own server (https://messenger.example),
// for the tests only; the real server can't be had. Hand it to `new Api(server)`: it answers
// /api/{name}.php from the state it keeps (users, tokens, devices with public keys, direct and group
// conversations, messages exactly as the client sends them with one wrapped key per recipient device,
// deletions, edits, files, avatars, read receipts, calls and presence). Every reply is computed from
// that state; errors come back as {ok:false,error} with the HTTP status the client maps.
// Fail() makes the next calls to an endpoint fail (a status, an error text, a Retry-After, a raw body).
// Ids come from process-wide counters, so two servers in one test run never hand out the same id.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ObroZo.Stubs;

public sealed class MessengerServer : HttpMessageHandler
{
    static int userIds, conversationIds, messageIds, fileIds, callIds;
    sealed class User { public int Id; public string Username = "", Password = "", Name = "", Bio = "", Avatar = "", Key = ""; public JsonObject? Settings; public bool Visible = true; public DateTimeOffset Seen; public List<Device> Devices = []; }
    sealed class Device { public string Uid = "", Key = "", Label = "", Status = "active"; public DateTimeOffset Seen, Created; }
    sealed class Conversation { public int Id; public string Type = "direct", Title = "", Avatar = ""; public List<int> Members = []; public Dictionary<int, int> Read = []; }
    sealed class Message { public int Id, Conversation, Sender, Deleted, Changed; public string Device = "", Ciphertext = "", Nonce = "", ClientId = "", Created = ""; public List<JsonObject> Keys = []; public List<int> Files = []; }
    sealed class StoredFile { public int Id, Owner, Conversation; public byte[] Bytes = []; public string Mime = "", Name = "", Created = ""; public bool Voice; }
    sealed class Call { public int Id, Conversation, Caller; public string Kind = "", Status = "ringing", Created = ""; }
    sealed record Part(string? FileName, string? Type, byte[] Data) { public string Text => Encoding.UTF8.GetString(Data); }
    sealed class Refusal(int status, string message) : Exception(message) { public int Status { get; } = status; }
    sealed record Failure(int Status, string? Error, int RetryAfter, string? Body);
    sealed class Request(JsonObject body, Dictionary<string, string> query, Dictionary<string, Part> form, string token, string device, bool post)
    {
        public JsonObject Body => body; public Dictionary<string, Part> Form => form; public string Token => token; public string Device => device; public bool Post => post;
        public string Text(string key) => body[key] is JsonValue value ? value.ToString() : query.TryGetValue(key, out var q) ? q : form.TryGetValue(key, out var part) && part.FileName == null ? part.Text : "";
        public int Number(string key) => int.TryParse(Text(key), out int value) ? value : 0;
    }

    readonly object gate = new();
    readonly List<User> users = [];
    readonly Dictionary<string, int> tokens = [];
    readonly List<Conversation> conversations = [];
    readonly List<Message> messages = [];
    readonly Dictionary<int, StoredFile> files = [];
    readonly List<Call> calls = [];
    readonly Dictionary<string, Queue<Failure>> failures = [];
    readonly Dictionary<string, int> counts = [];
    int changes;
    static readonly HashSet<string> Reads = ["me", "conversations_list", "conversation_members", "messages_list", "users", "users_search", "my_media", "devices_list", "common_search", "calls", "file"];
    /// <summary>The largest page messages_list hands out, whatever limit the client asks for.</summary>
    public int PageLimit { get; set; } = 200;

    /// <summary>
    /// The next <paramref name="times"/> calls to <paramref name="endpoint"/> ("messages_send", "file",
    /// "files_upload"…) fail with <paramref name="status"/>: {ok:false,error} unless a raw
    /// <paramref name="body"/> is given, with a Retry-After of <paramref name="retryAfter"/> seconds if set.
    /// Status 0 drops the connection instead (HttpRequestException).
    /// </summary>
    public void Fail(string endpoint, int status, int times = 1, string? error = null, int retryAfter = 0, string? body = null)
    {
        lock (gate)
        {
            if (!failures.TryGetValue(endpoint, out var queue)) failures[endpoint] = queue = new();
            for (int i = 0; i < times; i++) queue.Enqueue(new(status, error, retryAfter, body));
        }
    }
    /// <summary>How many requests reached <paramref name="endpoint"/> so far.</summary>
    public int Count(string endpoint) { lock (gate) return counts.GetValueOrDefault(endpoint); }

    /// <summary>
    /// Answers every request from this object's own state and never sends it over the network,
    /// unlike HttpClientHandler, which does.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Uri url = request.RequestUri!;
        Match path = Regex.Match(url.AbsolutePath, "^/api/([a-z_]+)\\.php$");
        if (url.Scheme != "https" || url.Host != "messenger.example" || !path.Success) return Reply(404, Error("Not found"));
        string name = path.Groups[1].Value;
        byte[] raw = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync(cancellation);
        string type = request.Content?.Headers.ContentType?.ToString() ?? "";
        Dictionary<string, string> query = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0])).ToDictionary(group => group.Key, group => Uri.UnescapeDataString(group.Last().ElementAtOrDefault(1) ?? ""));
        string token = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter ?? "" : "";
        string device = request.Headers.TryGetValues("X-UZ-Device", out var values) ? values.First() : "";
        lock (gate)
        {
            counts[name] = counts.GetValueOrDefault(name) + 1;
            if (failures.TryGetValue(name, out var queue) && queue.TryDequeue(out var failure))
            {
                if (failure.Status == 0) throw new HttpRequestException("The connection was reset.");
                HttpResponseMessage failed = failure.Body != null ? new((HttpStatusCode)failure.Status) { Content = new StringContent(failure.Body, Encoding.UTF8, "text/html") }
                    : Reply(failure.Status, Error(failure.Error ?? (failure.Status == 429 ? "Too many requests" : "Service temporarily unavailable")));
                if (failure.RetryAfter > 0) failed.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(failure.RetryAfter));
                return failed;
            }
            try
            {
                JsonObject body = [];
                Dictionary<string, Part> form = [];
                if (type.StartsWith("multipart/form-data", StringComparison.Ordinal)) form = Multipart(raw, type);
                else if (raw.Length > 0) body = (Parse(raw) as JsonObject) ?? throw new Refusal(400, "Expected a JSON object");
                Request r = new(body, query, form, token, device, request.Method == HttpMethod.Post);
                Require(r.Post || Reads.Contains(name), 405, "Use POST for " + name);
                if (name == "file") return Download(r);
                JsonObject reply = name switch
                {
                    "register" => Register(r),
                    "login" => Login(r),
                    _ => Handle(name, r, Me(r)),
                };
                reply["ok"] = true;
                return Reply(200, reply);
            }
            catch (Refusal refusal) { return Reply(refusal.Status, Error(refusal.Message)); }
        }
    }

    static JsonNode? Parse(byte[] raw) { try { return JsonNode.Parse(raw); } catch (JsonException) { throw new Refusal(400, "Malformed JSON"); } }
    static JsonObject Error(string text) => new() { ["ok"] = false, ["error"] = text };
    static HttpResponseMessage Reply(int status, JsonObject body) => new((HttpStatusCode)status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
    static string Now() => DateTimeOffset.UtcNow.ToString("O");
    static void Require(bool condition, int status, string message) { if (!condition) throw new Refusal(status, message); }

    /// <summary>Parses multipart/form-data as sent on the wire: name, filename (or filename*), Content-Type, bytes.</summary>
    static Dictionary<string, Part> Multipart(byte[] raw, string type)
    {
        string boundary = Regex.Match(type, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        Require(boundary.Length > 0, 400, "Missing multipart boundary");
        byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        byte[] data = [.. "\r\n"u8, .. raw];
        Dictionary<string, Part> parts = [];
        int at = data.AsSpan().IndexOf(delimiter);
        while (at >= 0)
        {
            int start = at + delimiter.Length;
            if (data.AsSpan(start).StartsWith("--"u8)) break;
            int next = data.AsSpan(start).IndexOf(delimiter);
            Require(next >= 0, 400, "Truncated multipart body");
            ReadOnlySpan<byte> part = data.AsSpan(start + 2, next - 2);
            int split = part.IndexOf("\r\n\r\n"u8);
            Require(split >= 0, 400, "Malformed multipart part");
            string headers = Encoding.UTF8.GetString(part[..split]);
            string name = Regex.Match(headers, "(?<![a-z*])name=\"?([^\";\r\n]*)\"?", RegexOptions.IgnoreCase).Groups[1].Value;
            Match plain = Regex.Match(headers, "filename=\"?([^\";\r\n]*)\"?", RegexOptions.IgnoreCase), encoded = Regex.Match(headers, "filename\\*=utf-8''([^;\r\n]*)", RegexOptions.IgnoreCase);
            string? fileName = encoded.Success ? Uri.UnescapeDataString(encoded.Groups[1].Value) : plain.Success ? plain.Groups[1].Value : null;
            Match content = Regex.Match(headers, "Content-Type:\\s*([^\r\n;]+)", RegexOptions.IgnoreCase);
            parts[name] = new(fileName, content.Success ? content.Groups[1].Value.Trim() : null, part[(split + 4)..].ToArray());
            at = start + next;
        }
        return parts;
    }

    User Me(Request r)
    {
        User user = tokens.TryGetValue(r.Token, out int id) ? users.First(u => u.Id == id) : throw new Refusal(401, "Your session has expired. Sign in again.");
        Device? device = user.Devices.FirstOrDefault(d => d.Uid == r.Device);
        Require(device?.Status != "revoked", 401, "This device was signed out.");
        user.Seen = DateTimeOffset.UtcNow;
        if (device != null) device.Seen = user.Seen;
        return user;
    }
    User Find(int id) => users.FirstOrDefault(u => u.Id == id) ?? throw new Refusal(404, "User not found");
    Conversation Joined(User me, int id)
    {
        Conversation c = conversations.FirstOrDefault(c => c.Id == id) ?? throw new Refusal(404, "Conversation not found");
        Require(c.Members.Contains(me.Id), 403, "You are not a member of this conversation");
        return c;
    }
    static bool ValidKey(string key)
    {
        try { byte[] bytes = Convert.FromBase64String(key); return bytes.Length == 65 && bytes[0] == 4; }
        catch (FormatException) { return false; }
    }
    string Token(User user) { string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(); tokens[token] = user.Id; return token; }

    JsonObject Register(Request r)
    {
        string username = r.Text("username").Trim();
        Require(Regex.IsMatch(username, "^[A-Za-z0-9_.]{3,32}$"), 400, "Username must be 3-32 letters, digits, dots or underscores");
        Require(r.Text("password").Length >= 6, 400, "Password must be at least 6 characters");
        Require(ValidKey(r.Text("public_key")), 400, "Invalid public key");
        Require(!users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)), 409, "Username is already taken");
        User user = new() { Id = Interlocked.Increment(ref userIds), Username = username, Password = r.Text("password"), Name = r.Text("display_name").Trim() is { Length: > 0 } name ? name : username, Key = r.Text("public_key"), Seen = DateTimeOffset.UtcNow };
        users.Add(user);
        return new() { ["user"] = Private(user), ["token"] = Token(user) };
    }
    JsonObject Login(Request r)
    {
        User? user = users.FirstOrDefault(u => u.Username.Equals(r.Text("username").Trim(), StringComparison.OrdinalIgnoreCase));
        Require(user != null && user.Password == r.Text("password"), 401, "Invalid username or password");
        return new() { ["user"] = Private(user!), ["token"] = Token(user!) };
    }

    bool Online(User u) => u.Visible && tokens.ContainsValue(u.Id) && DateTimeOffset.UtcNow - u.Seen < TimeSpan.FromMinutes(2);
    JsonObject Public(User u) => new()
    {
        ["id"] = u.Id, ["username"] = u.Username, ["display_name"] = u.Name, ["bio"] = u.Bio, ["avatar_url"] = u.Avatar, ["avatar_path"] = u.Avatar,
        ["identity_id"] = u.Username, ["public_key"] = u.Key, ["is_online"] = Online(u), ["connected"] = Online(u),
        ["last_seen_at"] = u.Visible ? u.Seen.ToUnixTimeSeconds() : null,
    };
    JsonObject Private(User u) { JsonObject row = Public(u); if (u.Settings != null) row["settings"] = u.Settings.DeepClone(); return row; }

    JsonObject Handle(string name, Request r, User me) => name switch
    {
        "me" => new() { ["user"] = Private(me) },
        "logout" => Logout(r),
        "devices_register" => RegisterDevice(r, me),
        "devices_list" => new() { ["devices"] = new JsonArray([.. me.Devices.Select(d => new JsonObject { ["device_uid"] = d.Uid, ["label"] = d.Label, ["name"] = d.Label, ["status"] = d.Status, ["current"] = d.Uid == r.Device, ["public_key"] = d.Key, ["last_seen_at"] = d.Seen.ToUnixTimeSeconds(), ["created_at"] = d.Created.ToString("O") })]) },
        "devices_revoke" => Revoke(r, me),
        "profile_update" => UpdateProfile(r, me),
        "presence" => Presence(r, me),
        "users" or "users_search" => new() { ["users"] = People(me, r.Text("q")) },
        "conversations_create" => Create(r, me),
        "conversations_list" => new() { ["conversations"] = new JsonArray([.. conversations.Where(c => c.Members.Contains(me.Id)).OrderByDescending(c => messages.LastOrDefault(m => m.Conversation == c.Id)?.Id ?? 0).ThenByDescending(c => c.Id).Select(c => (JsonNode)Row(c, me))]) },
        "conversation_members" => new() { ["members"] = new JsonArray([.. Joined(me, r.Number("conversation_id")).Members.Select(Find).Select(u => { JsonObject row = Public(u); row["devices"] = new JsonArray([.. u.Devices.Where(d => d.Status == "active").Select(d => new JsonObject { ["device_uid"] = d.Uid, ["public_key"] = d.Key })]); return (JsonNode)row; })]) },
        "messages_send" => SendMessage(r, me),
        "messages_edit" => Edit(r, me),
        "messages_list" => List(r, me),
        "messages_delete" => Delete(r, me),
        "messages_receipt" => Receipt(r, me),
        "files_upload" => UploadFile(r, me),
        "avatar_upload" => UploadAvatar(r, me, null),
        "conversation_avatar_upload" => UploadAvatar(r, me, Joined(me, r.Number("conversation_id"))),
        "my_media" => new() { ["files"] = new JsonArray([.. files.Values.Where(f => f.Conversation > 0 && conversations.Any(c => c.Id == f.Conversation && c.Members.Contains(me.Id)) && messages.Any(m => m.Deleted == 0 && m.Files.Contains(f.Id))).OrderByDescending(f => f.Id).Select(f => (JsonNode)View(f))]) },
        "calls" => Calls(r, me),
        "locator_search" => Locate(r, me),
        "contact_directed_send" => Contact(r, me),
        "common_search" => Search(r, me),
        _ => throw new Refusal(404, "Unknown endpoint"),
    };

    JsonObject Logout(Request r) { tokens.Remove(r.Token); return []; }
    JsonObject RegisterDevice(Request r, User me)
    {
        string uid = r.Text("device_uid"), key = r.Text("public_key");
        Require(uid.Length is > 0 and <= 128, 400, "Missing device_uid");
        Require(ValidKey(key), 400, "Invalid device public key");
        Device device = me.Devices.FirstOrDefault(d => d.Uid == uid) ?? new() { Uid = uid, Created = DateTimeOffset.UtcNow };
        Require(device.Status == "active", 403, "This device was revoked");
        if (!me.Devices.Contains(device)) me.Devices.Add(device);
        (device.Key, device.Label, device.Seen) = (key, r.Text("label"), DateTimeOffset.UtcNow);
        return new() { ["device_uid"] = uid };
    }
    JsonObject Revoke(Request r, User me)
    {
        Device device = me.Devices.FirstOrDefault(d => d.Uid == r.Text("device_uid")) ?? throw new Refusal(404, "Device not found");
        Require(device.Uid != r.Device, 400, "Sign out instead of revoking the current device");
        device.Status = "revoked";
        return [];
    }
    JsonObject UpdateProfile(Request r, User me)
    {
        string username = r.Body.ContainsKey("username") ? r.Text("username").Trim() : me.Username;
        Require(Regex.IsMatch(username, "^[A-Za-z0-9_.]{3,32}$"), 400, "Username must be 3-32 letters, digits, dots or underscores");
        Require(!users.Any(u => u != me && u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)), 409, "Username is already taken");
        Require(r.Text("bio").Length <= 500, 400, "Bio is too long");
        me.Username = username;
        if (r.Body.ContainsKey("display_name")) me.Name = r.Text("display_name").Trim() is { Length: > 0 } name ? name : me.Username;
        if (r.Body.ContainsKey("bio")) me.Bio = r.Text("bio");
        if (r.Body["settings"] is JsonObject settings) me.Settings = (JsonObject)settings.DeepClone();
        return new() { ["user"] = Private(me) };
    }
    JsonObject Presence(Request r, User me)
    {
        Require(r.Post && r.Body["visible"] is JsonValue, 400, "Missing visible");
        me.Visible = r.Body["visible"]!.GetValueKind() == JsonValueKind.True;
        return new() { ["visible"] = me.Visible };
    }
    JsonArray People(User me, string q)
    {
        q = q.Trim().TrimStart('@');
        if (q.Length == 0) return [];
        return new([.. users.Where(u => u.Username.Contains(q, StringComparison.OrdinalIgnoreCase) || u.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => !u.Username.Equals(q, StringComparison.OrdinalIgnoreCase)).ThenBy(u => u.Username).Take(50).Select(u => (JsonNode)Public(u))]);
    }

    Conversation Direct(User me, User other)
    {
        Conversation? found = conversations.FirstOrDefault(c => c.Type == "direct" && c.Members.Contains(me.Id) && c.Members.Contains(other.Id) && c.Members.Count == (me == other ? 1 : 2));
        if (found != null) return found;
        Conversation created = new() { Id = Interlocked.Increment(ref conversationIds), Members = [.. new[] { me.Id, other.Id }.Distinct()] };
        conversations.Add(created);
        return created;
    }
    JsonObject Create(Request r, User me)
    {
        Require(r.Body["member_ids"] is JsonArray, 400, "member_ids must be an array");
        List<User> others = [.. r.Body["member_ids"]!.AsArray().Select(id => int.TryParse(id?.ToString(), out int value) ? value : 0).Where(id => id != me.Id).Distinct().Select(Find)];
        string type = r.Text("type");
        if (type == "direct")
        {
            Require(others.Count <= 1, 400, "A direct conversation has exactly two members");
            return new() { ["conversation_id"] = Direct(me, others.FirstOrDefault() ?? me).Id };
        }
        Require(type == "group", 400, "Unknown conversation type");
        Require(others.Count > 0, 400, "Add at least one member");
        Conversation group = new() { Id = Interlocked.Increment(ref conversationIds), Type = "group", Title = r.Text("title").Trim(), Members = [me.Id, .. others.Select(u => u.Id)] };
        conversations.Add(group);
        return new() { ["conversation_id"] = group.Id };
    }
    JsonObject Row(Conversation c, User me)
    {
        User? peer = c.Type == "direct" ? Find(c.Members.FirstOrDefault(id => id != me.Id, me.Id)) : null;
        int read = c.Read.GetValueOrDefault(me.Id);
        JsonObject row = new()
        {
            ["id"] = c.Id, ["type"] = c.Type, ["is_group"] = c.Type == "group" ? 1 : 0, ["is_saved"] = peer == me ? 1 : 0,
            ["title"] = peer?.Name ?? c.Title, ["avatar_url"] = peer?.Avatar ?? c.Avatar, ["members_count"] = c.Members.Count,
            ["unread_count"] = messages.Count(m => m.Conversation == c.Id && m.Deleted == 0 && m.Sender != me.Id && m.Id > read),
            ["last_read_message_id"] = read,
            ["other_last_read_message_id"] = c.Read.Where(pair => pair.Key != me.Id).Select(pair => pair.Value).DefaultIfEmpty(0).Max(),
            ["last_message_id"] = messages.LastOrDefault(m => m.Conversation == c.Id && m.Deleted == 0)?.Id ?? 0,
        };
        if (peer != null) row["peer_id"] = peer.Id;
        // The identity a contact link names: the peer's for a direct chat, the group's own otherwise.
        row["identity_id"] = peer?.Username ?? "chat-" + c.Id;
        return row;
    }

    /// <summary>The ciphertext, nonce and keys of a send or an edit, checked against the conversation's members.</summary>
    (string Ciphertext, string Nonce, List<JsonObject> Keys) Sealed(Request r, Conversation c)
    {
        string ciphertext = r.Text("ciphertext"), nonce = r.Text("nonce");
        Require(ciphertext.Length > 0 && nonce.Length > 0, 400, "Missing ciphertext or nonce");
        List<JsonObject> keys = r.Body["keys"] is JsonArray array ? [.. array.OfType<JsonObject>().Select(k => (JsonObject)k.DeepClone())] : [];
        Require(keys.Count > 0 && keys.All(k => int.TryParse(k["recipient_id"]?.ToString(), out _) && k["encrypted_key"]?.ToString() is { Length: > 0 } && k["device_uid"]?.ToString() is { Length: > 0 }), 400, "Every key needs recipient_id, device_uid and encrypted_key");
        foreach (JsonObject k in keys) k["recipient_id"] = int.Parse(k["recipient_id"]!.ToString());
        Require(keys.All(k => c.Members.Contains((int)k["recipient_id"]!)), 400, "A key is addressed to someone outside the conversation");
        Require(c.Members.All(id => keys.Any(k => (int)k["recipient_id"]! == id)), 409, "The members changed. Refresh and send again.");
        return (ciphertext, nonce, keys);
    }
    JsonObject SendMessage(Request r, User me)
    {
        Conversation c = Joined(me, r.Number("conversation_id"));
        string client = r.Text("client_message_id");
        if (client.Length > 0 && messages.FirstOrDefault(m => m.Sender == me.Id && m.ClientId == client) is { } sent) return new() { ["message_id"] = sent.Id, ["created_at"] = sent.Created, ["duplicate"] = true };
        var (ciphertext, nonce, keys) = Sealed(r, c);
        List<int> attached = r.Body["attachments"] is JsonArray ids ? [.. ids.Select(id => int.TryParse(id?.ToString(), out int value) ? value : 0)] : [];
        Require(attached.Count <= 8, 400, "Maximum 8 attachments per message");
        Require(attached.All(id => files.TryGetValue(id, out var f) && f.Owner == me.Id && f.Conversation == c.Id), 400, "Unknown attachment");
        Message message = new() { Id = Interlocked.Increment(ref messageIds), Conversation = c.Id, Sender = me.Id, Device = r.Device, Ciphertext = ciphertext, Nonce = nonce, Keys = keys, Files = attached, ClientId = client, Created = Now() };
        messages.Add(message);
        return new() { ["message_id"] = message.Id, ["created_at"] = message.Created };
    }
    Message Own(Request r, User me)
    {
        Message message = messages.FirstOrDefault(m => m.Id == r.Number("message_id") && m.Deleted == 0) ?? throw new Refusal(404, "Message not found");
        Joined(me, message.Conversation);
        Require(message.Sender == me.Id, 403, "You can only change your own messages");
        return message;
    }
    JsonObject Edit(Request r, User me)
    {
        Message message = Own(r, me);
        (message.Ciphertext, message.Nonce, message.Keys) = Sealed(r, Joined(me, message.Conversation));
        message.Device = r.Device;
        message.Changed = ++changes;
        return new() { ["message_id"] = message.Id };
    }
    JsonObject Delete(Request r, User me) { Own(r, me).Deleted = ++changes; return []; }
    JsonObject Receipt(Request r, User me)
    {
        Conversation c = Joined(me, r.Number("conversation_id"));
        Require(r.Text("kind") is "read" or "received", 400, "Unknown receipt kind");
        int last = r.Number("last_read_message_id");
        Require(last > 0 && messages.Any(m => m.Id == last && m.Conversation == c.Id), 400, "Unknown message");
        if (r.Text("kind") == "read") c.Read[me.Id] = Math.Max(c.Read.GetValueOrDefault(me.Id), last);
        return new() { ["last_read_message_id"] = c.Read.GetValueOrDefault(me.Id) };
    }

    /// <summary>
    /// One page of a conversation for this reader: its own device's wrapped key, the sender's public
    /// key, the attachment rows. Deletions and edits since deletion_cursor ride along; edited rows only
    /// on a forward sync (after_id), at or below it, so they never widen an older page.
    /// </summary>
    JsonObject List(Request r, User me)
    {
        Conversation c = Joined(me, r.Number("conversation_id"));
        int before = r.Number("before_id"), after = r.Number("after_id"), cursor = r.Number("deletion_cursor");
        int limit = Math.Clamp(r.Number("limit") > 0 ? r.Number("limit") : 50, 1, PageLimit);
        List<Message> all = [.. messages.Where(m => m.Conversation == c.Id && m.Deleted == 0)];
        List<Message> page = before > 0 ? [.. all.Where(m => m.Id < before).TakeLast(limit)] : after > 0 ? [.. all.Where(m => m.Id > after).Take(limit)] : [.. all.TakeLast(limit)];
        int low = page.Count > 0 ? page[0].Id : before > 0 ? before : after + 1, high = page.Count > 0 ? page[^1].Id : after;
        IEnumerable<Message> edited = after > 0 ? all.Where(m => m.Changed > cursor && m.Id <= after) : [];
        return new()
        {
            ["messages"] = new JsonArray([.. page.Concat(edited).Select(m => (JsonNode)View(m, me, r.Device, c))]),
            ["deleted_messages"] = new JsonArray([.. messages.Where(m => m.Conversation == c.Id && m.Deleted > cursor).Select(m => (JsonNode)new JsonObject { ["id"] = m.Id })]),
            ["deletion_cursor"] = Math.Max(cursor, changes),
            ["newest_id"] = high,
            ["has_more_before"] = all.Any(m => m.Id < low),
            ["has_more_after"] = all.Any(m => m.Id > high),
        };
    }
    JsonObject View(Message m, User reader, string device, Conversation c)
    {
        User sender = Find(m.Sender);
        JsonObject? key = m.Keys.FirstOrDefault(k => (int)k["recipient_id"]! == reader.Id && k["device_uid"]?.ToString() == device)
            ?? m.Keys.FirstOrDefault(k => (int)k["recipient_id"]! == reader.Id && k["device_uid"]?.ToString() == "legacy");
        return new()
        {
            ["id"] = m.Id, ["conversation_id"] = m.Conversation, ["sender_id"] = m.Sender, ["sender_name"] = sender.Name,
            ["sender_public_key"] = sender.Devices.FirstOrDefault(d => d.Uid == m.Device)?.Key ?? sender.Key, ["sender_device_uid"] = m.Device,
            ["ciphertext"] = m.Ciphertext, ["nonce"] = m.Nonce, ["encrypted_key"] = key?["encrypted_key"]?.ToString(),
            ["created_at"] = m.Created, ["edited"] = m.Changed > 0, ["client_message_id"] = m.ClientId,
            ["recipient_count"] = c.Members.Count - 1, ["read_count"] = c.Read.Count(pair => pair.Key != m.Sender && pair.Value >= m.Id),
            ["attachments"] = new JsonArray([.. m.Files.Select(id => (JsonNode)View(files[id]))]),
        };
    }
    static JsonObject View(StoredFile f) => new()
    {
        ["id"] = f.Id, ["file_url"] = "/api/file.php?id=" + f.Id, ["mime_type"] = f.Mime, ["original_name"] = f.Name, ["size"] = f.Bytes.Length,
        ["voice"] = f.Voice, ["conversation_id"] = f.Conversation, ["created_at"] = f.Created,
    };

    StoredFile Keep(User me, int conversation, Part part, string mime, bool voice)
    {
        StoredFile file = new() { Id = Interlocked.Increment(ref fileIds), Owner = me.Id, Conversation = conversation, Bytes = part.Data, Mime = mime, Name = part.FileName ?? "file", Voice = voice, Created = Now() };
        files[file.Id] = file;
        return file;
    }
    JsonObject UploadFile(Request r, User me)
    {
        Conversation c = Joined(me, r.Number("conversation_id"));
        Require(r.Form.TryGetValue("file", out Part? part) && part.FileName != null, 400, "Missing file");
        Require(r.Text("client_encrypted") == "1" && part!.Data.AsSpan().StartsWith("UZENC1"u8), 400, "Files must be encrypted on the client");
        Require(part!.Data.Length <= 25 * 1024 * 1024 + 64, 413, "File exceeds the 25 MB limit");
        bool voice = r.Text("voice") == "1";
        Require(!voice || part.Data.Length is >= 800 and <= 2_097_152, 400, "Voice message is outside the size limit");
        return new() { ["file"] = View(Keep(me, c.Id, part, r.Text("mime_type") is { Length: > 0 } mime ? mime : "application/octet-stream", voice)) };
    }
    JsonObject UploadAvatar(Request r, User me, Conversation? group)
    {
        Require(r.Form.TryGetValue("avatar", out Part? part) && part.Data.Length > 0, 400, "Missing avatar");
        Require(part!.Type is "image/jpeg" or "image/png" or "image/gif", 400, "Avatar must be a PNG, JPEG or GIF image");
        Require(part.Data.Length <= 8 * 1024 * 1024, 413, "Avatar exceeds the 8 MB limit");
        Require(group == null || group.Type == "group", 400, "Only groups have their own picture");
        string url = "/api/file.php?id=" + Keep(me, 0, part, part.Type!, false).Id;
        if (group != null) group.Avatar = url; else me.Avatar = url;
        JsonObject reply = new() { ["avatar_url"] = url };
        if (group == null) reply["user"] = Private(me);
        return reply;
    }
    HttpResponseMessage Download(Request r)
    {
        User me = Me(r);
        StoredFile file = files.GetValueOrDefault(r.Number("id")) ?? throw new Refusal(404, "File not found");
        Require(file.Conversation == 0 || conversations.First(c => c.Id == file.Conversation).Members.Contains(me.Id), 403, "Access denied");
        HttpResponseMessage response = new(HttpStatusCode.OK) { Content = new ByteArrayContent(file.Bytes) };
        response.Content.Headers.ContentType = new(file.Conversation == 0 ? file.Mime : "application/octet-stream");
        return response;
    }

    JsonObject Calls(Request r, User me)
    {
        string action = r.Text("action");
        JsonObject Describe(Call call)
        {
            Conversation c = conversations.First(c => c.Id == call.Conversation);
            User caller = Find(call.Caller);
            string callee = c.Type == "group" ? c.Title : Find(c.Members.FirstOrDefault(id => id != call.Caller, call.Caller)).Name;
            return new() { ["id"] = call.Id, ["call_id"] = call.Id, ["conversation_id"] = c.Id, ["kind"] = call.Kind, ["status"] = call.Status, ["created_at"] = call.Created, ["caller_id"] = caller.Id, ["caller_name"] = caller.Name, ["callee_name"] = callee };
        }
        IEnumerable<Call> mine = calls.Where(call => conversations.First(c => c.Id == call.Conversation).Members.Contains(me.Id));
        if (!r.Post) return action switch
        {
            "history" => new() { ["calls"] = new JsonArray([.. mine.Reverse().Select(call => (JsonNode)Describe(call))]) },
            "incoming" => new() { ["calls"] = new JsonArray([.. mine.Where(call => call.Caller != me.Id && call.Status is "ringing" or "active").Select(call => (JsonNode)Describe(call))]) },
            _ => throw new Refusal(400, "Unknown action"),
        };
        if (action == "start")
        {
            Conversation c = Joined(me, r.Number("conversation_id"));
            Require(r.Text("kind") is "audio" or "voice" or "video", 400, "Unknown call kind");
            Call call = new() { Id = Interlocked.Increment(ref callIds), Conversation = c.Id, Caller = me.Id, Kind = r.Text("kind"), Created = Now() };
            calls.Add(call);
            return new() { ["call_id"] = call.Id };
        }
        Call existing = mine.FirstOrDefault(call => call.Id == r.Number("call_id")) ?? throw new Refusal(404, "Call not found");
        existing.Status = action switch
        {
            "end" => existing.Status == "ringing" ? "missed" : "ended",
            "decline" when existing.Caller != me.Id => "declined",
            "accept" when existing.Caller != me.Id => "active",
            _ => throw new Refusal(400, "Unknown action"),
        };
        return new() { ["status"] = existing.Status };
    }

    JsonObject Locate(Request r, User me)
    {
        string locator = r.Text("locator"), q = r.Text("query").Trim();
        int limit = Math.Clamp(r.Number("limit"), 1, 1000);
        List<Conversation> directs = [.. conversations.Where(c => c.Type == "direct" && c.Members.Contains(me.Id))];
        JsonArray items = locator switch
        {
            "ralrotra://users" => new([.. users.Where(u => u.Id != me.Id && (q.Length == 0 ? directs.Any(c => c.Members.Contains(u.Id)) : u.Username.Equals(q.TrimStart('@'), StringComparison.OrdinalIgnoreCase))).Take(limit).Select(u => (JsonNode)Public(u))]),
            "ralrotra://chats" => new([.. conversations.Where(c => c.Type == "group" && c.Members.Contains(me.Id) && c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(limit).Select(c => (JsonNode)Row(c, me))]),
            _ => throw new Refusal(400, "Unknown locator"),
        };
        JsonArray expected = new([.. directs.Where(c => messages.Any(m => m.Conversation == c.Id && m.Sender != me.Id && m.Deleted == 0)).Select(c => (JsonNode)Public(Find(c.Members.First(id => id != me.Id))))]);
        return new() { ["items"] = items, ["expected_senders"] = expected };
    }
    JsonObject Contact(Request r, User me)
    {
        User other = users.FirstOrDefault(u => u.Username.Equals(r.Text("identity_id"), StringComparison.OrdinalIgnoreCase)) ?? throw new Refusal(404, "User not found");
        bool existing = conversations.Any(c => c.Type == "direct" && c.Members.Contains(me.Id) && c.Members.Contains(other.Id));
        return new() { ["existing"] = existing, ["conversation_id"] = Direct(me, other).Id };
    }
    JsonObject Search(Request r, User me)
    {
        string q = r.Text("query").Trim();
        int limit = Math.Clamp(r.Number("limit"), 1, 200);
        JsonArray items = r.Text("types") switch
        {
            "user" => People(me, q),
            "device" => new([.. People(me, q).Where(u => users.First(x => x.Id == (int)u!["id"]!).Devices.Any(d => d.Status == "active")).Select(u => u!.DeepClone())]),
            "group" => new([.. conversations.Where(c => c.Type == "group" && c.Members.Contains(me.Id) && c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(c => { JsonObject row = Row(c, me); row["identity_id"] = "chat-" + c.Id; return (JsonNode)row; })]),
            _ => throw new Refusal(400, "Unknown search type"),
        };
        while (items.Count > limit) items.RemoveAt(items.Count - 1);
        return new() { ["items"] = items };
    }
}
