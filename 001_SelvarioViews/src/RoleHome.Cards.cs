/*
 * Builds the pieces of the role home cards: a story's chat shortcut and status button, rows for
 * stories missing acceptance criteria, QA story lines and test case toggles, question details with
 * an ask-back button, and the burndown chart math. Writes go through Run with a key and a failure
 * message. Navigation goes through Nav. QA picks change the shared qaPicked and qaSendingBack
 * fields, then call Invalidate to rebuild the view, and ScrollAfterLayout restores the scroll
 * position once that rebuilt body is laid out.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

public sealed partial class RoleHome
{
    /// <summary>
    /// Yields null when the person id isn't in A.People.
    /// </summary>
    static string? MemberFirstName(Member m) => A.People.GetValueOrDefault(m.PersonId)?.First;

    // A story row's chat shortcut: opens the story and seeds the chat with it.
    FrameworkElement ChatAbout(StoryRow row) =>
        Ui.Left(Buttons.Lime("Chat about " + row.Meta.Key, () =>
        {
            // Opens the story first, then seeds the chat with a prompt that ends with the story
            // key and a colon.
            Nav.Open(row.Id);
            Nav.Chat("Help me with " + row.Meta.Key + ": ");
        }, true, "\uE8BD", true, false));

    /// <summary>
    /// Captures the row now; nothing opens until the returned action is invoked.
    /// </summary>
    Action OpenStory(StoryRow row) => () => Nav.Open(row.Id);

    // The move-to-next-status button and the in-review note, if either applies.
    FrameworkElement? DevActions(StoryRow row, (string Status, string Label)? next, bool mayMove, string key)
    {
        var items = new List<UIElement>();
        // The button needs both a next status and permission; the target status comes from the
        // captured tuple, not the current row state.
        if (next is { } x && mayMove)
            items.Add(DevButton(x.Label, () => Run(key, () => M.SetStatus(row.Id, x.Status, A.People, null), "Couldn't move it"), null, "\uE72A"));
        if (row.Meta.Status == "in_review")
            items.Add(Ui.Text("With Dana for QA · " + StoryStatus.Label(row.Meta.Status), 12, T.Muted));
        // Returns null rather than an empty stack so callers can leave the slot out.
        return items.Count != 0 ? Ui.HStack(8, items.ToArray()) : null;
    }

    // Restores the scroll offset once the rebuilt body has been laid out.
    void ScrollAfterLayout(Border body, double y)
    {
        // Declared before assignment so the lambda can unsubscribe itself: it runs on the first
        // layout pass only, otherwise every later layout would snap the view back to y.
        EventHandler<object>? restore = null;
        restore = (_, _) =>
        {
            body.LayoutUpdated -= restore;
            scroll.ChangeView(null, y, null, true);
        };
        body.LayoutUpdated += restore;
    }

    // Stories missing acceptance criteria: key, title line and the action on the right.
    FrameworkElement CriteriaKey(StoryRow row) =>
        Ui.W(Ui.Text(row.Meta.Key, 11.5, T.Muted, null, false, 0, T.Mono), 48);

    FrameworkElement CriteriaTitle(StoryRow row, int count)
    {
        var owner = FirstName(M.OwnerName(row.Meta.Owner, A.People));
        // Sprint 0 or below means no sprint, so it falls back to the release, then "Backlog";
        // Sprint 3 gives "Sprint 3".
        var where = row.Meta.Sprint <= 0 ? row.Meta.Release ?? "Backlog" : $"Sprint {row.Meta.Sprint}";
        return Ui.VStack(2,
            Ui.Left(HoverText(row.Title, 13.5, T.Ink, T.Ink, () => Nav.Open(row.Id), null)),
            Ui.Text($"{(count == 0 ? "No criteria" : "Only 1 criterion")} · {where} · {owner}", 12,
                count == 0 ? T.Red : T.Amber, null, true));
    }

    FrameworkElement CriteriaAction(StoryRow row, int count, Selvario.Core.Version? draft)
    {
        // A pending draft wins over a suggestion and the status pill.
        if (draft is not null)
            return Ui.HStack(8,
                Ui.Dot(6, T.Amber),
                Ui.Text($"v{draft.VersionNumber} draft{((draft.Note ?? "").StartsWith("Acceptance criteria drafted") ? "" : " (CR-14)")} · waiting on Noor", 12, T.Muted),
                Button("Review", () => Nav.Open(row.Id), false, null, true, false));

        var suggestion = BaSuggested.GetValueOrDefault(row.Id);
        if (suggestion != null)
        {
            // While drafting is busy, the press shows a spinner, is disabled and is dimmed to half
            // opacity.
            var busy = baBusy.Contains(row.Id);
            var press = new Press(
                Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(5,
                    busy ? new Spinner(12, null) : (UIElement)Ui.W(Ui.Icon("\uF4A5", 12, T.Ink), 14),
                    Ui.Text(count == 0 ? "Draft criteria" : "Suggest more", 12.5, T.Ink, Ui.Medium))),
                    null, 7, T.LineStrong, 1), 10, 0), 28),
                () => BaDraft(row, suggestion), T.Bg, T.Hover, 7) { IsEnabled = !busy };
            if (busy) press.Opacity = 0.5;
            return Ui.Left(press);
        }

        // Falls back to the plain status pill when there is neither a draft nor a suggestion.
        return StatusPill(row.Meta.Status);
    }

    // QA: done stories that have test cases, and the one picked for testing.
    static bool QaReady(StoryRow s, Dictionary<string, List<TestCase>> cases) =>
        s.Meta.Status == "done" && cases.GetValueOrDefault(s.Id) is { Count: > 0 };

    bool IsQaPicked(StoryRow s) => s.Id == qaPicked;

    UIElement QaStoryLine(StoryRow s, Dictionary<string, List<TestCase>> cases, StoryRow? selected) =>
        Ui.Margin(StoryLine(s, false, QaCaseCount(cases.GetValueOrDefault(s.Id) ?? []), () => PickQa(s),
            selected?.Id == s.Id), -8, 0, -8, 0);

    void PickQa(StoryRow s)
    {
        qaPicked = s.Id;
        // Resets the send-back state so it doesn't carry over to the newly picked story.
        qaSendingBack = false;
        Invalidate();
    }

    UIElement QaPlainLine(StoryRow s) => Ui.Margin(StoryLine(s, false, null, null, false), -8, 0, -8, 0);

    // Toggles a test case's status; a new failure files a bug against its story.
    void SetCase(TestCase t, string key, string status)
    {
        var story = M.AllStories.FirstOrDefault(s => s.Id == t.StoryId);
        // Pressing the status the case already has clears it back to "untested".
        Run(key, () => M.SetTestCase(t, t.Status == status ? "untested" : status), "Couldn't save it");
        // Files a bug with the case text only when fail was pressed, t.Status at this point isn't
        // "fail", and the story was found.
        if (status == "fail" && t.Status != "fail" && story != null)
            QaBug(story, t.Text);
    }

    Press CaseSegment(TestCase t, string key, string title, bool on, SolidColorBrush color, CornerRadius radius)
    {
        var label = Ui.Text(title, 11.5, on ? color : T.Muted);
        // The status is the lowercased title, e.g. "Pass" gives "pass"; the tinted background
        // shows only when the segment is on.
        var press = new Press(Ui.Pad(Ui.CenterV(label), 8, 0), () => SetCase(t, key, title.ToLowerInvariant()),
            on ? T.Faded(color, 0.15) : null, null, 0) { CornerRadius = radius };
        // Hover recolors only inactive segments, so an active segment keeps its color.
        press.PointerEntered += (_, _) => { if (!on) label.Foreground = T.Ink; };
        press.PointerExited += (_, _) => { if (!on) label.Foreground = T.Muted; };
        return press;
    }

    // Questions waiting on the role: who asked, what it blocks, and a way to ask back.
    FrameworkElement QuestionMeta(Question q) => new Flex(8, 4,
        Ui.Text($"From {q.From} · for {q.Ask}", 12, T.Muted, null, true),
        q.Blocks is { } blocks && M.Files.GetValueOrDefault(blocks) is { } file
            ? Ui.Pad(Ui.Box(Ui.Text("blocks " + HomeData.KeyOf(file.Name), 12, T.Red), T.Faded(T.Red, 0.1), 6, null, 1), 6, 1)
            : null);

    FrameworkElement AskButton(Question q)
    {
        var icon = Ui.Icon("\uE8BD", 11.5, T.Text2);
        var text = Ui.Text("Ask " + q.Ask, 12, T.Text2);
        var press = new Press(Ui.Pad(Ui.HStack(4, icon, text), 6, 2), () => AskAbout(q), null, T.Hover, 6);
        press.PointerEntered += (_, _) =>
        {
            icon.Foreground = T.Ink;
            text.Foreground = T.Ink;
        };
        press.PointerExited += (_, _) =>
        {
            icon.Foreground = T.Text2;
            text.Foreground = T.Text2;
        };
        return Ui.Right(press);
    }

    void AskAbout(Question q)
    {
        // Opens the linked file only if it still exists; the chat prompt is sent either way.
        if (q.FileId is { } file && M.Files.ContainsKey(file))
            Nav.Open(file);
        Nav.Chat($"Draft a short message to {q.Ask} asking: {q.Text}");
    }

    // Sprint burndown: the ideal line and the mapping of a day/value onto the chart.
    static (int Day, int Left) IdealPoint(int total, double f, int i) => (i, HomeData.Round(total * (1 - f)));

    /// <summary>
    /// Falls linearly from total on day 0 to zero on day n-1; total 10, n 6, i 2 gives 6. This
    /// needs n of at least 2.
    /// </summary>
    static double IdealAt(int total, int n, int i) => total * (1 - (double)i / (n - 1));

    /// <summary>
    /// Uses margins of 26 left, 4 right, 8 top and 20 bottom, with y flipped. With n 11, w 230 and
    /// i 5, x is 126; with h 128, yMax 10 and v 5, y is 58.
    /// </summary>
    static (double X, double Y) ChartPoint(int n, int yMax, double w, double h, double i, double v) =>
        (26 + (w - 26 - 4) * i / (n - 1), 8 + (h - 8 - 20) * (1 - v / yMax));
}
