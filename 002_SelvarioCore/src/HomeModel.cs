namespace Selvario.Core;

/// <summary>A stage of the current release: Ship, Plan or Work.</summary>
public sealed record HomePhase(string Label, PhaseState State, List<string> Lines, string? Open);

/// <summary>An item the crafter is waiting on: an approval, a blocked story, an unassigned story.</summary>
public sealed record HomeNeed(string Key, HomeNeed.Kinds Kind, string Title, string Sub, string? Open = null)
{
    /// <summary>
    /// Kind of pending item; Assign covers an unassigned story, and the summary names only Approve,
    /// Blocked and Assign.
    /// </summary>
    public enum Kinds { Approve, Blocked, Assign, Review, Changed, Draft, File, Verify, Criteria }
}
