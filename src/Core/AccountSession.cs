using System.IO;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// One signed-in account: the user row the server sent at sign-in and the session token that
/// reaches it.
/// </summary>
public sealed class AccountSession(JsonObject? user, string token)
{
    public JsonObject? User { get; } = user;
    internal string Token { get; } = token;
}

public static class Paths
{
    /// <summary>
    /// Cached pictures of users, one "{id}.png" each.
    /// </summary>
    public static string Users => Path.Combine(Vault.Root, "Users");
}
