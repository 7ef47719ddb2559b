using System.Text.Json.Serialization;

namespace Selvario.Core;

/// <summary>One story as the planning views list it: its file, its heading and its decoration.
/// Title is "" when the story's markdown has no heading.</summary>
public sealed record StoryRow(string Id, string Name, string Title, StoryMeta Meta);

/// <summary>An epic with the figures rolled up from its stories; Pct is the weighted progress.</summary>
public sealed record EpicRow(string Id, string Key, string Title, string Status, string Owner,
    List<StoryRow> Stories, int Points, int DonePoints, int Pct, string? Release);

/// <summary>When a release lands at the current velocity. Status is one of done, no_data,
/// no_target, on_track, at_risk, behind, empty or shaping; Date is the forecast landing day.</summary>
public sealed record Forecast(string Status, string? Date, double? SprintsLeft, int? SlackDays = null)
{
    public string Label => Status switch
    {
        "done" => "Done",
        "no_data" => "No velocity yet",
        "no_target" => "No target date",
        "on_track" => "On track",
        "at_risk" => "At risk",
        "behind" => "Behind",
        "empty" => "No stories yet",
        "shaping" => "Shaping",
        _ => StoryStatus.Label(Status),
    };
}

/// <summary>A declared sprint, as <c>projects.facts.sprints</c> holds it.</summary>
public sealed class SprintRecord
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string? Goal { get; set; }
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    /// <summary>planned, active or closed.</summary>
    public string State { get; set; } = "planned";
    public int? Committed { get; set; }
    public int? Completed { get; set; }
    public int? Carried { get; set; }
}

/// <summary>The running sprint, as <c>projects.facts.sprint</c> holds it: Days are the day labels
/// from start to end, Today the index of today among them, and DoneBefore the points done by the
/// end of each day gone by.</summary>
public sealed class ActiveSprint
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string? Start { get; set; }
    public string? End { get; set; }
    public int Today { get; set; }
    public List<string> Days { get; set; } = [];
    public List<double> DoneBefore { get; set; } = [];
}

/// <summary>A declared release, as <c>projects.facts.releases</c> holds it; its id is its
/// lower-cased name.</summary>
public sealed class ReleaseRecord
{
    public string Name { get; set; } = "";
    /// <summary>planned or released.</summary>
    public string State { get; set; } = "planned";
    public string? Date { get; set; }
    public string? Note { get; set; }
    [JsonIgnore] public string Id => Name.ToLowerInvariant();
}
