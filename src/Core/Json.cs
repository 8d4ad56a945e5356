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
		public static bool Flag(this JsonNode? node, string key) { var value = node.Text(key); return value is "true" or "1"; }
		/// <summary>
		/// Items that are not objects are skipped, and the clones can be changed without touching
		/// the source.
		/// </summary>
		public static List<JsonObject> Rows(this JsonNode? node, string key) => node?[key] is JsonArray rows
			? rows.OfType<JsonObject>().Select(row => (JsonObject)row.DeepClone()).ToList()
			: [];
		public static JsonArray Array(IEnumerable<JsonObject> values) => new([.. values.Select(value => (JsonNode?)value.DeepClone())]);
	}
}
