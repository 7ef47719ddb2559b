/*
 * Exercises an open ProjectModel end to end. It covers the file tree and live changes, uploads and
 * downloads, document versions and approvals, stories and epics, the board, sprints, releases,
 * comments, checklist and risks. Tests act through the model and then call Load, so assertions see
 * what the server kept rather than local state. A second ProjectModel on the same project, loaded
 * before a change, plays a window that missed that change and must not undo it.
 */
using System.Net.Http.Json;
using static Selvario.Jobs.Tests.Stand;

namespace Selvario.Jobs.Tests;

/// An open project: its files, documents, stories, sprints, releases and records. Each test opens
/// a fresh project and checks what the server holds by loading it again.
[Collection("stand-in")]
public sealed class ProjectJobs(Stand s)
{
    /// <summary>
    /// Shorthand for the account's people map, which the story and sprint calls take as an
    /// argument.
    /// </summary>
    IReadOnlyDictionary<string, Person> People => s.Account.People;

    /// <summary>
    /// Lists a file's versions as (number, status, text) tuples, so a whole version chain is
    /// checked in one assertion.
    /// </summary>
    static IEnumerable<(int, string, string)> Chain(ProjectModel p, string id) =>
        p.Versions[id].Select(v => (v.VersionNumber, v.Status, v.Text));

    [Fact]
    public Task OpenProject_LoadsIt_AndAnotherClientsChangeArrivesLive() => s.Run(async () =>
    {
        // A second client, signed in as another member, writes straight to the REST files endpoint
        // and bypasses the model.
        using var grace = await s.Client("grace@acme.test", "grace-password");
        var p = new ProjectModel(await s.NewProject(), s.Account.MeId, s.Account.Me!.Short, s.Account.Me.Name);
        Backend.Realtime.Disconnect();   // the first project opened: the socket isn't up yet
        await p.Start();   // as a window opens it; another member's change follows at once
        Assert.True(p.Loaded);
        // The new project arrives with a root "docs" folder holding three documents, found here by
        // role. The architecture document's id is "arch".
        var docs = p.Files.Values.Single(f => f.IsFolder && f.Name == "docs" && f.ParentId == null).Id;   // opened on arrival
        Assert.Equal(new[] { "architecture.md", "brief.md", "prd.md" }, Tree.Children(p.Files, docs).Select(f => f.Name));
        Assert.Equal(new[] { "brief", "prd", "arch" }, new[] { "brief", "prd", "architecture" }.Select(r => p.Doc(r)?.Id));
        // A document with no saved version reads as Empty.
        Assert.Equal(DocState.Empty, p.DocState("brief"));

        // Changed is counted so the wait proves the event fired, not just that the file map caught
        // up.
        var changed = 0;
        p.Changed += () => changed++;
        (await grace.PostAsJsonAsync("rest/v1/files", new
        {
            project_id = p.Project.Id, id = "g-notes", parent_id = docs, name = "notes.md", type = "file",
            kind = "markdown", doc_role = "doc",
        })).EnsureSuccessStatusCode();
        // The condition given to Until needs both the new row and at least one Changed event.
        await Until(() => p.Files.ContainsKey("g-notes") && changed > 0);
        Assert.Equal("docs/notes.md", p.Path("g-notes"));
    });

    [Fact]
    public Task Files_AreCreatedRenamedMovedDeleted_AndTheDeleteIsUndone() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var docs = await p.CreateFolder("docs", null);
        var old = await p.CreateFolder("old", docs);
        var file = await p.CreateFile("notes", null);
        // The file was made as "notes" and renamed "plan", and its path reads plan.md, so the
        // extension is added for a markdown file.
        await p.Rename(file, "plan");
        await s.Settle(p);
        await p.Move(file, docs);
        await p.Load();
        Assert.Equal(("docs/plan.md", "markdown"), (p.Path(file), p.Files[file].Kind));
        // Renaming and moving add no version: the file stays at version 1.
        Assert.Equal(1, p.Latest(file)!.VersionNumber);

        // The snapshot is taken before Delete. Passing it to Undo brings back the folder, its
        // subfolder and its file with the same ids, parent links and version.
        var gone = p.Snapshot(docs);
        await p.Delete(docs);
        await p.Load();
        Assert.Equal("README.md", Assert.Single(p.Files).Value.Name);   // all an empty project starts with

        await p.Undo(gone);
        await p.Load();
        // Paths are sorted ordinally, so the upper-case README.md sorts before "docs".
        Assert.Equal(new[] { "README.md", "docs", "docs/old", "docs/plan.md" }, p.Files.Keys.Select(p.Path).Order(StringComparer.Ordinal));
        Assert.Equal(1, p.Latest(file)!.VersionNumber);
        Assert.Equal(docs, p.Files[old].ParentId);
    });

    [Fact]
    public Task Files_MoveIntoItsOwnSubfolderIsIgnored() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var docs = await p.CreateFolder("docs", null);
        var inner = await p.CreateFolder("inner", docs);
        // Moving a folder into its own child is dropped, so docs stays at the root instead of
        // forming a loop.
        await p.Move(docs, inner);
        await p.Load();
        Assert.Null(p.Files[docs].ParentId);
    });

    [Fact]
    public Task Upload_StoresABlobAndADocument_AndDownloadGivesTheBytesBack() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        byte[] bytes = [137, 80, 78, 71, 13, 10, 26, 10, 0, 1, 2, 3];
        var folder = await p.CreateFolder("assets", null);
        // Upload returns null when every file went in.
        Assert.Null(await p.Upload([TempFile("walk photo.png", bytes), TempFile("readme.md", "# Readme\nHello"u8.ToArray())], folder));

        await p.Load();
        var photo = p.Files.Values.Single(f => f.Name == "walk photo.png");
        // A binary file becomes a blob whose body records its mime type.
        Assert.Equal(("blob", folder, "image/png"), (photo.Kind, photo.ParentId, photo.BodyString("mime")));
        var readme = p.Files.Values.Single(f => f.Name == "readme.md");
        // A Markdown file becomes a document whose first version is already approved.
        Assert.Equal(new[] { (1, "approved", "# Readme\nHello") }, Chain(p, readme.Id));

        // Download returns a local file path whose bytes must match the upload exactly.
        Assert.Equal(bytes, File.ReadAllBytes(await p.Download(photo.Id)));
    });

    [Fact]
    public Task Draft_IsSavedApprovedRevisedAndRestored() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SaveDraft("brief", "# Brief\nWalks nearby.");
        Assert.Equal(DocState.Draft, p.DocState("brief"));
        await p.Approve("brief");
        await p.SaveDraft("brief", "# Brief\nWalks anywhere.");
        // Restoring v1 while v2 is a draft overwrites the draft's text in place with a note, so
        // the chain stays at two versions. The document reads Revising because an approved version
        // exists.
        await p.Restore("brief", 1);

        await p.Load();
        Assert.Equal(new[] { (1, "approved", "# Brief\nWalks nearby."), (2, "draft", "# Brief\nWalks nearby.") }, Chain(p, "brief"));
        Assert.Equal("Restored from v1.", p.Latest("brief")!.Note);
        Assert.Equal(DocState.Revising, p.DocState("brief"));

        // v2 approved in another window: the stale window's restore keeps it and becomes v3.
        await p.SaveDraft("brief", "# Brief\nWalks anywhere.");
        // This model loads while v2 is still a draft, and p then approves v2. Its later restore
        // therefore has to append v3, and both models must agree on the three-version chain.
        var stale = new ProjectModel(p.Project, p.MeId, p.MeShort, p.MeName);
        await stale.Load();
        await p.Approve("brief");
        await stale.Restore("brief", 1);
        await p.Load();
        var chain = new[] { (1, "approved", "# Brief\nWalks nearby."), (2, "approved", "# Brief\nWalks anywhere."), (3, "draft", "# Brief\nWalks nearby.") };
        Assert.Equal(chain, Chain(p, "brief"));
        Assert.Equal(chain, Chain(stale, "brief"));
    });

    [Fact]
    public Task Home_RaisesADraftIMayApprove_UntilItIsApproved() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SaveDraft("brief", "# Brief\nWalks nearby.");
        // Needs lists home items for the given person. A draft they may approve raises an Approve
        // item that opens the brief.
        Assert.Contains(p.Needs(s.Account.Me!), n => (n.Kind, n.Open) == (HomeNeed.Kinds.Approve, "brief"));
        await p.Approve("brief");
        await p.Load();
        Assert.DoesNotContain(p.Needs(s.Account.Me!), n => n.Kind == HomeNeed.Kinds.Approve);
    });

    [Fact]
    public Task Document_TickingATask_ChangesThatBoxOnly() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SaveDraft("brief", "# Brief\n\n- [ ] Map the parks\n- [ ] Invite neighbours\n\nText [ ] stays.\n");
        // As the document view ticks the second box of its second block.
        var parts = new DocBlocks(p.Latest("brief")!.Text);
        // Only the block's source is rewritten and spliced back, so the heading and the prose,
        // with its own bracket text, keep their bytes.
        await p.SaveDraft("brief", parts.Replacing(1, Md.ToggleTask(parts.Source(1), 1, true)));
        await p.Load();
        Assert.Equal("# Brief\n\n- [ ] Map the parks\n- [x] Invite neighbours\n\nText [ ] stays.\n", p.Latest("brief")!.Text);
    });

    [Fact]
    public Task SaveDraft_OntoADraftApprovedInTheInbox_StartsTheNextVersion_AndANewerDraftRefusesTheEdit() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SaveDraft("brief", "# Brief\nWalks nearby.");
        // A second window on the project that has not heard of the approval.
        var stale = new ProjectModel(p.Project, p.MeId, p.MeShort, p.MeName);
        await stale.Load();

        // The inbox is stopped in finally, so it ends even if an assertion fails.
        var inbox = new Inbox();
        inbox.Start(s.Account);
        try
        {
            await Until(() => inbox.Drafts.Any(d => d.Project.Id == p.Project.Id));
            var draft = inbox.Drafts.Single(d => d.Project.Id == p.Project.Id);
            // The draft surfaced in the inbox is version 1 of brief.md, whose file id is "brief".
            Assert.Equal(("brief", "brief.md", 1), (draft.FileId, draft.Name, draft.V));
            await inbox.Approve(draft);
        }
        finally { inbox.Stop(); }

        // This model still sees v1 as a draft. Saving onto it starts v2 instead of altering the
        // now-approved v1.
        await stale.SaveDraft("brief", "# Brief\nWalks anywhere.");
        await p.Load();
        Assert.Equal(new[] { (1, "approved", "# Brief\nWalks nearby."), (2, "draft", "# Brief\nWalks anywhere.") }, Chain(p, "brief"));

        // v2 approved and v3 drafted elsewhere: the stale window's v2 can't take the edit.
        await p.Approve("brief");
        await p.Load();
        await p.SaveDraft("brief", "# Brief\nWalks everywhere.");
        // By now this model's base is behind the v3 draft, so the save fails with a conflict
        // message and v3 is left as it was.
        var refused = await Assert.ThrowsAsync<BackendException>(() => stale.SaveDraft("brief", "# Brief\nLate edit."));
        Assert.StartsWith("The draft changed while you were editing.", refused.Message);
        await p.Load();
        Assert.Equal((3, "draft", "# Brief\nWalks everywhere."), Chain(p, "brief").Last());
    });

    [Fact]
    public Task Story_IsCreated_AndItsStatusMoves() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        // The story gets a key from the project prefix and a counter. Its file under
        // planning/stories is named from the key and the slugged title, with the .story extension.
        var id = await p.CreateStory("story", "Sign up with email");
        await p.SetStatus(id, "in_progress", People);

        await p.Load();
        Assert.Equal("planning/stories/WGA-1-sign-up-with-email.story", p.Path(id));
        var story = p.Files[id].Story!;
        Assert.Equal(("WGA-1", "in_progress"), (story.Key, story.Status));
        // The status is also written into the story's text as a readable label, and the missing
        // owner shows as Unassigned.
        Assert.Contains("**Status:** In progress · Owner: Unassigned", p.Latest(id)!.Text);
        Assert.Equal("Sign up with email", Assert.Single(p.AllStories).Title);
    });

    [Fact]
    public Task Epic_RollsUpItsStoriesPointsAndDoneShare() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        // Stories are put under the epic by passing the epic's key.
        var epic = await p.CreateStory("epic", "Walk maps");
        var key = p.Files[epic].Story!.Key;
        var draw = await p.CreateStory("story", "Draw a route", key);
        var share = await p.CreateStory("story", "Share a route", key);
        await p.SetStory(draw, People, points: 3);
        await p.SetStory(share, People, points: 1);
        await s.Settle(p);
        await p.SetStatus(draw, "done", People);

        await p.Load();
        var row = Assert.Single(p.AllEpics);
        // Points are 3+1=4 with 3 done, so 3/4 gives 75 percent. With one story done and one open,
        // the epic is in_progress.
        Assert.Equal(("Walk maps", 4, 3, 75, "in_progress"), (row.Title, row.Points, row.DonePoints, row.Pct, row.Status));
        Assert.Equal(new[] { draw, share }.Order(), row.Stories.Select(x => x.Id).Order());
    });

    [Fact]
    public Task Board_IsMadeOnce_AndAStatusSetFromItMovesTheStory() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        // BoardId makes the board on its first call and returns the same id later; after reload
        // exactly one board file exists.
        var board = await p.BoardId();
        var story = await p.CreateStory("story", "Find a walk");
        await s.Settle(p);
        Assert.Equal(board, await p.BoardId());
        await p.SetStatus(story, "in_review", People);   // the card dropped in its column

        await p.Load();
        Assert.Equal(("planning/sprints/Sprint board.board", board), (p.Path(board!), Assert.Single(p.Files.Values, f => f.Kind == "board").Id));
        Assert.Equal("in_review", Assert.Single(p.AllStories).Meta.Status);
    });

    [Fact]
    public Task Sprint_IsPlannedStartedAndCompleted_WithOpenStoriesBackInTheBacklog() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var find = await p.CreateStory("story", "Find a walk");
        var join = await p.CreateStory("story", "Join a walk");
        // Two stories of 3 points each in sprint 1 give the committed 6 once the sprint starts.
        foreach (var id in new[] { find, join }) await p.SetStory(id, People, points: 3, sprint: 1);
        await p.PlanSprint("Sprint 1", "Walks can be found", Days.Today, Days.Add(Days.Today, 13));
        await s.Settle(p);
        Assert.Null(await p.StartSprint(1));

        await p.Load();
        // Today through today plus 13 gives the fourteen days of the active sprint.
        Assert.Equal((1, 14), (p.ActiveSprint?.Number, p.ActiveSprint?.Days.Count));
        Assert.Equal(6, p.SprintRecords.Single().Committed);

        await p.SetStatus(find, "done", People);
        // With toNext false, Completed is the done story's 3. The open story goes back to the
        // backlog as sprint 0, and the done story keeps sprint 1.
        await p.CompleteSprint(1, toNext: false, People);
        await p.Load();
        var sprint = Assert.Single(p.SprintRecords);
        Assert.Equal(("closed", 6, 3), (sprint.State, sprint.Committed, sprint.Completed));
        Assert.Null(p.ActiveSprint);
        Assert.Equal((1, 0), (p.Files[find].Story!.Sprint, p.Files[join].Story!.Sprint));
    });

    [Fact]
    public Task StartSprint_WhileOneRuns_IsRefused() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        await p.PlanSprint("One", "", Days.Today, Days.Add(Days.Today, 13));
        await p.PlanSprint("Two", "", Days.Add(Days.Today, 14), Days.Add(Days.Today, 27));
        await s.Settle(p);
        Assert.Null(await p.StartSprint(1));
        await s.Settle(p);
        // The refusal comes back as a message, and both records keep their states.
        Assert.Equal("Complete the running sprint before starting another.", await p.StartSprint(2));
        await p.Load();
        Assert.Equal(new[] { "active", "planned" }, p.SprintRecords.Select(x => x.State));
    });

    [Fact]
    public Task Release_IsDatedRenamedWithItsStories_AndDeleted() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var story = await p.CreateStory("story", "Share a walk");
        // Naming a release on a story creates it. The date is set first, and the later rename
        // carries the story along.
        await p.SetStory(story, People, release: "Beta");
        await p.UpdateRelease("Beta", date: "2026-10-01");
        await s.Settle(p);
        await p.UpdateRelease("Beta", rename: "Launch");

        await p.Load();
        var release = Assert.Single(Planning.Releases(p.Facts));
        Assert.Equal(("Launch", "2026-10-01", "planned"), (release.Name, release.Date, release.State));
        Assert.Equal("Launch", p.Files[story].Story!.Release);
        // The lifecycle's next release lists the story under its new name.
        Assert.Equal(story, Assert.Single(p.Lifecycle.Next!.Stories).Id);

        // Deleting the release clears it from its stories.
        await p.DeleteRelease("Launch");
        await p.Load();
        Assert.Empty(Planning.Releases(p.Facts));
        Assert.Null(p.Files[story].Story!.Release);
    });

    [Fact]
    public Task Comments_Checklist_AndRisks_AreKept() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.AddComment("The brief needs a budget.", "brief");
        await p.AddChecklistItem("Smoke test on staging", null);
        // The checklist's only item is toggled to done.
        await p.ToggleChecklist(p.Checklist.Single());
        await p.AddRisk("Park permits may be late", "high", "Ask the council early");
        // The owner is stored as the display name given, and passing null later clears it.
        await p.AssignRisk(p.Risks.Single(), "Grace Hopper");

        await p.Load();
        var comment = Assert.Single(p.Comments);
        Assert.Equal(("The brief needs a budget.", "brief", "Ada Lovelace"), (comment.Text, comment.FileId, comment.Author));
        var check = Assert.Single(p.Checklist);
        Assert.Equal(("Smoke test on staging", true), (check.Text, check.Done));
        var risk = Assert.Single(p.Risks);
        Assert.Equal(("high", "Grace Hopper", "Ask the council early"), (risk.Severity, risk.Owner, risk.Mitigation));
        // The risk has a review value even though none was given.
        Assert.NotNull(risk.Review);
        // The comment is also logged as activity naming the file.
        Assert.Contains(p.Activity, a => a.Text.StartsWith("commented on brief.md"));

        await p.AssignRisk(risk, null);   // unassigned
        await p.Load();
        Assert.Null(Assert.Single(p.Risks).Owner);
    });
}
