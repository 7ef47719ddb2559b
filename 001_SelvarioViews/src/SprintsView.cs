/*
 * Renders a project's sprint history as one scrolling column: a header, an optional error line, a
 * velocity card, then one card per sprint. Running sprints come first, then planned ones in
 * ascending number, then closed ones newest first. The fields hold view-only state: which cards
 * are open, which sprint shows its completing step, where unfinished work should go, and the last
 * start message. Because this state lives outside Build, it survives each rebuild triggered by
 * Invalidate. Ending a sprint takes two calls: Complete opens the step, then its confirm button
 * calls Model.CompleteSprint.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

// Sprints: the history of every sprint a project has run, one row each, and the velocity
// they add up to — the chart, the running average and what carried over.
internal sealed class SprintsView : View
{
    private readonly ProjectView host;

    // Which closed sprint is showing its stories, and which one has its completing step open.
    private readonly Dictionary<int, bool> expanded = new();
    /// <summary>
    /// Only acted on while that sprint is still active (see SprintCard), so a number left over
    /// after the sprint closes shows nothing.
    /// </summary>
    private int? completing;
    /// <summary>
    /// True sends unfinished stories to the next planned sprint, false to the backlog; Complete
    /// resets it to true and the combo box updates it.
    /// </summary>
    private bool toNext = true;
    /// <summary>
    /// Replaced by each Start's result and shown in red under the header until the next start
    /// replaces it.
    /// </summary>
    private string? failure;

    public SprintsView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
    }

    private ProjectModel Model => host.Model;

    protected override object Signature() => (Model.DocsStamp, Model.Loaded);
    /// <summary>
    /// Uses the same width sum as Build: cap at 980, minus 56 of side padding. For example, 700
    /// gives 644, which is band 1, and 600 gives 544, which is band 0; 560 is the compact threshold
    /// SprintCard gets.
    /// </summary>
    protected override int Band(double width) => Math.Min(width, 980) - 56 >= 560 ? 1 : 0;

    protected override UIElement Build()
    {
        // Before layout ActualWidth is 0, so 1000 is assumed, giving an inner width of 924.
        var inner = Math.Min(ActualWidth > 0 ? ActualWidth : 1000, 980) - 56;
        var sprints = Model.SprintRecords;
        var velocity = Planning.VelocityOf(sprints);
        // Only the first active record gets the live bar on the chart.
        var active = sprints.FirstOrDefault(s => s.State == "active");

        int Order(SprintRecord s) => s.State switch
        {
            "active" => 0,
            "planned" => 1,
            _ => 2,
        };
        // Negating closed numbers sorts them descending: closed 3, 5, 4 become 5, 4, 3, while
        // planned sprints stay ascending.
        var ordered = sprints.OrderBy(Order).ThenBy(s => s.State == "closed" ? -s.Number : s.Number).ToList();
        // Gates every editing control below: Plan, Start, Remove, Complete and taking stories out.
        var planner = Permissions.Can(Model.Roles, new Act.Plan());

        var rows = new List<UIElement>
        {
            Planner.Header(
                "Sprints",
                $"{Planner.Plural(sprints.Count, "sprint", "sprints")} · {velocity.Closed.Count} closed"
                + (velocity.Avg is double avg ? $" · {Planner.Number(avg)} points a sprint on average" : ""),
                planner ? Buttons.Lime("Plan a sprint", () => PlanSprintForm.Show(Model)) : null),
        };
        if (failure is not null) rows.Add(Ui.Text(failure, 13, T.Red, wrap: true));

        rows.Add(VelocityCard(velocity, active, inner));

        if (ordered.Count == 0)
        {
            rows.Add(Planner.Empty("No sprints yet. Plan one here, or ask Selvario in the chat, for example “plan a "
                + "two-week sprint from Monday with the top stories”.", 12, 28));
        }

        // Cards go compact, stacking their summary, whenever the inner width is under 560.
        foreach (var sprint in ordered) rows.Add(SprintCard(sprint, sprints, planner, inner < 560));

        return Ui.Box(Ui.Scroll(Ui.Left(Ui.MaxW(Ui.Pad(Ui.VStack(18, rows.ToArray()), 28), 980)), false), T.Bg);
    }

    // The project's velocity at a glance. Every point has a source: what committed was the
    // scope when the sprint started, what completed is summed at completion, what carried
    // over is a story that wasn't done then. Nothing here is estimated or rolled up.
    private FrameworkElement VelocityCard(Velocity velocity, SprintRecord? active, double inner)
    {
        var heading = Ui.Flow(
            16,
            Ui.Text("Velocity", 13, T.Ink, Ui.Semibold),
            Ui.Text("Points delivered per sprint, against what was committed", 12, T.Muted, wrap: true));

        // Closed sprints chart their recorded numbers, with a missing value drawn as 0.
        var bars = velocity.Closed
            .Select(s => new VelocityChart.Bar($"S{s.Number}", s.Committed ?? 0, s.Completed ?? 0, false))
            .ToList();

        // The running sprint's bar is worked out live from its current stories and flagged so the
        // chart can tell it apart.
        if (active is not null)
        {
            var stories = Planning.Stories(Model.Files, Model.Versions, active.Number);
            bars.Add(new VelocityChart.Bar(
                $"S{active.Number}",
                stories.Sum(s => s.Meta.Points),
                stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points),
                true));
        }

        FrameworkElement chart = bars.Count == 0
            ? Ui.Pad(Ui.Text(
                "Nothing to chart yet. When a sprint is completed, what it committed to and delivered is kept here.",
                13,
                T.Muted,
                wrap: true), 0, 18)
            : new VelocityChart(bars, velocity.Avg);

        // The legend appears only once at least one sprint is closed; without one, only the
        // heading and chart show.
        var last = velocity.Closed.LastOrDefault();
        FrameworkElement? legend = null;
        if (last is not null)
        {
            var committed = last.Committed ?? 0;
            // A zero commitment gives 0% instead of dividing by zero; 17 completed of 20 rounds to
            // 85.
            var percent = committed <= 0 ? 0 : (int)Math.Round((double)(last.Completed ?? 0) / committed * 100);

            legend = Ui.VStack(
                12,
                Ui.Line(),
                StoryParts.FieldGrid(
                    inner >= 560 ? [1, 1, 1, 1] : [1, 1],
                    24,
                    Stat("Average pace", velocity.Avg is double avg ? $"{Planner.Number(avg)} pts" : "—", "last 3 sprints"),
                    Stat("Last sprint", $"{last.Completed ?? 0} of {committed}", $"{percent}% of what was committed"),
                    Stat("Carried over", $"{velocity.Closed.TakeLast(3).Sum(s => s.Carried ?? 0)} pts", "across the last 3 sprints"),
                    Stat("Sprint length", $"{velocity.SprintDays} days", "on average")));
        }

        return Planner.Card(
            Ui.Pad(
                Ui.VStack(10, heading, chart, legend),
                16));
    }

    private static FrameworkElement Stat(string label, string value, string hint) => Ui.VStack(
        2,
        StoryParts.FieldLabel(label),
        Ui.Text(value, 18, T.Ink, Ui.Semibold),
        Ui.Text(hint, 11.5, T.Muted, wrap: true));

    private FrameworkElement SprintCard(SprintRecord sprint, List<SprintRecord> all, bool planner, bool compact)
    {
        var stories = Planning.Stories(Model.Files, Model.Versions, sprint.Number);
        var scope = stories.Sum(s => s.Meta.Points);
        var delivered = stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);

        var closed = sprint.State == "closed";
        // Closed sprints prefer the figures recorded at completion and fall back to today's
        // stories only when a figure is missing. Open sprints always use today's stories.
        var committed = closed ? sprint.Committed ?? scope : scope;
        var completed = closed ? sprint.Completed ?? delivered : delivered;
        // Truncates rather than rounds: 19 of 20 gives 95, and 2 of 3 gives 66, where the legend's
        // rounding would give 67.
        var percent = committed > 0 ? (int)((double)completed / committed * 100) : 0;

        // Without a stored choice, open sprints start expanded and closed ones collapsed.
        var isOpen = expanded.TryGetValue(sprint.Number, out var remembered) ? remembered : !closed;

        var unfinished = stories.Where(s => s.Meta.Status != "done").ToList();
        // The first planned sprint in record order whose number is higher; it becomes the default
        // destination for unfinished work.
        var next = all.FirstOrDefault(s => s.State == "planned" && s.Number > sprint.Number);
        // A second sprint can't be started while one runs, so this disables Start further down.
        var runningExists = all.Any(s => s.State == "active");

        // Margin and padding, so the number sits where the title's margin does.
        var indent = compact ? 14.0 : 46;

        var name = Ui.Text(sprint.Name, 14.5, T.Ink, Ui.Semibold);
        var state = StoryParts.Capsule(
            Ui.CenterV(Ui.Text(
                sprint.State == "active" ? "Running" : sprint.State == "planned" ? "Planned" : "Closed",
                11.5,
                sprint.State == "active" ? T.BrandText : closed ? T.Muted : T.Text2)),
            sprint.State == "active" ? T.Faded(T.BrandText, 0.4) : T.Line);

        var dates = sprint.Start.Length > 0
            ? Ui.Text($"{Days.Short(sprint.Start)} to {Days.Short(sprint.End)}", 12, T.Muted)
            : null;
        var pace = sprint.State == "active" ? Pace(sprint, stories) : null;
        // Shows the recorded commitment when one exists, even for an open sprint, otherwise the
        // derived figure.
        var numbers = Ui.Text($"{completed}/{sprint.Committed ?? committed} pt", 12, T.Muted);
        var disclosure = Planner.Disclosure(isOpen, () =>
        {
            // Stores the opposite of what is showing, so the first click on a never-toggled closed
            // sprint stores true.
            expanded[sprint.Number] = !isOpen;
            Invalidate();
        }, $"{(isOpen ? "Collapse" : "Expand")} {sprint.Name}");

        // The compact layout drops the progress bar and stacks name, dates and pace, with the
        // figures at the right.
        FrameworkElement summary = compact
            ? Ui.HStack(
                12,
                disclosure,
                Ui.Fill(Ui.VStack(4, Ui.HStack(10, name, state), dates, pace)),
                Ui.VStack(4, Ui.Right(numbers), Ui.Right(Ui.Text($"{percent}%", 12, T.Muted))))
            : Ui.HStack(
                12,
                disclosure,
                name,
                state,
                dates,
                pace is not null ? Ui.Fill(pace) : null,
                pace is null ? Ui.Spacer() : null,
                Ui.W(StoryParts.ProgressBar(percent), 140),
                Ui.W(StoryParts.End(Ui.Text($"{percent}%", 12, T.Muted)), 34),
                Ui.MinW(StoryParts.End(numbers), 80));

        var rows = new List<UIElement> { Ui.Pad(summary, 14, 12) };
        if (!string.IsNullOrEmpty(sprint.Goal))
        {
            // Indented as far as the title's margin, right below it.
            rows.Add(Ui.Pad(Ui.Text(sprint.Goal, 12.5, T.Text2, wrap: true), 46, 0, 14, 10));
        }

        if (isOpen)
        {
            rows.Add(Ui.Line());

            // The carry-over note is only for closed sprints that actually moved points on.
            if (closed && sprint.Carried is int carried && carried > 0)
            {
                rows.Add(Ui.Pad(Ui.Text(
                    $"{carried} points weren't finished and moved on.",
                    12,
                    T.Muted,
                    wrap: true), indent, 8, 14, 8));
            }

            // Closed sprints with no stories show nothing here, only open ones get the hint.
            if (stories.Count == 0 && !closed)
            {
                rows.Add(Ui.Pad(Ui.Text(
                    $"No stories in this sprint yet. Set a story's sprint to {sprint.Number}, or ask Selvario to put some in.",
                    12.5,
                    T.Muted,
                    wrap: true), indent, 10, 14, 10));
            }

            foreach (var story in stories)
            {
                FrameworkElement? take = null;
                // Stories can be taken out only by planners and only from open sprints; setting
                // sprint to 0 removes the story from this sprint.
                if (planner && !closed)
                {
                    void Take() => StoryParts.Run(
                        () => Model.SetStory(story.Id, App.Account.People, sprint: 0),
                        "Couldn't save that");

                    take = compact
                        ? Buttons.Icon("\uE711", Take, $"Take {story.Meta.Key} out of {sprint.Name}", 9, 20)
                        : Ui.Tip(
                            Buttons.Link("Remove", Take, 12, T.Muted),
                            $"Take {story.Meta.Key} out of {sprint.Name}");
                }

                rows.Add(Ui.Pad(
                    Ui.HStack(
                        12,
                        Ui.Fill(StoryParts.StoryLine(story, host.Open, compact)),
                        take),
                    indent,
                    0,
                    14,
                    0));
            }

            if (planner && !closed)
            {
                var buttons = new List<UIElement> { Ui.Spacer() };
                // Planned sprints get Start and Remove; an active sprint gets Complete instead.
                if (sprint.State == "planned")
                {
                    buttons.Add(Planner.SmallButton("Start sprint", () => Start(sprint.Number), lime: !runningExists, enabled: !runningExists,
                        tip: runningExists ? "Complete the running sprint first" : null));
                    buttons.Add(Planner.SmallButton("Remove", () => StoryParts.Run(
                        () => Model.DeleteSprint(sprint.Number, App.Account.People),
                        "Couldn't save that"), destructive: true));
                }
                else if (completing != sprint.Number)
                {
                    // Hidden while this sprint's completing step is open, so it can't be opened
                    // twice.
                    buttons.Add(Planner.SmallButton("Complete sprint", () => Complete(sprint.Number)));
                }

                rows.Add(Ui.Line());
                rows.Add(Ui.Pad(Ui.HStack(8, buttons.ToArray()), 14, 10));
            }

            // Requires the sprint to still be active, so a completing number left from a sprint
            // that has since closed draws nothing.
            if (completing == sprint.Number && sprint.State == "active")
            {
                rows.Add(Completing(sprint, unfinished, next, indent));
            }
        }

        return Planner.Card(rows.ToArray());
    }

    // Is the sprint delivering what its calendar says? How much of the work is done, against
    // how much of the days are gone. Only while it is running, when both numbers mean something.
    private TextBlock? Pace(SprintRecord sprint, List<StoryRow> stories)
    {
        // Returns null unless there are stories and this is the model's active sprint, since a
        // pace means nothing otherwise.
        if (stories.Count == 0 || Model.ActiveSprint is not { } active || active.Number != sprint.Number)
        {
            return null;
        }

        var span = active.Days.Count;
        // Days since the start, clamped to 0 through span minus 1. Without a start date, the
        // model's own Today count is used.
        var elapsed = active.Start is { Length: > 0 } start
            ? Math.Clamp(Days.Between(start, Days.Today), 0, Math.Max(0, span - 1))
            : active.Today;
        // For example, a 10-day span with 4 days elapsed gives 4 of 9, so 44%. A one-day span
        // divides by 1, not 0.
        var timePercent = (int)Math.Round((double)elapsed / Math.Max(1, span - 1) * 100);

        // At least 1, so a sprint whose stories carry no points reports 0% done instead of
        // dividing by zero.
        var total = Math.Max(1, stories.Sum(s => s.Meta.Points));
        var donePercent = (int)Math.Round((double)stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points) / total * 100);
        var gap = donePercent - timePercent;

        // Boundaries are strict: a gap of exactly -25 is "Slightly behind" and exactly -10 is "On
        // pace". For example, 30% done against 44% of the time gives -14, "Slightly behind".
        var (label, colour) = gap switch
        {
            < -25 => ("Behind", T.Red),
            < -10 => ("Slightly behind", T.Amber),
            _ => ("On pace", T.Green),
        };
        return Ui.Text($"{label} · {donePercent}% done, {timePercent}% of the time gone", 12, colour);
    }

    // The step where finishing a sprint is completed: what happens to what wasn't done, and
    // the button that does it. Ending a sprint with unfinished work is a decision, not a click.
    private FrameworkElement Completing(SprintRecord sprint, List<StoryRow> unfinished, SprintRecord? next, double indent)
    {
        // With unfinished work the sentence ends in "to", and the combo box after it completes it.
        var summary = unfinished.Count == 0
            ? "Everything is done. Close the sprint?"
            : $"{unfinished.Count} {(unfinished.Count == 1 ? "story isn't" : "stories aren't")} done ({unfinished.Sum(s => s.Meta.Points)} pts). Move {(unfinished.Count == 1 ? "it" : "them")} to";

        ComboBox? where = null;
        // No choice is offered when everything is done.
        if (unfinished.Count > 0)
        {
            where = new ComboBox { FontSize = 12.5, MinHeight = 0, Height = 28, Padding = new Thickness(8, 2, 0, 0) };
            where.Items.Add(next?.Name ?? "the backlog (no next sprint planned)");
            // The backlog is a second item only when there is a next sprint, so index 0 means the
            // next sprint or, failing that, the backlog.
            if (next is not null) where.Items.Add("the backlog");
            where.SelectedIndex = toNext || next is null ? 0 : 1;
            where.SelectionChanged += (_, _) => toNext = where.SelectedIndex == 0;
        }

        var confirm = Ui.HStack(
            8,
            Planner.SmallButton($"Complete {sprint.Name}", () =>
            {
                // The step is closed and redrawn first, so it is gone whether or not the save
                // succeeds. Work moves on only if the choice is the next sprint and one exists.
                completing = null;
                Invalidate();
                StoryParts.Run(() => Model.CompleteSprint(sprint.Number, toNext && next is not null, App.Account.People), "Couldn't save that");
            }, lime: true),
            Planner.SmallButton("Cancel", () =>
            {
                completing = null;
                Invalidate();
            }, destructive: true));

        return Ui.Pad(
            Ui.Box(
                new PushRow(
                    Ui.Flow(10, Ui.CenterV(Ui.Text(summary, 13, T.Ink, wrap: true)), where),
                    confirm) { LineSpacing = 10 },
                T.Faded(T.Active, 0.4)),
            indent,
            10,
            14,
            10);
    }

    /// <summary>
    /// Opens the completing step for a sprint and defaults its choice to the next sprint. Because
    /// it is internal, code outside this view can open the step too.
    /// </summary>
    internal void Complete(int number)
    {
        completing = number;
        toNext = true;
        Invalidate();
    }

    /// <summary>
    /// Being async void, nothing can await it, so every failure is handled here. A returned message
    /// goes in failure; a thrown exception shows an alert and leaves failure as it was.
    /// </summary>
    private async void Start(int number)
    {
        try
        {
            failure = await Model.StartSprint(number);
            Invalidate();
        }
        catch (Exception ex)
        {
            Alert.Show("Couldn't start the sprint", ex.Message);
        }
    }
}
