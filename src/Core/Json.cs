namespace ObroZo.Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.Json.Nodes;

	public static class Json
	{
		/// <summary>
		/// A missing node, a missing key or a JSON null all give "".
		/// </summary>
		public static string Text(this JsonNode? node, string key) => node?[key]?.ToString() ?? "";
		/// <summary>
		/// Text that fails to parse as an int, fractions included, gives 0.
		/// </summary>
		public static int Number(this JsonNode? node, string key) => int.TryParse(node.Text(key), out var value) ? value : 0;
		public static bool Flag(this JsonNode? node, string key) => node.Text(key) is "true" or "1";
		/// <summary>
		/// Items that are not objects are skipped, and the clones can be changed without touching
		/// the source.
		/// </summary>
		public static List<JsonObject> Rows(this JsonNode? node, string key) => node?[key] is JsonArray rows
			? rows.OfType<JsonObject>().Select(row => (JsonObject)row.DeepClone()).ToList()
			: [];
		public static JsonArray Array(IEnumerable<JsonObject> values) => new([.. values.Select(value => value.DeepClone())]);
		/// <summary>
		/// The display name of any row: a conversation's title, a person's display name or username,
		/// a file's original name, a device's label; "" for null.
		/// </summary>
		public static string Name(this JsonNode? node) => new[] { "title", "display_name", "name", "username", "original_name", "file_name", "filename", "label" }.Select(key => node.Text(key).Trim()).FirstOrDefault(text => text.Length > 0) ?? "";
		public static bool Bool(this JsonNode? node, string key) => node.Flag(key);
		public static string String(this JsonNode? node, string key, string fallback = "") => node.Text(key, fallback);
		public static string Text(this JsonNode? node, string key, string fallback) => node.Text(key) is { Length: > 0 } text ? text : fallback;
		public static int Number(this JsonNode? node, string key, int fallback) => node.NullableNumber(key) ?? fallback;
		public static int? NullableNumber(this JsonNode? node, string key) => int.TryParse(node.Text(key), out var value) ? value : null;
		/// <summary>
		/// The ids in the array under the key, whether it holds numbers or objects with an "id".
		/// </summary>
		public static int[] Ids(JsonNode? node, string key) => [.. Array(node, key).Select(item => item is JsonObject row ? row.Number("id") : int.TryParse(item?.ToString(), out var id) ? id : 0).Where(id => id > 0)];
		/// <summary>
		/// The rows of a response: the objects of a root array, else those under "items".
		/// </summary>
		public static List<JsonObject> Rows(this JsonNode? node) => node is JsonArray rows ? [.. rows.OfType<JsonObject>().Select(row => (JsonObject)row.DeepClone())] : node.Rows("items");
		/// <summary>
		/// The array under the key, or an empty one, so callers can iterate without a null check.
		/// </summary>
		public static JsonArray Array(JsonNode? node, string key) => node?[key] as JsonArray ?? [];
	}
}
