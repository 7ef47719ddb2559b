/*
 * Builds the home screen for whichever roles the current account holds, from the shared project
 * model and account. The constructor subscribes to both, and a resize only triggers a rebuild when
 * the width crosses into a different band. Each Build first detaches the long-lived fields
 * recorded by Holding, then lays out the header, the pulse, one section group per role lens and,
 * for some roles, an activity feed. It keeps one ScrollViewer across rebuilds so it can restore
 * the scroll offset. Write failures are kept by section key so their messages survive rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// Home screen: the project headline, then one section per role on this account.
/// </summary>
public sealed partial class RoleHome : View
{
    readonly Dictionary<string, string> thumbs = new();
    readonly HashSet<string> baBusy = new();
    readonly HashSet<string> nudged = new();
    string crState = "approved_now";
    /// <summary>
    /// A single ScrollViewer for the page's lifetime; Build swaps only its content, which lets it
    /// read and restore the reader's offset.
    /// </summary>
    readonly ScrollViewer scroll = Ui.Scroll(new Grid(), false);
    /// <summary>
    /// Usable content width, recomputed by PageWidth on every Build.
    /// </summary>
    double page = 1000;

    /// <summary>
    /// Passing a zero width is ignored because Band would just echo builtBand, so a collapsed view
    /// never triggers a rebuild.
    /// </summary>
    public RoleHome(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
        Watch(App.Account);
        // Rebuild only on a real band step; the common resize only re-measures.
        SizeChanged += (_, e) => { if (e.NewSize.Width > 0 && Band(e.NewSize.Width) != builtBand) Invalidate(); };
    }

    ProjectModel M => host.Model;
    Nav Nav => host.Nav;
    static Account A => App.Account;

    readonly HashSet<string> qaEnsured = new();

    // Failures survive rebuilds so a write that says "couldn't save" stays on
    // the section it belongs to.
    readonly Dictionary<string, string> failures = new();
    /// <summary>
    /// Created once rather than per Build, so text typed into it outlives rebuilds.
    /// </summary>
    readonly TextBox qaReason = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 13, MinHeight = 56, MaxHeight = 140, Padding = new Thickness(12, 8, 12, 8), VerticalAlignment = VerticalAlignment.Stretch };
    // The last width the page built at.
    double lastWidth = 1000;
    /// <summary>
    /// Band never returns a negative value for a positive width, so the first real size always
    /// differs from -2 and builds the page.
    /// </summary>
    int builtBand = -2;

    // Rows that hold a kept field; the field is taken out again before each rebuild.
    readonly List<(Microsoft.UI.Xaml.Controls.Panel, UIElement)> fieldRows = new();
    readonly Dictionary<string, Microsoft.UI.Xaml.Controls.Border> commentFrames = new();
    readonly Dictionary<string, Microsoft.UI.Xaml.Controls.TextBox> commentBoxes = new();
    readonly Dictionary<string, Press> sendButtons = new();

    /// <summary>
    /// The tuple compares by value, so a change in any one of the four parts gives a different
    /// signature.
    /// </summary>
    protected override object Signature() => (M.DocsStamp, M.Loaded, A.People.Count, A.MeId);

    /// <summary>
    /// The width is capped at 1080 and the side gutters are subtracted: 1200 gives 1080 - 64 =
    /// 1016, and 500 gives 500 - 40 = 460.
    /// </summary>
    static double PageWidth(double width) => Math.Min(width, 1080) - (width >= 768 ? 64 : 40);

    /// <summary>
    /// The low bit records whether the gutter is wide, and each entry in Breaks the page width
    /// reaches adds 2; a wide window whose page width passes two breaks gives 1 + 4 = 5.
    /// </summary>
    protected override int Band(double width)
    {
        if (width <= 0) return builtBand;
        var p = PageWidth(width);
        return (width >= 768 ? 1 : 0) + 2 * Breaks.Count(b => p >= b);
    }

    protected override UIElement Build()
    {
        // A XAML element can have only one parent, so kept fields must leave their old rows before
        // new rows can take them.
        foreach (var (row, field) in fieldRows) row.Children.Remove(field);
        fieldRows.Clear();
        // Before the first layout ActualWidth is 0, so the last width used (initially 1000) stands
        // in.
        var width = lastWidth = ActualWidth > 0 ? ActualWidth : lastWidth;
        // Recorded so the SizeChanged handler can tell whether a new width really changes the
        // layout.
        builtBand = Band(width);
        var gutter = width >= 768 ? 32 : 20;
        page = PageWidth(width);
        var lenses = HomeData.Lenses(M.Roles);
        var parts = new List<UIElement> { Header(), Pulse() };
        foreach (var lens in lenses)
        {
            // The role heading appears only when the account has more than one lens; with a single
            // role the sections stand alone.
            var heading = lenses.Count > 1
                ? Ui.Margin(Ui.HStack(12, Ui.Spacing(Ui.Text(HomeData.Home(lens).ToUpperInvariant(), 12, T.Muted, Ui.Semibold, false), 0.9), Ui.Fill(Ui.Line(false, null))), 0, 16, 0, 0)
                : null;
            parts.Add(Ui.VStack(20, heading, Sections(lens)));
        }
        // The activity feed comes after every role section and only for product owner, project
        // manager or DevOps roles.
        if (M.Roles.Any(r => r is Role.Po or Role.Pm or Role.Devops))
            parts.Add(Panel("Activity", "people and Selvario agents, live", null, ActivityFeed(10, false)));
        var body = Ui.MaxW(Ui.Pad(Ui.Box(Ui.VStack(20, parts.ToArray()), null, 0, null, 1), gutter, 28, gutter, 96), 1080);
        // The offset is read before the content is replaced.
        var y = scroll.VerticalOffset;
        Keep(scroll).Content = body;
        // Put the reader back where they were once the rebuilt page has laid out.
        void Restore(object sender, object args)
        {
            // LayoutUpdated fires on every layout pass, so the handler unsubscribes itself to run
            // only once.
            body.LayoutUpdated -= Restore;
            scroll.ChangeView(null, y, null, true);
        }
        // At the top there is nothing to restore.
        if (y > 0) body.LayoutUpdated += Restore;
        return Ui.Box(scroll, T.Bg, 0, null, 1);
    }

    /// <summary>
    /// Returns the row unchanged so it can be used inline, while recording the pair for the next
    /// Build to detach.
    /// </summary>
    T Holding<T>(T row, UIElement field) where T : Microsoft.UI.Xaml.Controls.Panel
    {
        fieldRows.Add((row, field));
        return row;
    }

    /// <summary>
    /// Po and Pm share the delivery view, and any role not listed falls through to the stakeholder
    /// view.
    /// </summary>
    UIElement Sections(Role lens) => lens switch
    {
        Role.Po or Role.Pm => Delivery(),
        Role.Developer => Developer(),
        Role.TechLead => TechLead(),
        Role.Qa => Qa(),
        Role.Designer => Designer(),
        Role.Ba => Ba(),
        Role.Devops => DevOps(),
        _ => Stakeholder(),
    };

    /// <summary>Project name and description; viewers who can't edit see a read-only note beside them.</summary>
    FrameworkElement Header()
    {
        var project = M.Project;
        var title = Ui.VStack(4,
            Ui.Spacing(Ui.Text(project.Name, 26, T.Ink, Ui.Semibold, true), -0.4),
            string.IsNullOrEmpty(project.Description) ? null : Ui.Left(Ui.MaxW(Ui.Text(project.Description, 14, T.Text2, null, true), 640)));
        // Editors see only the title block; the read-only note is added for everyone else.
        if (Roles_.CanEdit(M.Roles)) return title;
        var readOnly = Ui.H(Ui.Pad(Ui.Box(Ui.HStack(6, Ui.Icon("\uE7B3", 12, T.Muted), Ui.Text("Read-only · you can comment", 12, T.Muted, null, false)), null, 13, T.Line, 1), 10, 0), 26);
        return new Trailing(title, readOnly) { Spacing = 16, MinMain = 360, Align = VerticalAlignment.Bottom, Below = 12 };
    }

    /// <summary>
    /// The story's acceptance criteria, numbered; the newest one is highlighted
    /// when the story changed. Proposed criteria follow as dashed drafts.
    /// </summary>
    FrameworkElement DevCriteria(StoryRow row, List<string> criteria, List<string> proposed)
    {
        var cards = new List<UIElement>();
        foreach (var (i, c) in criteria.Index())
        {
            // Only the last criterion is highlighted, and only when the story changed: with three
            // criteria, index 2 is highlighted.
            var added = Changed(row) && i == criteria.Count - 1;
            var text = Ui.LineHeight(Ui.Text(c.Replace("`", ""), 13, T.Ink, null, true), 20);   // inline-code markup doesn't render in plain text
            text.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
            // The numbering is one-based, so the first criterion shows "1".
            var criterion = Ui.HStackTop(8, Ui.Margin(Ui.W(Ui.Text($"{i + 1}", 11.5, T.Muted, null, false, 0, T.Mono), 16), 0, 2, 0, 0), Ui.Fill(text));
            cards.Add(added ? (UIElement)Ui.Pad(Ui.Box(criterion, DevAdded, 6, null, 1), 8, 4) : criterion);
        }
        foreach (var c in proposed)
        {
            // A trailing space run separates the criterion from the amber "draft" tag appended
            // after it.
            var text = Ui.Runs(13, (c, T.Ink, FontWeights.Normal), (" ", T.Ink, FontWeights.Normal));
            text.Inlines.Add(new Run { Text = "draft", FontSize = 11.5, Foreground = T.Amber });
            text.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
            cards.Add(Kit.Dashed(Ui.Margin(Ui.HStackTop(8, Ui.Margin(Ui.W(Ui.Text("+", 11.5, T.Amber, null, false, 0, T.Mono), 16), 0, 2, 0, 0), Ui.Fill(text)), 8, 4, 8, 4), 6, T.Faded(T.Amber, 0.5)));
        }
        // This warning appears only when there are neither accepted nor proposed criteria.
        if (criteria.Count == 0 && proposed.Count == 0) cards.Add(Ui.Text("No criteria yet. Ask Priya before you start.", 13, T.Red, null, true));
        return Ui.VStack(6, Ui.Text("Acceptance criteria", 11.5, T.Muted, null, false), Ui.VStack(6, cards.ToArray()));
    }

    /// <summary>
    /// Links back to what the story came from: the files it was built from,
    /// the PRD requirements that trace to it, and its architecture section.
    /// </summary>
    FrameworkElement DevContext(StoryRow row, JsonNode builtFrom)
    {
        Press Link(string title, System.Action open) => Ui.Left(HoverText(title, 12, T.Text2, T.Ink, open, T.Mono));
        var lines = new List<UIElement> { Ui.Text("Context", 11.5, T.Muted, null, false) };
        // A null or non-array builtFrom iterates an empty array, so no file links appear.
        foreach (var c in builtFrom as JsonArray ?? new())
        {
            // Entries with no id, or whose id is not among the model's files, are skipped rather
            // than shown as broken links.
            if (Json.Str(c, "id") is not { } fileId) continue;
            if (M.Files.GetValueOrDefault(fileId) is not { } f) continue;
            var file = fileId;
            // A missing version prints as v0.
            lines.Add(Link($"Built from {f.Name} v{Json.Int(c, "v") ?? 0}", () => Nav.Open(file)));
        }
        // Collects every requirement key whose traced story list contains this story, sorted with
        // NaturalOrder.
        var reqs = M.BaTrace
            .Where(t => t.Value.Contains(row.Id)).Select(t => t.Key).OrderBy(k => k, NaturalOrder.Instance).ToList();
        if (reqs.Count > 0)
            lines.Add(Link($"prd.md · {string.Join(", ", reqs)}", () => Nav.Open(M.Doc("prd")?.Id ?? "prd")));
        if (DevArchSection.GetValueOrDefault(row.Id) is { } sec)
            lines.Add(Link($"architecture.md · {sec}", () => Nav.Open(M.Doc("architecture")?.Id ?? "arch")));
        return Ui.VStack(6, lines.ToArray());
    }

    /// <summary>The story's test cases in one line: how many pass and how many fail.</summary>
    FrameworkElement DevQa(StoryRow row)
    {
        // Statuses other than pass and fail count only toward the total: with five cases, three
        // passing and one failing, the line reads "3 of 5 test cases pass, 1 failing".
        var cases = M.TestCases(row.Id);
        var pass = cases.Count(c => c.Status == "pass");
        var fail = cases.Count(c => c.Status == "fail");
        UIElement footer = cases.Count > 0
            ? Ui.HStack(8, OwnerFace("Lena Ortiz", 20), Ui.Fill(Ui.Text($"{pass} of {cases.Count} test cases pass{(fail > 0 ? $", {fail} failing" : "")}", 13, T.Text2, null, true)))
            : Ui.Text("No test cases yet.", 13, T.Muted, null, false);
        return Ui.VStack(6, Ui.Text("QA", 11.5, T.Muted, null, false), footer);
    }

    /// <summary>Status, the way into the story's file and the next move: in one row when wide, stacked when narrow.</summary>
    FrameworkElement DevFooter(StoryRow row, string key)
    {
        // A status with no entry in the table gives a null next step, and DevActions receives null.
        var next = DevNext.TryGetValue(row.Meta.Status, out var n) ? n : ((string, string)?)null;
        // The move permission depends on whether the story's owner is the current user.
        var mayMove = Permissions.Can(M.Roles, new Act.MoveStory(M.IsMine(row.Meta.Owner, A.Me)));
        // DevActions is called once for each layout, giving two separate elements, because one
        // element cannot sit in both trees.
        var wide = Ui.HStack(8, StatusPill(row.Meta.Status), DevButton("Open file", OpenStory(row)), Ui.Spacer(8), DevActions(row, next, mayMove, key));
        var narrow = Ui.VStack(8,
            Ui.HStack(8, StatusPill(row.Meta.Status), DevButton("Open file", OpenStory(row)), Ui.Spacer(0)),
            DevActions(row, next, mayMove, key) is { } move ? Ui.Right(move) : null);
        return new Fits(new (double?, FrameworkElement)[] { (null, wide), (null, narrow) });
    }

    /// <summary>The release checklist beside the deployment environments.</summary>
    FrameworkElement DevOps()
    {
        var checklist = M.Checklist;
        var environments = M.Environments;
        var done = checklist.Count(c => c.Done);
        // An empty checklist gives a meter of 0 instead of dividing by zero; three of four done
        // fills it to 75.
        var checks = Panel("Release checklist", $"{done} of {checklist.Count} done", null,
            Ui.Margin(Meter(checklist.Count == 0 ? 0 : 100.0 * done / checklist.Count, 6, T.Green), 0, 0, 0, 8),
            checklist.Count == 0 ? Ui.Margin(Ui.Text("Nothing on the checklist yet.", 13, T.Muted, null, false), 0, 4, 0, 4) : null,
            Ui.VStack(0, checklist.Select((c, i) => (UIElement)Ruled(OpsCheck(c), i > 0)).ToArray()),
            Failure("checklist") is { } failure ? Ui.Margin(failure, 0, 6, 0, 0) : null);
        var envs = Panel("Environments", null, null,
            environments.Count == 0 ? Ui.Margin(Ui.Text("No environments connected yet.", 13, T.Muted, null, false), 0, 4, 0, 4) : null,
            Ui.VStack(0, environments.Select((e, i) => (UIElement)Ruled(Ui.Margin(Ui.HStackTop(12,
                Ui.Margin(Ui.Dot(8, e.State == "healthy" ? T.Green : T.LineStrong), 0, 6, 0, 0),
                Ui.Fill(Ui.VStack(2, Ui.Text(e.Name, 13.5, T.Ink, Ui.Medium, false), Ui.Text(e.Detail, 11.5, T.Muted, null, false, 0, T.Mono))),
                Ui.Margin(Ui.Text(e.State == "healthy" ? "Healthy · " + e.When : "Waiting", 12, T.Muted, null, false), 0, 2, 0, 0)), 0, 10, 0, 10), i > 0)).ToArray()),
            Ui.Margin(Ui.Text("Deploys and CI connect after the MVP; this list is a placeholder.", 12, T.Muted, null, true), 0, 8, 0, 0));
        // The two panels are weighted 3 to 2, with the checklist taking the wider share.
        return new Columns(X4l, new[] { 3.0, 2.0 }, new UIElement[] { checks, envs }) { Stretch = false };
    }

    /// <summary>One checklist row; pressing it toggles the item.</summary>
    FrameworkElement OpsCheck(ChecklistItem item)
    {
        FrameworkElement box = item.Done
            ? Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE73E", 9, T.White))), T.Green, 5, null, 1), 18), 18)
            : Ui.H(Ui.W(Ui.Box(null, null, 5, T.LineStrong, 1.5), 18), 18);
        var text = Ui.Text(item.Text, 13.5, item.Done ? T.Muted : T.Ink, null, true);
        if (item.Done) text.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        // The toggle goes through Run under the "checklist" key, so a failed save shows under the
        // checklist panel even after a rebuild; the tooltip names the item's current state.
        return Ui.Tip(new Press(Ui.Pad(Ui.HStack(12, box, Ui.Fill(text), OwnerFace(item.Owner, 20)), 6, 8),
            () => Run("checklist", () => M.ToggleChecklist(item), "Couldn't save it"), null, T.Hover, 8), item.Done ? "Done" : "Not done");
    }
}
