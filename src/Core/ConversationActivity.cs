using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// Remembers the unread count and the last message of each conversation, so a refresh can tell
/// which conversations received something new since the previous one. The first update after a
/// reset only takes the snapshot, so signing in does not count old messages as new.
/// </summary>
public sealed class ConversationActivity
{
    private readonly Dictionary<int, (int Unread, int Last)> seen = [];
    private bool primed;

    public List<int> Update(List<JsonObject> conversations)
    {
        List<int> changed = [];
        foreach (JsonObject row in conversations)
        {
            int id = Json.Number(row, "id"), unread = Json.Number(row, "unread_count"), last = Json.Number(row, "last_message_id");
            if (primed && unread > 0 && (!seen.TryGetValue(id, out var before) || unread > before.Unread || last > before.Last)) changed.Add(id);
            seen[id] = (unread, last);
        }
        primed = true;
        return changed;
    }

    public void Reset()
    {
        seen.Clear();
        primed = false;
    }
}
