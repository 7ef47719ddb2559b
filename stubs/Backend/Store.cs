// Stand-in for the hosted backend: the in-memory database behind /rest/v1 (tables, keys, writes,
// change events) and the PostgREST query language (select, filters, order).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selvario.Stub;

/// <summary>An error answered as JSON: <c>{message}</c>, or <c>{error, error_description}</c> when Code is set.</summary>
public sealed class StubError(int status, string message, string? code = null) : Exception(message)
{
	public int Status { get; } = status;
	public string? Code { get; } = code;
}

/// <summary>One database write, as realtime sends it.</summary>
public sealed record Change(string Table, string Type, JsonObject? Record, JsonObject? Old);

/// <summary>Every table as a list of JSON rows. Every write raises <see cref="Changed"/>, in order.</summary>
public sealed class Store
{
	readonly Dictionary<string, List<JsonObject>> tables = [];
	readonly object gate = new();
	public event Action<Change>? Changed;

	static readonly Dictionary<string, string[]> Keys = new()
	{
		["files"] = ["project_id", "id"],
		["file_versions"] = ["project_id", "file_id", "v"],
		["chat_messages"] = ["project_id", "id"],
		["project_records"] = ["project_id", "collection", "id"],
		["project_members"] = ["project_id", "user_id"],
		["workspace_members"] = ["workspace_id", "user_id"],
		["chat_reads"] = ["project_id", "user_id"],
		["project_code"] = ["project_id"],
		["workspace_billing"] = ["workspace_id"],
	};

	public static string[] KeyOf(string table) => Keys.GetValueOrDefault(table) ?? ["id"];
	public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

	List<JsonObject> T(string name) => tables.TryGetValue(name, out var l) ? l : tables[name] = [];

	public string[] TableNames() { lock (gate) return [.. tables.Keys]; }

	/// <summary>Copies of the rows that pass <paramref name="where"/>, in insertion order.</summary>
	public List<JsonObject> Rows(string table, Func<JsonObject, bool>? where = null)
	{
		lock (gate) return T(table).Where(r => where?.Invoke(r) ?? true).Select(Copy).ToList();
	}

	public JsonObject? Find(string table, Func<JsonObject, bool> where) => Rows(table, where).FirstOrDefault();

	/// <summary>Inserts one row. <paramref name="mode"/> null is a plain insert (a key clash is a 409);
	/// "merge" or "ignore" make it an upsert matched on <paramref name="conflict"/> (default: the key).
	/// Returns the stored row, or null when an ignored duplicate left the table as it was.</summary>
	public JsonObject? Insert(string table, JsonObject row, string[]? conflict = null, string? mode = null)
	{
		lock (gate)
		{
			var list = T(table);
			var key = KeyOf(table);
			row = Copy(row);
			if (mode is not null && list.FirstOrDefault(r => Same(r, row, conflict ?? key)) is { } existing)
			{
				if (mode == "ignore") return null;
				var old = Copy(existing);
				foreach (var (k, v) in row) existing[k] = v?.DeepClone();
				Emit(table, "UPDATE", existing, old);
				return Copy(existing);
			}
			if (key.Contains("id") && row["id"] is null) row["id"] = Guid.NewGuid().ToString();
			if (list.Any(r => Same(r, row, key)))
				throw new StubError(409, "duplicate key value violates unique constraint");
			if (row["created_at"] is null) row["created_at"] = Now();
			list.Add(row);
			Emit(table, "INSERT", row, null);
			return Copy(row);
		}
	}

	/// <summary>Sets the patch's fields on every matching row; returns the rows as they now are.</summary>
	public List<JsonObject> Update(string table, Func<JsonObject, bool> where, JsonObject patch)
	{
		lock (gate)
		{
			var done = new List<JsonObject>();
			foreach (var r in T(table).Where(where).ToList())
			{
				var old = Copy(r);
				foreach (var (k, v) in patch) r[k] = v?.DeepClone();
				Emit(table, "UPDATE", r, old);
				done.Add(Copy(r));
			}
			return done;
		}
	}

	/// <summary>Removes every matching row, and what hangs off it (a file's versions, as the
	/// database's foreign key cascades); returns the rows of this table.</summary>
	public List<JsonObject> Delete(string table, Func<JsonObject, bool> where)
	{
		lock (gate)
		{
			var list = T(table);
			var gone = list.Where(where).ToList();
			foreach (var r in gone)
			{
				list.Remove(r);
				Emit(table, "DELETE", null, r);
				if (table == "files") Delete("file_versions", Is("project_id", r.S("project_id"), "file_id", r.S("id")));
			}
			return gone.Select(Copy).ToList();
		}
	}

	// Raised under the lock so every listener sees writes in the order they happened.
	void Emit(string table, string type, JsonObject? rec, JsonObject? old)
	{
		try { Changed?.Invoke(new(table, type, rec is null ? null : Copy(rec), old is null ? null : Copy(old))); }
		catch { /* a listener's failure never undoes a write */ }
	}

	static bool Same(JsonObject a, JsonObject b, string[] cols) =>
		cols.All(c => Pg.Text(b[c]) is { } s && s == Pg.Text(a[c]));

	public static JsonObject Copy(JsonObject o) => (JsonObject)o.DeepClone();

	/// <summary>Rows whose column (and optionally a second column) has the given text value.</summary>
	public static Func<JsonObject, bool> Is(string col, string? v, string? col2 = null, string? v2 = null) =>
		r => Pg.Text(r[col]) == v && (col2 is null || Pg.Text(r[col2]) == v2);
}

/// <summary>The PostgREST query language over JSON rows.</summary>
public static partial class Pg
{
	/// <summary>A value as Postgres text: strings as they are, booleans true/false, JSON otherwise; SQL null is null.</summary>
	public static string? Text(JsonNode? v) => v switch
	{
		null => null,
		JsonValue j when j.GetValueKind() == JsonValueKind.Null => null,
		JsonValue j when j.GetValueKind() == JsonValueKind.String => j.GetValue<string>(),
		JsonValue j when j.GetValueKind() == JsonValueKind.True => "true",
		JsonValue j when j.GetValueKind() == JsonValueKind.False => "false",
		_ => v.ToJsonString(),
	};

	/// <summary>A field of a row as text.</summary>
	public static string? S(this JsonNode? row, string key) => row is JsonObject o ? Text(o[key]) : null;

	/// <summary>As numbers when both are numbers, else as ordinal strings.</summary>
	public static int Compare(string a, string b) =>
		double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
		&& double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
			? x.CompareTo(y) : string.CompareOrdinal(a, b);

	/// <summary>A column, or a JSON path such as <c>story->>status</c> (->> gives text, -> gives JSON).</summary>
	public static JsonNode? Get(JsonObject row, string expr)
	{
		var parts = Arrow().Split(expr.Split("::")[0]);
		JsonNode? cur = row[parts[0].Trim()];
		for (var i = 1; i + 1 < parts.Length; i += 2)
		{
			var k = parts[i + 1].Trim().Trim('\'');
			cur = cur switch
			{
				JsonObject o => o[k],
				JsonArray a when int.TryParse(k, out var n) && n >= 0 && n < a.Count => a[n],
				_ => null,
			};
			if (parts[i] == "->>") cur = Text(cur) is { } s ? JsonValue.Create(s) : null;
		}
		return cur?.DeepClone();
	}

	[GeneratedRegex("(->>|->)")] private static partial Regex Arrow();

	/// <summary>Tests one value against an operator expression such as <c>eq.5</c>, <c>not.is.null</c> or <c>in.(a,"b c")</c>.</summary>
	public static bool Test(JsonNode? value, string expr)
	{
		if (expr.StartsWith("not.")) return !Test(value, expr[4..]);
		var dot = expr.IndexOf('.');
		if (dot < 0) throw new StubError(400, "failed to parse filter (" + expr + ")");
		var op = expr[..dot];
		var arg = expr[(dot + 1)..];
		if (!Ops.Contains(op)) throw new StubError(400, "unknown operator " + op);
		var v = Text(value);
		switch (op)
		{
			case "is":
				return arg.ToLowerInvariant() == "null" ? v is null : throw new StubError(400, "failed to parse filter (" + expr + ")");
			case "in":
				return v is not null && List(arg).Any(x => Compare(v, x) == 0);
		}
		if (v is null) return false;
		return op switch
		{
			"eq" => Compare(v, arg) == 0,
			"neq" => Compare(v, arg) != 0,
			_ => Compare(v, arg) >= 0, // gte
		};
	}

	static readonly HashSet<string> Ops = ["eq", "neq", "gte", "in", "is"];

	/// <summary><c>(a,"b, c",d)</c> as its items; quoted items may escape with a backslash.</summary>
	public static List<string> List(string arg)
	{
		arg = arg.Trim();
		if (arg.StartsWith('(') && arg.EndsWith(')')) arg = arg[1..^1];
		var items = new List<string>();
		var i = 0;
		while (i <= arg.Length)
		{
			var sb = new StringBuilder();
			if (i < arg.Length && arg[i] == '"')
			{
				for (i++; i < arg.Length && arg[i] != '"'; i++)
					sb.Append(arg[i] == '\\' && i + 1 < arg.Length ? arg[++i] : arg[i]);
				i++; // the closing quote
				while (i < arg.Length && arg[i] != ',') i++;
			}
			else
				for (; i < arg.Length && arg[i] != ','; i++) sb.Append(arg[i]);
			items.Add(sb.ToString());
			i++; // the comma
		}
		return arg.Length == 0 ? [] : items;
	}

	/// <summary>Row filter from the query's column parameters (every key not reserved by PostgREST).</summary>
	public static Func<JsonObject, bool> Where(IEnumerable<KeyValuePair<string, string>> filters)
	{
		var list = filters.ToList();
		foreach (var (_, e) in list) Test(null, e); // refuse a bad filter before touching rows
		return row => list.All(f => Test(Get(row, f.Key), f.Value));
	}

	/// <summary>Sorts by <c>a.asc,b.desc</c>; nulls go last ascending and first descending.</summary>
	public static List<JsonObject> Order(List<JsonObject> rows, string? order)
	{
		if (string.IsNullOrWhiteSpace(order)) return rows;
		var keys = order.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(o =>
		{
			var p = o.Trim().Split('.');
			var desc = p.Contains("desc");
			return (Col: p[0], Desc: desc, NullsFirst: desc);
		}).ToList();
		var sorted = rows.ToList();
		sorted.Sort((a, b) =>
		{
			foreach (var k in keys)
			{
				var x = Text(Get(a, k.Col));
				var y = Text(Get(b, k.Col));
				int c;
				if (x is null || y is null) c = x is null && y is null ? 0 : (x is null) == k.NullsFirst ? -1 : 1;
				else c = k.Desc ? Compare(y, x) : Compare(x, y);
				if (c != 0) return c;
			}
			return 0;
		});
		return sorted;
	}

	/// <summary>Splits at top-level commas, leaving commas inside parentheses or quotes alone.</summary>
	static List<string> Items(string s)
	{
		var items = new List<string>();
		int depth = 0, start = 0;
		var quoted = false;
		for (var i = 0; i < s.Length; i++)
		{
			var c = s[i];
			if (c == '"') quoted = !quoted;
			else if (!quoted && c == '(') depth++;
			else if (!quoted && c == ')') depth--;
			else if (!quoted && depth == 0 && c == ',') { items.Add(s[start..i]); start = i + 1; }
		}
		items.Add(s[start..]);
		return items.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
	}

	/// <summary>Shapes a row by a select list: <c>*</c>, columns, <c>alias:col->>key</c>, and to-many
	/// embeds <c>child(cols)</c>, joined on <c>child.&lt;parent without s&gt;_id = parent.id</c>.</summary>
	public static JsonObject Project(JsonObject row, string? select, string table, Store store)
	{
		if (string.IsNullOrWhiteSpace(select)) select = "*";
		var outp = new JsonObject();
		foreach (var item in Items(select))
		{
			if (item == "*") { foreach (var (k, v) in row) outp[k] = v?.DeepClone(); continue; }
			var paren = item.IndexOf('(');
			var colon = item.IndexOf(':');
			var alias = colon > 0 && (paren < 0 || colon < paren) && item[colon + 1] != ':' ? item[..colon] : null;
			var expr = alias is null ? item : item[(colon + 1)..];
			if (paren >= 0)
			{
				var p = expr.IndexOf('(');
				var child = expr[..p].Split('!')[0].Trim();
				var inner = expr[(p + 1)..expr.LastIndexOf(')')];
				var fk = table.TrimEnd('s') + "_id";
				var id = Text(row["id"]);
				var kids = id is null ? [] : store.Rows(child, r => Text(r[fk]) == id);
				outp[alias ?? child] = new JsonArray([.. kids.Select(k => (JsonNode)Project(k, inner, child, store))]);
				continue;
			}
			var name = alias ?? Arrow().Split(expr.Split("::")[0]).Last().Trim().Trim('\'');
			outp[name] = Get(row, expr);
		}
		return outp;
	}
}
