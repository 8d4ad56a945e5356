using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// Data is the server row the message was read from; the other members are read from it.
/// </summary>
public sealed partial record ChatMessage
{
    public JsonObject? Data { get; init; }
    public bool Deleted => Json.Bool(Data, "deleted");
    public string When => Date;
    public string SenderName => Json.Text(Data, "sender_name");
    public string Type => Json.Text(Data, "type");
    public JsonNode? Payload => Data?["payload"];
}
