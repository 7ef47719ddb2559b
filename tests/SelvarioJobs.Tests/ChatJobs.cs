/*
 * Drives the assistant-side features of an open project end to end: chat questions and their
 * streamed replies, files sent from the chat and filed into folders, coding sessions started on
 * stories, and connectors. Each test acts through the project model, then reloads or re-checks to
 * see what the server kept.
 */
using static Selvario.Jobs.Tests.Stand;

namespace Selvario.Jobs.Tests;

/// The assistant's chat, chat uploads, coding sessions and connectors of an open project.
[Collection("stand-in")]
public sealed class ChatJobs(Stand s)
{
    [Fact]
    public Task Ask_TheRepliesArriveInTheChat() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        await p.Ask("What should we build first?");
        // The reply counts as complete only once the second message exists and has stopped
        // streaming; checking the count alone could read a partial text.
        await Until(() => p.Chat.Count == 2 && !p.Chat[1].Streaming);
        Assert.Equal("Stand-in assistant: you asked: What should we build first?", p.Chat[1].Text);

        // Reloading shows both turns were stored in order, the user's question first.
        await p.Load();
        Assert.Equal(new (string, string?)[] { ("user", "What should we build first?"), ("assistant", "Stand-in assistant: you asked: What should we build first?") },
            p.Chat.Select(m => (m.Role, m.Text)));
    });

    [Fact]
    public Task ChatUpload_NamingAFolderIsFiledThere_AndAnotherWaitsForTheChoice() => s.Run(async () =>
    {
        var p = await s.Open();
        // Two text files go in. The outline is filed straight away, with Auto set. The CSV waits
        // with status "ask" and a suggestion to make a "data" folder.
        await p.SendFromChat([TempFile("research-outline.txt", "Pages and flows."u8.ToArray()), TempFile("numbers.csv", "a,b\n1,2\n"u8.ToArray())]);
        await s.Settle(p);
        var outline = p.Uploads.Values.Single(u => u.Name == "research-outline.txt");
        var numbers = p.Uploads.Values.Single(u => u.Name == "numbers.csv");
        Assert.Equal(("filed", true), (outline.Status, outline.Auto));
        Assert.Equal(("ask", "data"), (numbers.Status, numbers.Suggestion?.NewFolder));

        // FileUpload gets only the id and files the CSV where the suggestion pointed, creating
        // that folder.
        await p.FileUpload(numbers.Id);
        await p.Load();
        Assert.Equal("research/research-outline.txt", p.Path(p.UploadOf(outline.Id)!.NodeId!));
        var filed = p.UploadOf(numbers.Id)!;
        Assert.Equal(("filed", "data/numbers.csv"), (filed.Status, p.Path(filed.NodeId!)));
        // The CSV's content is kept as the text body of its file node, byte for byte.
        Assert.Equal("a,b\n1,2\n", p.Files[filed.NodeId!].BodyString("text"));
        // Exactly one user message exists, and its first attachment is the outline's upload id.
        Assert.Equal(outline.Id, Assert.Single(p.Chat, m => m.IsUser).Attachments[0]);
    });

    [Fact]
    public Task CodingSession_IsStarted_AndInstructed() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var story = await p.CreateStory("story", "Find a walk");
        // The arguments are a 50-credit cap and a starting instruction. The branch name joins the
        // story key with the slugged title under a fixed prefix. The returned session says queued
        // while the model's copy already says working.
        var started = await p.Coding.StartSession(story, "WGA-1", "Find a walk", 50, "Start from the map page.");
        Assert.Equal(("queued", "selvario/WGA-1-find-a-walk"), (started!.Status, started.Branch));
        Assert.Equal("working", p.Coding.SessionFor(story)?.Status);

        await p.Coding.Load();
        var session = Assert.Single(p.Coding.Sessions);
        Assert.Equal((story, "working", 50), (session.FileId, session.Status, session.CapCredits));
        // The starting instruction is recorded as the session's only step.
        Assert.Equal("instruction", Assert.Single(session.Steps).Kind);

        // A change that arrives while a reload reads the rows outlives the reload.
        var reload = p.Coding.Load();
        // Load is started but not yet awaited, so this status update lands while it runs. The
        // check after awaiting shows the reload did not roll the update back.
        p.Coding.Show([new System.Text.Json.Nodes.JsonObject { ["id"] = session.Id, ["status"] = "done" }]);
        await reload;
        Assert.Equal("done", p.Coding.SessionFor(story)?.Status);
    });

    [Fact]
    public Task CodingSetup_ListsTheReposOfASignedInCodeHost_AndItsSettingsAreSaved() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        // This connector needs a sign-in, so Add returns an authorize URL. Fetching it with a
        // plain HttpClient completes the sign-in.
        var added = await p.Connectors.Add("github", "/p/acme/walking-group-app");
        using (var browser = new HttpClient())   // the code host's sign-in page
            (await browser.GetAsync(added.AuthorizeUrl)).EnsureSuccessStatusCode();
        await p.Connectors.Load();
        // The connector is chosen by being a repo provider with status connected.
        var github = p.Connectors.List!.Single(c => CodeBox.RepoProviders.Contains(c.Provider) && c.Status == "connected");
        var repo = Assert.Single(await ProjectCoding.Repos(github.Id));
        // The only repo listed equals the connector's "repos" setting, in owner/name form.
        Assert.Equal(github.Setting("repos"), repo);   // as the Implement button reads it
        Assert.Matches(@"^[\w.-]+/[\w.-]+$", repo);

        // The arguments are enabled, connector id, repo, base branch and box size, in the same
        // order the Settings record reads them back.
        await p.Coding.SaveSettings(true, github.Id, repo, "main", "medium");
        await p.Coding.Load();
        var saved = p.Coding.Settings!;
        Assert.Equal((true, github.Id, repo, "main", "medium"), (saved.Enabled, saved.ConnectorId, saved.Repo, saved.BaseBranch, saved.BoxSize));
    });

    [Fact]
    public Task TokenConnector_IsConnectedAtOnce_ForTheTeam() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        // A connector given a token connects at once with no sign-in link. It has no owner, lists
        // tools, and does not expose the token as a setting.
        var added = await p.Connectors.Add("figma", "/p/acme/walking-group-app", new Dictionary<string, string> { ["token"] = "figd_secret" });
        Assert.Null(added.AuthorizeUrl);
        var figma = Assert.Single(p.Connectors.List!);
        Assert.Equal(("connected", true, (string?)null), (figma.Status, figma.Tools.Count > 0, figma.OwnerId));
        Assert.Null(figma.Setting("token"));
    });

    [Fact]
    public Task Connector_IsAddedCheckedAndRemoved() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var tools = p.Connectors;
        var added = await tools.Add("linear", "/p/acme/walking-group-app");
        var connector = Assert.Single(tools.List!);
        // A link-based connector starts as needs_auth, and Check fails until its sign-in link has
        // been fetched. Afterwards Check reports two tools.
        Assert.Equal((added.Id, "Linear", "needs_auth"), (connector.Id, connector.Name, connector.Status));
        var before = await tools.Check(connector);
        Assert.False(before.Ok);

        using (var browser = new HttpClient())   // the provider's sign-in page
            (await browser.GetAsync(added.AuthorizeUrl)).EnsureSuccessStatusCode();
        var check = await tools.Check(connector);
        Assert.Equal((true, (int?)2), (check.Ok, check.Tools));

        // Remove empties the model's list without a reload.
        await tools.Remove(connector);
        Assert.Empty(tools.List!);
    });
}
