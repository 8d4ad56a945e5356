using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// One ringing call from calls?action=incoming: its id, the caller's name and "video" or "audio".
/// </summary>
public sealed record IncomingCall(int Id, string Name, string Kind)
{
    /// <summary>
    /// A row without a positive id gives null, so it is never offered.
    /// </summary>
    public static IncomingCall? Parse(JsonObject row) => Json.Number(row, "id") <= 0 ? null
        : new(Json.Number(row, "id"), Json.Text(row, "caller_name"), Json.Text(row, "kind") == "video" ? "video" : "audio");
}

public static class CallRoom
{
    /// <summary>
    /// The call page: https on the API host and its default port, path /web/call-room.php, every
    /// value escaped, so CallWindow's checks accept it and no value can add to the query.
    /// </summary>
    public static Uri Address(int conversation, int callId, string kind, string language, bool dark, string peer) =>
        new UriBuilder(Uri.UriSchemeHttps, Api.Origin.Host)
        {
            Path = "/web/call-room.php",
            Query = string.Join("&", new Dictionary<string, string> { ["conversation_id"] = conversation.ToString(), ["call_id"] = callId.ToString(), ["kind"] = kind, ["lang"] = language, ["theme"] = dark ? "dark" : "light", ["peer"] = peer }
                .Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)))
        }.Uri;
}
