/*
 * Renders a project's roadmap as a horizontally scrolling board. It shows one column per release
 * that isn't released, then a dashed column of epics with no release, then a compact list of
 * released ones if there are any. Build derives everything from Planning.ReleasesOf over the
 * model's files, versions and facts, and Signature reports the model's docs stamp and loaded flag.
 * Edits go through StoryParts.Run around a model update call, each with the same failure message.
 * The inline new-release form is driven by the adding flag, and every change to that flag is
 * followed by Invalidate.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Text;
using Windows.UI.ViewManagement;

namespace Selvario.Views;

/// <summary>The project's releases and the epics not in one yet.</summary>
sealed class RoadmapView : View
{
    readonly ProjectView host;
    /// <summary>
    /// True while the new-release form is shown as the first column of the board.
    /// </summary>
    bool adding;
    /// <summary>
    /// The form's name box and date picker are created once as fields and handed to each Build
    /// through Keep, rather than built fresh on every rebuild.
    /// </summary>
    readonly TextBox newName = Fields.Box("Name, e.g. v1.0");
    readonly CalendarDatePicker newDate = new() { FontSize = 13, MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Stretch };

    public RoadmapView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
        // Enter submits the form and Escape closes it without saving; both mark the key handled.
        newName.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) { e.Handled = true; Add(); }
            else if (e.Key == VirtualKey.Escape) { e.Handled = true; adding = false; Invalidate(); }
        };
        Typing.Follow(newName);
    }
    ProjectModel Model => host.Model;
    protected override object Signature() => (Model.DocsStamp, Model.Loaded);
    /// <summary>
    /// The column width divided by 8 and truncated, so it stays between 30 and 40: a width of 1000
    /// gives a column of 320 and a band of 40, while 300 gives 240 and a band of 30.
    /// </summary>
    protected override int Band(double width) => (int)Column(width) / 8;

    /// <summary>
    /// Takes 80 pixels off the width and clamps the result to 240..320, so a width of 380 gives a
    /// column of 300.
    /// </summary>
    static double Column(double width) => Math.Min(320, Math.Max(240, width - 56 - 24));

    protected override UIElement Build()
    {
        // Falls back to 1100 before layout has measured the view, which gives a full 320 column.
        var width = ActualWidth > 0 ? ActualWidth : 1100;
        var column = Column(width);
        var (releases, looseEpics, _, velocity) = Planning.ReleasesOf(Model.Files, Model.Versions, Model.Facts);
        // Any state other than "released", null included, counts as upcoming.
        var upcoming = releases.Where(r => r.Record.State != "released").ToList();
        var released = releases.Where(r => r.Record.State == "released").ToList();
        // Holds the names of every release, released ones included, and feeds the release menu on
        // each epic tile.
        var names = releases.Select(r => r.Record.Name).ToList();
        // Only planners get the New release button, date pickers, release menus and the Mark
        // released and Remove buttons.
        var planner = Permissions.Can(Model.Roles, new Act.Plan());

        // The forecast clause depends on velocity.Avg having a value, and switches to an
        // explanation when it doesn't.
        var subtitle = $"{upcoming.Count} upcoming {(upcoming.Count == 1 ? "release" : "releases")} · {Planner.Plural(looseEpics.Count, "epic", "epics")} not scheduled"
            + (velocity.Avg is { } avg ? " · forecasts use " + Planner.Number(avg) + " points a sprint" : " · forecasts appear once a sprint has closed");
        var head = Ui.Pad(Planner.Header("Roadmap", subtitle, planner ? Buttons.Lime("New release", Begin) : null), 28, 0);

        var columns = new List<UIElement>();
        // The open form goes before the release columns, so it appears first on the board.
        if (adding) columns.Add(NewRelease(column));
        columns.AddRange(upcoming.Select(r => ReleaseColumn(r, names, planner, column)));

        var left = new List<UIElement>
        {
            Ui.VStack(2, Ui.Text("Not scheduled", 15, T.Ink, Ui.Semibold), Ui.Text("Epics that aren't in a release yet", 12, T.Muted)),
        };
        left.AddRange(looseEpics.Select(e => EpicTile(e, names, planner)));
        if (looseEpics.Count == 0) left.Add(Ui.Text("Every epic is in a release.", 12.5, T.Muted));
        columns.Add(Ui.Top(Ui.W(Kit.Dashed(Ui.Pad(Ui.VStack(12, left.ToArray()), 14)), column)));

        // The released list sits in a box 20 pixels narrower than a column. Each entry shows done
        // points when they are above zero and total points otherwise.
        if (released.Count > 0)
            columns.Add(Ui.Top(Ui.W(Ui.Pad(Ui.Box(Ui.VStack(10,
                new List<UIElement> { Ui.Text("Released", 13, T.Muted, Ui.Semibold) }
                    .Concat(released.Select(r => (UIElement)Ui.VStack(2,
                        Ui.HStack(8, Ui.Text(r.Record.Name, 13, T.Ink, Ui.Medium), Ui.Text(Days.Short(r.Record.Date!), 12, T.Muted),
                            Ui.Spacer(), Ui.Text($"{r.Stories.Count} stories · {(r.DonePoints > 0 ? r.DonePoints : r.Points)} pts", 12, T.Muted)),
                        r.Record.Note is { } note ? Ui.Text(note, 12.5, T.Text2, null, true) : null)))
                    .ToArray()), null, 12, T.Line), 14), column - 20)));

        var board = Ui.HStackTop(14, columns.ToArray());
        // The hint appears only when there are no loose epics and no releases of either kind; the
        // header and board are still shown above it.
        var empty = looseEpics.Count == 0 && released.Count == 0 && upcoming.Count == 0
            ? Ui.Pad(Ui.Text("No epics or releases yet. Ask Selvario in the chat to add a release, for example “add release v1.0 for 22 Oct with the tier epics”.", 13, T.Muted, null, true), 28, 0) : null;
        // This viewer scrolls only sideways; vertical scrolling is left to the outer Ui.Scroll.
        var all = new ScrollViewer
        {
            Content = Ui.Pad(board, 28, 0, 28, 8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled,
        };
        return Ui.Box(Ui.Scroll(Ui.Pad(Ui.VStack(16, head, all, empty), 0, 28), false), T.Bg);
    }

    /// <summary>
    /// Clears the name and defaults the target to 30 days from today. Focus is queued on the
    /// dispatcher rather than set directly, so the box can be placed by the rebuild that Invalidate
    /// starts before it receives focus.
    /// </summary>
    internal void Begin()
    { adding = true; newName.Text = ""; newDate.Date = new DateTimeOffset(DateTime.Today.AddDays(30)); Invalidate(); DispatcherQueue.TryEnqueue(() => newName.Focus(FocusState.Programmatic)); }

    void Add()
    {
        var name = newName.Text.Trim();
        // The form closes before the name is checked, so submitting a blank name just closes it.
        adding = false; Invalidate();
        if (name.Length == 0) return;
        // With no date picked, an empty string is passed as the date.
        var date = newDate.Date is { } d ? Days.Iso(d.Date) : "";
        StoryParts.Run(() => Model.UpdateRelease(name, date: date), "Couldn't save that");
    }

    Microsoft.UI.Xaml.FrameworkElement NewRelease(double column) => Ui.Top(Ui.W(Ui.Pad(Ui.Box(Ui.VStack(10,
        Ui.Text("New release", 15, T.Ink, Ui.Semibold),
        Keep(newName),
        Ui.VStack(6, Ui.Text("Target", 12.5, T.Text2, Ui.Medium), Keep(newDate)),
        Ui.HStack(10, Buttons.Lime("Add", Add), Buttons.Link("Cancel", () => { adding = false; Invalidate(); }, 12.5, T.Muted))),
        T.Panel, 12, T.Faded(T.BrandText, 0.5), 1), 14), column));

    /// <summary>One upcoming release: when, what's left, and the epics on it.</summary>
    Microsoft.UI.Xaml.FrameworkElement ReleaseColumn(ReleaseRow row, List<string> names, bool planner, double column)
    {
        var rec = row.Record;
        var forecast = row.Forecast;
        var facts = new List<UIElement>
        {
            !planner ? Ui.Text(rec.Date is not null ? $"Target {Days.Short(rec.Date)}" : "No target date", 12, T.Muted)
                     : DateButton(rec.Date is not null ? $"Target {Days.Short(rec.Date)}" : "Set a target date", rec.Date,
                         iso => StoryParts.Run(() => Model.UpdateRelease(rec.Name, date: iso), "Couldn't save that")),
        };
        // Slack is shown only when the forecast has a value and the release isn't done. A negative
        // value reads as lateness in red, so -3 shows "3 days late".
        if (forecast.SlackDays is { } slack && forecast.Status != "done")
            facts.Add(Ui.H(Ui.CenterV(Ui.Text(slack >= 0 ? $"{slack} days of slack" : $"{-slack} days late", 12, slack < 0 ? T.Red : T.Muted)), 24));
        // The ready count is appended only when some stories aren't ready yet.
        var todo = $"{row.DonePoints} of {row.Points} points · {Planner.Plural(row.Stories.Count, "story", "stories")}"
            + (row.Stories.Count > 0 && row.Ready < row.Stories.Count ? $" · {row.Ready} ready to start" : "")
            + (forecast.SprintsLeft is { } left && forecast.Status != "done"
                ? " · about " + Planner.Number(left) + " sprints of work to get here, counting earlier releases" : "");
        var body = new List<UIElement>
        {
            Ui.VStack(6, Ui.HStack(8, Ui.Fill(Ui.Text(rec.Name, 15, T.Ink, Ui.Semibold)), StoryParts.ForecastPill(forecast, true)),
                Ui.Flow(8, facts.ToArray()),
                Ui.HStack(8, Ui.Fill(StoryParts.ProgressBar(row.Pct)), Ui.Text($"{row.Pct}%", 12, T.Muted)),
                Ui.Text(todo, 12, T.Muted, null, true)),
        };
        body.AddRange(row.Epics.Select(e => (Microsoft.UI.Xaml.FrameworkElement)EpicTile(e, names, planner)));
        if (row.Epics.Count == 0) body.Add(Planner.Empty("No epics yet. Ask Selvario to put some in, or pick this release on an epic.", 8, 12));
        // Marking a release released sets its state, which moves it into the Released list on the
        // next Build.
        if (planner) body.Add(Ui.VStack(10, Ui.Line(), Ui.HStack(8,
            Planner.SmallButton("Mark released", () => StoryParts.Run(() => Model.UpdateRelease(rec.Name, state: "released"), "Couldn't save that"))!,
            Planner.SmallButton("Remove", () => StoryParts.Run(() => Model.DeleteRelease(rec.Name), "Couldn't save that"), destructive: true))));
        return Ui.Top(Ui.W(Ui.Pad(Ui.Box(Ui.VStack(12, body.ToArray()), T.Panel, 12, T.Line, 1), 14), column));
    }

    /// <summary>A compact epic tile on the roadmap. Click to open it; the release
    /// pill moves it between releases.</summary>
    Microsoft.UI.Xaml.FrameworkElement EpicTile(EpicRow epic, List<string> names, bool planner)
    {
        var titleText = Ui.Text(epic.Title, 13, T.Ink, Ui.Medium);
        var press = new Press(Ui.HStack(8, Ui.Text(epic.Key, 11.5, T.Muted, null, false, 0, T.Mono), Ui.Fill(titleText)),
            () => host.Open(epic.Id));
        // Hovering the tile recolours only the title text.
        press.PointerEntered += (_, _) => titleText.Foreground = T.BrandText;
        press.PointerExited += (_, _) => titleText.Foreground = T.Ink;
        var detail = Ui.Text($"{epic.Stories.Count(s => s.Meta.Status == "done")}/{epic.Stories.Count} stories · {epic.DonePoints}/{epic.Points} pt", 11.5, T.Muted);
        FrameworkElement? pill = null;
        if (planner)
        {
            // The chip's own click action does nothing; the flyout attached below is what opens on
            // press.
            var chip = new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(4,
                Ui.Text(epic.Release ?? "Not scheduled", 11.5, T.Ink), Ui.Icon("\uE70D", 7, T.Muted))),
                    null, 5, T.Line), 6, 0), 22), () => { }, bg: T.Hover, radius: 5);
            // "Not scheduled" moves the epic with an empty release name, and each other item moves
            // it to that named release.
            var flyout = Menus.Flyout([Menus.Item("Not scheduled", () => Move(""), null, true), .. names.Select(n => Menus.Item(n, () => Move(n), null, true))]);
            chip.Flyout = flyout; pill = Ui.Tip(chip, "Release of " + epic.Key);
        }
        var info = pill is null ? (FrameworkElement)detail : new PushRow(detail, pill) { LineSpacing = 6 };
        return Ui.Pad(Ui.Box(Ui.VStack(6,
            press,
            Ui.HStack(8, StoryParts.StatusPill(epic.Status), Ui.Fill(StoryParts.ProgressBar(epic.Pct)), Ui.Text($"{epic.Pct}%", 11.5, T.Muted)),
            info), T.Bg, 8, T.Line), 10);

        // Sets the epic's release through SetStory, using the epic's id and the account's people.
        void Move(string r) => StoryParts.Run(() => Model.SetStory(epic.Id, App.Account.People, release: r), "Couldn't save that");
    }

    /// <summary>The small trigger-less date picker.</summary>
    static Microsoft.UI.Xaml.FrameworkElement DateButton(string label, string? date, Action<string> pick)
    {
        var calendar = new CalendarView { SelectionMode = CalendarViewSelectionMode.Single };
        // When the current date parses, it is preselected and the calendar opens on it.
        if (Days.Date(date) is { } d) { calendar.SelectedDates.Add(new DateTimeOffset(d)); calendar.SetDisplayDate(new DateTimeOffset(d)); }
        var flyout = new Flyout { Content = calendar };
        // Selection changes that add no date are ignored. Otherwise the flyout hides before the
        // picked date is passed on as an ISO string.
        calendar.SelectedDatesChanged += (_, e) => { if (e.AddedDates.Count == 0) return; flyout.Hide(); pick(Days.Iso(e.AddedDates[0].Date)); };
        var chip = Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(5, Ui.Icon("\uE787", 11, T.Ink), Ui.Text(label, 12, T.Ink))), null, 6, T.Line), 8, 0), 24);
        // The chip's click action is empty, because pressing it opens the calendar flyout.
        return new Press(chip, () => { }, bg: T.Hover, radius: 6) { Flyout = flyout };
    }
}
