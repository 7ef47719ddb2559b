/*
 * Two shared serializer settings plus helpers that convert values to and from JsonNode and read
 * typed fields. Read falls back to Data when no options are given and returns default both for a
 * null node and for JSON that does not fit, so a caller cannot tell absent from malformed. Str,
 * Int and Bool return null instead of throwing when the node is not an object, the key is missing
 * or the value has another type.
 */
namespace Selvario.Core;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

public static class Json
{
	// Database rows: snake_case names, nulls are written.
	public static readonly JsonSerializerOptions Rows = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		NumberHandling = JsonNumberHandling.AllowReadingFromString,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	// camelCase names, nulls are left out.
	public static readonly JsonSerializerOptions Data = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		NumberHandling = JsonNumberHandling.AllowReadingFromString,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	/// <summary>
	/// Only JsonException is caught; the result is default(T) for both failures.
	/// </summary>
	public static T? Read<T>(JsonNode? node, JsonSerializerOptions? options = null)
	{
		if (node is null) return default;
		try { return JsonSerializer.Deserialize<T>(node, options ?? Data); }
		catch (JsonException) { return default; }
	}
	public static JsonNode Node<T>(T value, JsonSerializerOptions? options = null)
		=> JsonSerializer.SerializeToNode(value, options ?? Data)!;

	public static string? Str(this JsonNode? node, string key)
		=> node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
	/// <summary>
	/// Whole numbers are read directly; a fractional value is rounded with Math.Round, which rounds
	/// halves to even, so 2.5 gives 2 and 3.5 gives 4.
	/// </summary>
	public static int? Int(this JsonNode? node, string key)
	{
		if (node is not JsonObject o || o[key] is not JsonValue v) return null;
		if (v.TryGetValue<int>(out var i)) return i;
		return v.TryGetValue<double>(out var d) ? (int)Math.Round(d) : null;
	}
	public static bool? Bool(this JsonNode? node, string key)
		=> node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
