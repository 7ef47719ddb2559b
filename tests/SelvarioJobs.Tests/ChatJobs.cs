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
        await Until(() => p.Chat.Count == 2 && !p.Chat[1].Streaming);
        Assert.Equal("Stand-in assistant: you asked: What should we build first?", p.Chat[1].Text);

        await p.Load();
        Assert.Equal(new (string, string?)[] { ("user", "What should we build first?"), ("assistant", "Stand-in assistant: you asked: What should we build first?") },
            p.Chat.Select(m => (m.Role, m.Text)));
    });

    [Fact]
    public Task ChatUpload_NamingAFolderIsFiledThere_AndAnotherWaitsForTheChoice() => s.Run(async () =>
    {
        var p = await s.Open();
        await p.SendFromChat([TempFile("specs-outline.txt", "Pages and flows."u8.ToArray()), TempFile("numbers.csv", "a,b\n1,2\n"u8.ToArray())]);
        await s.Settle(p);
        var outline = p.Uploads.Values.Single(u => u.Name == "specs-outline.txt");
        var numbers = p.Uploads.Values.Single(u => u.Name == "numbers.csv");
        Assert.Equal(("filed", true), (outline.Status, outline.Auto));
        Assert.Equal(("ask", "data"), (numbers.Status, numbers.Suggestion?.NewFolder));

        await p.FileUpload(numbers.Id);
        await p.Load();
        Assert.Equal("specs/specs-outline.txt", p.Path(p.UploadOf(outline.Id)!.NodeId!));
        var filed = p.UploadOf(numbers.Id)!;
        Assert.Equal(("filed", "data/numbers.csv"), (filed.Status, p.Path(filed.NodeId!)));
        Assert.Equal("a,b\n1,2\n", p.Files[filed.NodeId!].BodyString("text"));
        Assert.Equal(outline.Id, Assert.Single(p.Chat, m => m.IsUser).Attachments[0]);
    });

    [Fact]
    public Task CodingSession_IsStarted_AndInstructed() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var story = await p.CreateStory("story", "Find a walk");
        var started = await p.Coding.StartSession(story, "WGA-1", "Find a walk", 50, "Start from the map page.");
        Assert.Equal(("queued", "selvario/WGA-1-find-a-walk"), (started!.Status, started.Branch));
        Assert.Equal("working", p.Coding.SessionFor(story)?.Status);

        await p.Coding.Load();
        var session = Assert.Single(p.Coding.Sessions);
        Assert.Equal((story, "working", 50), (session.FileId, session.Status, session.CapCredits));
        Assert.Equal("instruction", Assert.Single(session.Steps).Kind);
    });

    [Fact]
    public Task Connector_IsAddedCheckedAndRemoved() => s.Run(async () =>
    {
        var p = await s.Open("blank");
        var tools = p.Connectors;
        var added = await tools.Add("linear", "");
        var connector = Assert.Single(tools.List!);
        Assert.Equal((added.Id, "Linear", "needs_auth"), (connector.Id, connector.Name, connector.Status));
        var before = await tools.Check(connector);
        Assert.Equal((false, "Not signed in yet."), (before.Ok, before.Error));

        using (var browser = new HttpClient())   // the provider's sign-in page
            (await browser.GetAsync(added.AuthorizeUrl)).EnsureSuccessStatusCode();
        var check = await tools.Check(connector);
        Assert.Equal((true, (int?)2), (check.Ok, check.Tools));

        await tools.Remove(connector);
        Assert.Empty(tools.List!);
    });
}
