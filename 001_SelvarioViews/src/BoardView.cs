/*
 * Shows the stories of the active sprint, or every story when no sprint is active, as a board with
 * one column per status, and lets users drag cards between columns to change their status. Rows
 * supplies the stories to both Signature and Build. Build clears the shared columns list, and
 * ColumnFor adds each column box to it, so SizeChanged can resize the columns without rebuilding.
 * A card's drag carries Prefix plus the story id as text. The column's Drop handler parses that
 * text, checks the story again and calls Model.SetStatus.
 */
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Microsoft.UI.Text;

namespace Selvario.Views;

sealed class BoardView : View
{
    /// <summary>
    /// Marks drag text as a story id, so that text dropped from anywhere else is ignored.
    /// </summary>
    const string Prefix = "selvario-story:";
    readonly ProjectView host;
    /// <summary>
    /// Holds only the column boxes from the latest Build, because Build clears it before recreating
    /// them.
    /// </summary>
    readonly List<FrameworkElement> columns = [];

    public BoardView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
        SizeChanged += delegate
        {
            foreach (var column in columns) column.Width = Column();
        };
    }

    ProjectModel Model => host.Model;

    List<StoryRow> Rows()
    {
        var sprint = Model.ActiveSprint;
        if (sprint == null) return Model.AllStories;
        return Planning.Stories(Model.Files, Model.Versions, sprint.Number);
    }

    /// <summary>
    /// Combines every field a card shows with the epics, the sprint fact, the roles and Loaded into
    /// one tuple, so a change in any of them gives a different value.
    /// </summary>
    protected override object Signature() => (
        string.Join("|", Rows().Select(r => $"{r.Id} {r.Title} {r.Meta.Status} {r.Meta.Points} {r.Meta.Owner} {r.Meta.Note} {r.Meta.Epic}")),
        string.Join("|", Model.AllEpics.Select(e => e.Key + " " + e.Title)),
        Model.Facts["sprint"]?.ToJsonString(),
        string.Join(",", Model.Roles),
        Model.Loaded);

    /// <summary>
    /// Band is 0 below 600 pixels wide and 1 otherwise.
    /// </summary>
    protected override int Band(double width) => width < 600 ? 0 : 1;

    double Column()
    {
        var width = ActualWidth > 0 ? ActualWidth : 1200;
        // Before layout measures the view, the width defaults to 1200. At 1200 the result is
        // (1200-104)/5 = 219.2, which is inside the 196–300 clamp. At 500 wide the result is
        // max(200, 404) = 404, so one column fills the view.
        return width < 600 ? Math.Max(200, width - 56 - 40) : Math.Min(300, Math.Max(196, (width - 56 - 48) / 5));
    }

    protected override UIElement Build()
    {
        var sprint = Model.ActiveSprint;
        var rows = Rows();
        var committed = rows.Sum(r => r.Meta.Points);
        var done = rows.Where(r => r.Meta.Status == "done").Sum(r => r.Meta.Points);
        var epicTitle = new Dictionary<string, string>();
        // TryAdd keeps the first title among keys that differ only in case, matching the
        // lowercased lookup in ColumnFor.
        foreach (var epic in Model.AllEpics) epicTitle.TryAdd(epic.Key.ToLowerInvariant(), epic.Title);
        // With an End date this counts the days from today to End. Without one it counts the
        // remaining entries of sprint.Days after Today, so 10 days with Today at 3 gives 6. Both
        // are floored at 0.
        var daysLeft = sprint != null ? (sprint.End is { Length: > 0 } ? Math.Max(0, Days.Between(Days.Today, sprint.End)) : Math.Max(0, sprint.Days.Count - 1 - sprint.Today)) : 0;
        var line = sprint == null ? "No sprint is running, so the board shows every story" : $"{done} of {committed} points done · {Planner.Plural(daysLeft, "day", "days")} left";
        var move = Permissions.Can(Model.Roles, new Act.MoveStory(Mine: false)) ? "Drag cards to change status" : !Roles_.CanEdit(Model.Roles) ? "Read-only" : "You can move your own stories";
        var header = Ui.Pad(Planner.Header(sprint?.Name ?? "All work", line, Ui.Text(move, 12, T.Muted)), 28, 0);

        // This must run before the columns are rebuilt, or stale boxes would keep being resized.
        columns.Clear();
        // Columns follow the order of StoryStatus.All, so a story whose status is not in that list
        // appears in no column.
        var board = Ui.HStackTop(12, StoryStatus.All.Select(status => (UIElement)ColumnFor(status, rows.Where(r => r.Meta.Status == status).ToList(), epicTitle)).ToArray());
        var scroller = new ScrollViewer
        {
            Content = Ui.Pad(board, 28, 0, 28, 8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        return Ui.Box(Ui.Scroll(Ui.Pad(Ui.VStack(16, [header, scroller]), 0, 28), false), T.Bg);
    }

    /// A column accepts a drop anywhere over its lane and over any card in it,
    /// so putting a story into an already-full section is never a precise aim.
    FrameworkElement ColumnFor(string status, List<StoryRow> cards, Dictionary<string, string> epicTitle)
    {
        var column = Ui.HStack(6, Ui.Dot(7, StoryParts.StatusColor(status)),
            Ui.Text(StoryStatus.Label(status), 13, T.Ink, weight: Ui.Semibold),
            Ui.Text($"{cards.Count}", 12, T.Muted),
            Ui.Spacer(),
            Ui.Text($"{cards.Sum(c => c.Meta.Points)} pt", 11.5, T.Muted));

        var content = new List<UIElement> { Ui.Pad(column, 4, 0) };
        // The epic label is the epic's title when its key is known and the raw key otherwise.
        content.AddRange(cards.Select(c => (FrameworkElement)Card(c, c.Meta.Epic is { } e
            ? (epicTitle.GetValueOrDefault(e.ToLowerInvariant()) ?? e)
            : null)));
        // A spacer keeps an empty column tall enough to aim a drop at.
        if (cards.Count == 0) content.Add(new Border { Height = 60 });

        Border? box = null;
        // box is assigned below before any drag event can fire.
        void Lit(bool on)
        {
            box!.Background = on ? T.BrandSoft : T.Side;
            box.BorderBrush = on ? T.Faded(T.BrandText, 0.5) : T.Line;
        }
        box = Ui.Pad(Ui.Box(Ui.VStack(8, [.. content]), T.Side, 12, T.Line), 10);
        box.MinHeight = 420;
        box.Width = Column();
        box.VerticalAlignment = VerticalAlignment.Top;
        columns.Add(box);
        box.AllowDrop = true;
        box.DragOver += (_, e) =>
        {
            // Payloads that are not text are not accepted, so the column stays unlit for them.
            if (!e.DataView.Contains(StandardDataFormats.Text)) return;
            e.AcceptedOperation = DataPackageOperation.Move;
            e.DragUIOverride.IsCaptionVisible = false;
            e.Handled = true;
            Lit(true);
        };
        box.DragLeave += (_, _) => Lit(false);
        box.Drop += async (_, e) =>
        {
            e.Handled = true;
            Lit(false);
            var raw = e.DataView.Contains(StandardDataFormats.Text) ? await e.DataView.GetTextAsync() : null;
            // Drops are ignored for foreign text, unknown ids, a status that is already set, and
            // stories the user may not move.
            if (raw is null || !raw.StartsWith(Prefix)) return;
            var id = raw[Prefix.Length..];
            var story = Model.Files.GetValueOrDefault(id)?.Story;
            if (story is null || story.Status == status || !Planner.CanMove(Model, story)) return;
            StoryParts.Run(() => Model.SetStatus(id, status, App.Account.People), "Couldn't save that");
        };
        return box;
    }

    FrameworkElement Card(StoryRow story, string? epic)
    {
        var m = story.Meta;
        // An avatar is shown only for owners who are project members and known in People.
        // Otherwise the first word of OwnerName is shown, or nothing when Owner is empty.
        var person = Model.Project.Members.Any(x => x.PersonId == m.Owner) ? App.Account.People.GetValueOrDefault(m.Owner) : null;
        // Two tellers of the same about who owns it would only disagree.
        FrameworkElement? owner = person != null
            ? Ui.Tip(Pictures.Avatar(person), person.Name)
            : m.Owner.Length > 0 ? Ui.Text(Model.OwnerName(m.Owner, App.Account.People).Split(' ')[0], 11, T.Muted) : null;
        var column = Ui.VStack(8,
            Ui.HStack(0, Ui.Text(m.Key, 11.5, T.Muted, font: T.Mono), Ui.Spacer(), Ui.Text($"{m.Points}pt", 11.5, T.Muted, font: T.Mono)),
            Ui.Text(story.Title, 13, T.Ink, weight: Ui.Medium, lines: 3),
            string.IsNullOrEmpty(m.Note) ? null : Ui.Text(m.Note, 11.5, T.Amber, lines: 2),
            epic == null && owner == null ? null : Ui.HStack(6, epic == null ? null : Ui.Text(epic, 11, T.Muted), Ui.Spacer(), owner));
        var box = Ui.Pad(Ui.Box(column, T.Panel, 8, T.Line), 10);
        var press = new Press(box, () => host.Open(story.Id), radius: 8);
        press.PointerEntered += (_, _) => box.BorderBrush = T.LineStrong;
        press.PointerExited += (_, _) => box.BorderBrush = T.Line;
        // Only cards the user may move can be dragged. Their text is Prefix plus the id, which the
        // Drop handler parses.
        if (Planner.CanMove(Model, m))
        {
            press.CanDrag = true;
            press.DragStarting += (_, e) =>
            {
                e.Data.SetText(Prefix + story.Id);
                e.Data.RequestedOperation = DataPackageOperation.Move;
            };
        }
        return press;
    }
}
