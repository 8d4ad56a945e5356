using System.Text.Json.Nodes;

namespace ObroZo.Core;

public static class ApiQuery
{
    /// <summary>
    /// Call with the query given as a JSON object; each value is sent as its text.
    /// </summary>
    public static Task<JsonObject> Call(this Api api, string endpoint, JsonObject? body, JsonObject query) =>
        api.Call(endpoint, body, query.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? ""));
}
