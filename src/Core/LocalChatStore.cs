/*
 * Positional records for a chat message with its attachment objects, a search hit pairing a
 * conversation number with a message, and a queued outbox entry.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

public sealed partial record ChatMessage(int Id, int Sender, string Text, string Date, bool Locked, List<JsonObject> Attachments);
public sealed record MessageMatch(int Conversation, ChatMessage Message);
public sealed record OutboxEntry(int Account, string Device, int Conversation, string Key, string ClientId, int MessageId, int ErrorStatus);
