/*
 * Builds parts of the role home screen: the action controls for each listed need, a risk owner
 * picker, and panels for the story board, the next sprint, velocity and the active sprint's
 * burndown. Each builder reads current project state from M and A and returns new UI elements.
 * Buttons move through Nav, and model changes are wrapped in Run with a failure message. Nudges
 * are kept in the nudged set, and Invalidate rebuilds the view so the nudge button becomes a note.
 * Trends and Burndown return null when there is nothing to plot.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Selvario.Core;
using static Selvario.Views.Ui;
using static Selvario.Views.Plot;
using UColumn = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using UGridUnit = Microsoft.UI.Xaml.GridUnitType;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    /// <summary>
    /// This is an iterator, so its body runs only when the result is enumerated, and state such as
    /// nudged is read at that moment rather than when the method is called.
    /// </summary>
    IEnumerable<UIElement> NeedActions(HomeNeed n)
    {
        // The key is the first word of the title and is used in the chat prefill and the log text.
        // For example, "Login flow blocked" gives "Login", and an empty title gives an empty key.
        var key = n.Title.Split(' ').FirstOrDefault() ?? "";
        switch (n.Kind)
        {
            case HomeNeed.Kinds.Approve:
                yield return Button("Review", () => { if (n.Open != null) Nav.Open(n.Open); });
                // Review and Approve do nothing when the need has no file to open. Approve's
                // failure is reported through Run with the given text.
                yield return Button("Approve", () => { if (n.Open != null) Run("needs", () => M.Approve(n.Open), "Couldn't approve it"); }, primary: true);
                break;
            case HomeNeed.Kinds.Blocked:
                // This is the current user's first name, falling back to M.MeShort. Below it is
                // matched as a substring of the story's note.
                var me = A.Me?.First ?? M.MeShort;
                // When the blocked story's note mentions the user, they get Answer, which opens
                // the file and prefills chat. Otherwise, a need whose key is already in nudged
                // shows a static note. Any other need gets Nudge, which logs the nudge, records
                // the key and invalidates so the next build shows the note.
                if (n.Open is { } openFile && M.Files.GetValueOrDefault(openFile)?.Story?.Note is { } n_ && n_.Contains(me))
                    yield return Button("Answer", () => { Nav.Open(openFile); Nav.Chat("Answer for " + key + ": "); });
                else if (nudged.Contains(n.Key))
                    yield return Ui.Tip(Ui.H(HStack(4, Icon("\uE73E", 10, T.Muted), Text("Nudged " + Decider, 12.5, T.Muted)), 28), "Selvario added it to " + Decider + "'s queue.");
                else
                    yield return Button("Nudge " + Decider, () => { M.Log("nudged " + Decider + " about " + key, n.Open); nudged.Add(n.Key); Invalidate(); });
                break;
            case HomeNeed.Kinds.Assign:
                // The need key is matched against risk ids; if no risk matches, no control is
                // produced.
                if (M.Risks.FirstOrDefault(r => r.Id == n.Key) is { } risk) yield return OwnerPicker(risk, "Assign owner");
                break;
            case HomeNeed.Kinds.Draft:
                // Drafting is offered only for a markdown file whose document is still empty. Any
                // other file, or no file at all, gets a plain Open.
                if (n.Open is { } draftOpen && M.Files.GetValueOrDefault(draftOpen) is { Kind: "markdown" } && M.DocState(draftOpen) == DocState.Empty)
                    yield return Button("Draft with Selvario", () => { Nav.Open(draftOpen); M.Draft(draftOpen); }, primary: true);
                else
                    yield return Button("Open", () => { if (n.Open != null) Nav.Open(n.Open); });
                break;
            case HomeNeed.Kinds.Review:
            case HomeNeed.Kinds.Changed:
            case HomeNeed.Kinds.Verify:
            case HomeNeed.Kinds.Criteria:
                yield return Button("Open", () => { if (n.Open != null) Nav.Open(n.Open); });
                break;
            default:
                // Kinds not listed above open chat with no prefilled text.
                yield return Button("Choose", () => Nav.Chat(null));
                break;
        }
    }

    /// <summary>
    /// The picker's trigger carries the owner flyout, wrapped in a tooltip naming the risk.
    /// </summary>
    FrameworkElement OwnerPicker(Risk risk, string? label = null)
    {
        // Only members holding some role other than Stakeholder can own a risk, and members with no
        // matching person record are dropped.
        var members = M.Project.Members.Where(m => !m.Roles.All(r => r == Role.Stakeholder)).Select(m => A.People.GetValueOrDefault(m.PersonId)).OfType<Person>().ToList();
        var items = new List<MenuFlyoutItemBase> { Menus.Label("Owner, from this project") };
        // Each eligible member becomes a menu item, and the current owner is marked with a glyph.
        // Choosing one saves the owner by name through AssignRisk under "risks".
        items.AddRange(members.Select(p => Menus.Item(p.Name, () => Run("risks", () => M.AssignRisk(risk, p.Name), "Couldn't save it"), risk.Owner == p.Name ? "\uE73E" : null)));
        var flyout = Menus.Flyout(items.ToArray());
        // With an owner set, the trigger shows their face and name, capped at 180 wide. Without
        // one, it is a quiet button labelled with the given label or "Assign". Both press actions
        // are empty because the attached flyout does the work.
        Press p = risk.Owner is { Length: > 0 } owner ?
            new Press(Ui.Pad(HStack(6, OwnerFace(owner, 20), Ui.MaxW(Text(owner, 12.5, T.Ink), 180), Icon("\uE70D", 8.5, T.Muted)), 6, 4), () => { }, null, T.Hover, 6) :
            Buttons.Quiet(label ?? "Assign", () => { }, glyph: "\uE77B");
        p.Flyout = flyout;
        return Ui.Tip(Ui.Left(p), "Owner of “" + risk.Title + "”");
    }

    /// <summary>
    /// A null note counts as not changed.
    /// </summary>
    static bool Changed(StoryRow s) => s.Meta.Note?.StartsWith("Changed") == true;

    FrameworkElement BoardSummary()
    {
        var st = M.SprintStats;
        // Only blocked, in-review or changed stories are listed. A changed story shows an amber
        // dot and "Changed" instead of its status label.
        var rows = st.Stories.Where(s => s.Meta.Status is "blocked" or "in_review" || Changed(s)).Select(s => StoryLine(s, true, HStack(6, Dot(6, Changed(s) ? T.Amber : StatusColor(s.Meta.Status)), Text(Changed(s) ? "Changed" : StoryStatus.Label(s.Meta.Status), 11.5, T.Text2)))).ToArray();
        return Panel("Story board", $"{st.Stories.Count} stories", Link("Board", () => Nav.Show("board")), StatusBar(st.Stories),
            Ui.Margin(VStack(0, rows), top: 12));
    }

    FrameworkElement NextSprint()
    {
        // The next sprint is the first planned row in M.SprintRows order.
        var next = M.SprintRows.FirstOrDefault(r => r.Record.State == "planned");
        var velocity = Planning.VelocityOf(M.SprintRecords).Avg;
        if (next == null)
            return Panel("Next sprint", null, Permissions.Can(M.Roles, new Act.Plan()) ? Link("Plan one", () => Nav.Show("sprints")) : null,
                Empty("Nothing planned after this sprint. Plan the next one to see what fits."));
        List<UIElement> body =
        [
            string.IsNullOrEmpty(next.Record.Goal) ? null : Text(next.Record.Goal, 13, T.Text2, italic: true),
            Ui.Margin(Ui.Left(HStack(8,
                Ui.Bottom(Text(next.Points.ToString(), 22, T.Ink, Ui.Semibold)),
                Ui.Margin(Ui.Bottom(Text("points in " + Plural(next.Stories.Count, "story", "stories"), 12, T.Muted)), bottom: 4))), top: 12)
        ];
        // Example: with 30 points and velocity 24, the bar is capped at 100 and the text reads "6
        // points more than the usual 24" in amber. With 18 points, the bar is 75 and the text
        // offers room for about 6 more. Differences are rounded to one decimal, and a velocity of
        // 0 gives a full bar.
        if (velocity is { } v) { var delta = next.Points - v; body.Add(Ui.Margin(DashboardView.Bar(v > 0 ? Math.Min(100, HomeData.Round(next.Points / v * 100)) : 100, 6), top: 8)); body.Add(Ui.Margin(Text(delta > 0 ? HomeData.Number(Math.Round(delta * 10) / 10) + " points more than the usual " + HomeData.Number(v) : "Room for about " + HomeData.Number(Math.Max(0, Math.Round((v - next.Points) * 10) / 10)) + " more points at the usual " + HomeData.Number(v), 12, delta > 0 ? T.Amber : T.Muted, italic: true), top: 6)); }
        else body.Add(Ui.Margin(Text("Capacity shows once a sprint has closed.", 12, T.Muted), top: 8));
        return Panel("Next sprint", $"{next.Record.Name} · {Days.Short(next.Record.Start)} to {Days.Short(next.Record.End)}", Link("Sprints", () => Nav.Show("sprints")), body.ToArray());
    }

    FrameworkElement? Trends()
    {
        var closed = Planning.VelocityOf(M.SprintRecords);
        // With no closed sprint, no velocity panel is shown.
        if (closed.Closed.Count == 0) return null;
        // Missing committed or completed counts are drawn as 0. The active sprint is appended as a
        // final bar flagged true.
        var items = closed.Closed.Select(s => new VelocityChart.Bar("S" + s.Number, s.Committed ?? 0, s.Completed ?? 0)).ToList();
        var active = M.SprintRows.FirstOrDefault(r => r.Record.State == "active");
        if (active != null) items.Add(new VelocityChart.Bar("S" + active.Record.Number, active.Points, active.DonePoints, true));
        var last = closed.Closed[^1];
        // The average is left blank when Avg is null. The sprint count in the text is capped at 3.
        var sub = $"{(closed.Avg is { } avg ? HomeData.Number(avg) : "")} points a sprint over the last {Math.Min(3, closed.Closed.Count)} · last sprint {last.Completed ?? 0} of {last.Committed ?? 0}";
        return Panel("Velocity", sub, Link("Sprints", () => Nav.Show("sprints")), new VelocityChart(items, closed.Avg));
    }

    static FrameworkElement StatusBar(IEnumerable<StoryRow> stories)
    {
        // Statuses with no stories are left out of the bar. Each remaining one gets a star column
        // sized by its count; for example, 3 done and 1 blocked gives 3* and 1*.
        var counts = stories.GroupBy(s => s.Meta.Status).ToDictionary(g => g.Key, g => g.Count());
        var order = StoryStatus.All.Where(s => counts.GetValueOrDefault(s) > 0).ToList();
        var bar = new Microsoft.UI.Xaml.Controls.Grid { Height = 8, ColumnSpacing = 2 };
        // With no stories at all, the bar is a single full box in the Active colour.
        if (order.Count == 0) bar.Children.Add(Box(null, T.Active, 4));
        foreach (var (i, s) in order.Index())
        {
            bar.ColumnDefinitions.Add(new UColumn { Width = new GridLength(counts[s], UGridUnit.Star) });
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so only the outer
            // ends of the first and last segments are rounded.
            var seg = new Microsoft.UI.Xaml.Controls.Border { Background = StatusColor(s), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(i == 0 ? 4 : 0, i == order.Count - 1 ? 4 : 0, i == order.Count - 1 ? 4 : 0, i == 0 ? 4 : 0) };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(seg, i);
            bar.Children.Add(seg);
        }
        // The tooltip and the legend list every status, including those with a count of 0.
        Ui.Tip(bar, string.Join(", ", StoryStatus.All.Select(s => StoryStatus.Label(s) + " " + counts.GetValueOrDefault(s))));
        var legend = new Flex(16, 4, StoryStatus.All.Select(s => (UIElement)HStack(6, Dot(7, StatusColor(s)), Text(StoryStatus.Label(s), 12.5, T.Text2), Text(counts.GetValueOrDefault(s).ToString(), 12.5, T.Ink, weight: Ui.Medium))).ToArray());
        return VStack(10, bar, legend);
    }

    internal static UIElement LegendLine(Brush color, string text, bool dashed)
    {
        FrameworkElement swatch = dashed
            ? new Microsoft.UI.Xaml.Shapes.Line { X1 = 0, Y1 = 2, X2 = 16, Y2 = 2, Stroke = color, StrokeThickness = 2, StrokeDashArray = [1.5, 1.5], Width = 16, Height = 4 }
            : Ui.H(Ui.W(Box(null, color, 1, null, 1), 16), 2);
        return HStack(6, swatch, Text(text, 12, T.Text2));
    }

    static TextBlock AxisLabel(string text, Brush? color = null) => Text(text, 10.5, color ?? T.Muted);

    FrameworkElement? Burndown()
    {
        var sprint = M.ActiveSprint;
        // A burndown needs an active sprint with at least two days.
        if (sprint == null || sprint.Days.Count <= 1) return null;
        var stats = M.SprintStats;
        var total = stats.Total;
        var n = sprint.Days.Count;
        var today = M.SprintToday;
        // For each day before today, remaining points are total minus the points done before that
        // day, followed by today's live value. For example, total 40, DoneBefore [0,5] and today 2
        // give (0,40), (1,35), (2,40 minus stats.Done).
        List<(int Day, int Remaining)> actual = [.. sprint.DoneBefore.Take(today).Select((done, i) => (i, total - (int)done)), (today, total - stats.Done)];
        // When a day appears twice, the last entry wins, so the live value for today takes
        // precedence.
        var byDay = actual.GroupBy(p => p.Day).ToDictionary(g => g.Key, g => g.Last().Remaining);
        var now = total - stats.Done;
        // The ideal line falls evenly from total on day 0 to 0 on day n−1. For example, total 40
        // over 11 days is 4 per day, so ideal(5) is 20.
        double ideal(double d) => total - (n > 1 ? (double)total / (n - 1) * d : 0);
        // The total is rounded up to the next ten, with a floor of 10: 43 gives 50 and 0 gives 10.
        int yMax = Math.Max(10, (int)(Math.Ceiling(total / 10d) * 10));
        // The axis ticks are start, today and last day; Distinct drops repeats when today is the
        // first or last day.
        var xs = new[] { 0, today, n - 1 }.Distinct().ToList();
        const double H = 188;
        var legend = HStack(16, LegendLine(T.BrandText, "Remaining", false), LegendLine(T.Muted, "Ideal", true), Spacer());
        // BurndownPlot draws the gridlines, the today marker, both lines and the hover card.
        var plot = new BurndownPlot { sprint = sprint, n = n, today = today, now = now, total = total, yMax = yMax, actual = actual, byDay = byDay, xs = xs };
        // The summary text is built with the ideal value for today, and days left counts from
        // today to the last day.
        var canvas = Ui.Tip(new Plot(H, plot.Draw, plot.DrawHover), $"Burndown: {now} of {total} points remain with {n - 1 - today} days left; ideal is {HomeData.Round(ideal(today))}.");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(canvas, null);
        return VStack(8, legend, canvas);
    }
}
