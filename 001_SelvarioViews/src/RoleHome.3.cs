using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UXC = Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Home — release-first: the hero pieces (readiness ring, stat tiles, chips), a
/// shaping-first next-up panel, the shipped chain, and the decisions waiting on you.</summary>
public sealed partial class RoleHome : View
{
    // Compact filled action treatment; sized between a primary toolbar action and a label link.
    private static Press LimeButton(string title, string glyph, double height, double size,
        Action action, double radius = 8) =>
        Ui.Left(new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(size >= 13 ? 6 : 4,
                Ui.Icon(glyph, size - 1, T.OnBrand),
                Ui.Text(title, size, T.OnBrand, Ui.Medium))),
            radius: radius), height > 28 ? 12 : 10, 0), height),
            action, T.Brand, T.Faded(T.Brand, 0.85), radius));

    // The hero readiness ring — a 92px circle with an arc for current-release progress.
    private static FrameworkElement Ring(int pct)
    {
        Grid r = new() { Width = 92, Height = 92 };
        // The 83px track sits centred in the 92px box, so its stroke lines up with the arc's
        // radius of 38 plus half the 7px stroke width.
        r.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 83, Height = 83,
            Stroke = T.Active, StrokeThickness = 7, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center });
        // The ring clamps for drawing, but the centre label and tooltip still show the raw pct, so
        // a value above 100 or below 0 prints as given.
        int p = Math.Clamp(pct, 0, 100);
        // A full circle can't be drawn as one arc because start and end points coincide and the
        // arc collapses, so 100% is a second full ellipse instead.
        if (p >= 100)
            r.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 83, Height = 83,
                Stroke = T.BrandText, StrokeThickness = 7, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center });
        else if (p > 0)
        {
            // The arc starts at 12 o'clock (46, 8) on a radius-38 circle centred at 46 and runs
            // clockwise; at 25% rad is π/2, so it ends at (84, 46).
            double rad = p / 100.0 * 2 * Math.PI;
            PathFigure fig = new() { StartPoint = new Windows.Foundation.Point(46, 8) };
            // IsLargeArc must turn on past half a turn, or the segment takes the short way to the
            // same end point and shows under 50%.
            fig.Segments.Add(new ArcSegment { Point = new Windows.Foundation.Point(46 + 38 * Math.Sin(rad), 46 - 38 * Math.Cos(rad)),
                Size = new Windows.Foundation.Size(38, 38), IsLargeArc = rad > Math.PI,
                SweepDirection = SweepDirection.Clockwise });
            PathGeometry geo = new(); geo.Figures.Add(fig);
            r.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = geo, Stroke = T.BrandText,
                StrokeThickness = 7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
        Grid center = Ui.HStack(0, Ui.Bottom(Ui.Spacing(Ui.Text($"{pct}", 24, T.Ink, Ui.Semibold), -0.5)),
            Ui.Margin(Ui.Bottom(Ui.Text("%", 13, T.Muted, Ui.Medium)), 0, 0, 0, 4));
        r.Children.Add(Ui.CenterV(Ui.CenterH(center)));
        return Ui.Tip(r, $"{pct}% done");
    }

    // Hero stat tile — a faded fill with a border, label above value.
    private static FrameworkElement HeroStat(string label, string value) =>
        Ui.Pad(Ui.Box(Ui.VStack(0, Ui.Text(label, 11.5, T.Muted), Ui.Text(value, 17, T.Ink, Ui.Semibold)),
            T.Faded(T.Bg, 0.6), 12, T.Line), 12, 8);

    // A rich-text status chip — optional key in mono, then the body in the status tone.
    // Tapping it runs the action; the fill deepens on hover.
    private static FrameworkElement Chip(SolidColorBrush tone, string? key, string text, Action? action)
    {
        UXC.TextBlock body = new() { FontSize = 12, Foreground = tone, TextTrimming = TextTrimming.CharacterEllipsis };
        if (key != null)
            body.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = key, FontFamily = T.Mono, FontSize = 11 });
        body.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text });
        var box = Ui.Pad(Ui.Box(body, T.Faded(tone, 0.1), 12, T.Faded(tone, 0.4)), 10, 4);
        Press chip = new(box, action, radius: 12);
        chip.PointerEntered += (_, _) => box.Background = T.Faded(tone, 0.14);
        chip.PointerExited += (_, _) => box.Background = T.Faded(tone, 0.1);
        return chip;
    }

    // Next up — shaping-first: the release after the current one as an outline that names
    // what it needs and offers a Shape button. If nothing is planned after the current one,
    // it shows only once the current release is at least half done.
    private FrameworkElement? NextUp(ReleaseRow? current, ReleaseRow? later)
    {
        if (current == null) return null;
        if (later == null)
        {
            // With no later release planned, the empty prompt stays hidden until the current one
            // reaches 50%.
            if (current.Pct < 50) return null;
            return Kit.Dashed(Ui.Margin(new Flex(12, 12, Ui.Text(
                    "Nothing planned after " + current.Record.Name + " yet.", 13, T.Text2),
                Flex.Push(ShapeButton(28, () => Nav.Chat("Let's shape the next release: ")))), 16, 12, 16, 12), 12, null);
        }
        var missing = later.Stories.Select(Missing).ToList();
        int ready = missing.Count(r => r.Count == 0);
        // Readiness is the share of stories with no gaps; 3 ready of 8 is 37.5, then rounded by
        // HomeData.Round. An empty release reads 0 instead of dividing by zero.
        int readiness = later.Stories.Count > 0 ? HomeData.Round(ready / (double)later.Stories.Count * 100) : 0;
        // Maps gap keys to their summary words; only "an answer" differs, becoming "answer".
        // Unmapped keys fall back to themselves.
        var tally = new Dictionary<string, string>
        {
            ["estimate"] = "estimate", ["criteria"] = "criteria",
            ["approval"] = "approval", ["an answer"] = "answer"
        };
        // Gaps are ordered by count, most first, and ties keep the order in which each gap first
        // appeared across the stories, e.g. "3 estimate, 1 criteria".
        var gaps = missing.SelectMany(r => r).Select((m, i) => (m, i)).GroupBy(x => x.m).OrderByDescending(g => g.Count())
            .ThenBy(g => g.First().i)
            .Select(g => $"{g.Count()} {tally.GetValueOrDefault(g.Key, g.Key)}").ToList();
        int epicCount = later.Epics.Count;
        return Ui.Pad(Ui.Box(new Flex(16, 8,
            Flex.Grow(Ui.VStack(6,
                Ui.HStack(8, Ui.Spacing(Ui.Text("NEXT UP", 11.5, T.Muted, Ui.Semibold), 0.9),
                    Ui.Text(later.Record.Name, 13, T.Ink, Ui.Semibold),
                    later.Record.Date is string d ? Ui.Text(Days.Short(d), 12, T.Muted) : null,
                    Ui.Spacer(), Ui.Text(later.Stories.Count > 0 ? $"{readiness}% ready" : "nothing in it yet", 12, T.Muted)),
                Meter(readiness, 6, T.Violet),
                Ui.Text(later.Stories.Count == 0
                    ? "Tell Selvario what belongs in it and it drafts the epics and asks what it needs."
                    : $"{(epicCount > 0 ? Plural(epicCount, "epic", "epics") + " · " : "")}{ready} of {Plural(later.Stories.Count, "story", "stories")} ready" + (gaps.Count == 0 ? "" : " · still needs " + string.Join(", ", gaps)), 12, T.Muted, Wrap: true)), 1, 256),
            ShapeButton(32, () => Nav.Chat("Let's shape " + later.Record.Name + ": "))), T.Panel, 12, T.Line), 16, 12);
    }

    // What a story still lacks before it is ready; started or finished stories lack nothing.
    private List<string> Missing(StoryRow st)
    {
        // Stories already started, in review or done count as ready whatever their fields hold.
        if (st.Meta.Status is "done" or "in_progress" or "in_review") return [];
        List<string> gaps = [];
        // Zero points reads as no estimate, so a story estimated at exactly 0 still counts as
        // lacking one.
        if (st.Meta.Points == 0) gaps.Add("estimate");
        FileRow? f = M.Files.GetValueOrDefault(st.Id);
        // Criteria and approval are only checked for stories backed by a markdown file; others can
        // lack only an estimate or an answer.
        if (f != null && f.Kind == "markdown")
        {
            // A missing current text is treated as empty, which yields no criteria.
            if (Stories.Criteria(M.Current(st.Id)?.Text ?? "").Count == 0) gaps.Add("criteria");
            // Approval counts as missing only when the file has no Source and no stored version is
            // a non-draft.
            if (f.Source == null && !(M.Versions.GetValueOrDefault(st.Id) ?? []).Any(v => !v.IsDraft))
                gaps.Add("approval");
        }
        if (st.Meta.Status == "blocked") gaps.Add("an answer");
        return gaps;
    }

    // The open action that takes the next release to the Shape conversation.
    private static Press ShapeButton(double height, Action action)
    {
        return Ui.Left(new Press(Ui.H(
            Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(6, Ui.Icon("\uF4A5", 12, T.Ink),
                    Ui.Text("Shape it with Selvario", 12.5, T.Ink, Ui.Medium))),
                radius: 8, border: T.LineStrong),
                height > 28 ? 12 : 10, 0), height),
            action, T.Clear, hover: T.Hover, radius: 8));
    }

    // A full-width track with the filled portion drawn over it in the given color.
    private static FrameworkElement Meter(double pct, double height, Brush color)
    {
        double p = Math.Clamp(pct, 0, 100);
        Grid g = new() { Height = height };
        // Star widths split the row as p to 100 - p; at 0 the fill column has no width and the
        // fill is skipped anyway.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(p, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - p, GridUnitType.Star) });
        var track = Ui.Box(null, T.Active, height / 2);
        // The track spans both columns so it always runs full width beneath the fill.
        Grid.SetColumnSpan(track, 2);
        g.Children.Add(track);
        if (p > 0) g.Children.Add(Ui.Box(null, color, height / 2));
        return g;
    }

    // Shipped — a release chain with a rail between the dots. Four shown, with a link to
    // everything when there are more.
    private FrameworkElement? ShippedPanel(List<ReleaseRow> shipped)
    {
        if (shipped.Count == 0) return null;
        var shown = shipped.Take(4).ToList();
        // More is true only when the list was truncated, which is when the roadmap link appears.
        bool more = shipped.Count > shown.Count;
        var rows = shown.Select((r, i) =>
        {
            var oval = Ui.Margin(Ui.H(Ui.W(Ui.Box(
                Ui.CenterV(Ui.CenterH(Ui.Icon("\uE73E", 8.5, T.White))), T.Green, 9.5), 19), 19), 0, 2, 0, 0);
            var meta = Ui.HStack(8, Ui.Text(r.Record.Name, 13.5, T.Ink, Ui.Semibold),
                Ui.Text(Days.Short(r.Record.Date), 12, T.Muted), Ui.Spacer(),
                Ui.Text($"{Plural(r.Stories.Count, "story", "stories")} · {(r.DonePoints > 0 ? r.DonePoints : r.Points)} pts", 12, T.Muted));
            var note = string.IsNullOrEmpty(r.Record.Note)
                ? Ui.Text("No release note yet.", 12.5, T.Muted) : Ui.Text(r.Record.Note, 13, T.Text2, Wrap: true);
            var row = Ui.HStackTop(12, oval, Ui.Fill(Ui.VStack(0, meta, note)));
            // The last row gets no rail, so the chain ends at the final dot.
            if (i == shown.Count - 1) return (UIElement)row;
            row.Margin = new Thickness(0, 0, 0, 12);
            // The 1px rail is offset 9px to sit under the 19px dot's centre and starts 20px down,
            // below the first dot.
            return Ui.ZStack(new Border
            {
                Width = 1, Background = T.Line,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(9, 20, 0, 0)
            }, row);
        }).ToArray();
        return Panel("Shipped", Plural(shipped.Count, "release", "releases"),
            more ? Link("All releases", () => Nav.Show("roadmap")) : null, rows);
    }

    // The decisions waiting on the signed-in person.
    private FrameworkElement DeliveryNeeds()
    {
        var needs = M.Needs(A.Me);
        var rows = needs.Select(n => (UIElement)Ui.Margin(new Flex(14, 8,
            Ui.Dot(7, NeedTone(n.Kind)),
            Flex.Grow(Ui.VStack(2, Ui.Text(n.Title, 13.5, T.Ink, Ui.Medium, Wrap: true),
                n.Sub.Length == 0 ? null : Ui.Text(n.Sub, 12.5, T.Muted, Wrap: true)), 1, 220),
            Ui.HStack(6, NeedActions(n).ToArray())), 0, 10, 0, 10)).ToList();
        // The count subtitle and the empty message are mutually exclusive; with no needs only the
        // message shows.
        return Panel("Needs decision", needs.Count == 0 ? null : $"{needs.Count} open", null,
            needs.Count == 0 ? Ui.Margin(Ui.Text("Nothing waiting on you.", 13, T.Text2), 0, 8, 0, 8) : null,
            Ui.VStack(0, Ruled(rows)), Failure("needs"));
    }

    // One tone per kind, used for the dot before the title.
    private static Brush NeedTone(HomeNeed.Kinds kind) => kind switch
    {
        HomeNeed.Kinds.Criteria or HomeNeed.Kinds.Review or HomeNeed.Kinds.Changed => T.Amber,
        HomeNeed.Kinds.Blocked => T.Red,
        HomeNeed.Kinds.Verify => T.Violet,
        HomeNeed.Kinds.File => T.Blue,
        _ => T.Brand
    };

    // Who makes the final call — the first product owner.
    private string Decider
    {
        get
        {
            Member? d = M.Project.Members.FirstOrDefault(m => m.Roles.Contains(Role.Po));
            // Falls back to "the PO" both when no member holds the product owner role and when
            // that person is not in A.People.
            return d != null && A.People.GetValueOrDefault(d.PersonId) is Person p ? p.First : "the PO";
        }
    }
}
