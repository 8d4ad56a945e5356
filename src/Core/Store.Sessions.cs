using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

public sealed partial class Store
{
    /// <summary>
    /// The account's own settings as the server sends them with the user, or null.
    /// </summary>
    public JsonObject? Settings => User?["settings"] as JsonObject;

    /// <summary>
    /// Every signed-in account: the current one first, then those kept in the Vault. The current
    /// account is listed as itself (its User is the Store's), never as a kept copy, so signing out
    /// of it removes it from the list.
    /// </summary>
    public List<AccountSession> Sessions
    {
        get
        {
            List<AccountSession> kept = KeptSessions();
            if (User != null)
            {
                // An account kept earlier and signed in to again is current now, so its kept copy
                // is dropped.
                if (kept.RemoveAll(session => Json.Number(session.User, "id") == Json.Number(User, "id")) > 0) KeepSessions(kept);
                kept.Insert(0, new AccountSession(User, Api.Token));
            }
            return kept;
        }
    }

    /// <summary>
    /// Keeps the current account in the Vault and signs this Store out of it locally, so another
    /// account can sign in beside it. The kept session stays valid on the server.
    /// </summary>
    public void AddSession()
    {
        if (User == null) return;
        List<AccountSession> kept = [.. KeptSessions().Where(session => Json.Number(session.User, "id") != Json.Number(User, "id"))];
        kept.Add(new AccountSession(User, Api.Token));
        KeepSessions(kept);
        ForgetSession();
    }

    /// <summary>
    /// Makes the kept account current and keeps the one that was current. The switch is local: it
    /// takes the account's token, device, identity and history from the Vault; conversations come
    /// with the next Refresh.
    /// </summary>
    public void SwitchSession(int userId)
    {
        List<AccountSession> kept = KeptSessions();
        AccountSession? target = kept.FirstOrDefault(session => Json.Number(session.User, "id") == userId);
        if (target?.User == null || Json.Number(User, "id") == userId) return;
        byte[]? device = Vault.Read($"device-{userId}") ?? throw new IOException("This account has no device on this computer. Sign in again.");
        kept.Remove(target);
        if (User != null) kept.Add(new AccountSession(User, Api.Token));
        KeepSessions(kept);
        ForgetSession();
        Api.Token = target.Token;
        Api.DeviceId = Encoding.UTF8.GetString(device);
        Vault.Write("session", Encoding.UTF8.GetBytes(Api.Token));
        accountId = userId;
        identity = Vault.Identity($"identity-{userId}");
        history = new History(userId);
        User = (JsonObject)target.User.DeepClone();
    }

    private static List<AccountSession> KeptSessions()
    {
        byte[]? saved = Vault.Read("sessions");
        if (saved == null) return [];
        try
        {
            return [.. (JsonNode.Parse(saved) as JsonArray ?? []).OfType<JsonObject>()
                .Where(row => row["user"] is JsonObject && Json.Text(row, "token").Length > 0)
                .Select(row => new AccountSession((JsonObject)row["user"]!.DeepClone(), Json.Text(row, "token")))];
        }
        catch (JsonException) { return []; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(saved); }
    }

    private static void KeepSessions(List<AccountSession> sessions)
    {
        if (sessions.Count == 0) { Vault.Remove("sessions"); return; }
        JsonArray rows = [.. sessions.Select(session => (JsonNode)new JsonObject { ["user"] = session.User!.DeepClone(), ["token"] = session.Token })];
        Vault.Write("sessions", Encoding.UTF8.GetBytes(rows.ToJsonString()));
    }

    /// <summary>
    /// Maps the two REST forms the window uses onto this Store: PUT presence reports visibility
    /// through the presence endpoint, and POST of a conversation's messages retries the outgoing
    /// queue, which sends them end-to-end encrypted as queued. Nothing is ever posted as plain text.
    /// </summary>
    public async Task<JsonObject> Request(string method, string path, object? body = null, object? retry = null)
    {
        if (method == "PUT" && path == "/api/messenger/presence")
        {
            JsonNode? sent = JsonSerializer.SerializeToNode(body);
            return await Api.Call("presence", new JsonObject { ["visible"] = Json.Flag(sent, "visible") });
        }
        if (method == "POST" && path.StartsWith("/api/messenger/conversations/", StringComparison.Ordinal) && path.EndsWith("/messages", StringComparison.Ordinal))
        {
            await RetryOutgoingQueue();
            return [];
        }
        throw new ArgumentException("Unsupported request");
    }
}
