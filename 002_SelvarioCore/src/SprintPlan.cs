/*
 * Creates, closes and dates sprint records and writes them into the project's facts JSON. Next
 * numbers a new planned sprint and Dates proposes its two-week window. Close tallies points and
 * marks the sprint closed, and Write stores the list and the running sprint back into facts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

public static class SprintPlan
{
    public static SprintRecord Next(List<SprintRecord> list, string name, string goal, string start, string end)
    {
        // One more than the highest number, or 1 for an empty list. Gaps are kept, so numbers 1
        // and 3 give 4.
        var number = list.Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;
        return new SprintRecord
        {
            Number = number,
            Name = name.Trim().Length == 0 ? $"Sprint {number}" : name.Trim(),
            Goal = goal.Length == 0 ? null : goal,
            Start = start,
            End = end,
            State = "planned"
        };
    }

    public sealed record Closing(List<StoryRow> Left, int Target, SprintRecord? Next);

    public static Closing Close(SprintRecord rec, List<StoryRow> inSprint, List<SprintRecord> all, bool toNext)
    {
        var committed = inSprint.Sum(s => s.Meta.Points);
        var completed = inSprint.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
        // The first planned sprint after this one in list order, not necessarily the one with the
        // lowest number.
        var next = all.FirstOrDefault(s => s.State == "planned" && s.Number > rec.Number);

        rec.State = "closed";
        // A Committed value set earlier is kept, but Carried uses the freshly summed points, e.g.
        // 20 committed with 13 done carries 7.
        rec.Committed ??= committed;
        rec.Completed = completed;
        rec.Carried = committed - completed;

        // Target is the next sprint's number only when toNext is set and such a sprint exists.
        // Otherwise it is 0.
        return new Closing(
            inSprint.Where(s => s.Meta.Status != "done").ToList(),
            toNext ? next?.Number ?? 0 : 0,
            next);
    }

    // Stopping sets the running sprint to null.
    public static void Write(JsonObject facts, List<SprintRecord> list, ActiveSprint? running = null, bool stop = false)
    {
        facts["sprints"] = Json.Node(list);
        // A running sprint wins over stop. With neither, the existing "sprint" value is left
        // untouched.
        if (running != null) facts["sprint"] = Json.Node(running);
        else if (stop) facts["sprint"] = null;
    }

    // Right after the last one. Before any exists, the sprint starts on the
    // next Monday after today.
    public static (string Start, string End) Dates(List<SprintRecord> list, DateTime today)
    {
        var last = list.LastOrDefault(s => s.End.Length > 0);
        DateTime start;
        if (last != null && Days.Date(Days.Add(last.End, 1)) is { } d) start = d;
        else
        {
            // Days forward to Monday. For a Wednesday, (1 - 3 + 7) % 7 = 5.
            var back = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            // On a Monday back is 0, so the start moves a full week ahead rather than to today.
            start = today.Date.AddDays(back == 0 ? 7 : back);
        }

        // Start plus 13 days gives a 14-day window counting both ends.
        return (Days.Iso(start), Days.Iso(start.AddDays(13)));
    }
}
