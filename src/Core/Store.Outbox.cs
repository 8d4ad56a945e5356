using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

public sealed partial class Store
{
    internal Store(Api api) => Api = api;
    /// <summary>
    /// Sends this device's queued entries again. Confirmed entries and entries with a recorded
    /// error status are skipped; a refusal records its status, an accepted send records the
    /// confirmed message id. A transport failure postpones the next replay by a minute, and a 401
    /// propagates.
    /// </summary>
    private async Task ReplayOutbox()
    {
        if (history == null || replayingOutbox || DateTimeOffset.UtcNow < nextOutboxReplay) return;
        IHistory currentHistory = history;
        string token = Api.Token;
        string device = Api.DeviceId;
        replayingOutbox = true;
        try
        {
            foreach (int conversation in currentHistory.Conversations())
            {
                if (currentHistory.Load(conversation)["outbox"] is not JsonObject outbox) continue;
                foreach ((string key, JsonNode? value) in outbox.ToList())
                {
                    if (!key.StartsWith(device + "-", StringComparison.Ordinal) || value is not JsonObject entry) continue;
                    if (Json.Number(entry, "confirmed_message_id") > 0 || Json.Number(entry, "last_error_status") > 0) continue;
                    JsonObject payload = (JsonObject)(entry["payload"] as JsonObject ?? entry).DeepClone();
                    JsonObject record = new() { ["payload"] = payload.DeepClone() };
                    try
                    {
                        int sent = Json.Number(await Api.Call("messages_send", payload), "message_id");
                        if (sent <= 0) continue;
                        record["confirmed_message_id"] = sent;
                    }
                    catch (ApiException error) when (error.Status != 401) { record["last_error_status"] = error.Status; }
                    catch (Exception caught) when (caught is IOException or HttpRequestException or TaskCanceledException) { nextOutboxReplay = DateTimeOffset.UtcNow.AddMinutes(1); throw; }
                    // Nothing is recorded once the session has changed during the call.
                    if (!ReferenceEquals(history, currentHistory) || Api.Token != token) return;
                    JsonObject cached = currentHistory.Load(conversation);
                    if (cached["outbox"] is not JsonObject current || current[key] is null) continue;
                    current[key] = record;
                    currentHistory.Save(conversation, cached);
                }
            }
            OutboxError = "";
        }
        finally { replayingOutbox = false; }
    }
}
