/*
 * Builds PostgREST requests for a Supabase backend. Rest creates each request with the apikey
 * header and a bearer token, sends it, and turns a failed status into a BackendException. Query
 * collects select, filters, ordering and paging into one query string; Get, Delete and the write
 * methods all go through Rest.Request and Rest.Send. Every builder call changes and returns the
 * same Query instance, so settings carry over to later calls on it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// <summary>
/// PostgREST query-builder, same shape as the @supabase/postgrest builder
/// the dashboards already use: <c>.From("screenings").Select("…").Eq("id", x).Get()</c>.
/// Every request carries the Supabase JWT in <c>Authorization: Bearer</c>;
/// RLS reads the role out of the token claims, not a spoofable header.
/// </summary>
public sealed class Rest(Config config, HttpClient http, Auth auth)
{
    public Query From(string table) => new(this, table);

    public async Task<JsonNode?> Rpc(string fn, object? args = null)
    {
        using var req = await Request(HttpMethod.Post, "rpc/" + fn);
        // With no args, the body is "{}".
        req.Content = new StringContent(
            JsonSerializer.Serialize(args ?? new { }, Json.Data),
            Encoding.UTF8, "application/json");
        return await Send(req);
    }

    public async Task<T?> Rpc<T>(string fn, object? args = null) =>
        Json.Read<T>(await Rpc(fn, args), Json.Rows);

    internal async Task<HttpRequestMessage> Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, config.SupabaseUrl + "/rest/v1/" + path);
        req.Headers.Add("apikey", config.SupabaseKey);
        // Without a session token, the anon key itself is sent as the bearer.
        var token = await auth.AccessToken() ?? config.SupabaseKey;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    internal async Task<JsonNode?> Send(HttpRequestMessage req)
    {
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new BackendException(Auth.ErrorText(text, (int)res.StatusCode));
        // An empty body, as with return=minimal, gives null instead of a parse error.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
}

/// <summary>Chainable PostgREST builder. Filters are appended to the path
/// and values are URI-escaped; writes serialize the JSON body with
/// <see cref="Json.Rows"/>.</summary>
public sealed class Query(Rest rest, string table)
{
    private readonly List<string> filters = [];
    private readonly List<string> orders = [];
    private string select = "*";
    private int? limit;
    private (int From, int To)? range;

    public Query Select(string columns)
    {
        // Spaces around column names are stripped, so "id, name" becomes "id,name" before
        // escaping.
        select = string.Join(",", columns.Split(',').Select(c => c.Trim()));
        return this;
    }

    public Query Eq(string column, object? value) => Filter(column, "eq", value);
    public Query Neq(string column, object? value) => Filter(column, "neq", value);
    public Query Gte(string column, object? value) => Filter(column, "gte", value);
    public Query Lte(string column, object? value) => Filter(column, "lte", value);
    /// <summary>
    /// These fixed operators need no escaping, so they skip Filter.
    /// </summary>
    public Query IsNull(string column) { filters.Add(column + "=is.null"); return this; }
    public Query NotNull(string column) { filters.Add(column + "=not.is.null"); return this; }
    public Query Like(string column, string pattern) => Filter(column, "like", pattern);

    public Query In(string column, IEnumerable<string> values)
    {
        // Each value is quoted if needed, then escaped. For example, ["x", "a,b"] gives
        // in.(x,%22a%2Cb%22).
        filters.Add(column + "=in.(" + string.Join(",",
            values.Select(v => Uri.EscapeDataString(Quote(v)))) + ")");
        return this;
    }

    public Query Order(string column, bool ascending = true)
    {
        // Several Order calls keep their order and become one comma-separated order parameter.
        orders.Add(column + (ascending ? ".asc" : ".desc"));
        return this;
    }

    public Query Limit(int n) { limit = n; return this; }
    /// <summary>
    /// When both are set, Range takes precedence over Limit in Path.
    /// </summary>
    public Query Range(int from, int to) { range = (from, to); return this; }

    private Query Filter(string column, string op, object? value)
    {
        // Formatting uses the invariant culture, so 1.5 is sent as "1.5" whatever the thread
        // culture. A null value becomes the literal "null", and bools become lower-case.
        string s = value switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        filters.Add($"{column}={op}.{Uri.EscapeDataString(s)}");
        return this;
    }

    private static string Quote(string v) =>
        v.IndexOfAny([',', '(', ')', '"', ' ']) < 0 ? v : "\"" + v.Replace("\"", "\\\"") + "\"";

    private string Path(bool withSelect = true)
    {
        var parts = new List<string>();
        if (withSelect) parts.Add("select=" + Uri.EscapeDataString(select));
        parts.AddRange(filters);
        if (orders.Count > 0) parts.Add("order=" + string.Join(",", orders));
        // Range (10, 19) becomes offset=10&limit=10.
        if (range is { From: var f, To: var t }) { parts.Add($"offset={f}"); parts.Add($"limit={t - f + 1}"); }
        else if (limit is { } n) parts.Add($"limit={n}");
        // With nothing to add, the path is just the table name.
        return parts.Count == 0 ? table : table + "?" + string.Join("&", parts);
    }

    public async Task<JsonArray> Get()
    {
        using var req = await rest.Request(HttpMethod.Get, Path());
        // A non-array or empty response gives an empty array.
        return await rest.Send(req) as JsonArray ?? [];
    }

    public async Task<List<T>> Get<T>() =>
        Json.Read<List<T>>(await Get(), Json.Rows) ?? [];

    /// <summary>Pages PostgREST's 1,000-row ceiling behind the scenes.</summary>
    public async Task<List<T>> All<T>()
    {
        var all = new List<T>();
        // Pages cover rows 0–999, then 1000–1999, and so on, until a page comes back short. An
        // exact multiple of 1000 rows therefore costs one extra, empty request. The last range
        // stays set on this query afterwards.
        for (var from = 0; ; from += 1000)
        {
            range = (from, from + 999);
            var page = await Get<T>();
            all.AddRange(page);
            if (page.Count < 1000) return all;
        }
    }

    /// <summary>Insert. Returns the created rows when <paramref name="returning"/>.</summary>
    public Task<JsonNode?> Insert(object rows, bool returning = false) =>
        Write(HttpMethod.Post, rows, returning ? "return=representation" : "return=minimal");

    /// <summary>Insert-or-merge through a unique constraint named in
    /// <paramref name="onConflict"/>.</summary>
    public Task<JsonNode?> Upsert(object rows, string onConflict, bool ignoreDuplicates = false, bool returning = false)
    {
        // on_conflict goes into the filters, so it ends up in the query string. For example, a
        // default call sends the header "resolution=merge-duplicates,return=minimal".
        filters.Add("on_conflict=" + onConflict);
        return Write(HttpMethod.Post, rows,
            "resolution=" + (ignoreDuplicates ? "ignore" : "merge") + "-duplicates,"
            + (returning ? "return=representation" : "return=minimal"));
    }

    public Task<JsonNode?> Update(object patch, bool returning = false) =>
        Write(HttpMethod.Patch, patch, returning ? "return=representation" : "return=minimal");

    public async Task Delete()
    {
        // The select parameter is left out, so only the filters decide which rows are deleted.
        using var req = await rest.Request(HttpMethod.Delete, Path(false));
        await rest.Send(req);
    }

    private async Task<JsonNode?> Write(HttpMethod method, object body, string prefer)
    {
        // select is sent only when rows are requested back.
        using var req = await rest.Request(method, Path(prefer.Contains("representation")));
        req.Headers.Add("Prefer", prefer);
        // JsonNode bodies are written as they are; anything else is serialized with the same row
        // options.
        var json = body is JsonNode node ? node.ToJsonString(Json.Rows) : JsonSerializer.Serialize(body, Json.Rows);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await rest.Send(req);
    }
}
