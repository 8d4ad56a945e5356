namespace ObroZo.Core;

/// <summary>
/// A request that may be sent again carries one key, so the server can tell a repeat from a new
/// request.
/// </summary>
public sealed record Retry(string Key);

public static class MessagePolicy
{
    /// <summary>
    /// A new key in the form of client_message_id: 32 hex digits.
    /// </summary>
    public static string Key() => Guid.NewGuid().ToString("N");
}
