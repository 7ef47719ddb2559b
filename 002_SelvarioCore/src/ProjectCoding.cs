/*
 * Keeps one project's coding settings and recent sessions in memory and calls Notify whenever they
 * change. Session rows are cached as raw JSON keyed by id. Full loads, realtime changes and site
 * replies all merge into that cache through Patch, which then rebuilds the typed Sessions list.
 * Start subscribes to the realtime channel and runs the first load, Stop unsubscribes, and Offline
 * turns both loading and subscribing off.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// A project's coding settings and sessions. Loading reads project_code and
/// the last 30 days of code_sessions; a realtime channel then keeps both
/// current. Starting and steering sessions goes through the site's
/// api/code endpoints.
public sealed class ProjectCoding : Observable
{
    string projectId;
    /// <summary>
    /// Each entry is the merged row for one session id; Sessions is always rebuilt from this.
    /// </summary>
    Dictionary<string, JsonObject> raw = new();
    Channel? channel;
    /// Realtime rows that arrived while a load was reading the sessions.
    List<JsonObject>? arrived;

    public ProjectCoding(string projectId) => this.projectId = projectId;
    public string ProjectId => projectId;
    public CodeSettings? Settings { get; set; }
    public List<CodeSession> Sessions { get; private set; } = new();
    public bool Loaded { get; set; }
    public string? Plan { get; set; }
    public string? Error { get; private set; }
    public bool Offline { get; set; }
    public List<string>? OfflineRepos { get; set; }
    /// <summary>
    /// With no plan known yet, the limit falls back to 1.
    /// </summary>
    public int Limit => CodeBox.Concurrency(Plan);

    public CodeSession? SessionFor(string fileId) =>
        Sessions.FirstOrDefault(s => s.FileId == fileId);

    public async Task Load(string? workspaceId = null)
    {
        if (Offline) return;
        var db = Backend.Db;
        var since = When.Iso(DateTimeOffset.UtcNow.AddDays(-30));
        // A fresh buffer is created for each load, so Patch can record rows that arrive while this
        // read is pending.
        var during = arrived = new();
        // Both queries are issued before either is awaited. The sessions query keeps the newest
        // 200 rows from the last 30 days.
        var settingsCall = db.From("project_code")
            .Select("project_id, enabled, connector_id, repo, base_branch, box_size, box_state, box_seen_at, updated_by, updated_at")
            .Eq("project_id", projectId)
            .Get<CodeSettings>();
        var rows = db.From("code_sessions").Select("*").Eq("project_id", projectId).Gte("created_at", since)
            .Order("created_at", false).Limit(200).Get();
        Error = null;
        try { Settings = (await settingsCall).FirstOrDefault(); }
        catch (Exception e) { Error = e.Message; }
        try
        {
            // The cache is cleared only after rows arrive, so a failed read keeps the sessions
            // already shown. Changes that came during the read are newer, so they are merged again.
            var loaded = await rows;
            raw.Clear();
            foreach (var o in loaded.OfType<JsonObject>())
                if (Json.Str(o, "id") is { } id) raw[id] = (JsonObject)o.DeepClone();
            // The buffer is closed only if no later load has replaced it. Replayed rows are then
            // not recorded again.
            if (arrived == during) arrived = null;
            foreach (var o in during) Patch(o);
            Rebuild();
        }
        catch (Exception e) { Error = e.Message; }
        // The plan is fetched once, and a failure leaves it null.
        if (workspaceId is not null && Plan is null)
        {
            try { Plan = Json.Str((await db.From("workspace_billing").Select("plan").Eq("workspace_id", workspaceId).Get()).FirstOrDefault(), "plan"); }
            catch { }
        }
        Loaded = true;
        Notify();
    }

    public void Start(string workspaceId)
    {
        // A second Start before Stop does nothing.
        if (channel is not null || Offline) return;
        var filter = "project_id=eq." + projectId;
        channel = Backend.Realtime.Channel("win:coding:" + projectId)
            .OnChange("code_sessions", filter, c => OnMain(() =>
            {
                // A delete cannot be merged into the cache, so the whole list is reloaded.
                if (c.Type == "DELETE") _ = Load();
                else Patch(c.Record);
            }))
            .OnChange("project_code", filter, c => OnMain(() => _ = Load()));
        // Changes missed while disconnected are recovered by a full reload.
        channel.Reconnected = () => OnMain(() => _ = Load());
        _ = Load(workspaceId);
        channel.Subscribe();
    }

    public void Stop()
    {
        channel?.Unsubscribe();
        channel = null;
    }

    void Patch(JsonObject row)
    {
        // Rows without an id are ignored.
        if (Json.Str(row, "id") is not { } id) return;
        arrived?.Add(row);
        // Fields in the incoming row overwrite those in the cache, and fields the row lacks keep
        // their earlier values.
        if (!raw.TryGetValue(id, out var merged)) raw[id] = merged = new JsonObject();
        foreach (var (k, v) in row) merged[k] = v?.DeepClone();
        Rebuild();
        Notify();
    }

    /// <summary>
    /// Rows that fail to read as a session are dropped, and the rest are sorted newest first.
    /// </summary>
    void Rebuild() =>
        Sessions = raw.Values.Select(r => Json.Read<CodeSession>(r, Json.Rows)).OfType<CodeSession>()
            .OrderByDescending(s => When.Parse(s.CreatedAt)).ToList();

    public void Show(IEnumerable<JsonObject> rows)
    {
        foreach (var r in rows) Patch(r);
    }

    // --- the site's /api/code -------------------------------------------

    /// Starts a session on the site; a non-empty note follows as its first
    /// instruction.
    public async Task<CodeSession?> StartSession(string fileId, string key, string title, int cap, string? note)
    {
        // Reply merges the returned session into the cache before it is read here.
        var s = Reply(await Backend.Site.Call(HttpMethod.Post, "api/code/sessions", new
        {
            projectId,
            fileId,
            storyKey = key,
            title,
            capCredits = cap,
        }));
        // The note is sent only when the site returned a session id and the trimmed note is not
        // empty.
        if ((s is null ? null : Json.Str(s, "id")) is { } id && note?.Trim() is { Length: > 0 } n)
            await Say(id, "instruction", n);
        return s is null ? null : Json.Read<CodeSession>(s, Json.Rows);
    }

    public async Task Say(string sessionId, string kind, string text = "") =>
        Reply(await Backend.Site.Call(HttpMethod.Post, "api/code/sessions/" + sessionId, new { kind, text }));

    /// <summary>
    /// Disposes the reply, and returns null when it has no session object.
    /// </summary>
    JsonObject? Reply(JsonDocument doc)
    {
        using var reply = doc;
        if (!doc.RootElement.TryGetProperty("session", out var s) ||
            JsonNode.Parse(s.GetRawText()) is not JsonObject o) return null;
        Patch(o);
        return o;
    }

    public async Task SaveSettings(bool enabled, string? connectorId, string? repo, string? baseBranch, string size)
    {
        using var doc = await Backend.Site.Call(HttpMethod.Post, "api/code/settings", new
        {
            projectId,
            enabled,
            connectorId,
            repo,
            baseBranch,
            boxSize = size,
        });
        // Settings change only when the reply carries them, but listeners are notified either way.
        if (doc.RootElement.TryGetProperty("settings", out var s))
            Settings = Json.Read<CodeSettings>(JsonNode.Parse(s.GetRawText()), Json.Rows);
        Notify();
    }

    /// The repos the connector can reach; empty when the reply holds none.
    public static async Task<List<string>> Repos(string connectorId)
    {
        // The connector id is escaped before it goes into the query string.
        using var doc = await Backend.Site.Call(HttpMethod.Get, "api/code/repos?connector=" + Uri.EscapeDataString(connectorId));
        return doc.RootElement.TryGetProperty("repos", out var repos) && repos.ValueKind == JsonValueKind.Array
            ? repos.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList()
            : new();
    }
}
