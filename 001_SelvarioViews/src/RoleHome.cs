/*
 * Builds the business analyst's home view from the project model M in three panels: a requirements
 * map, stories with too few acceptance criteria, and the open and answered questions. The map
 * takes requirement lines from the PRD's latest approved version and any newer draft, and joins
 * them to stories through M.BaTrace. Wide and narrow versions of each layout are built together,
 * and Fits picks one by available width. BaDraft and BaCriteriaRow share the baBusy set and the
 * failures map, keyed "ba-" plus the story id, so a failed save shows under its own row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    // Column widths at which each table loses a column.
    const double Xl = 536, X3l = 704, X4l = 832;
    bool docsOpen;
    bool crStateLoaded;
    string? devPicked;
    readonly ProjectView host;
    DispatcherQueueTimer? highlight;
    string? qaPicked;
    bool qaSendingBack;
    (string, string, int)? qaNotice;
    string? codingShown;
    bool followingCoding;

    /// <summary>
    /// The map spans the full width; the other two panels share one row as equal columns, with X4l
    /// passed to Columns as its width threshold.
    /// </summary>
    FrameworkElement Ba() => Ui.VStack(20,
        BaRequirementsMap(),
        new Columns(X4l, [1, 1], BaMissingCriteria(), BaOpenQuestions()));

    // The BA home's headline: which requirements are approved, which are still in draft, and
    // which stories build which.
    FrameworkElement? BaRequirementsMap()
    {
        // Returns null, so no panel is shown, unless prd is a markdown file with at least one
        // saved version.
        if ((M.Files.GetValueOrDefault("prd"))?.Kind is not "markdown" ||
            M.Versions.GetValueOrDefault("prd") is not { Count: > 0 } versions) return null;
        // With versions v1, v2 and a draft v3, approved is v2 and draft is v3; if every version is
        // a draft, approved falls back to v1.
        var approved = versions.LastOrDefault(v => !v.IsDraft) ?? versions[0];
        var draft = versions[^1].IsDraft ? versions[^1] : null;
        var ap = HomeData.Requirements(approved.Text);
        // Only requirements whose id is new in the draft are added, flagged Draft; ones the draft
        // drops still show from the approved text.
        var draftOnly = draft == null ? [] : HomeData.Requirements(draft.Text)
            .Where(f => ap.All(a => a.Id != f.Id)).ToList();
        var frs = ap.Concat(draftOnly.Select(p => p with { Draft = true })).ToList();

        Dictionary<string, List<string>> trace = M.BaTrace;
        HashSet<string> traced = trace.Values.SelectMany(v => v).ToHashSet();
        // Bug stories are left out, so they never count as untraced.
        var untraced = M.AllStories.Where(s => !traced.Contains(s.Id) && !s.Meta.Key.StartsWith("BUG")).ToList();
        // Keeps the first row for each duplicate id, so ToDictionary cannot throw.
        var byId = M.AllStories.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());

        string header = "Requirements map";
        // Example: "prd.md v2 · v3 draft adds 1".
        string context = $"prd.md v{approved.VersionNumber}{(draft == null ? "" : $" · v{draft.VersionNumber} draft adds {draftOnly.Count}")}";
        return Panel(header, context, null,
            frs.Count == 0 ? Empty("No requirements yet. Each FR line in prd.md shows up here, with the stories that implement it.") : null,
            frs.Count == 0 ? null : new Fits((620, BaTable(frs, trace, byId)),
                                             (null, BaBlocks(frs, trace, byId))).Hint(page - 32),
            untraced.Count == 0 ? null : Ui.Margin(BaUntraced(untraced), 0, 12, 0, 0));
    }

    // Coverage is done only when something built it and everything linked is done.
    static string Coverage(List<string> ids, List<StoryRow> linked) => linked.Count == 0
        ? (ids.Count == 0 ? "no story" : "after CR-14")
        : (linked.All(s => s.Meta.Status == "done") ? "done" : "in sprint");

    /// <summary>
    /// Only missing stories and finished coverage get a colour; "after CR-14" and "in sprint" stay
    /// muted.
    /// </summary>
    static Brush CoverageColor(string cov) => cov switch
    {
        "no story" => T.Amber,
        "done" => T.Green,
        _ => T.Muted,
    };
    FrameworkElement BaTable(List<HomeData.Requirement> frs, Dictionary<string, List<string>> trace, Dictionary<string, StoryRow> byId)
    {
        var g = new Grid();
        void Place(FrameworkElement e, int row, int col, int span = 1)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            Grid.SetColumnSpan(e, span);
            g.Children.Add(e);
        }
        // Fixed id and coverage columns, a stretching requirement column, and a stories column
        // sized to its chips.
        GridLength[] cols = { new(56), new(1, GridUnitType.Star), GridLength.Auto, new(96) };
        string[] names = { "FR", "Requirement", "Stories", "Coverage" };
        foreach (var c in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = c });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var (c, name) in names.Index())
            Place(Ui.Margin(Ui.Text(name, 11.5, T.Muted), 0, 6, c is 1 or 2 ? 12 : 0, 6), 0, c);

        // Each requirement takes two grid rows, a divider and then its content: the first uses
        // rows 1 and 2, the second rows 3 and 4.
        int r = 1;
        foreach (var f in frs)
        {
            var ids = trace.GetValueOrDefault(f.Id) ?? [];
            var linked = ids.Select(id => byId.GetValueOrDefault(id)).OfType<StoryRow>().ToList();
            string cov = Coverage(ids, linked);

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(Ui.Line(false), r++, 0, 4);
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The draft tint is added before the cells in the same row, so it draws beneath them.
            if (f.Draft) Place(Ui.Box(null, T.Faded(T.Amber, 0.05)), r, 0, 4);
            Place(Ui.Margin(Ui.Top(Ui.Text(f.Id, 12, T.Muted, null, false, 0, T.Mono)), 0, 8, 0, 8), r, 0, 1);
            Place(Ui.Margin(Ui.Top(BaRequirementText(f)), 0, 8, 12, 8), r, 1, 1);
            var chips = linked.Count == 0
                ? new UIElement[] { Ui.Margin(Ui.Text("—", 12, T.Muted), 0, 2, 0, 2) }
                : linked.Chunk(3).Select(pair => (UIElement)Ui.HStack(8, pair.Select(BaStoryChip).ToArray())).ToArray();
            Place(Ui.Margin(Ui.Top(Ui.VStack(4, chips)), 0, 6, 12, 6), r, 2, 1);
            Place(Ui.Margin(Ui.Top(Ui.Text(cov, 12, CoverageColor(cov))), 0, 8, 0, 8), r, 3, 1);
            r++;
        }
        return g;
    }

    // The table stacked for narrow widths: id and coverage, the requirement, then its stories.
    FrameworkElement BaBlocks(List<HomeData.Requirement> frs, Dictionary<string, List<string>> trace, Dictionary<string, StoryRow> byId) =>
        Ui.VStack(0, frs.Select((f, i) =>
        {
            var ids = trace.GetValueOrDefault(f.Id) ?? [];
            var linked = ids.Select(id => byId.GetValueOrDefault(id)).OfType<StoryRow>().ToList();
            string cov = Coverage(ids, linked);
            return (UIElement)Ruled(Ui.Pad(Ui.Box(Ui.VStack(6,
                    Ui.HStack(8, Ui.Text(f.Id, 12, T.Muted, null, false, 0, T.Mono), Ui.Spacer(8),
                          Ui.Text(cov, 12, CoverageColor(cov))),
                    BaRequirementText(f),
                    linked.Count == 0 ? null : new Flex(4, 4, linked.Select(BaStoryChip).ToArray())),
                f.Draft ? T.Faded(T.Amber, 0.05) : null), f.Draft ? 8 : 0, 10), i > 0);
        }).ToArray());

    // The requirement line itself, with a draft caveat. Linked to the PRD document.
    FrameworkElement BaRequirementText(HomeData.Requirement f)
    {
        var t = new TextBlock { FontSize = 13, Foreground = T.Ink, TextWrapping = TextWrapping.Wrap };
        var words = new Run { Text = f.Text.Replace("`", "") };
        t.Inlines.Add(words);
        if (f.Draft) t.Inlines.Add(new Run { Text = "  draft · CR-14", FontSize = 11.5, Foreground = T.Amber });
        // Any click on the text opens the PRD, but hover underlines only the requirement words,
        // not the draft caveat.
        var link = new Press(t, () => Nav.Open("prd"));
        link.PointerEntered += (_, _) => words.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        link.PointerExited += (_, _) => words.TextDecorations = Windows.UI.Text.TextDecorations.None;
        return Ui.Left(link);
    }

    FrameworkElement BaStoryChip(StoryRow story) => Ui.Left(Ui.Tip(new Press(Ui.Pad(
        Ui.Box(Ui.HStack(4, Ui.Dot(6, StatusColor(story.Meta.Status)), Ui.Text(story.Meta.Key, 11.5, T.Ink, null, false, 0, T.Mono)), null, 6, T.Line), 6, 2),
        () => Nav.Open(story.Id!), null, T.Hover, 6), story.Title));

    // Stories with no FR.
    FrameworkElement BaUntraced(List<StoryRow> list)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = T.Muted };
        line.Inlines.Add(new Run { Text = "Not traced to a requirement: " });
        foreach (var (i, s) in list.Index())
        {
            if (i > 0) line.Inlines.Add(new Run { Text = ", " });
            var link = new Hyperlink { UnderlineStyle = UnderlineStyle.None, Foreground = T.Text2, FontFamily = T.Mono };
            link.Inlines.Add(new Run { Text = s.Meta.Key });
            // The id is copied into a local so each link's handler keeps its own story id.
            string id = s.Id!;
            link.Click += (_, _) => Nav.Open(id);
            line.Inlines.Add(link);
        }
        line.Inlines.Add(new Run { Text = ". Usually fine for setup and billing work; worth a look for anything else." });
        return line;
    }

    // ---- BA: criteria, questions ----

    FrameworkElement BaMissingCriteria()
    {
        var stories = M.BaThinStories;
        // When the list is empty, the message shows above an empty stack.
        return Panel("Stories missing acceptance criteria", "QA can't test what isn't written down", null,
            stories.Count == 0 ? Empty("Every open story has at least 2 criteria.") : null!,
            Ui.VStack(0, stories.Select((r, i) => (UIElement)Ruled(BaCriteriaRow(r), i > 0)).ToArray()));
    }

    FrameworkElement BaCriteriaRow(ProjectModel.ThinStory r)
    {
        var row = r.Row; int count = r.Count; var draft = r.Draft;
        // Same key BaDraft uses for its failure message, so Failure(key) shows the error under
        // this row.
        string key = "ba-" + row.Id;
        // Local builders create fresh elements each call, because a XAML element can have only one
        // parent and three copies are needed: inline, stacked and one to measure.
        FrameworkElement StoryKey() => CriteriaKey(row);
        FrameworkElement CriteriaCount() => CriteriaTitle(row, count);
        FrameworkElement Action() => CriteriaAction(row, count, draft);
        var action = Action();
        var inline = Ui.HStack(12, StoryKey(), Ui.Fill(CriteriaCount()), action);
        var stacked = Ui.VStack(6,
            Ui.HStack(12, StoryKey(), Ui.Fill(CriteriaCount())),
            Action());
        return Ui.Margin(Ui.VStack(4,
            // 232 is the text width at which side-by-side still had room to breathe.
            new Fits((232 + Natural(Action()), inline), (null, stacked)).Hint(page / 2 - 32),
            Failure(key)), 0, 10, 0, 10);
    }

    async void BaDraft(StoryRow row, string[] suggestion)
    {
        // Marks the row busy and redraws before the delay, so the busy state shows at once.
        baBusy.Add(row.Id); Invalidate();
        await Task.Delay(900);                                       // the "model" takes a moment
        // Clears any earlier error before retrying, so only this attempt's failure can show.
        failures.Remove("ba-" + row.Id);
        try { await M.BaDraftCriteria(row.Id, suggestion); }
        catch (Exception ex) { failures["ba-" + row.Id] = "Couldn't save the criteria: " + ex.Message; }
        baBusy.Remove(row.Id); Invalidate();
        // Reopens the story even after a failed save; the error stays in failures for the row to
        // show.
        Nav.Open(row.Id);                                            // page reloads with the new count
    }

    // Open questions with their answered tail.
    FrameworkElement BaOpenQuestions()
    {
        var all = M.Questions;
        // Questions with a status other than "open" or "answered" are not shown, and the header
        // counts only open ones.
        var open = all.Where(q => q.Status == "open").ToList();
        var children = open.Select((q, i) => (UIElement)Ruled(BaQuestionRow(q), i > 0)).ToList();
        foreach (var q in all.Where(q => q.Status == "answered"))
        {
            var line = Ui.Runs(12.5,
                ("Answered", T.Green, FontWeights.Normal),
                (" · " + q.Text + " ", T.Muted, FontWeights.Normal),
                (q.Answer ?? "", T.Text2, FontWeights.Normal));
            // No ellipsis, so a long question and its answer show in full.
            line.TextTrimming = TextTrimming.None;
            children.Add(Ui.Margin(Ui.VStack(10, Ui.Line(false), line), 0, 4, 0, 0));
        }
        return Panel("Open questions", $"{open.Count} open", null, children.ToArray());
    }
}
