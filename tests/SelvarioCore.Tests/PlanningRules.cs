/*
 * Checks the Planning rules behind the epic, velocity, forecast and release views. Unit builds a
 * FileRow carrying only story metadata, and Epic puts a set of stories under one epic and runs
 * Planning.Epics over them. ForecastOf turns remaining points, a target day and a Velocity into a
 * status. ReleasesOf joins stories, their approved versions and a facts object of releases and
 * sprints into sorted release rows with forecasts.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core.Tests;

public class PlanningRules
{
    /// <summary>
    /// An empty version map, since the epic cases depend only on story metadata.
    /// </summary>
    static readonly Dictionary<string, List<Version>> NoVersions = new();

    /// <summary>
    /// Keys are the upper-cased id, so s-7 appears as S-7 in key assertions; epic and release link
    /// stories by key or name.
    /// </summary>
    static FileRow Unit(string id, string status, int points = 0, string? epic = null, string? release = null, string type = "story")
        => new()
        {
            Id = id, Name = id + ".md", Kind = "markdown",
            Story = new StoryMeta { Key = id.ToUpperInvariant(), Status = status, Points = points, Type = type, Epic = epic, Release = release },
        };

    // "status:points" per story, all under epic E-1.
    static EpicRow Epic(string epicStatus, string stories)
    {
        var files = new Dictionary<string, FileRow> { ["e-1"] = Unit("e-1", epicStatus, type: "epic") };
        var i = 0;
        // Stories get ids s-1, s-2 and on in token order, each linked to e-1 by the epic field.
        foreach (var s in stories.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var id = $"s-{++i}";
            files[id] = Unit(id, s.Split(':')[0], int.Parse(s.Split(':')[1]), epic: "e-1");
        }
        // Single requires exactly one epic, so every story here must resolve to e-1.
        return Planning.Epics(files, NoVersions).Single();
    }

    /// <summary>
    /// Any blocked story makes the epic blocked, all done gives done, all ready gives ready, and a
    /// mix gives in_progress.
    /// </summary>
    [Theory]
    [InlineData("done:1 blocked:1 ready:1", "blocked")]
    [InlineData("done:1 done:2", "done")]
    [InlineData("ready:1 ready:2", "ready")]
    [InlineData("ready:1 done:2", "in_progress")]
    [InlineData("", "in_review")] // no stories: the epic's own status stands
    public void EpicStatusRollsUp(string stories, string expected)
        => Assert.Equal(expected, Epic("in_review", stories).Status);

    /// <summary>
    /// Done points over total: 1 of 4 is 25. With no points it counts done stories, 2 of 3 giving
    /// 67 after rounding. With no stories a done epic shows 100 and any other status 0.
    /// </summary>
    [Theory]
    [InlineData("ready", "done:1 ready:3", 25)]         // weighted by points, not 1 of 2
    [InlineData("ready", "done:0 done:0 ready:0", 67)]  // no points: count of done stories
    [InlineData("done", "", 100)]                       // no stories: from its own status
    [InlineData("ready", "", 0)]
    public void EpicProgress(string epicStatus, string stories, int expected)
        => Assert.Equal(expected, Epic(epicStatus, stories).Pct);

    /// <summary>
    /// The epic link ignores case and the story under e-2 is left out, so Points sums 2 and 3 while
    /// DonePoints counts only the done story's 2.
    /// </summary>
    [Fact]
    public void EpicMatchesStoriesCaseInsensitivelyAndSumsPoints()
    {
        var files = new Dictionary<string, FileRow>
        {
            ["e-1"] = Unit("e-1", "ready", type: "epic"),
            ["s-1"] = Unit("s-1", "done", 2, epic: "E-1"),
            ["s-2"] = Unit("s-2", "ready", 3, epic: "e-1"),
            ["s-3"] = Unit("s-3", "ready", 5, epic: "e-2"),
        };
        var e = Planning.Epics(files, NoVersions).Single();
        Assert.Equal((5, 2, 2), (e.Points, e.DonePoints, e.Stories.Count));
    }

    /// <summary>
    /// Start and End are day strings; an empty End leaves a sprint undated.
    /// </summary>
    static SprintRecord Sprint(int n, string start, string end, int? completed, string state = "closed")
        => new() { Number = n, Start = start, End = end, Completed = completed, State = state };

    /// <summary>
    /// Sprints 1 to 4 are closed and dated. The average takes the last three: (10 + 11 + 11) / 3 =
    /// 10.67, shown as 10.7. Sprint length averages all four, 15.75 becoming 16.
    /// </summary>
    [Fact]
    public void VelocityAveragesLastThreeClosedDatedSprintsAndAllTheirLengths()
    {
        var v = Planning.VelocityOf(
        [
            Sprint(1, "2025-01-06", "2025-02-02", 100), // 28 days, too old for the average
            Sprint(2, "2025-02-03", "2025-02-16", 10),  // 14 days
            Sprint(3, "2025-02-17", "2025-02-23", 11),  // 7 days
            Sprint(4, "2025-02-24", "2025-03-09", 11),  // 14 days
            Sprint(5, "2025-03-10", "", 50),            // undated: ignored
            Sprint(6, "2025-03-10", "2025-03-23", 40, "active"), // not closed: ignored
        ]);
        Assert.Equal(10.7, v.Avg);
        Assert.Equal(16, v.SprintDays); // (28 + 14 + 7 + 14) / 4 = 15.75
        Assert.Equal([1, 2, 3, 4], v.Closed.Select(s => s.Number));
    }

    /// <summary>
    /// With no dated closed sprint there is no average, and the length falls back to 14 days.
    /// </summary>
    [Fact]
    public void VelocityWithoutDatedSprintsHasNoAverageAndFourteenDays()
    {
        var v = Planning.VelocityOf([Sprint(1, "2025-01-06", "", 9)]);
        Assert.Null(v.Avg);
        Assert.Equal(14, v.SprintDays);
    }

    /// <summary>
    /// Zero remaining is done whatever the velocity. Remaining work with no or zero velocity is
    /// no_data, and neither case gives a date.
    /// </summary>
    [Theory]
    [InlineData(0, 10.0, "done")]
    [InlineData(5, null, "no_data")]
    [InlineData(5, 0.0, "no_data")]
    public void ForecastWithoutWorkOrVelocity(int remaining, double? avg, string expected)
    {
        var f = Planning.ForecastOf(remaining, "2099-01-01", new Velocity([], avg, 14));
        Assert.Equal(expected, f.Status);
        Assert.Null(f.Date);
    }

    /// <summary>
    /// 23 / 10 = 2.3 sprints, and 2.3 × 14 = 32.2 days, raised to 33. 10 / 3 is first rounded to
    /// 3.3, and 3.3 × 14 = 46.2 becomes 47.
    /// </summary>
    [Theory]
    [InlineData(23, 10.0, 2.3, 33)] // 2.3 sprints is 32.2 days, ceiled to 33
    [InlineData(10, 3.0, 3.3, 47)]  // sprints rounded to one decimal first
    public void ForecastWithoutTargetGivesEtaFromRoundedSprints(int remaining, double avg, double sprints, int days)
    {
        var f = Planning.ForecastOf(remaining, "", new Velocity([], avg, 14));
        Assert.Equal(("no_target", Days.Add(Days.Today, days), sprints), (f.Status, f.Date, f.SprintsLeft));
    }

    /// <summary>
    /// The ETA is 33 days out, so slack is target minus ETA. Zero or more is on_track, down to -7
    /// (half of 14) is at_risk, and -8 is behind.
    /// </summary>
    [Theory]
    [InlineData(5, "on_track")]
    [InlineData(0, "on_track")]
    [InlineData(-7, "at_risk")] // late by up to half a 14-day sprint
    [InlineData(-8, "behind")]
    public void ForecastAgainstTargetUsesHalfSprintBand(int slack, string expected)
    {
        var target = Days.Add(Days.Today, 33 + slack);
        var f = Planning.ForecastOf(23, target, new Velocity([], 10, 14));
        Assert.Equal((expected, slack), (f.Status, f.SlackDays));
    }

    /// <summary>
    /// Approved content holding an acceptance-criteria heading with an item is what lets s-8 and
    /// s-9 count as having criteria.
    /// </summary>
    const string Criteria = "# X\n\n## Acceptance criteria\n- works\n";

    /// <summary>
    /// Stories join a release by name ignoring case, or through their epic's release. A name that
    /// no declared release has gets a release created for it, and s-7, with no release, stays
    /// unassigned.
    /// </summary>
    static (List<ReleaseRow> Releases, List<StoryRow> Unassigned) Board()
    {
        var files = new Dictionary<string, FileRow>
        {
            ["e-1"] = Unit("e-1", "ready", release: "V2", type: "epic"),
            ["s-1"] = Unit("s-1", "ready", 10, release: "V1"),      // not ready, but V1 is next
            ["s-2"] = Unit("s-2", "in_progress", 5, release: "v2"),
            ["s-3"] = Unit("s-3", "ready", 8, release: "V2"),       // no criteria: shaping scope
            ["s-4"] = Unit("s-4", "in_progress", 2, epic: "e-1"),   // V2 through its epic
            ["s-5"] = Unit("s-5", "ready", 3, release: "Hotfix"),   // names an undeclared release
            ["s-6"] = Unit("s-6", "in_progress", 4, release: "Beta"),
            ["s-7"] = Unit("s-7", "ready", 1),
            ["s-8"] = Unit("s-8", "ready", 1, release: "V2"),       // ready: pointed, approved criteria
            ["s-9"] = Unit("s-9", "blocked", 2, release: "V2"),     // criteria, but blocked
        };
        var versions = new Dictionary<string, List<Version>>
        {
            ["s-8"] = [new Version { FileId = "s-8", VersionNumber = 1, Status = "approved", Content = Criteria }],
            ["s-9"] = [new Version { FileId = "s-9", VersionNumber = 1, Status = "approved", Content = Criteria }],
        };
        // Beta is released, V1 has a far target, and V2 and Zeta have no date. The single closed
        // sprint of 10 points sets a velocity of 10 per sprint.
        var facts = new JsonObject
        {
            ["releases"] = JsonNode.Parse("""
                [{"name":"Beta","state":"released","date":"2024-01-01"},{"name":"V2"},
                 {"name":"V1","date":"2099-01-01"},{"name":"Zeta"}]
                """),
            ["sprints"] = JsonNode.Parse("""[{"number":1,"start":"2025-01-06","end":"2025-01-19","state":"closed","completed":10}]"""),
        };
        var (releases, _, unassigned, _) = Planning.ReleasesOf(files, versions, facts);
        return (releases, unassigned);
    }

    /// <summary>
    /// Open releases with a date come first, then undated open ones (here in name order), and
    /// released ones last. A created release is planned and has no date.
    /// </summary>
    [Fact]
    public void ReleasesSortOpenDatedFirstAndCreateNamedOnes()
    {
        var (releases, unassigned) = Board();
        Assert.Equal(["V1", "Hotfix", "V2", "Zeta", "Beta"], releases.Select(r => r.Record.Name));
        Assert.Equal(("planned", null), (releases[1].Record.State, releases[1].Record.Date));
        Assert.Equal(["S-7"], unassigned.Select(s => s.Meta.Key));
    }

    /// <summary>
    /// V2 gathers s-2 by its lower-case name, s-4 through e-1, and s-3, s-8 and s-9 directly, so 5
    /// + 8 + 2 + 1 + 2 = 18 points. The ready figures fit s-2, s-4 and s-8 (3 stories, 8 points),
    /// leaving out s-3 without criteria and blocked s-9.
    /// </summary>
    [Fact]
    public void ReleaseFiguresResolveEpicsAndReadiness()
    {
        var v2 = Board().Releases.Single(r => r.Id == "v2");
        Assert.Equal(["S-2", "S-3", "S-4", "S-8", "S-9"], v2.Stories.Select(s => s.Meta.Key));
        Assert.Equal((18, 0, 3, 8), (v2.Points, v2.DonePoints, v2.Ready, v2.ReadyRemaining));
    }

    /// <summary>
    /// V1 is next, so all 10 of its unfinished points count, 1.0 sprint. V2 counts only ready scope
    /// stacked on V1's, and 18 / 10 gives 1.8. Hotfix's only story lacks criteria, Zeta has no
    /// stories, and Beta is released.
    /// </summary>
    [Fact]
    public void NextReleaseCarriesAllUnfinishedLaterOnesOnlyReadyScope()
    {
        var byName = Board().Releases.ToDictionary(r => r.Record.Name, r => r.Forecast);
        Assert.Equal(("on_track", 1.0), (byName["V1"].Status, byName["V1"].SprintsLeft)); // 10 of 10/sprint
        Assert.Equal("shaping", byName["Hotfix"].Status);
        Assert.Equal(("no_target", 1.8), (byName["V2"].Status, byName["V2"].SprintsLeft)); // 10 + 8 ready
        Assert.Equal("empty", byName["Zeta"].Status);
        Assert.Equal("done", byName["Beta"].Status);
    }
}
