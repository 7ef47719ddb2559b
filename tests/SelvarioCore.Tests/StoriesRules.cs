namespace Selvario.Core.Tests;

public class StoriesRules
{
    [Theory]
    [InlineData("# BO-5 · Saving on the receipt\n\nBody", "Saving on the receipt")]
    [InlineData("Intro\n# BO-12: Login\r\n", "Login")]
    [InlineData("# Plain title", "Plain title")]
    [InlineData("## Only a section\n\nText", "")]
    [InlineData("", "")]
    public void Title(string md, string expected) => Assert.Equal(expected, Stories.Title(md));

    [Fact]
    public void CriteriaAreBulletsUnderTheirHeadingOnly()
    {
        var md = "# BO-1 · X\n\n## Story\n\n- not a criterion\n\n## Acceptance criteria\r\n\r\n- [ ] Saves the receipt\r\n"
            + "* [x] Shows a total\n*No acceptance criteria yet.*\n- \nProse line\n\n## Notes\n- later bullet\n";
        Assert.Equal(["Saves the receipt", "Shows a total"], Stories.Criteria(md));
    }

    [Fact]
    public void NextKeyIsOnePastHighestUnderPrefix()
    {
        StoryMeta[] metas = [new() { Key = "BO-3" }, new() { Key = "bo-7" }, new() { Key = "XY-9" }, new() { Key = "BO-x" }, new() { Key = "BOX-20" }];
        Assert.Equal("BO-8", Stories.NextKey("BO", metas));
        Assert.Equal("BO-1", Stories.NextKey("BO", []));
    }

    [Fact]
    public void NewStoryHoldsItsStatusLineAndNoCriteria()
    {
        var (meta, content) = Stories.NewContent("story", "BO-5", "Saving on the receipt");
        Assert.Equal(("BO-5", "ready", "story"), (meta.Key, meta.Status, meta.Type));
        Assert.StartsWith("# BO-5 · Saving on the receipt\n\n**Status:** Ready · Owner: Unassigned · 0 points\n\n## Story", content);
        Assert.Equal("Saving on the receipt", Stories.Title(content));
        Assert.Contains("## Acceptance criteria", content);
        Assert.Empty(Stories.Criteria(content)); // the italic placeholder is not a criterion
    }

    [Fact]
    public void NewEpicHasGoalInsteadOfCriteria()
    {
        var (meta, content) = Stories.NewContent("epic", "BO-6", "Receipts");
        Assert.True(meta.IsEpic);
        Assert.Contains("## Goal", content);
        Assert.DoesNotContain("Acceptance criteria", content);
    }

    [Theory]
    [InlineData("in_progress", "u1", 1, 3, "E-1", "V1", "Ada", "**Status:** In progress · Owner: Ada · 1 point · Sprint 3 · Epic E-1 · Release V1")]
    [InlineData("blocked", "u1", 2, 0, "", null, null, "**Status:** Blocked · Owner: u1 · 2 points")]
    [InlineData("ready", "", 0, 0, null, null, "", "**Status:** Ready · Owner: Unassigned · 0 points")]
    public void StatusLine(string status, string owner, int points, int sprint, string? epic, string? release, string? ownerName, string expected)
    {
        var m = new StoryMeta { Status = status, Owner = owner, Points = points, Sprint = sprint, Epic = epic, Release = release };
        Assert.Equal(expected, Stories.StatusLine(m, ownerName));
    }

    [Theory]
    [InlineData("# A\n\n**Status:** Ready · Owner: x\n\nBody\n", "# A\n\nNEW\n\nBody\n")]
    [InlineData("# A\nBody", "# A\n\nNEW\nBody")]
    [InlineData("Body only", "NEW\n\nBody only")]
    public void ReplaceStatusLine(string content, string expected)
        => Assert.Equal(expected, Stories.ReplaceStatusLine(content, "NEW"));

    [Theory]
    [InlineData("Saving on the Receipt — v2!", 3, 100, "saving-on-the")]
    [InlineData("Hello world again", 5, 6, "hello")] // cut on a dash leaves none behind
    [InlineData("Café crème", 5, 40, "café-crème")]
    [InlineData("!!!", 5, 40, "")]
    public void FileSlug(string title, int words, int chars, string expected)
        => Assert.Equal(expected, Stories.FileSlug(title, words, chars));

    [Theory]
    [InlineData("BO-1.story", "story")]
    [InlineData("BO-2.EPIC", "epic")]
    [InlineData("notes.md", null)]
    public void KindOf(string name, string? expected) => Assert.Equal(expected, Stories.KindOf(name));

    [Theory]
    [InlineData("Notes", "Notes.md", "markdown")]
    [InlineData("page.MDX", "page.MDX", "markdown")]
    [InlineData("data.csv", "data.csv", "csv")]
    [InlineData("plan.board", "plan.board", "board")]
    [InlineData("script.sh", "script.sh", "text")]
    public void NewFileNameAndKind(string typed, string name, string kind)
        => Assert.Equal((name, kind), (NewFile.Name(typed), NewFile.KindFor(NewFile.Name(typed))));

    [Fact]
    public void AddingCriteriaReplacesThePlaceholder()
    {
        var (_, content) = Stories.NewContent("story", "BO-5", "Saving");
        var added = HomeData.AddingCriteria(content, ["Saves", "Totals"]);
        Assert.DoesNotContain("No acceptance criteria yet", added);
        Assert.Contains("## Acceptance criteria\n- Saves\n- Totals\n", added);
        Assert.Equal(["Saves", "Totals"], Stories.Criteria(added));
    }

    [Fact]
    public void AddingCriteriaGoesAfterTheLastBullet()
    {
        var md = "# X\n\n## Acceptance criteria\n- One\n- Two\n\nSome prose\n\n## Notes\n- n\n";
        var added = HomeData.AddingCriteria(md, ["Three"]);
        Assert.Equal("# X\n\n## Acceptance criteria\n- One\n- Two\n- Three\n\nSome prose\n\n## Notes\n- n\n", added);
        Assert.Equal(["One", "Two", "Three"], Stories.Criteria(added));
    }

    [Fact]
    public void AddingCriteriaWithoutHeadingAppendsOne()
    {
        var added = HomeData.AddingCriteria("# X\n\nText\n", ["First"]);
        Assert.Equal("# X\n\nText\n\n## Acceptance criteria\n- First\n", added);
        Assert.Equal(["First"], Stories.Criteria(added));
    }
}
