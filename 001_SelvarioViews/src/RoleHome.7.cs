/*
 * Builds two parts of the role home. One is a static sketch of two small cards over a dot grid.
 * The other is the developer view: the current user's stories grouped by status, with banners
 * above and a detail panel beside them. Clicking a story row stores its id in devPicked and calls
 * Invalidate, so Developer() rebuilds and picks that story as the selection. DevStoryDetail stacks
 * the header, criteria, context and QA, footer and failure area. Actions and their failures share
 * string keys built from the story id.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using Version = Selvario.Core.Version;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    /// <summary>First-run entry: two ways in. The cards show tiny sketches of the thing they
    /// open — a shared link, and a project updating as its parts fall into place.</summary>
    static FrameworkElement FigmaSketch()
    {
        // Turns a 0xRRGGBB value into an opaque brush: bits 16–23 give red, 8–15 green and the low
        // byte blue; each byte cast drops the higher bits.
        SolidColorBrush C(uint hex) => new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex));
        Canvas dots = new();
        // Redraws the whole grid on every resize, one dot every 10px starting at 5, e.g. a width
        // of 40 gives columns at 5, 15, 25 and 35.
        dots.SizeChanged += (_, e) =>
        {
            dots.Children.Clear();
            for (double x = 5; x < e.NewSize.Width; x += 10)
                for (double y = 5; y < e.NewSize.Height; y += 10)
                    dots.Children.Add(Plot.At(new Ellipse { Width = 2, Height = 2, Fill = T.LineStrong }, x - 1, y - 1));
        };

        FrameworkElement Frame(UIElement content) => Ui.W(Ui.Pad(Ui.Box(content, T.White, 3, C(14803941u), 1), 6), 64);

        Grid share = Ui.VStack(4,
            Ui.Left(Ui.H(Ui.W(Ui.Box(null, C(2105891u), 2), 32), 4)),
            Ui.H(Ui.Box(null, null, 2, C(14803941u)), 6),
            Ui.H(Ui.Box(null, null, 2, C(14803941u)), 6),
            Ui.H(Ui.Box(null, null, 2, C(14803941u)), 6),
            Ui.Margin(Ui.Right(Ui.H(Ui.W(Ui.Box(null, C(32864u), 2), 24), 6)), 0, 2, 0, 0));
        Grid ship = Ui.CenterV(Ui.VStack(4,
            new Ellipse { Width = 12, Height = 12, Fill = C(14803941u), HorizontalAlignment = HorizontalAlignment.Center },
            Ui.CenterH(Ui.H(Ui.W(Ui.Box(null, C(13225167u), 2), 36), 4))));
        // Both mini frames sit side by side with an 8px gap, centred over the dot layer that
        // ZStack places beneath them.
        Grid joined = Ui.CenterV(Ui.CenterH(Ui.Panes(8, Frame(share), Frame(ship))));

        return Ui.ZStack(dots, joined);
    }

    // ---- Developer ----

    FrameworkElement Developer()
    {
        var mine = M.AllStories.Where(s => M.IsMine(s.Meta.Owner, A.Me)).ToList();
        var changed = mine.Where(Changed).ToList();
        // Selection order is the explicitly picked story if it is still among the user's, then the
        // first changed one, then the first in progress, then any; it is null when the user has
        // none.
        var selected = mine.FirstOrDefault(s => s.Id == devPicked)
                       ?? changed.FirstOrDefault()
                       ?? mine.FirstOrDefault(s => s.Meta.Status == "in_progress")
                       ?? mine.FirstOrDefault();
        var life = M.Lifecycle;
        // The upcoming-release line appears only when the first Later entry has at least one ready
        // story.
        var ready = life.Later.FirstOrDefault() is { Ready: > 0 } first ? first : null;
        var sprint = M.ActiveSprint;

        var banners = new List<UIElement>();
        // Changed-story banners come before the ready line and the columns, because the columns
        // are appended last.
        banners.AddRange(changed.Select(DevChangedBanner));
        if (ready != null)
            banners.Add(Ui.Runs(12.5, ("Coming next · ", T.Muted, FontWeights.Normal), (ready.Record.Name, T.Text2, FontWeights.Medium),
                                (" · " + ready.Ready + " " + (ready.Ready == 1 ? "story" : "stories") + " ready to start", T.Muted, FontWeights.Normal)));

        var groups = DevGroups.Select(g =>
        {
            // Blocked stories are listed under the in-progress group, not in a group of their own.
            var rows = mine.Where(s => s.Meta.Status == g.key || (g.key == "in_progress" && s.Meta.Status == "blocked")).ToList();
            var items = new List<UIElement> { Ui.Margin(Ui.HStack(8, Ui.Text(g.title, 11.5, T.Muted), Ui.Text(rows.Count + "", 11.5, T.Muted)), 8, 0, 8, 0) };
            if (rows.Count == 0) items.Add(Ui.Margin(Ui.Text("Nothing here.", 12.5, T.Muted), 8, 6, 8, 6));
            // The trailing label prefers "changed", then a blocked pill, then the point count.
            items.AddRange(rows.Select(s => StoryLine(s, false,
                Changed(s) ? Ui.Text("changed", 11.5, T.Amber) :
                s.Meta.Status == "blocked" ? StatusPill("blocked") : (FrameworkElement)Ui.Text(s.Meta.Points + " pts", 11.5, T.Muted),
                () => { devPicked = s.Id; Invalidate(); }, selected?.Id == s.Id)));
            return (UIElement)Ui.VStack(0, items.ToArray());
        }).ToList();

        // Done stories are folded into one line of comma-joined keys instead of rows.
        var done = mine.Where(s => s.Meta.Status == "done").ToList();
        if (done.Count > 0)
            groups.Add(Ui.Margin(Ui.Text("Done: " + string.Join(", ", done.Select(s => s.Meta.Key)), 12, T.Muted, null, true), 8, 0, 8, 0));

        // For example, with active sprint 7 and any story in sprint 8 this reads "Sprint 7 and
        // next"; with no active sprint it uses the next lifecycle record's name or "Backlog".
        string subtitle = sprint != null
            ? $"Sprint {sprint.Number}" + (mine.Any(s => s.Meta.Sprint > sprint.Number) ? " and next" : "")
            : (life.Next?.Record.Name ?? "Backlog");
        var mineCard = Panel("My stories", subtitle, null, Ui.VStack(12, groups.ToArray()));

        FrameworkElement detail = selected != null ? DevStoryDetail(selected) : Panel("Story", null, null, Empty("No stories assigned to you."));
        banners.Add(new Columns(X4l, new[] { 5.0, 6.0 }, mineCard, detail) { Stretch = false });
        return Ui.VStack(20, banners.ToArray());
    }

    static Press DevButton(string title, System.Action action, string icon = null, string after = null) =>
        Ui.Left(new Press(
            Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(4,
                icon == null ? null : Ui.Icon(icon, 11, T.Ink),
                Ui.Text(title, 12.5, T.Ink, Ui.Medium),
                after == null ? null : Ui.Icon(after, 11, T.Ink))), null, 7, T.LineStrong), 10, 0), 28),
            action, T.Bg, T.Hover, 7));

    /// <summary>Banner for a story a reviewer changed, with a way to acknowledge it.</summary>
    FrameworkElement DevChangedBanner(StoryRow row)
    {
        // The same key links the acknowledge actions to the Failure(key) line under them.
        string key = "ack-" + row.Id;
        TextBlock message() => Ui.Text("A reviewer updated this story's changes — they've overwritten yours. Go through what's there.");
        // A factory, because the wide and narrow layouts each need their own instance; one element
        // can't have two parents. This is also why the icon and message are built twice.
        FrameworkElement ack() => new CrChange { row = row, home = this, key = key }.Actions();
        var icon = Ui.Icon("\uE7BA", 14, T.Amber);
        var button = ack();
        var wide = Ui.HStack(16, icon, Ui.Fill(message()), button);
        var narrow = Ui.VStack(8, Ui.HStack(16, Ui.Icon("\uE7BA", 14, T.Amber), Ui.Fill(message())), ack());
        // Fits uses the wide row while the hinted width, page minus 32 for padding, reaches 286
        // plus the button's natural width; for a 120px button that threshold is 406.
        var body = new Fits((286 + Natural(button), wide), (null, narrow)).Hint(page - 32);
        return Ui.Pad(Ui.Box(Ui.VStack(6, body, Failure(key)), T.Faded(T.Amber, 0.07), 12, T.Faded(T.Amber, 0.45)), 16, 12);
    }

    /// <summary>How wide a control wants to be when it's free to say.</summary>
    static double Natural(FrameworkElement e) { e.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity)); return e.DesiredSize.Width; }

    /// <summary>The developer's unit: the story's header, what to check, its context and QA,
    /// and the footer with its actions.</summary>
    FrameworkElement DevStoryDetail(StoryRow row)
    {
        // With no versions there is nothing to show, so the detail is null.
        var versions = M.Versions.GetValueOrDefault(row.Id);
        if (versions == null || versions.Count == 0) return null;

        // The header and criteria use the last non-draft version, falling back to the first. A
        // trailing draft counts as prev only when there is an earlier version.
        var cur = versions[versions.Count - 1];
        var published = versions.LastOrDefault(v => !v.IsDraft) ?? versions[0];
        var prev = cur.IsDraft && versions.Count > 1 ? cur : null;

        var curCriteria = Stories.Criteria(published.Text);
        // For example, with versions [published, draft], added holds the draft's criteria that the
        // published text lacks.
        var added = prev == null ? new List<string>() : Stories.Criteria(prev.Text).Where(c => !curCriteria.Contains(c)).ToList();

        string key = "dev-" + row.Id;
        var children = new List<UIElement> { DevHeader(row, published) };

        children.Add(DevCriteria(row, curCriteria, added));

        // Under 632px of page the two bands stack.
        children.Add(Ui.VStack(0, Ui.Line(false),
            Ui.Margin(new Columns(page >= 632 ? 0 : double.PositiveInfinity, new[] { 1.0, 1.0 },
                DevContext(row, cur.BuiltFrom ?? published.BuiltFrom),
                DevQa(row))
            { Spacing = 12, Stretch = false }, 0, 12, 0, 0)));

        // Footer actions report through Failure(key), appended right after, using the same "dev-"
        // key.
        children.Add(Ui.VStack(0, Ui.Line(false), Ui.Margin(DevFooter(row, key), 0, 12, 0, 0)));
        children.Add(Failure(key));

        // Only the story with this id gets the extra risk callout.
        if (row.Id == "vd32")
            children.Add(Ui.Pad(Ui.Box(Ui.HStackTop(8,
                Ui.Margin(Ui.Icon("\uF4A5", 11, T.BrandText), 0, 3, 0, 0),
                Ui.Fill(Ui.Text("Dana flagged a risk on this one: test with 200-line carts before you send it to review.", 12.5, T.Text2, null, true))),
                T.BrandSoft, 8, null), 12, 8));

        return Ui.Pad(Ui.Box(Ui.VStack(16, children.ToArray()), T.Panel, 12, T.Line), 16);
    }

    FrameworkElement DevHeader(StoryRow row, Version cur)
    {
        // The label prefers sprint number, then release, then "Backlog".
        string epic = row.Meta.Sprint > 0 ? "Sprint " + row.Meta.Sprint : (row.Meta.Release ?? "Backlog");
        // An empty title falls back to the name. Trimming is turned off so long titles wrap in
        // full.
        var title = Ui.LineHeight(Ui.Text(row.Title.Length == 0 ? row.Name : row.Title, 19, T.Ink, Ui.Semibold, true), 25);
        title.TextTrimming = TextTrimming.None;
        var children = new List<UIElement>
        {
            Ui.HStack(8, Ui.Text(row.Meta.Key, 12, T.Muted, null, false, 0, T.Mono), Ui.Fill(Ui.Text("· " + epic + " · " + row.Meta.Points + " points", 12, T.Muted)), StatusPill(row.Meta.Status)),
            title,
        };

        // What it does, as opposed to what "done" means — the paragraph right under the title.
        var statement = Selvario.Core.HomeData.Statement(cur.Text);
        // The statement paragraph is added only when the text yields a non-empty statement.
        if (statement is { Length: > 0 })
        {
            var said = Ui.LineHeight(Ui.Text(statement, 13.5, T.Text2, null, true), 21);
            said.TextTrimming = TextTrimming.None;
            children.Add(said);
        }

        // The note is hidden while the story is changed, so it does not show alongside the
        // reviewer banner.
        if (row.Meta.Note != null && !Changed(row))
        {
            var note = Ui.Runs(12.5, ("Note:", T.Ink, FontWeights.Medium), (" " + row.Meta.Note, T.Text2, FontWeights.Normal));
            note.TextTrimming = TextTrimming.None;
            children.Add(Ui.Pad(Ui.Box(note, T.Faded(T.Red, 0.07), 8, null), 12, 8));
        }

        return Ui.VStack(8, children.ToArray());
    }

    /// <summary>
    /// The dark theme uses a slightly stronger green tint (0.13 against 0.1) for added criteria.
    /// </summary>
    static Brush DevAdded => T.Dark ? T.Faded(T.Green, 0.13) : T.Faded(T.Green, 0.1);
}
