using System.Linq;

using System.Collections.Generic;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Media;

using Selvario.Core;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    private FrameworkElement BaQuestionRow(Selvario.Core.Question q)
    {
        // Fresh each time: an element can only sit in one layout.
        FrameworkElement Who() => QuestionMeta(q);
        // The button asks the person the question is for, through the chat.
        FrameworkElement Ask() => AskButton(q);
        var inner = Ui.Text(q.Text, 13.5, T.Ink, null, true);
        // The question text is shown in full and wraps instead of being cut short.
        inner.TextTrimming = TextTrimming.None;
        // Beside: the asker line takes what's left, the button keeps its natural size.
        var beside = Ui.HStack(8, Ui.Fill(Who()), Ask());
        // Stacked: when there's no room for both, the button sits under the asker line.
        var stacked = Ui.VStack(4, Who(), Ask());
        // Beside is used once the row is at least the two natural widths plus the 8 gap; narrower
        // than that it falls back to stacked. Who and Ask are built again here only to be
        // measured.
        return Ui.Margin(Ui.VStack(6, inner,
            new Fits((Natural(Who()) + 8 + Natural(Ask()), beside), (null, stacked))), 0, 10, 0, 10);
    }

    private FrameworkElement Delivery()
    {
        var l = M.Lifecycle;
        // Upcoming counts the later releases plus the next one when there is one. The phase
        // tracker shows only when nothing is live and nothing is planned; a null entry adds
        // nothing to the stack.
        var delivery = new List<UIElement> { ViewLinks(l.Later.Count + (l.Next != null ? 1 : 0)), !l.IsLive && l.Next == null ? PhaseTracker() : null,
            ReleaseHero(l.Next, l.Later, l.IsLive, l.Shipped.FirstOrDefault()), NextUp(l.Next, l.Later.FirstOrDefault()), DeliveryNeeds() };
        if (M.ActiveSprint is { } sprint)
        {
            // Burndown beside the board: the sprint's days are the burndown's span.
            var pace = M.SprintPace is { } p ? " · " + p.Words : "";
            // Three parts to two for the burndown and board once the page reaches X3l.
            delivery.Add(new Columns(X3l, [3, 2], [
                Panel("Burndown", $"{sprint.Name} · {sprint.Days.FirstOrDefault()} to {sprint.Days.LastOrDefault()}{pace}", null, Burndown()),
                BoardSummary()]));
        }
        // The later half of the release step: which sprint runs next, and how the last few went.
        if (l.UsesSprints)
        {
            // Both sprint panels go together, and only for a lifecycle that uses sprints.
            delivery.Add(NextSprint());
            delivery.Add(Trends());
        }
        delivery.Add(ShippedPanel(l.Shipped));
        delivery.Add(Epics(l.IsLive));
        // Before discovery there's nothing to build and nothing scoped, so the docs panel waits with them.
        delivery.Add(Docs(l.IsLive || l.Next != null));
        delivery.Add(ChangeRequests());
        delivery.Add(RiskRegister());
        return Ui.VStack(20, [.. delivery]);
    }

    private FrameworkElement ViewLinks(int upcoming)
    {
        var sprints = M.SprintRecords.Count;
        FrameworkElement Link(string title, string detail, string view)
        {
            var box = Ui.Pad(Ui.Box(Ui.HStack(8,
                Ui.Text(title, 12.5, T.Ink),
                Ui.Text(detail, 12.5, T.Muted)), T.Panel, 8, T.Line), 12, 6);
            var l = new Press(box, () => Nav.Show(view), null, null, 8);
            l.PointerEntered += (_, _) => box.BorderBrush = T.LineStrong;
            l.PointerExited += (_, _) => box.BorderBrush = T.Line;
            return l;
        }
        return new Flex(8, 8,
            Link("Backlog", $"{M.AllStories.Count} stories", "backlog"),
            sprints > 0 ? Link("Sprints", $"{sprints}", "sprints") : null,
            Link("Roadmap", $"{upcoming} upcoming", "roadmap"));
    }

    // Before the first release is planned, the phases are the whole plan. The dots trace where a project is in it.
    private FrameworkElement PhaseTracker()
    {
        var phases = M.Phases;
        // One grid, so each phase gets an equal column when there's room.
        var wall = new Grid();
        var below = new List<UIElement>();
        foreach (var (i, phase) in phases.Index())
        {
            // Each column's connector is coloured by the phase after it, so the last phase gets no
            // state and draws no connector. For phases A, B, C, A's line takes B's state, B's
            // takes C's, and C has none.
            var state = i < phases.Count - 1 ? phases[i + 1].State : (PhaseState?)null;
            wall.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var marker = PhaseCell(phase, state);
            Grid.SetColumn(marker, i);
            wall.Children.Add(marker);
            below.Add(PhaseStep(phase, state));
        }
        var single = Ui.VStack(0, below.ToArray());
        // Each grid column gets one equal star share; below 600 the phases stack as a single list.
        // The hint is the page width less 32.
        return Ui.Pad(Ui.Box(new Fits((600, wall), (null, single)).Hint(page - 32), T.Panel, 12, T.Line), 16);
    }

    /// <summary>
    /// A connector heading into a phase that is live or still queued stays neutral; any other state
    /// paints it faded green.
    /// </summary>
    private static Brush PhaseLine(PhaseState next) =>
        next is PhaseState.Started or PhaseState.Next ? T.LineStrong : T.Faded(T.Green, 0.6);

    // A step's name and its items; the items wrap only where asked to.
    private Press PhaseLabel(Selvario.Core.HomePhase phase, bool wrap, double spacing)
    {
        var title = Ui.Text(phase.Label, 13, phase.State == PhaseState.Next ? T.Muted : T.Ink, Ui.Semibold);
        // An item that mentions a draft is picked out in amber.
        var items = phase.Lines.Select(l => (UIElement)Ui.Text(l, 12,
            l.Contains("draft") ? T.Amber : T.Muted, null, wrap));
        // With no Open target the label takes no hits, so there's no underline and no click.
        // "backlog" goes to the backlog view, and anything else is opened as an item.
        var label = new Press(Ui.VStack(spacing, title, Ui.VStack(2, [.. items])),
            () => { if (phase.Open == "backlog") Nav.Show("backlog"); else if (phase.Open.Length > 0) Nav.Open(phase.Open); },
            null, null, 0)
        { IsHitTestVisible = phase.Open.Length > 0 };
        label.PointerEntered += (_, _) => title.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        label.PointerExited += (_, _) => title.TextDecorations = Windows.UI.Text.TextDecorations.None;
        return label;
    }

    private FrameworkElement PhaseCell(Selvario.Core.HomePhase phase, PhaseState? next)
    {
        var line = next is { } n
            ? Ui.Fill(Ui.Margin(Ui.H(Ui.Box(null, PhaseLine(n), 1), 2), 0, 0, 6, 0))
            : null;
        var head = Ui.HStack(6, PhaseDot(phase.State), line);
        var label = PhaseLabel(phase, false, 4);
        ((FrameworkElement)label.Content!).Margin = new Thickness(0, 0, 12, 0);
        return Ui.Top(Ui.VStack(10, head, label));
    }

    private FrameworkElement PhaseStep(Selvario.Core.HomePhase phase, PhaseState? next)
    {
        var label = PhaseLabel(phase, true, 2);
        // The bottom gap leaves room for the rule to the next dot; the last step has none.
        label.Margin = new Thickness(0, 1, 0, next == null ? 0 : 14);
        var row = Ui.HStackTop(12, PhaseDot(phase.State), Ui.Fill(label));
        if (next is not { } n) return row;
        // The rule starts 22 below the top, under the 18-high dot, and sits 8 in so the 2-wide
        // line is centred under it.
        var rule = new Border { Width = 2, CornerRadius = new CornerRadius(1), Background = PhaseLine(n),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 22, 0, 4) };
        return Ui.ZStack(rule, row);
    }

    private static FrameworkElement PhaseDot(PhaseState state) => state switch
    {
        PhaseState.Done => Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE73E", 8.5, T.White))),
            T.Green, 9), 18), 18),
        PhaseState.Revising => Ui.Tip(RingMarker(T.Amber, T.Faded(T.Amber, 0.15)), "Revising"),
        PhaseState.Current => Ui.H(Ui.W(Ui.Box(Ui.CenterH(Ui.Dot(6, T.OnBrand)), T.Brand, 9), 18), 18),
        PhaseState.Started => RingMarker(T.BrandText, null),
        _ => RingMarker(T.LineStrong, null),
    };

    private FrameworkElement ReleaseHero(ReleaseRow? next, List<ReleaseRow> later, bool isLive, ReleaseRow? lastShipped)
    {
        // Without plan rights, the plan and ship buttons are left out and the cards stay
        // read-only.
        var canPlan = Permissions.Can(M.Roles, new Act.Plan());
        if (next == null)
        {
            var mark = Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE7C1", 17, T.BrandText))), T.BrandSoft, 12), 40), 40);
            var pitch = Ui.VStack(2,
                Ui.Text(isLive ? "Nothing planned after " + (lastShipped?.Record.Name ?? "the last release") : "No release planned yet", 15, T.Ink, Ui.Semibold, true),
                Ui.Text("Tell Selvario what the next release is and what goes in it. It groups the work and works out when it lands.", 13, T.Text2, null, true));
            // With nothing planned, a dashed invitation takes the place of the release card. The
            // wording depends on whether something is already live.
            return Kit.Dashed(Ui.Margin(new Flex(16, 16,
                Flex.Grow(Ui.HStack(16, mark, Ui.Fill(pitch)), 1, 300),
                canPlan ? LimeButton("Plan it with Selvario", "\uF4A5", 32, 13,
                    () => Nav.Chat(isLive ? "Plan the next release: " : "Plan the first release: "), 8) : null),
                20, 20, 20, 20), 16, null);
        }

        // Statuses are compared as exact strings, so any other spelling counts as unfinished and
        // never as blocked or in review.
        var incomplete = next.Stories.Where(s => s.Meta.Status != "done").ToList();
        var blocked = incomplete.Where(s => s.Meta.Status == "blocked").ToList();
        var inReview = incomplete.Where(s => s.Meta.Status == "in_review").ToList();
        // Unestimated work can hold the release up just like blocked work, but the ring counts only done points,
        // so without this line it never shows.
        var unsized = incomplete.Where(s => s.Meta.Points == 0).ToList();
        var done = next.Stories.Count(s => s.Meta.Status == "done");
        // Allowed to be done only when there are stories, no points remain and none is unfinished.
        // For example, 20 of 20 points with stories gives zero, but an empty release or one whose
        // unfinished stories are all unestimated never counts as done.
        var remaining = next.Points - next.DonePoints;
        var allDone = next.Stories.Count > 0 && remaining == 0 && incomplete.Count == 0;
        // Once live, finished epics drop out; five at most.
        var epics = next.Epics.Where(e => e.Pct < 100 || !isLive).Take(5).ToList();

        var kicker = Ui.HStack(6, Ui.Icon("\uE7C1", 10, T.Muted),
            Ui.Spacing(Ui.Text("NEXT RELEASE", 11.5, T.Muted, Ui.Semibold), 0.9));
        var name = Ui.Spacing(Ui.Text(next.Record.Name, 28, T.Ink, Ui.Semibold, maxLines: 2), -0.6);
        var when = Ui.Text(HomeData.ReleaseWhen(next.Record.Date), 13.5, T.Text2);
        // The forecast sits with the date it's reasoned from.
        var actions = Ui.Margin(new Flex(8, 8,
            ForecastPill(next.Forecast, true),
            allDone && canPlan ? LimeButton("Everything’s done, ship it", "\uE7B8", 24, 12,
                () => Nav.Chat("Ship " + next.Record.Name), 12) : null), 0, 6, 0, 0);
        // Title, date and forecast on the left, the ring beside them: a vertical pile had the big
        // ring landing under the stats it mirrors, which is the wrong reading order.
        var names = Ui.VStack(6, kicker, name, when, actions);
        var sides = Ui.HStackTop(20, Ui.Fill(names), Ring(next.Pct));
        var rows = new List<UIElement> { sides,
            // The ring counts only done story points, and a release can have six stories at none.
            Cells(3, 10, 10, [HeroStat("Stories", $"{done}/{next.Stories.Count}"), HeroStat("Points", $"{next.DonePoints}/{next.Points}"),
                HeroStat("Left", remaining > 0 ? $"{remaining} pts" : "None")]),
            next.Stories.Count > 0 ? StatusBar(next.Stories) : null,
        };
        // What could still slip it, as tiles you open rather than a sentence rendered like a paragraph.
        if (blocked.Count > 0 || inReview.Count > 0 || unsized.Count > 0)
        {
            // Every blocked story gets its own chip, in-review stories stop at three, and
            // unestimated work shows as one chip holding the count that opens the first such
            // story.
            var warnings = blocked.Select(s => (FrameworkElement)Chip(T.Red, s.Meta.Key, " blocked" + (s.Meta.Note is { } w ? " · " + w : ""), () => Nav.Open(s.Id)))
                .Concat(inReview.Take(3).Select(s => (FrameworkElement)Chip(T.Violet, s.Meta.Key, " in review", () => Nav.Open(s.Id))))
                .Concat(unsized.Take(1).Select(s => (FrameworkElement)Chip(T.Amber, null, $"{unsized.Count} {(unsized.Count == 1 ? "story has" : "stories have")} no estimate", () => Nav.Open(s.Id))));
            rows.Add(Ui.VStack(8, Ui.Text("Could hold it up", 12, T.Muted, Ui.Medium), new Flex(6, 6, [.. warnings])));
        }
        if (epics.Count > 0)
            rows.Add(Ui.VStack(0, Ruled(epics.Select(e => EpicRow(e.Id, e.Key, 11.5, 56, e.Title, 13, FontWeights.Normal, e.Pct, 112, null)))));
        if (next.Stories.Count == 0)
            rows.Add(Ui.Text("Nothing is in " + next.Record.Name + " yet. Ask Selvario to put epics or stories in it.", 13, T.Muted, null, true));
        var preview = later.FirstOrDefault() is { } after
            ? Ui.HStack(6, Ui.Icon("\uE72A", 11, T.Muted),
                Ui.Text($"Then {after.Record.Name}{(after.Record.Date is { } d ? " · " + Days.Short(d) : "")}" + (later.Count > 1 ? $" and {later.Count - 1} more" : ""),
                    12.5, T.Muted))
            : null;
        rows.Add(new Flex(16, 4, preview, Flex.Push(Link("Roadmap", () => Nav.Show("roadmap")))));
        // Pages at Xl or wider get a 24 inset on all sides; smaller ones get 20.
        var inner = Ui.Margin(Ui.VStack(20, [.. rows]), page >= Xl ? 24 : 20, page >= Xl ? 24 : 20, page >= Xl ? 24 : 20, page >= Xl ? 24 : 20);
        var cardGlow = new Border { CornerRadius = new CornerRadius(15), Child = inner };
        // Redrawn on resize, so the light stays near the top-right corner.
        cardGlow.SizeChanged += (_, e) =>
        {
            var glow = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Windows.Foundation.Point(e.NewSize.Width - 80, 48),
                GradientOrigin = new Windows.Foundation.Point(e.NewSize.Width - 80, 48),
                RadiusX = 272,
                RadiusY = 272,
            };
            // The alpha falls from 0.15 to 0 out to the 272 radius, so the glow fades to nothing
            // before its edge.
            foreach (var (alpha, offset) in new[] { (0.15, 0.00), (0.13, 0.30), (0.075, 0.53), (0.015, 0.77), (0.00, 1.00) })
                glow.GradientStops.Add(new GradientStop { Color = T.Faded(T.Brand, alpha).Color, Offset = offset });
            cardGlow.Background = glow;
        };
        return Ui.Box(cardGlow, T.Panel, 16, T.Line);
    }
}
