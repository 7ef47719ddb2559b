/*
 * Holds one coding session as read from its JSON row, with its steps, pull request link and credit
 * counters. IsLive and StatusLabel are worked out from Status alone, and Duration from CreatedAt
 * and FinishedAt. The computed members are marked JsonIgnore, so they are kept out of
 * serialization.
 */
using System.Text.Json.Serialization;

namespace Selvario.Core;

/// One story's coding session. Created through the site's api/code/sessions;
/// updates arrive on the project's code_sessions realtime channel.
public sealed class CodeSession
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string FileId { get; set; } = "";
    public string StoryKey { get; set; } = "";
    public string Title { get; set; } = "";
    public string Branch { get; set; } = "";
    public string? Repo { get; set; }
    public string Status { get; set; } = "queued";
    public List<Step> Steps { get; set; } = new();
    public string? Question { get; set; }
    public string? Summary { get; set; }
    public string? PrUrl { get; set; }
    public int? PrNumber { get; set; }
    /// <summary>
    /// CapCredits and SpentCredits are read through FlexibleInt, not the default integer handling.
    /// </summary>
    [JsonConverter(typeof(FlexibleInt))]
    public int CapCredits { get; set; }
    [JsonConverter(typeof(FlexibleInt))]
    public int SpentCredits { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? Error { get; set; }
    public string? RequestedBy { get; set; }
    public string? FinishedAt { get; set; }

    public sealed class Step
    {
        /// <summary>
        /// Each step's kind is stored under the short JSON key t.
        /// </summary>
        [JsonPropertyName("t")]
        public string Kind { get; set; } = "";
        public string? At { get; set; }
    }

    /// Statuses in which the session is still running.
    public static readonly HashSet<string> LiveStates =
        new() { "queued", "starting", "preparing", "working", "asking", "pushing" };

    /// <summary>
    /// A status outside LiveStates, including an unknown one, counts as not live.
    /// </summary>
    [JsonIgnore]
    public bool IsLive => LiveStates.Contains(Status);

    /// <summary>
    /// An unrecognised status is shown as its raw string.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        "queued" => "Waiting for a slot",
        "starting" => "Starting the dev box",
        "preparing" => "Getting the repo ready",
        "working" => "Working",
        "asking" => "Needs an answer",
        "pushing" => "Opening the draft PR",
        "pr_open" => "Draft PR open",
        "failed" => "Failed",
        "stopped" => "Stopped",
        "merged" => "Merged",
        "closed" => "Closed",
        _ => Status,
    };

    public string Duration(DateTimeOffset? now = null)
    {
        // A running session is measured up to the moment passed in, or to the current UTC time
        // when none is given. A finished one is measured up to FinishedAt.
        var end = FinishedAt is null ? now ?? DateTimeOffset.UtcNow : When.Parse(FinishedAt);
        // Minutes are rounded and clamped at zero. For example, 85 minutes gives "1 h 25 min" and
        // 42 gives "42 min".
        var span = Math.Max(0, (int)Math.Round((end - When.Parse(CreatedAt)).TotalMinutes));
        return span >= 60 ? $"{span / 60} h {span % 60} min" : $"{span} min";
    }
}
