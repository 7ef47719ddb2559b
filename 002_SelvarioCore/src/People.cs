using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Selvario.Core;

// ════════════════════════════════════════════════════════════════════════════
// The people side of the backend: invites, project members, workspace and
// project settings, and their images.
// ════════════════════════════════════════════════════════════════════════════

/// <summary>A workspace the signed-in person isn't in yet, carrying its logo,
/// headcount and inviter so they see what they'd be joining.</summary>
public sealed class Joinable
{
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "bg-brand";
    public string? LogoPath { get; set; }
    public string Via { get; set; } = "invite"; // "invite" or "domain"
    public int Members { get; set; }
    /// <summary>Who invited you — or nobody, if you're walking in on an e-mail domain.</summary>
    public string? InvitedBy { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public Uri? Logo => Backend.Image("workspace-logos", LogoPath);
}

/// <summary>An invitation that hasn't been accepted yet, named by the address it
/// was sent to and carrying the link to hand out until they reply.</summary>
public sealed class PendingInvite
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Token { get; set; }
    public string CreatedAt { get; set; } = "";

    /// <summary>The address someone arrives at by tapping it: the website serves
    /// the join flow at /join/&lt;token&gt;.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Uri? Link => Token is { } t ? Backend.Site.Url("join/" + t) : null;
}

/// <summary>An invitation as the page it links to shows it, before anyone
/// accepts: what they're about to join, and whether it was already used.</summary>
public sealed class InvitePreview
{
    public string WorkspaceName { get; set; } = "";
    public string Color { get; set; } = "bg-brand";
    public string? LogoPath { get; set; }
    public string Email { get; set; } = "";
    public string? InvitedBy { get; set; }
    public bool Accepted { get; set; }
    public int Members { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public Uri? Logo => Backend.Image("workspace-logos", LogoPath);
}

public static partial class People
{
    // The free inboxes anyone can open: joining a workspace by e-mail domain is
    // for companies, so offering one of these would hand everyone a public key.
    static readonly HashSet<string> Open = new(
        "gmail.com googlemail.com outlook.com hotmail.com live.com msn.com yahoo.com ymail.com icloud.com me.com mac.com aol.com proton.me protonmail.com gmx.com gmx.net mail.com yandex.com yandex.ru qq.com 163.com 126.com zoho.com hey.com fastmail.com".Split(' '));

    static Rest Db => Backend.Db;

    /// <summary>Two letters from a display name — the first letter of the first
    /// and second word, or the first two letters of a one-word name.</summary>
    public static string Initials(string name)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped.
        var parts = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        // "Ada Lovelace" gives "AL", "Ada" gives "AD", and a single letter stays one letter.
        var two = parts.Length > 1 ? $"{parts[0][0]}{parts[1][0]}" : parts[0][..Math.Min(2, parts[0].Length)];
        return two.ToUpperInvariant();
    }

    /// <summary>Roles as the server stores them, in display order.</summary>
    static string[] Raw(IEnumerable<Role> roles) => Roles_.Sort(roles).Select(Roles_.Raw).ToArray();

    // ── Members ───────────────────────────────────────────────────────────

    public static Task SetRoles(string project, string person, IEnumerable<Role> roles) =>
        Db.From("project_members").Eq("project_id", project).Eq("user_id", person).Update(new { roles = Raw(roles) });

    /// <summary>Makes an existing member an admin of this project, or takes it back.</summary>
    public static Task SetAdmin(string project, string person, bool admin) =>
        Db.From("project_members").Eq("project_id", project).Eq("user_id", person).Update(new { is_admin = admin });

    /// <summary>
    /// This is an upsert on project and person. Adding someone who is already a member replaces
    /// their roles, and with the default admin = false it also clears their admin flag.
    /// </summary>
    public static Task Add(string project, string person, IEnumerable<Role> roles, bool admin = false) =>
        Db.From("project_members").Upsert(new
        {
            project_id = project, user_id = person, roles = Raw(roles), is_admin = admin,
        }, onConflict: "project_id,user_id");

    /// <summary>Drops a person from a project.</summary>
    public static Task Remove(string project, string person) =>
        Db.From("project_members").Eq("project_id", project).Eq("user_id", person).Delete();

    public static async Task<Writes.Invited> Invite(string email, Project project, IEnumerable<Role> roles)
    {
        if (project.WorkspaceId is not { } workspace)
            throw new BackendException("This project isn't in a workspace.");

        // A reply that isn't a JSON array is treated as empty, which surfaces as the
        // invalid-address error below.
        var acted = await Db.Rpc("invite_people",
            new { ws = workspace, emails = new[] { email }, project = project.Id, roles = Raw(roles) }) as JsonArray ?? new JsonArray();
        var first = acted.FirstOrDefault();
        if (first is null) throw new BackendException("Enter a valid email address.");
        // The server's echoed address is preferred over the typed one, and it is the address the
        // mail step is matched against.
        var address = Json.Str(first, "email") ?? email;
        var token = Json.Str(first, "token");
        var status = Json.Str(first, "status") ?? "";

        // Send the invitation when there's somebody to send it to: a new invitee
        // has a token to link, and someone already in the workspace is added to the
        // project without one but still deserves to hear it.
        bool emailed = false;
        // Only a returned token or an "added" status sends mail. Any other status is returned
        // without emailing.
        if (token is not null || status == "added")
        {
            try
            {
                var res = await Backend.Site.Call(HttpMethod.Post, "api/invites/email",
                    new { invites = new[] { new { email = address, token } }, project = project.Id });
                // Mail counts as sent only if the site lists this exact address back under
                // "emailed".
                emailed = res.RootElement.TryGetProperty("emailed", out var e)
                          && e.EnumerateArray().Any(x => x.GetString() == address);
            }
            catch { /* the mail is best-effort; the link is returned either way */ }
        }

        // The join link is the same one PendingInvite.Link builds. Without a token it is null.
        return new Writes.Invited(address, status, token is { } t ? Backend.Site.Url("join/" + t) : null, emailed);
    }

    // ── Project and workspace settings ────────────────────────────────────

    /// <summary>Takes a project right out — its threads, its people, nothing
    /// recoverable. The server checks you're an admin.</summary>
    public static Task DeleteProject(string id) =>
        Backend.Site.Call(HttpMethod.Delete, "api/projects/" + id);

    public static Task RenameProject(string id, string name, string? description = null)
    {
        // The name is trimmed, then cut to 60 characters. The description is cut to 2000 but not
        // trimmed. A null description leaves the stored one untouched.
        var patch = new JsonObject { ["name"] = Clip(name.Trim(), 60) };
        if (description is not null) patch["description"] = Clip(description, 2000);
        return Db.From("projects").Eq("id", id).Update(patch);
    }

    static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Renaming a workspace is a plain table write; the server enforces
    /// who may do it.</summary>
    public static Task RenameWorkspace(string id, string name) =>
        Db.From("workspaces").Eq("id", id).Update(new { name = Clip(name.Trim(), 60) });

    /// <summary>
    /// A JsonObject is used so that a null domain is actually written, which clears it.
    /// </summary>
    public static Task SetDomain(string id, string? domain) =>
        Db.From("workspaces").Eq("id", id).Update(new JsonObject { ["allowed_domain"] = domain });

    /// <summary>Invitations still waiting on a reply.</summary>
    public static Task<List<PendingInvite>> PendingInvites(string workspace) =>
        Db.From("workspace_invites").Select("id, email, token, created_at")
          .Eq("workspace_id", workspace).IsNull("accepted_at")
          .Order("created_at", false).Get<PendingInvite>();

    /// <summary>Revoking an invitation means the link goes dead — taking the row
    /// with it rather than marking it.</summary>
    public static Task CancelInvite(string id) =>
        Db.From("workspace_invites").Eq("id", id).Delete();

    /// <summary>
    /// Admin maps to "admin" and anything else to "member". No other workspace role can be set
    /// here.
    /// </summary>
    public static Task SetWorkspaceRole(string workspace, string person, bool admin) =>
        Db.From("workspace_members").Eq("workspace_id", workspace).Eq("user_id", person)
          .Update(new { role = admin ? "admin" : "member" });

    /// <summary>Taking someone out of the workspace.</summary>
    public static Task RemoveFromWorkspace(string workspace, string person) =>
        Db.From("workspace_members").Eq("workspace_id", workspace).Eq("user_id", person).Delete();

    public static async Task<List<Joinable>> JoinableWorkspaces() =>
        Json.Read<List<Joinable>>(await Db.Rpc("joinable_workspaces"), Json.Rows) ?? new();

    public static Task Join(string workspace) =>
        Db.Rpc("join_workspace", new { ws = workspace });

    /// <summary>Spends an invite and returns the workspace it was for.</summary>
    public static async Task<string> Accept(string token)
    {
        // A null or missing result becomes an error, so callers always get a workspace id or an
        // exception.
        var raw = (await Db.Rpc("accept_invite", new { tok = token }))?.GetValue<string>()
            ?? throw new BackendException("The invite didn't go through.");
        return raw;
    }

    /// <summary>An invitation, read without spending it — for the page a mailed
    /// link lands on. Empty if it isn't a valid invite.</summary>
    public static async Task<InvitePreview?> Preview(string token) =>
        (Json.Read<List<InvitePreview>>(await Db.Rpc("invite_preview", new { tok = token }), Json.Rows)
            ?? new()).FirstOrDefault();

    /// <summary>"example.com" out of "someone@example.com", or null for an
    /// address at a free mail provider such as Gmail.</summary>
    public static string? CompanyDomain(string email)
    {
        var at = email.IndexOf('@');
        if (at < 0) return null;
        // Everything after the first '@' is taken, then trimmed and lowercased. " Example.COM "
        // becomes "example.com".
        var domain = email[(at + 1)..].Trim().ToLowerInvariant();
        return domain.Length == 0 || Open.Contains(domain) ? null : domain;
    }

    /// <summary>"example-shop.com" → "Example Shop": the second-level label,
    /// capitalised, which is what a company calls itself. The person can change
    /// it — this is a starting point, not a decision.</summary>
    public static string SuggestedName(string email)
    {
        // A free-mail or malformed address leaves an empty domain, so the suggestion is an empty
        // string.
        var domain = CompanyDomain(email) ?? "";
        // "example-shop.com" gives the label "example-shop", which becomes "Example Shop". Only
        // the first letter of each word is raised; the rest keeps its case.
        var label = domain.Split('.')[0];
        return string.Join(" ", label.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>Anything that looks like an e-mail address out of a pasted block:
    /// one per line, or "eve@example.com, max@example.com", or names and all.</summary>
    public static List<string> ParseEmails(string text) =>
        EmailPattern().Matches(text).Select(m => m.Value.ToLowerInvariant()).Distinct().ToList();

    [GeneratedRegex(@"[^\s<>,;""']+@[^\s<>,;""']+\.[^\s<>,;""']+")]
    private static partial Regex EmailPattern();

    // ── Images ────────────────────────────────────────────────────────────

    static string Bucket(ImageKind k) => k switch
    {
        ImageKind.Workspace => "workspace-logos",
        ImageKind.Project => "project-logos",
        _ => "avatars",
    };
    static string Table(ImageKind k) => k switch
    {
        ImageKind.Workspace => "workspaces",
        ImageKind.Project => "projects",
        _ => "profiles",
    };
    /// <summary>
    /// Person images live in avatar_path. Workspace and project images use logo_path.
    /// </summary>
    static string Column(ImageKind k) => k == ImageKind.Person ? "avatar_path" : "logo_path";

    /// <summary>Squares an image, stores it under a new file name and points the
    /// row at it, then drops the previous file. Versioned rather than overwritten:
    /// the file name lands in a cached URL, and a fresh name is the cheapest way
    /// to bust it.</summary>
    public static async Task SetImage(ImageKind kind, string id, byte[] file, string? previous,
        Func<byte[], bool, Task<byte[]?>> square)
    {
        // Checked before decoding: a file this size would turn into several
        // hundred megabytes of pixels on the way to becoming a small square.
        if (file.Length > 10 * 1024 * 1024)
            throw new BackendException("That image is over 10 MB. Pick a smaller one.");

        // The bool passed to square is true only for a person's photo.
        var data = await square(file, kind == ImageKind.Person)
            ?? throw new BackendException("That file isn't an image Selvario can read. Use a PNG, JPG or WebP.");
        var bucket = Bucket(kind);
        // A millisecond timestamp gives each upload a new name, for example
        // 42/logo-1700000000000.png.
        var path = $"{id}/{(kind == ImageKind.Person ? "photo" : "logo")}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png";
        // The uploaded file is always PNG, with a cache lifetime of 31536000 seconds, which is one
        // year.
        await Backend.Storage.Upload(bucket, path, data, "image/png", "31536000", false);

        try
        {
            await Db.From(Table(kind)).Eq("id", id).Update(new JsonObject { [Column(kind)] = path });
        }
        catch
        {
            // The row never followed the file: the upload is now an orphan, and
            // deleting it here is what keeps that true.
            try { await Backend.Storage.Remove(bucket, new[] { path }); } catch { }
            // The original failure still reaches the caller after cleanup. Any error from the
            // removal itself is swallowed.
            throw;
        }
        // The old file goes only after the row points at the new one, so the row never references
        // a deleted file. A failed removal is ignored.
        if (previous is not null) { try { await Backend.Storage.Remove(bucket, new[] { previous }); } catch { } }
    }

    public static async Task RemoveImage(ImageKind kind, string id, string? previous)
    {
        // The column is set to null, so the row no longer points at any file.
        await Db.From(Table(kind)).Eq("id", id).Update(new JsonObject { [Column(kind)] = null });
        // The row is already right; a file that survived is an orphan, not a bug.
        if (previous is not null) { try { await Backend.Storage.Remove(Bucket(kind), new[] { previous }); } catch { } }
    }
}
