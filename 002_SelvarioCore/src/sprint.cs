using System.Collections.Generic;
using System.Text.Json;

namespace Selvario.Core
{
  /// <summary>
  /// THE SPRINT — a budget with a date on it.
  /// </summary>
  public sealed record SprintStats
  (
    List <StoryRow> Stories,
    int Total,
    int Done,
    int Pct,
    int DaysLeft,
    List <StoryRow> Blocked,
    List <StoryRow> InReview
  );

  /// <summary>
  /// SprintPace — backlog proof against the sprint's burn curve.
  /// </summary>
  public sealed record SprintPace
  (
    int Expected,
    int Actual,
    string Status  // "on_track" / "at_risk" / "behind"
  )
  {
    /// <summary>
    /// Any status other than the two named ones, including null, reads as behind.
    /// </summary>
    public string Words => Status == "on_track" ? "on pace"
      : Status == "at_risk" ? "slightly behind"
      : "behind";
  }
}
