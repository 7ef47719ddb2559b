/*
 * Builds the QA part of a role home screen, along with small shared pieces: severity badges,
 * status and forecast pills, owner faces and clickable story rows. Qa() sorts the stories into
 * in-review, verified and bug lists and picks one story to show. It passes that story to QaVerify,
 * which lays out each acceptance criterion with its test cases, any draft-only criteria, a pass
 * count and the actions from QaVerdict. The selection, the send-back toggle, the fetched-cases set
 * and the timed notice are kept in the fields qaPicked, qaSendingBack, qaEnsured and qaNotice.
 * Changes to them are followed by Invalidate() so the view redraws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// The production team does not look at a terminal. It opens Selvario and sees
/// exactly what it can do about this project.
/// </summary>
public sealed partial class RoleHome : View
{
    public static FrameworkElement SeverityBadge(string severity)
    {
        // The comparisons are exact, so "high" gives red and "medium" gives amber, while "High" or
        // any other value gives muted.
        var accent = severity == "high" ? T.Red : severity == "medium" ? T.Amber : T.Muted;
        // The label upper-cases only the first character through a list pattern, so "medium"
        // becomes "Medium" and an empty string becomes "". Only "low" gets a clear fill with the
        // plain line border; every other value gets a tint of its accent.
        return Ui.Left(
            Ui.H(Ui.Pad(Ui.Box(
                Ui.CenterV(Ui.HStack(3,
                    severity == "high" ? Ui.Icon(G.Warning, 9.5, accent) : null,
                    Ui.Text(severity is [var c, .. var rest] ? char.ToUpperInvariant(c) + rest : "", 11, accent, Ui.Medium))),
                severity == "low" ? T.Clear : T.Faded(accent, .1), 5,
                severity == "low" ? T.Line : T.Faded(accent, .4), 1), 6d, 0d), 19));
    }

    public static SolidColorBrush StatusColor(string status) => StoryParts.StatusColor(status);
    public static FrameworkElement StatusPill(string status) => StoryParts.StatusPill(status);

    public static FrameworkElement ForecastPill(Forecast f, bool withDate = true) =>
        StoryParts.ForecastPill(f, withDate);

    // The owner, as a face you can recognise at a glance: a photo when they have
    // one, otherwise a quiet badge with their initials. Selvario itself gets its own mark.
    FrameworkElement OwnerFace(string owner, double size = 20)
    {
        // The literal owner "Selvario" gets a brand-coloured box with a sparkle icon at half the
        // face size, width and height both equal to size.
        if (owner == "Selvario")
            return Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon(G.Sparkle, size * .5, T.OnBrand))),
                T.Brand, size / 2), size), size);

        // Only owners who resolve to a project member get a photo, with their full name as the
        // tooltip.
        if (PersonFor(owner) is { } person)
            return Ui.Tip(Pictures.Avatar(person, size), person.Name);

        // Takes the first letter of at most two words, so "ana maria lopez" gives "AM". An empty
        // owner shows a dash instead and the tooltip "Nobody yet".
        var initials = string.Concat(owner.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w[0]).Take(2)).ToUpperInvariant();
        return Ui.Tip(Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(
                Ui.Text(owner == "" ? "–" : initials, size * .4, T.Ink, Ui.Semibold))),
            T.Active, size / 2), size), size),
            owner == "" ? "Nobody yet" : owner);
    }

    Person? PersonFor(string owner)
    {
        // An empty owner matches nobody.
        if (owner.Length == 0) return null;
        var o = owner.ToLowerInvariant();
        // Searches only this project's members, and OfType drops members with no entry in
        // A.People. The Id must match exactly, while Name, First and Short are compared
        // lower-cased; the first match in member order wins.
        return M.Project.Members.Select(m => A.People.GetValueOrDefault(m.PersonId))
            .OfType<Person>()
            .FirstOrDefault(p => p.Id == owner || p.Name.ToLowerInvariant() == o
                || p.First.ToLowerInvariant() == o || p.Short.ToLowerInvariant() == o);
    }

    /// <summary>
    /// A whitespace-only name has no words, so the name comes back unchanged.
    /// </summary>
    static string FirstName(string name) => name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>
    /// The key sits in a 52-wide column and the title falls back to Name when empty. The right slot
    /// defaults to the status pill and a click defaults to opening the story. A selected row uses
    /// the Active brush both at rest and on hover.
    /// </summary>
    FrameworkElement StoryLine(StoryRow row, bool wrap = false, UIElement? right = null, System.Action? pick = null, bool selected = false) => new Press(
        Ui.Pad(Ui.HStack(10,
            Ui.W(Ui.Text(row.Meta.Key, 11.5, T.Muted, mono: T.Mono), 52),
            Ui.Fill(Ui.Text(row.Title.Length > 0 ? row.Title : row.Name, 13, T.Ink, lines: wrap ? 2 : 1)),
            right ?? StatusPill(row.Meta.Status),
            Ui.CenterV(OwnerFace(row.Meta.Owner))),
            8, 6),
        pick ?? (() => Nav.Open(row.Id)), selected ? T.Active : null, selected ? T.Active : T.Hover);

    /// <summary>
    /// Plural(1, "bug", "bugs") gives "1 bug"; 0 or 2 give the plural.
    /// </summary>
    static string Plural(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    static UIElement[] Ruled(IEnumerable<UIElement> rows)
    {
        var ruled = new List<UIElement>();
        foreach (var row in rows)
        {
            // A separator goes only between rows, so three rows give five elements and no rows
            // give an empty array.
            if (ruled.Count > 0) ruled.Add(Ui.Line());
            ruled.Add(row);
        }
        return ruled.ToArray();
    }

    #region QA

    /// <summary>
    /// QA works the story, not a scoreboard. In review, one criterion at a time,
    /// each test case marked against it; when they all pass, the story can pass.
    /// </summary>
    FrameworkElement Qa()
    {
        var stories = M.AllStories;
        var cases = M.QaCases;
        var review = stories.Where(s => s.Meta.Status == "in_review").ToList();
        // A story counts as verified only when its Release names a declared release. It also has to be done,
        // or have an approved latest version. The empty default gives "no versions" without a
        // throw.
        var releases = Planning.Releases(M.Facts);
        var verified = stories.Where(s => releases.Any(r => r.Name == s.Meta.Release)
            && (s.Meta.Status == "done" || M.Versions.GetValueOrDefault(s.Id, new()).LastOrDefault()?.Status == "approved")).ToList();
        // Bugs are picked only by the "BUG" key prefix, so a bug can also appear in the review or
        // verified lists.
        var bugs = stories.Where(s => s.Meta.Key.StartsWith("BUG")).ToList();
        // The picked story wins, then the first story waiting for review, then the first verified
        // one. A bug can appear here only when qaPicked names it.
        var first = stories.FirstOrDefault(s => s.Id == qaPicked) ?? review.FirstOrDefault() ?? verified.FirstOrDefault();

        // The Bugs panel is left out entirely when there are none, and the Verified subtitle names
        // the next lifecycle record when there is one.
        var list = Ui.VStack(20,
            Panel("In review", $"{review.Count} waiting", null,
                review.Count == 0 ? Empty("Nothing to review.") : null,
                Ui.VStack(0, review.Select(row => QaStoryLine(row, cases, first)).ToArray())),
            Panel("Verified", M.Lifecycle.Next is { } n ? $"for {n.Record.Name}" : "recently", null,
                verified.Count == 0 ? Empty("Nothing verified yet.") : null,
                Ui.VStack(0, verified.Select(row => QaStoryLine(row, cases, first)).ToArray())),
            bugs.Count == 0 ? null : Panel("Bugs", $"{bugs.Count} logged", null,
                bugs.Select(row => StoryLine(row, right: SeverityBadge(row.Meta.Severity), pick: () => Nav.Open(row.Id))).ToArray()));

        // A story with no cases yet gets an empty list. QaVerify itself yields null when the story
        // has no versions.
        var detail = first is null ? Panel("Verify", null, null, Empty("Pick a story.")) : QaVerify(first, cases.GetValueOrDefault(first.Id) ?? new());
        // The notice id is ignored here; only QaSay uses it.
        var notice = qaNotice is (var title, var detail2, _)
            ? Ui.Left(Ui.MaxW(Ui.Pad(Ui.Box(
                Ui.VStack(2, Ui.Text(title, 13, T.Ink, Ui.Medium),
                    detail2 is null ? null : Ui.Text(detail2, 12.5, T.Muted, wrap: true)),
                T.Panel, 8, T.Line), 14, 11), 356))
            : null;

        return new Columns(X4l, [2, 3], [
            list,
            Ui.VStack(10, detail, notice),
        ])
        {
            Stretch = false
        };
    }

    /// <summary>Tell the user what we did, then let it pass.</summary>
    async void QaSay(string title, string? detail = null)
    {
        // The tick count tags this notice so the delayed clear can tell whether a newer one has
        // replaced it.
        var id = Environment.TickCount;
        qaNotice = (title, detail, id);
        Invalidate();
        await Task.Delay(4000);
        // A later QaSay within the four seconds overwrites qaNotice, so this call returns and
        // leaves clearing to the later timer.
        if (qaNotice is not (_, _, var at) || at != id) return;
        qaNotice = null;
        Invalidate();
    }

    /// <summary>How many of the cases pass, in red as soon as one fails.</summary>
    static FrameworkElement QaCaseCount(List<TestCase> cases)
    {
        if (cases.Count == 0)
            return Ui.Text("no cases", 11.5, T.Muted);
        // With 2 of 3 passing and 1 failing the text is "2/3 pass" in red; 3/3 is green; 2 passes
        // plus one untested case stays muted.
        var pass = cases.Count(c => c.Status == "pass");
        return Ui.Text($"{pass}/{cases.Count} pass", 11.5,
            cases.Any(c => c.Status == "fail") ? T.Red : pass == cases.Count ? T.Green : T.Muted);
    }

    #endregion

    #region QA verify

    FrameworkElement? QaVerify(StoryRow row, List<TestCase> cases)
    {
        // The steps are what we work through; until they exist there is nothing to show.
        if (!M.Versions.TryGetValue(row.Id, out var reviews) || reviews is null || reviews.Count == 0) return null;
        // HashSet.Add is true only the first time, so the test cases are requested once per story
        // while this view lives, and never offline. The call runs under the same key that
        // Failure(key) reports below.
        if (!Offline && qaEnsured.Add(row.Id))
            Run("qa-" + row.Id, () => M.EnsureTestCases(row.Id), "Couldn't save it");

        var key = "qa-" + row.Id;
        // Criteria come from the latest approved version, or else from the first version.
        var shown = reviews.LastOrDefault(v => v.Status == "approved") ?? reviews[0];
        var criteria = Stories.Criteria(shown.Text);
        var draft = reviews[^1] is { IsDraft: true } tip ? tip : null;
        // A criterion counts as new only if a trailing draft exists behind at least one earlier
        // version. For example, if the shown version has [A, B] and the draft has [A, B, C], then
        // C is listed below as a dashed draft criterion.
        var changed = draft is not null && reviews.Count > 1
            ? Stories.Criteria(draft.Text).Where(c => !criteria.Contains(c)).ToList()
            : [];
        var pass = cases.Count(c => c.Status == "pass");
        var fail = cases.Count(c => c.Status == "fail");
        // Passing needs at least one case and every case passing; this gates the Pass story
        // button.
        var ok = cases.Count > 0 && pass == cases.Count;
        var judge = Permissions.Can(M.Roles, new Act.QaVerdict());
        var open = row.Meta.Status == "in_review";
        var who = M.OwnerName(row.Meta.Owner, A.People);

        var link = HoverText(row.Title.Length == 0 ? row.Name : row.Title, 19, T.Ink, T.Ink, () => Nav.Open(row.Id));
        // The cast relies on HoverText putting a TextBlock in Content. The heading is then set to
        // semibold and wraps instead of trimming.
        var heading = (TextBlock)link.Content;
        heading.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        heading.TextWrapping = TextWrapping.WrapWholeWords;
        heading.TextTrimming = TextTrimming.None;

        var head = Ui.VStack(6,
            Ui.HStack(8,
                Ui.Text(row.Meta.Key, 12, T.Muted, mono: T.Mono),
                Ui.Fill(Ui.Text("· " + who, 12, T.Muted)),
                StatusPill(row.Meta.Status)),
            Ui.Left(link),
            Changed(row) ? Ui.Text($"CR-14 added criterion {criteria.Count}. Its test cases are new.", 12.5, T.Amber, wrap: true) : null);

        // A criterion only exists as far as you have written a case for it.
        var rows = new List<UIElement>();
        foreach (var (i, ac) in criteria.Index())
        {
            // Cases link to criteria by zero-based index, while the label shows i + 1. Backticks
            // are stripped from the criterion text.
            var done = cases.Where(t => t.Ac == i).ToList();
            var cover = Ui.LineHeight(
                Ui.Text(ac.Replace("`", ""), 13, T.Ink, Ui.Medium, wrap: true), 20);
            cover.TextTrimming = TextTrimming.None;
            // Cases are editable only when the user may judge and the story is in review.
            var entries = done.Select((t, n) => QaCaseRow(t, n == 0, judge && open, key)).ToList();
            if (done.Count == 0)
                entries.Add(Ui.Margin(Ui.Text("No test case covers this criterion.", 12.5, T.Amber, wrap: true), 12, 8, 12, 8));
            rows.Add(Ui.VStack(6,
                    Ui.Margin(Ui.HStackTop(0, Ui.Margin(Ui.W(Ui.Text($"AC{i + 1}", 11.5, T.Muted, mono: T.Mono), 28), 0, 2, 0, 0), Ui.Fill(cover)), 0, 2, 0, 2),
                    Ui.Margin(Ui.Box(Ui.VStack(0, [.. entries]), null, 8, T.Line), 28, 0, 0, 0)
                ));
        }
        foreach (var text in changed)
            rows.Add(Kit.Dashed(Ui.Margin(Ui.HStackTop(8,
                Ui.Margin(Ui.W(Ui.Text("+", 11.5, T.Amber, mono: T.Mono), 20), 0, 2, 0, 0),
                Ui.Fill(Ui.VStack(1, Ui.Text(text, 13, T.Ink, wrap: true), Ui.Text("Draft criterion.", 12, T.Muted)))),
                10, 8, 10, 8), 8, T.Faded(T.Amber, .5)));

        // For example, "2 of 3 pass · 1 failing"; the failing part is added only when something
        // fails.
        var summary = Ui.Text($"{pass} of {cases.Count} pass{(fail > 0 ? $" · {fail} failing" : "")}", 12.5, T.Muted);

        // Fits gets two layouts, a single row and a stacked wrap. QaVerdict is called once for
        // each so that neither layout shares elements with the other, because a XAML element can
        // have only one parent.
        return Ui.Pad(Ui.Box(Ui.VStack(16,
            head,
            Ui.VStack(12, [.. rows]),
            Ui.VStack(0,
                Ui.Line(),
                Ui.Margin(Ui.VStack(8,
                    new Fits([
                        (null, Ui.HStack(8, [summary, Ui.Spacer(), .. QaVerdict(row, judge, open, ok, key)])),
                        (null, Ui.VStack(8, Ui.Text(summary.Text, 12.5, T.Muted), new Flex(8, 8, [.. QaVerdict(row, judge, open, ok, key)]))),
                    ]),
                    qaSendingBack && judge && open ? QaSendBack(row, who, key) : null,
                    Failure(key)), 0, 12, 0, 0))),
            T.Panel, 12, T.Line), 16);
    }

    IEnumerable<UIElement> QaVerdict(StoryRow row, bool judge, bool open, bool allPass, string key)
    {
        // Judges on a story in review get three actions. Non-judges get only a note, and judges on
        // other stories get a status line.
        if (judge && open)
        {
            yield return DevButton("Log bug in chat", () => QaBug(row, ""), G.Chat);
            yield return DevButton("Send back", () => { qaSendingBack = !qaSendingBack; Invalidate(); }, G.Undo);
            yield return Ui.Tip(Button("Pass story", () =>
            {
                // The status change runs under the shared key. The notice is raised right after
                // Run is called.
                Run(key, () => M.SetStatus(row.Id, "done", A.People), "Couldn't save it");
                QaSay(row.Meta.Key + " passed QA", "Moved to Done. The sprint burndown updated.");
            }, primary: true, G.Check, enabled: allPass), allPass ? null : "Every test case has to pass first");
        }
        else if (!judge)
            yield return Ui.Text("Only QA can pass or fail a story.", 12, T.Muted);
        if (judge && !open)
            yield return Ui.Text(row.Meta.Status == "done" ? "Passed." : "Not in review.", 12, T.Muted);
    }

    #endregion
}
