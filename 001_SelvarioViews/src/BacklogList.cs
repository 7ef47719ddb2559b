using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>The all-work list: a card per epic — its own progress and each story beneath it — plus a
/// section for stories with no epic. Items open in the slide-over panel ProjectView hosts.</summary>
sealed class BacklogList : View
{
    readonly BacklogView page;                       // filters + editing
    readonly ProjectView host;                       // open-item panel
    readonly HashSet<string> closed = [];            // epic keys the user collapsed

    public BacklogList(BacklogView page, ProjectView host)
    {
        this.page = page;
        this.host = host;
        Watch(host.Model);
    }

    /// <summary>
    /// Always read through host, so the list follows whatever model the host holds.
    /// </summary>
    ProjectModel Model => host.Model;

    // The rows don't implement value equality, so the docs stamp stands in for them in the signature.
    protected override object Signature() => (Model.DocsStamp, Model.Loaded);

    // 520 puts the status pill in the epic header; 600 adds the progress bar and %; 760 adds the counts
    // and the row owner; 960 adds the source link and the note. Below 520 the stories stack (title over meta).
    protected override int Band(double width) => new[] { 520, 600, 760, 960 }.Count(t => width >= t);

    protected override UIElement Build()
    {
        // Before first layout ActualWidth is 0. The 940 fallback falls in the 760 band, so it
        // gives the full row except the source link and the note.
        var w = ActualWidth > 0 ? ActualWidth : 940;
        var epics = Model.AllEpics;
        var stories = Model.AllStories;                // an epic's stories are the same objects
        // A filter or a query narrows the whole view.
        var filtered = page.Filter != null || page.Query.Length > 0;
        var kids = new List<UIElement>();
        if (stories.Count == 0 && epics.Count == 0) kids.Add(Ui.Margin(Ui.Text("Nothing in the backlog yet. Ask Selvario to write stories from the PRD, or connect Jira and have it bring the work in. Epics and stories live in planning/.", 13, T.Muted, null, true), 0, 24, 0, 24));
        foreach (var e in epics)
        {
            var rows = e.Stories.Where(page.Match).ToList();
            var card = EpicCard(e, rows, w);
            // When nothing is filtered, an empty epic keeps full opacity.
            if (filtered && rows.Count == 0) card.Opacity = 0.5;   // nothing here matches — recede, don't vanish
            kids.Add(card);
        }

        // Stories with no epic sit apart in a dashed card.
        var loose = stories.Where(s => !epics.Any(e => e.Stories.Any(x => x.Id == s.Id))).ToList();
        if (loose.Count > 0)
        {
            // "$loose" shares the collapsed set with the epic keys, so this section toggles and
            // stays collapsed exactly as an epic card does.
            var open = !closed.Contains("$loose");
            var label = Ui.HStack(12, Planner.Disclosure(open, () => Toggle("$loose"), open ? "Collapse" : "Expand"),
                Ui.Text("No epic", 14.5, T.Ink, Ui.Semibold),
                Ui.Fill(Ui.Text(Planner.Plural(loose.Count, "story", "stories") + " to file under an epic", 12.5, T.Muted, null, true)));
            // The header count covers all loose stories, but the table shows only those that
            // match. When the section is collapsed or nothing matches, only the header is shown.
            var rows = loose.Where(page.Match).ToList();
            kids.Add(Kit.Dashed(Ui.VStack(0, Ui.Pad(label, 14, 12),
                open && rows.Count > 0 ? Table(rows, w) : null), 12));
        }
        // This appears only when no story anywhere matches. Dimmed epic cards still stay on screen
        // above it.
        if (filtered && !stories.Any(page.Match))
            kids.Add(Ui.Margin(Ui.Text("No stories match.", 13, T.Muted), 0, 8, 0, 0));
        // An empty backlog already tells you to add work; offer the path next to it.
        if (page.Editable && (stories.Count > 0 || epics.Count > 0))
            kids.Add(Planner.SmallButton("New story", () => page.Start(false, "")));
        return Ui.VStack(12, [.. kids]);
    }

    void Toggle(string key)
    {
        // Remove returns false when the key is absent, so one call flips the state either way.
        if (!closed.Remove(key)) closed.Add(key);
        Invalidate();
    }

    // Per-epic card: a trimmed header (chevron, key, title, status, % bar, progress, source) with the
    // epic's stories beneath when expanded. Below 520 the key + title stack above the status and progress.
    UIElement EpicCard(EpicRow e, List<StoryRow> rows, double w)
    {
        var open = !closed.Contains(e.Key);
        // The story count goes by status "done", while the points come from the epic's own totals.
        // The two can disagree, as in "3/5 · 8/20 pt".
        var done = e.Stories.Count(s => s.Meta.Status == "done");
        var sub = $"{done}/{e.Stories.Count} · {e.DonePoints}/{e.Points} pt";
        var title = Ui.Text(e.Title, 14.5, T.Ink, Ui.Semibold, max: w < 520 ? 2 : 1);
        Grid act;
        // At 520 and above the status and progress move into the header row, so they are left out
        // of the title block.
        if (w >= 520)
        {
            act = Ui.HStack(10, Ui.Text(e.Key, 12, T.Muted, font: T.Mono), Ui.Fill(title));
        }
        else
        {
            act = Ui.VStack(6,
                Ui.HStackTop(10, Ui.Margin(Ui.Text(e.Key, 12, T.Muted, font: T.Mono), top: 2), Ui.Fill(title)),
                Ui.HStack(8, StoryParts.StatusPill(e.Status), Ui.Text($"{e.Pct}% · {sub}", 12, T.Muted)));
        }
        // Clicking the header opens the epic itself. The chevron beside it only collapses or
        // expands the card.
        var head = new Press(act, () => host.Open(e.Id));
        // The handlers capture this build's title TextBlock, so the hover colour only affects the
        // current card.
        head.PointerEntered += (_, _) => title.Foreground = T.BrandText;
        head.PointerExited += (_, _) => title.Foreground = T.Ink;
        var header = Ui.Pad(Ui.HStack(12,
            Planner.Disclosure(open, () => Toggle(e.Key), (open ? "Collapse" : "Expand") + " " + e.Key),
            Ui.Fill(head),
            w >= 520 ? StoryParts.StatusPill(e.Status) : null,
            w >= 600 ? Ui.W(StoryParts.ProgressBar(e.Pct, 6), 120) : null,
            w >= 600 ? Ui.W(StoryParts.End(Ui.Text($"{e.Pct}%", 12, T.Muted)), 34) : null,
            w >= 760 ? Ui.W(StoryParts.End(Ui.Text(sub, 12, T.Muted)), 110) : null,
            w >= 960 ? StoryParts.SourceLink(Model.Files.GetValueOrDefault(e.Id)?.Source) : null,
            page.Editable ? Buttons.Icon("\uE710", () => page.Start(false, e.Key), "New story in " + e.Key) : null), 14, 12);
        UIElement body = null;
        if (open) body = rows.Count == 0
            ? Ui.VStack(0, Ui.Line(false), Ui.Pad(Ui.Text(e.Stories.Count == 0 ? "No stories yet." : "No stories match the filter.", 12.5, T.Muted), 14, 10))
            : Table(rows, w);
        return Planner.Card(header, body);
    }

    UIElement Table(List<StoryRow> rows, double w)
    {
        var kids = new List<UIElement>();

        foreach (var st in rows)
        {
            var owner = Model.OwnerName(st.Meta.Owner, App.Account.People);
            // Only the first word of the owner's name is shown. An empty name reads "Unassigned".
            var first = owner.Length == 0 ? "Unassigned" : owner.Split(' ')[0];
            // Sprint 0 means the backlog. If there is no active sprint, the comparison with null
            // is false, so a numbered sprint reads "Sprint N".
            var sprint = st.Meta.Sprint != 0
                ? (st.Meta.Sprint == Model.ActiveSprint?.Number ? "In sprint" : "Sprint " + st.Meta.Sprint)
                : "Backlog";
            var title = Ui.Text(st.Title, 13, T.Ink, max: w < 520 ? 2 : 1);
            var key = Ui.Text(st.Meta.Key, 12, T.Muted, font: T.Mono);
            kids.Add(Ui.Line());
            if (w < 520)
            {
                var top = new Press(Ui.HStackTop(10, Ui.Margin(key, top: 1), Ui.Fill(title)), () => host.Open(st.Id));
                Hover(top, title);
                kids.Add(Ui.Pad(Ui.VStack(4,
                    top,
                    Ui.HStack(8, Ui.Fill(Ui.Text($"{first} · {sprint} · {st.Meta.Points}pt", 12, T.Muted)), StoryParts.StatusMenu(host, st.Id, st.Meta))), 14, 8));
            }
            else
            {
                var open = new Press(Ui.HStack(10, Ui.W(key, 64), Ui.Fill(title)), () => host.Open(st.Id));
                Hover(open, title);
                // The Shaping tag appears only at 760 and above, and never on blocked stories. A
                // story with no recorded versions is judged against an empty list.
                var shaping = w >= 760 && st.Meta.Status != "blocked" && !Planning.IsReady(Model.Files.GetValueOrDefault(st.Id), st.Meta, Model.Versions.GetValueOrDefault(st.Id) ?? []);
                kids.Add(Ui.Pad(Ui.HStack(12, Ui.Fill(open),
                    shaping ? Ui.Tip(StoryParts.Capsule(Ui.CenterV(Ui.Text("Shaping", 11.5, T.Violet)), T.Faded(T.Violet, 0.3)), "Still needs an estimate, criteria or approval") : null,
                    w >= 960 && !string.IsNullOrEmpty(st.Meta.Note) ? Ui.Tip(Ui.MaxW(Ui.Text(st.Meta.Note, 12, T.Amber), 180), st.Meta.Note) : null,
                    w >= 760 ? Ui.W(Ui.Text(first, 12, T.Muted), 80) : null,
                    Ui.W(StoryParts.End(Ui.Text(sprint, 12, T.Muted)), 64),
                    Ui.W(StoryParts.End(Ui.Text($"{st.Meta.Points}pt", 12, T.Muted, font: T.Mono)), 36),
                    StoryParts.StatusMenu(host, st.Id, st.Meta, 108)), 46, 8, 14, 8));
            }
        }
        return Ui.VStack(0, [.. kids]);
    }

    static void Hover(Press p, TextBlock t)
    {
        p.PointerEntered += (_, _) => t.Foreground = T.BrandText;
        p.PointerExited += (_, _) => t.Foreground = T.Ink;
    }
}
