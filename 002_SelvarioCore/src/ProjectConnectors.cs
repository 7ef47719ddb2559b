using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selvario.Core;

/// <summary>A connector as returned from the site. Credentials are never included.</summary>
public sealed partial class Connector
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Name { get; set; } = "";
    public string ServerUrl { get; set; } = "";

    /// <summary>"oauth" or "pat".</summary>
    public string Auth { get; set; } = "";

    /// <summary><c>connected</c>, <c>needs_auth</c>, or <c>failed</c>.</summary>
    public string Status { get; set; } = "";
    public string? Error { get; set; }

    /// <summary>The provider's own settings (Azure org, Jira site, cloud id…); none are secret.</summary>
    public JsonObject Settings { get; set; } = [];

    public List<Tool> Tools { get; set; } = [];

    public sealed class Tool
    {
        public string Name { get; set; } = "";
        public ToolHints? Annotations { get; set; }
    }

    public sealed class ToolHints
    {
        [JsonPropertyName("readOnlyHint")] public bool? ReadOnlyHint { get; set; }
    }

    /// <summary>
    /// Who connected it. Only they can remove or change it. Unset on rows predating
    /// ownership, which anyone who may see the project can still remove.
    /// </summary>
    public string? CreatedBy { get; set; }
    public string? OwnerId { get; set; }

    /// <summary>When<c>true</c>, the project's sync pulls Notion and Sentry items in as stories.</summary>
    public bool SyncEnabled { get; set; }

    /// <summary>The reason the last sync pull failed, or<c>null</c>.</summary>
    public string? SyncError { get; set; }

    /// <summary>When the last successful sync pull finished, ISO 8601.</summary>
    public string? SyncedAt { get; set; }

    /// <summary><c>idle</c>, <c>pulling</c>, <c>pushing</c>, <c>error</c>.</summary>
    public string SyncStatus { get; set; } = "idle";

    [JsonIgnore] public ConnectorProvider? Preset => ConnectorProvider.Of(Provider);
    /// <summary>
    /// A relative or unparsable address has no host, so the raw string is shown as it stands.
    /// </summary>
    [JsonIgnore] public string Host => Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u) ? u.Host : ServerUrl;

    /// <summary>The tools that might change something; these are what approval gates.</summary>
    [JsonIgnore] public int WriteTools => Tools.Count(t => !IsReadOnly(t));

    /// <summary>
    /// The brand the logo is drawn in. A preset names its own; anything else is
    /// guessed from its address and name, and falls back to a generic mark.
    /// </summary>
    [JsonIgnore]
    public string Brand
    {
        get
        {
            // A preset's own brand always wins over guessing from the address or name.
            if (Preset is { } preset) return preset.Brand;

            // Address and name are searched together, lower-cased, so a match in either counts.
            var text = (ServerUrl + " " + Name).ToLowerInvariant();
            if (text.Contains("atlassian") || text.Contains("jira") || text.Contains("confluence"))
            {
                // Only one of the two product words picks that product; both, or neither with
                // "atlassian" present, give the shared brand.
                return text.Contains("confluence") && !text.Contains("jira") ? "confluence"
                     : text.Contains("jira") && !text.Contains("confluence") ? "jira"
                     : "atlassian";
            }
            if (text.Contains("dev.azure") || text.Contains("visualstudio.com") || text.Contains("azure devops"))
                return "azuredevops";

            // The first listed word found wins, so "github" in a name about Linear still reads as
            // Linear.
            return new[] { "linear", "notion", "sentry", "github", "gitlab", "figma" }
                .FirstOrDefault(text.Contains) ?? "mcp";
        }
    }

    /// <summary>
    /// What a setting holds, or an empty string. The site redacts secrets before
    /// anything crosses the app boundary, so a value received here is never one.
    /// </summary>
    public string Setting(string key) => Json.Str(Settings, key);

    /// <summary>
    /// Whether approval is required for this tool. The server's hints mean what they
    /// say and are respected; without them the name decides, and a tool the name
    /// cannot place is held for approval rather than assumed to be safe.
    /// </summary>
    public static bool IsReadOnly(Tool t)
    {
        // An explicit hint decides either way, even false on a tool whose name looks harmless.
        if (t.Annotations?.ReadOnlyHint is { } hint) return hint;

        // Splits camelCase and any non-alphanumeric run into words, so "createIssue" and
        // "create_issue" both give "create".
        var words = Sep().Split(WordJoin().Replace(t.Name, "$1 $2").ToLowerInvariant());
        // Only whole words count: "settings" is not "set", so a read tool named getSettings stays
        // read-only.
        return !words.Any(WriteWords.Contains);
    }

    /// <summary>
    /// Any one of these words marks the tool as a write; adding a word can only make more tools
    /// need approval.
    /// </summary>
    static readonly HashSet<string> WriteWords =
    [
        "create", "update", "edit", "delete", "remove", "add", "transition", "move",
        "assign", "set", "post", "publish", "write", "comment", "close", "merge",
        "archive", "upload", "link", "send", "submit", "approve", "reopen", "resolve",
        "rename", "upsert", "insert", "patch", "put", "replace", "duplicate", "invite",
        "execute", "setup", "pair", "instantiate", "clone", "resize", "arrange",
        "import", "batch", "reorder", "skip", "append", "reset",
    ];

    /// <summary>
    /// Inserts a space at each lower-to-upper boundary, so "listPRs" becomes "list PRs" before
    /// lower-casing.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial System.Text.RegularExpressions.Regex WordJoin();

    [System.Text.RegularExpressions.GeneratedRegex("[^a-z0-9]+")]
    private static partial System.Text.RegularExpressions.Regex Sep();
}

/// <summary>One project's connected tools, shared across every window on it.</summary>
public sealed class ProjectConnectors(string projectId) : Observable
{
    public string ProjectId => projectId;

    /// <summary>All of them, <c>null</c> until the first load.</summary>
    public List<Connector>? List { get; set; }
    public string? Error { get; private set; }

    /// <summary>
    /// There is no database, so tools cannot be connected. Leave <see cref="List"/> as
    /// <c>null</c> so nothing about them is guessed at.
    /// </summary>
    public bool Offline { get; set; }

    public async Task Load()
    {
        // Offline leaves List null and Error unchanged, so the screen shows no tools rather than
        // an empty set.
        if (Offline) return;
        try
        {
            // Ordered by creation so every window lists connectors in the same order.
            List = await Backend.Db.From("project_connectors").Select("*")
                .Eq("project_id", projectId).Order("created_at")
                .Get<Connector>();
            // A good load clears the last error; a failed one keeps the previous List so the
            // screen does not empty out.
            Error = null;
        }
        catch (Exception ex) { Error = ex.Message; }
        // Notifies after failures too, so the error shows.
        Notify();
    }

    Channel? channel;

    /// <summary>Every window on the project updates once any of them changes one.</summary>
    public void Start()
    {
        // Already started, or offline, does nothing, so repeated calls never open a second
        // channel.
        if (channel is not null || Offline) return;
        channel = Backend.Realtime.Channel("win:connectors:" + projectId)
            .OnChange("project_connectors", $"project_id=eq.{projectId}", c => OnMain(() => _ = Load()));
        // Changes missed while disconnected are picked up by reloading in full.
        channel.Reconnected = () => OnMain(() => _ = Load());
        // Loads before subscribing so the list appears without waiting for the first change.
        _ = Load();
        channel.Subscribe();
    }

    public void Stop()
    {
        if (channel is null) return;
        channel.Unsubscribe();
        channel = null;
    }

    /// <summary>Show a set the add dialog already holds, saving a second round trip.</summary>
    public void Show(List<Connector> list)
    {
        List = list;
        Notify();
    }

    /// <summary>
    /// `api/connectors` connects, then pulls the tool list. A token type it cannot
    /// connect as is never stored, so nothing here cares which credential was given.
    /// </summary>
    public async Task<Added> Add(string provider, string returnTo, IReadOnlyDictionary<string, string>? extra = null)
    {
        var body = new Dictionary<string, string>
        {
            ["projectId"] = projectId, ["provider"] = provider, ["returnTo"] = returnTo,
        };
        // Extra fields are written last, so they override projectId, provider or returnTo under
        // the same key.
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) body[k] = v;

        var added = await Backend.Site.Call<Added>(HttpMethod.Post, "api/connectors", body);
        // Reloads even though the live channel would, so the caller sees the new row once this
        // returns.
        await Load();
        // A missing answer becomes an all-null record rather than null.
        return added ?? new Added(null, null, null);
    }

    /// <summary>Re-reads the server, which pulls the tool list afresh.</summary>
    public async Task<Checked> Check(Connector c) =>
        await Backend.Site.Call<Checked>(HttpMethod.Post, "api/connectors/" + c.Id, new { action = "check" })
        ?? new Checked(false, null, "No answer.");

    /// <summary>The address to open for signing in again.</summary>
    public async Task<Uri> Reconnect(Connector c, string returnTo)
    {
        var a = await Backend.Site.Call<Added>(HttpMethod.Post, "api/connectors/" + c.Id,
            new { action = "reconnect", returnTo });
        // A missing or relative address is an error, since there is nothing to open.
        if (!Uri.TryCreate(a?.AuthorizeUrl, UriKind.Absolute, out var uri))
            throw new BackendException("The site didn't say where to sign in.");
        return uri;
    }

    public async Task Remove(Connector c)
    {
        await Backend.Site.Call(HttpMethod.Delete, "api/connectors/" + c.Id);
        await Load();
    }

    /// <summary>Whether this connector's items are pulled in as stories.</summary>
    public async Task SetSync(Connector c, bool on)
    {
        // Written straight to the database; the reload then shows the stored value.
        await Backend.Db.From("project_connectors").Eq("id", c.Id).Update(new { sync_enabled = on });
        await Load();
    }

    /// <summary>What the add dialog saves, so it needn't wait on a second request to show them.</summary>
    public sealed record Added(string? Id, string? AuthorizeUrl, int? Tools);

    public sealed record Checked(bool Ok, int? Tools, string? Error);
}
