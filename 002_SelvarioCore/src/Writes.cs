using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Selvario.Core.Json;

namespace Selvario.Core;

/// <summary>The writes: activity records, uploads to the files table or the project-files bucket, and the server
/// routes for projects and invites.</summary>
public static partial class Writes
{
    /// <summary>Put a line in a project's activity feed. Best effort.</summary>
    public static async Task Log(string projectId, string who, string text, string? fileId)
    {
        var line = new JsonObject
        {
            ["id"] = Ids.New("a"),
            ["who"] = who,
            ["text"] = text,
            ["at"] = When.Millis(DateTimeOffset.UtcNow),
            ["fileId"] = fileId,
        };
        // Any failure is swallowed so a lost activity line never breaks the write that logged it.
        try
        {
            await Backend.Db.From("project_records").Insert(new { projectId, collection = "activity", id = Json.Str(line, "id"), data = line, at = When.Iso(DateTimeOffset.UtcNow) }, returning: false);
        }
        catch { }
    }

    /// <summary>Upload one file. Text formats become file rows; anything else goes to the project-files bucket.</summary>
    public static async Task<FileRow> Upload(string path, string projectId, string? parentId, string name, string author)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var mime = Mime.Of(ext);
        var id = Ids.New("u");
        var today = When.Today();
        var db = Backend.Db;

        // Only listed extensions of 400,000 bytes or less are stored as text; a larger .md goes to
        // the bucket as a blob.
        if (TextExtensions.Contains(ext) && bytes.Length <= 400_000)
        {
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            // Markdown gets an empty files row plus an approved version 1 holding the text; other
            // text formats keep the text in the row's body.
            if (ext is "md" or "mdx")
            {
                await db.From("files").Insert(new { projectId, id, parentId, name, type = "file", kind = "markdown", docRole = "doc", story = (JsonNode?)null, body = (object?)null }, returning: false);
                await db.From("file_versions").Insert(new { projectId, fileId = id, v = 1, status = "approved", content = text, note = "Uploaded.", author, date = today, builtFrom = Array.Empty<string>() }, returning: false);
            }
            else
            {
                var body = new JsonObject { ["text"] = text, ["author"] = author, ["date"] = today };
                await db.From("files").Insert(new { projectId, id, parentId, name, type = "file", kind = ext == "csv" ? "csv" : "text", docRole = (string?)null, story = (JsonNode?)null, body }, returning: false);
            }
        }
        else
        {
            // Keep unicode letters and spaces ("Screenshot 2026-07-24 at 10.50.30 AM.png").
            var safe = Unsafe().Replace(name, "_");
            // The fresh blob segment keeps keys distinct when two uploads share a sanitised name,
            // which matters because the upload refuses to overwrite.
            var blobKey = $"{projectId}/{Ids.New("blob")}/{safe}";
            await Backend.Storage.Upload("project-files", blobKey, bytes, mime, "3600", upsert: false);
            var blobBody = new JsonObject { ["blobKey"] = blobKey, ["mime"] = mime, ["size"] = bytes.Length, ["author"] = author, ["date"] = today };
            await db.From("files").Insert(new { projectId, id, parentId, name, type = "file", kind = "blob", docRole = (string?)null, story = (JsonNode?)null, body = blobBody }, returning: false);
        }
        // Reads the row back so the caller gets the stored shape; a missing row throws rather than
        // returning null.
        return (await db.From("files").Select("id, parent_id, name, type, kind, doc_role, story, body").Eq("project_id", projectId).Eq("id", id).Get<FileRow>()).FirstOrDefault()
            ?? throw new BackendException("The file didn't save.");
    }

    [GeneratedRegex(@"[^\w.\- ]+")] private static partial Regex Unsafe();

    /// <summary>"Going for a walk.png" against a folder that already has one: "Going for a walk-2.png". Taken against
    /// the live listing, not a uid the file happened to carry into the folder.</summary>
    public static string UniqueName(string name, IEnumerable<string> taken)
    {
        // Comparison ignores case, so "Photo.png" is taken by "photo.PNG".
        var all = taken.Select(t => t.ToLowerInvariant()).ToHashSet();
        if (!all.Contains(name.ToLowerInvariant())) return name;
        var ext = Path.GetExtension(name);
        // Only the last extension is split off: "a.tar.gz" tries "a.tar-2.gz", and a name with no
        // extension becomes "name-2".
        var stem = ext.Length > 0 ? name[..^ext.Length] : name;
        // Starts at 2 and stops at the first free number; the set is finite, so a free one always
        // exists.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem}-{n}{ext}";
            if (!all.Contains(candidate.ToLowerInvariant())) return candidate;
        }
    }

    public static async Task<string> CreateProject(string name, string description, string seed, IEnumerable<NewMember> members, string workspaceId)
    {
        var res = await Backend.Site.Call(HttpMethod.Post, "api/projects",
            new { name, description, seed, members, workspaceId });
        // The server's dbId is returned as the project id; a reply without it throws.
        return res.RootElement.GetProperty("dbId").GetString()!;
    }

    public sealed record NewMember(string PersonId, List<string> Roles, bool Admin);

    /// <summary>Invite people to a workspace. The RPC writes the invite rows and hands back a link for each;
    /// then the invites server mails every new invite. So nobody has to be handed a link to be reached, and a
    /// person who is already on Selvario still gets told they have been asked over.</summary>
    public static async Task<List<Invited>> Invite(string workspaceId, IEnumerable<string> emails, bool admin)
    {
        var made = await Backend.Db.Rpc("invite_people",
            new { ws = workspaceId, emails = emails.ToArray(), role = admin ? "admin" : "member" });
        var rows = made as JsonArray ?? [];
        // Best effort: the row is already written, so a mail that doesn't go still leaves the link here.
        var fresh = rows.Where(r => Json.Str(r, "token") != null)
            .Select(r => new { email = Json.Str(r, "email")!, token = Json.Str(r, "token")! }).ToList();
        var emailed = new HashSet<string>();
        if (fresh.Count > 0)
        {
            try
            {
                var res = await Backend.Site.Call(HttpMethod.Post, "api/invites/email", new { invites = fresh });
                if (res.RootElement.TryGetProperty("emailed", out var got))
                    foreach (var m in got.EnumerateArray()) emailed.Add(m.GetString() ?? "");
            }
            catch { /* the link is still there below */ }
        }
        return rows.Select(r => {
            var email = Json.Str(r, "email") ?? "";
            var token = Json.Str(r, "token");
            // Emailed is true only for addresses the invites server listed back, so a failed or
            // partial mail shows as false.
            return new Invited(email, Json.Str(r, "status") ?? "", token != null ? Backend.Site.Url("join/" + token) : null, emailed.Contains(Json.Str(r, "email") ?? ""));
        }).ToList();
    }

    /// <summary>Make a workspace. The RPC takes what you sign in with, makes it the organiser, and files it under your
    /// email domain if you say so. Returns the workspace's own id.</summary>
    public static async Task<string> CreateWorkspace(string name, bool byDomain)
    {
        // A null or non-string reply is treated as failure.
        var id = (await Backend.Db.Rpc("create_workspace", new { p_name = name, p_by_domain = byDomain }))?.GetValue<string>();
        return id ?? throw new BackendException("The workspace wasn't made.");
    }

    public sealed record Invited(string Email, string Status, Uri? Link, bool Emailed);

    /// <summary>A project name out of the first thing somebody typed. Takes the opening clause and drops the
    /// fillers, so "i want to build a walking group app" comes out as "Walking group app" rather than the sentence.</summary>
    public static string ProjectName(string text)
    {
        // Only the opening clause is kept: the text is cut at the first full stop, newline, "!" or
        // "?", and blank or all-separator input leaves an empty head that ends as "New project".
        var head = text.Trim().Split(['.', '\n', '!', '?'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        head = Intro().Replace(head, "");
        head = Article().Replace(head, "");
        // Cut at the first connector so a long description doesn't become the title.
        var words = head.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        string[] stops = ["that", "which", "where", "for", "so", "to", "with", "who", "in", "on"];
        // A connector at the first word is ignored, and a cut at the second word (index 1) is
        // ignored too, so "App for runners" keeps all three words; "Walking group app that tracks"
        // cuts at 3.
        var cut = Enumerable.Range(0, words.Count)
            .Where(i => i >= 1 && stops.Contains(words[i].ToLowerInvariant())).Cast<int?>().FirstOrDefault();
        // Five words at most, with a trailing comma, semicolon or colon dropped.
        var line = string.Join(" ", (cut is > 1 ? words.Take(cut.Value) : words).Take(5)).TrimEnd(',', ';', ':');
        return line.Length == 0 ? "New project" : char.ToUpperInvariant(line[0]) + line[1..];
    }

    [GeneratedRegex(@"^(i|we)('d| would)? (want|need|like|plan|am going|are going)( to)? (build|make|create|do|ship|launch)\s+", RegexOptions.IgnoreCase)]
    private static partial Regex Intro();

    [GeneratedRegex(@"^(an?|the|our|my)\s+", RegexOptions.IgnoreCase)]
    private static partial Regex Article();

    private static readonly string[] TextExtensions =
        ["md", "mdx", "txt", "csv", "json", "yml", "yaml", "xml", "html", "css", "js", "ts", "tsx", "jsx", "py", "rb", "go", "rs", "java", "cs", "swift", "kt", "sql", "sh", "toml", "ini", "log"];
}
