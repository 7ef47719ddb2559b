/*
 * Drives account-level flows end to end against the backend, checking both the client models and
 * what the server answers afterwards. The flows are sign-in and sign-out, session restore and
 * refresh, loading the account, workspaces, invites, projects and dictation. Tests in one xUnit
 * collection run one at a time and share the signed-in user. Every test that switches user or
 * tampers with the session therefore signs the first user back in inside finally, which later
 * tests rely on. The static Stand import supplies the user id constants.
 */
using System.Text.Json.Nodes;
using static Selvario.Jobs.Tests.Stand;

namespace Selvario.Jobs.Tests;

/// Signing in and out, the account, workspaces, invites, projects and dictation.
[Collection("stand-in")]
public sealed class AccountJobs(Stand s)
{
    [Fact]
    public Task SignOut_EndsTheSession_AndSignIn_RefusesAWrongPasswordWithTheServersWords() => s.Run(async () =>
    {
        // The token is kept so the test can show, after sign-out, that the server rejects it too,
        // not just that the client dropped it.
        var token = Backend.Auth.Session!.AccessToken;
        try
        {
            await s.Account.SignOut();
            Assert.Equal(Account.Phases.SignedOut, s.Account.Phase);
            Assert.Null(s.Store.Load());
            Assert.Empty(s.Account.Projects);
            using (var http = new HttpClient())   // the server ended that session too
            {
                http.DefaultRequestHeaders.Authorization = new("Bearer", token);
                Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync(s.Url + "/auth/v1/user")).StatusCode);
            }

            // The password differs from the one used in finally. The exception's message carries
            // the server's error text unchanged, and the phase stays signed out.
            var refused = await Assert.ThrowsAsync<BackendException>(() => s.Account.SignIn("ada@acme.test", "ada-passwort"));
            Assert.Equal("Invalid login credentials", refused.Message);
            Assert.Equal(Account.Phases.SignedOut, s.Account.Phase);
        }
        finally { await s.SignIn(" ada@acme.test ", "ada-password"); }

        // The email in finally is padded with spaces and still signs the same user in, so the
        // address is trimmed before use.
        Assert.Equal((Account.Phases.SignedIn, Ada, "Ada Lovelace"), (s.Account.Phase, s.Account.MeId, s.Account.Me?.Name));
        Assert.Contains(s.Account.Workspaces, w => w.Id == s.Workspace);
    });

    [Fact]
    public Task Restore_RefreshesAnExpiredSession_AndARefusedRefreshLaterSignsOut() => s.Run(async () =>
    {
        // Reads the persisted session JSON, applies a change and saves it back, so Restore reads
        // the altered copy.
        void Stored(Action<JsonObject> change)
        {
            var o = JsonNode.Parse(s.Store.Load()!)!.AsObject();
            change(o);
            s.Store.Save(o.ToJsonString());
        }
        try
        {
            var old = Backend.Auth.Session!.AccessToken;
            // An expires_at of 0 marks the stored session as long expired, so Restore has to
            // refresh it. The access token changes, and the new token is what the store then
            // holds.
            Stored(o => o["expires_at"] = 0);
            await Backend.Auth.Restore();
            Assert.NotEqual(old, Backend.Auth.Session?.AccessToken);
            Assert.False(Backend.Auth.Session!.Expired);
            Assert.Equal((Account.Phases.SignedIn, Ada), (s.Account.Phase, s.Account.MeId));
            Assert.Contains(Backend.Auth.Session.AccessToken, s.Store.Load());

            // An hour on, with the refresh token revoked: the next call signs out.
            Backend.Auth.Session.ExpiresAt = 0;
            // The in-memory session is now expired and its refresh token replaced, so the refresh
            // attempted during Account.Load is refused. That clears the session, the store, the
            // phase and the project list.
            Backend.Auth.Session.RefreshToken = "revoked";
            await s.Account.Load();
            Assert.Null(Backend.Auth.Session);
            Assert.Null(s.Store.Load());
            Assert.Equal(Account.Phases.SignedOut, s.Account.Phase);
            Assert.Empty(s.Account.Projects);
        }
        finally { await s.SignIn("ada@acme.test", "ada-password"); }
    });

    [Fact]
    public Task LoadAccount_ReadsPeopleWorkspacesAndMyProjects() => s.Run(async () =>
    {
        // A fresh project is made first so it can be found among the caller's own projects in
        // Mine.
        var project = await s.NewProject();
        await s.Account.Load();

        Assert.Null(s.Account.Error);
        // Dictionary order is not fixed, so the three seeded names are sorted before comparing.
        Assert.Equal(new[] { "Ada Lovelace", "Grace Hopper", "Linus Meyer" }, s.Account.People.Values.Select(p => p.Name).Order());
        var workspace = s.Account.Workspaces.Single(w => w.Id == s.Workspace);
        Assert.True(s.Account.IsAdmin(workspace));
        // Mine groups projects by workspace as pairs of w and ps.
        Assert.Contains(s.Account.Mine.Single(g => g.w == workspace).ps, p => p.Id == project.Id);
    });

    [Fact]
    public Task Dashboard_CardShowsEachPhase_AndTheSprintsDoneShare() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SaveDraft("brief", "# Brief\nWalks nearby.");
        await p.Approve("brief");
        var find = await p.CreateStory("story", "Find a walk");
        var join = await p.CreateStory("story", "Join a walk");
        await p.SetStory(find, s.Account.People, points: 3, sprint: 1);
        await p.SetStory(join, s.Account.People, points: 1, sprint: 1);
        // The sprint runs from today through today plus 13, which is fourteen days.
        await p.PlanSprint("Sprint 1", "", Days.Today, Days.Add(Days.Today, 13));
        await s.Settle(p);
        // StartSprint returns null on success and a message when it refuses.
        Assert.Null(await p.StartSprint(1));
        await s.Settle(p);
        // One story of 3 points is done out of 4 points in the sprint, so 3/4 gives the 75 percent
        // share.
        await p.SetStatus(find, "done", s.Account.People);

        await Overview.Shared.Load(s.Account);
        var card = Overview.Shared.Cards[p.Project.Id];
        Assert.Equal(new[] { PhaseState.Done, PhaseState.Next, PhaseState.Next, PhaseState.Current, PhaseState.Started, PhaseState.Next },
            card.Phases.Select(x => x.State));
        Assert.Equal(("Sprint 1", (int?)75), (card.Sprint, card.SprintPct));
    });

    [Fact]
    public Task ProjectSettings_RenameTheProject_AndChangeAMembersRoles() => s.Run(async () =>
    {
        var project = await s.NewProject();
        // The name is passed with padding and is read back trimmed. The roles go in as Qa then
        // Developer and are read back as Developer then Qa.
        await People.RenameProject(project.Id, "  Walk club ", "Walks for everyone");
        await People.SetRoles(project.Id, Grace, [Role.Qa, Role.Developer]);
        await s.Account.Load();
        var read = s.Account.Projects.Single(p => p.Id == project.Id);
        Assert.Equal(("Walk club", "Walks for everyone"), (read.Name, read.Description));
        Assert.Equal(new[] { Role.Developer, Role.Qa }, read.Member(Grace)!.Roles);
    });

    [Fact]
    public Task CreateWorkspace_ByDomain_MakesMeItsAdmin_AndAColleagueCanJoinIt() => s.Run(async () =>
    {
        // byDomain ties the workspace to the creator's email domain. The slug is the lower-cased
        // name with a hyphen for the space.
        var id = await Writes.CreateWorkspace("Acme Labs", byDomain: true);
        await s.Account.Load();
        var made = s.Account.Workspaces.Single(w => w.Id == id);
        Assert.Equal(("Acme Labs", "acme-labs", "acme.test"), (made.Name, made.Slug, made.AllowedDomain));
        Assert.True(s.Account.IsAdmin(made));

        await s.SignIn("grace@acme.test", "grace-password");
        try
        {
            // A second user with the same email domain sees the workspace as joinable via "domain"
            // with one member, the creator. After Join they appear with the plain "member" role.
            var open = (await People.JoinableWorkspaces()).Single(j => j.WorkspaceId == id);
            Assert.Equal(("Acme Labs", "domain", 1), (open.Name, open.Via, open.Members));
            await People.Join(id);
            await s.Account.Load();
            Assert.Contains(s.Account.WorkspaceMembers, m => m.WorkspaceId == id && m.UserId == Grace && m.Role == "member");
        }
        finally { await s.SignIn("ada@acme.test", "ada-password"); }
    });

    [Fact]
    public Task Invite_MailsANewcomerALink_AddsAKnownPerson_AndTheLinkIsAccepted() => s.Run(async () =>
    {
        // Invite returns one result per address. An unknown address gets an emailed link with
        // status "invited", and a known user is added at once. Inviting an existing member again
        // reports "member".
        var invited = await Writes.Invite(s.Workspace, ["newcomer@acme.test", "grace@acme.test"], admin: false);
        var fresh = invited.Single(i => i.Email == "newcomer@acme.test");
        Assert.Equal(("invited", true), (fresh.Status, fresh.Emailed));
        Assert.Equal("added", invited.Single(i => i.Email == "grace@acme.test").Status);
        Assert.Equal("member", Assert.Single(await Writes.Invite(s.Workspace, ["grace@acme.test"], admin: false)).Status);   // "Already in Acme."
        // The invite token is the last path segment of the emailed link, and it must be listed
        // among the workspace's pending invites.
        var token = fresh.Link!.Segments.Last();
        Assert.Contains(await People.PendingInvites(s.Workspace), p => p.Token == token);

        // A user from another domain previews and accepts by token alone. Accept returns the
        // workspace id, and the preview then reports Accepted.
        await s.SignIn("linus@example.org", "linus-password");
        try
        {
            var preview = await People.Preview(token);
            Assert.Equal(("Acme", "Ada Lovelace", false), (preview!.WorkspaceName, preview.InvitedBy, preview.Accepted));
            Assert.Equal(s.Workspace, await People.Accept(token));
            await s.Account.Load();
            Assert.Contains(s.Account.Workspaces, w => w.Id == s.Workspace);
            Assert.True((await People.Preview(token))!.Accepted);
        }
        finally { await s.SignIn("ada@acme.test", "ada-password"); }
    });

    [Fact]
    public Task CreateProject_PutsItsPeopleOnIt_AndDeleteProjectTakesItOut() => s.Run(async () =>
    {
        // Members are given with role names as strings plus an admin flag. The creator is made
        // admin without being listed, and the listed member's roles are read back as TechLead then
        // Developer.
        var id = await Writes.CreateProject("Trail map", "Maps for walkers", "blank",
            [new(Grace, ["tech-lead", "developer"], false)], s.Workspace);
        await s.Account.Load();
        var made = s.Account.Projects.Single(p => p.Id == id);
        Assert.Equal(("Trail map", "trail-map", s.Workspace), (made.Name, made.Slug, made.WorkspaceId));
        Assert.True(made.Member(Ada)!.Admin);
        Assert.Equal(new[] { Role.TechLead, Role.Developer }, made.Member(Grace)!.Roles);

        // After DeleteProject, a reload no longer lists the project.
        await People.DeleteProject(id);
        await s.Account.Load();
        Assert.DoesNotContain(s.Account.Projects, p => p.Id == id);
    });

    [Fact]
    public Task Transcribe_ReturnsTheText_AndReportsSilence() => s.Run(async () =>
    {
        // 1200 zero bytes are sent as audio, and the text must be non-empty with no surrounding
        // whitespace and no error. Empty audio yields no text and a user-facing message instead of
        // an exception.
        var (text, error) = await Voice.Transcribe(new byte[1200], "memo.webm", "audio/webm", null);
        Assert.Equal((true, (string?)null), (text is { Length: > 0 } && text == text.Trim(), error));
        Assert.Equal(((string?)null, "Didn't catch anything. Try again a little closer."),
            await Voice.Transcribe([], "memo.webm", "audio/webm", null));
    });
}
