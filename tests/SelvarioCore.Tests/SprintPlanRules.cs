/*
 * Checks SprintPlan's pure steps over a sprint's life. Next numbers and names a new sprint, and
 * Dates picks its fourteen-day window. Close tallies story points onto the record and finds where
 * leftover stories go. Write stores the sprint list and the running sprint into a JsonObject of
 * facts. Row builds a StoryRow that uses one key as id, title and file stem, so assertions can
 * name stories by key.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core.Tests;

public class SprintPlanRules
{
    static StoryRow Row(string key, string status, int points)
        => new(key, key + ".md", key, new StoryMeta { Key = key, Status = status, Points = points });

    [Theory]
    [InlineData("", "Sprint 5")]
    [InlineData("   ", "Sprint 5")]
    [InlineData("  Launch  ", "Launch")]
    public void NextContinuesFromHighestNumber(string name, string expected)
    {
        // The numbers arrive out of order (4, then 1), and the new sprint is 5, one past the
        // highest. A blank or whitespace name falls back to "Sprint 5", and other names are
        // trimmed. The empty goal comes back as null, and the state is planned.
        var next = SprintPlan.Next([new() { Number = 4 }, new() { Number = 1 }], name, "", "2025-01-06", "2025-01-19");
        Assert.Equal((5, expected, null, "planned"), (next.Number, next.Name, next.Goal, next.State));
    }

    [Fact]
    public void CloseCountsOnlyDoneAsCompletedAndCarriesTheRest()
    {
        var rec = new SprintRecord { Number = 2, State = "active" };
        // Committed sums every row (3+5+2=10), and Completed counts only the done row (3). Carried
        // is the rest (7). Close writes these onto the record it was given and sets that record to
        // closed. Left keeps the non-done rows in input order.
        var closing = SprintPlan.Close(rec, [Row("A-1", "done", 3), Row("A-2", "in_review", 5), Row("A-3", "blocked", 2)], [rec], toNext: true);
        Assert.Equal(("closed", 10, 3, 7), (rec.State, rec.Committed, rec.Completed, rec.Carried));
        Assert.Equal(["A-2", "A-3"], closing.Left.Select(s => s.Id));
        Assert.Equal(0, closing.Target); // no later planned sprint
        Assert.Null(closing.Next);
    }

    [Fact]
    public void CloseKeepsExistingCommitment()
    {
        var rec = new SprintRecord { Number = 2, Committed = 12 };
        // Committed is already 12, so Close leaves it alone. Completed (3) and Carried (5) still
        // come from the rows, so Completed plus Carried need not equal Committed.
        SprintPlan.Close(rec, [Row("A-1", "done", 3), Row("A-2", "ready", 5)], [rec], toNext: false);
        Assert.Equal((12, 3, 5), (rec.Committed, rec.Completed, rec.Carried)); // carried from the fresh sum
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, 0)]
    public void CloseTargetsFirstLaterPlannedSprintInListOrder(bool toNext, int target)
    {
        var rec = new SprintRecord { Number = 2 };
        // Sprints 5 and 3 are both planned and higher than 2. Number 5 comes first in the list and
        // is picked even though 3 is lower. Sprint 1 is planned but lower, and 4 is closed. Next
        // is set either way, but Target carries the number only when toNext is true and is 0
        // otherwise.
        List<SprintRecord> all = [new() { Number = 1, State = "planned" }, rec, new() { Number = 4, State = "closed" },
            new() { Number = 5, State = "planned" }, new() { Number = 3, State = "planned" }];
        var closing = SprintPlan.Close(rec, [], all, toNext);
        Assert.Equal(target, closing.Target);
        Assert.Equal(5, closing.Next?.Number);
    }

    [Fact]
    public void DatesChainAfterLastSprintWithAnEnd()
    {
        // The start is the day after the End of the last sprint that has one, so sprint 2 without
        // an End is passed over and the today argument plays no part. The window runs fourteen
        // days inclusive, ending thirteen days after the start.
        List<SprintRecord> list = [new() { Number = 1, End = "2025-03-16" }, new() { Number = 2 }];
        Assert.Equal(("2025-03-17", "2025-03-30"), SprintPlan.Dates(list, new DateTime(2025, 1, 1)));
    }

    [Theory]
    [InlineData("2025-03-12", "2025-03-17", "2025-03-30")] // Wednesday: the coming Monday
    [InlineData("2025-03-16", "2025-03-17", "2025-03-30")] // Sunday: tomorrow
    [InlineData("2025-03-17", "2025-03-24", "2025-04-06")] // Monday: a full week ahead
    public void DatesWithoutEndedSprintStartNextMonday(string today, string start, string end)
    {
        // An End that does not parse counts as no end, giving the same result as an empty list.
        // The start is then the first Monday strictly after today, so a Monday pushes it a full
        // week on.
        List<SprintRecord> list = [new() { Number = 1, End = "not a date" }];
        Assert.Equal((start, end), SprintPlan.Dates(list, DateTime.Parse(today)));
        Assert.Equal((start, end), SprintPlan.Dates([], DateTime.Parse(today)));
    }

    [Fact]
    public void WriteStoresSprintsAndRunningSprintInCamelCase()
    {
        var facts = new JsonObject();
        // Records are written with camelCase keys and null properties are left out, so the set
        // Start appears and the unset Goal does not. The running sprint goes under "sprint", with
        // its DoneBefore list as "doneBefore".
        SprintPlan.Write(facts, [new() { Number = 1, Start = "2025-01-06" }], new ActiveSprint { Number = 1, Name = "One", DoneBefore = [1.5] });
        Assert.Equal("2025-01-06", facts["sprints"]![0]!["start"]!.GetValue<string>());
        Assert.False(facts["sprints"]![0]!.AsObject().ContainsKey("goal")); // nulls left out
        Assert.Equal("One", facts["sprint"]!["name"]!.GetValue<string>());
        Assert.Equal(1.5, facts["sprint"]!["doneBefore"]![0]!.GetValue<double>());
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void WriteClearsRunningSprintOnlyWhenStopping(bool stop, bool kept)
    {
        // With stop set, the "sprint" key stays but holds JSON null. Without stop, and with no
        // running sprint passed, the existing object is left in place.
        var facts = new JsonObject { ["sprint"] = new JsonObject { ["number"] = 1 } };
        SprintPlan.Write(facts, [], stop: stop);
        Assert.True(facts.ContainsKey("sprint"));
        Assert.Equal(kept, facts["sprint"] is not null);
    }
}
