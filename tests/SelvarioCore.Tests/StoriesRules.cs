/*
 * Checks the Markdown edits for acceptance criteria and the reading of requirements.
 * HomeData.AddingCriteria inserts bullets into a story's text and Stories.Criteria reads them
 * back, so each case also proves the round trip.
 */
namespace Selvario.Core.Tests;

public class StoriesRules
{
    [Fact]
    public void AddingCriteriaReplacesThePlaceholder()
    {
        // NewContent returns a pair whose second part is the starter text. That text carries a
        // placeholder line under the criteria heading, and the added bullets replace it.
        var (_, content) = Stories.NewContent("story", "BO-5", "Saving");
        var added = HomeData.AddingCriteria(content, ["Saves", "Totals"]);
        Assert.DoesNotContain("No acceptance criteria yet", added);
        Assert.Contains("## Acceptance criteria\n- Saves\n- Totals\n", added);
        Assert.Equal(["Saves", "Totals"], Stories.Criteria(added));
    }

    [Fact]
    public void AddingCriteriaGoesAfterTheLastBullet()
    {
        // New bullets go straight after the last bullet of the criteria list, before the blank
        // line and the prose. The bullet under Notes is not counted as a criterion.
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

    [Fact]
    public void RequirementsReadTheWorkPlansBullets()
    {
        // Only bullets whose id is in bold are read, with the bold marks stripped, so FR-1 and
        // FR1.2 are kept and the plain FR-3 is skipped.
        var reqs = HomeData.Requirements("## Requirements\n- **FR-1** Sign in\n- **FR1.2** Sign out\n- FR-3 plain\n");
        Assert.Equal([("FR-1", "Sign in"), ("FR1.2", "Sign out")], reqs.Select(r => (r.Id, r.Text)));
    }
}
