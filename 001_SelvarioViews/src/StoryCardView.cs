/*
 * Builds the story and epic cards shown inside a project view, each reading the host's
 * ProjectModel and rebuilding when that watched model changes. Signature gathers the model values
 * a card draws from into a tuple, so a rebuild follows from a change in them. StoryCardView keeps
 * its two number fields, the start-work control and the session across rebuilds, and sends each
 * edit through Set to Model.SetStory with only the edited value given. ReleaseMenu builds the
 * release picker both cards use from Planning.ReleasesOf and saves a choice through SetStory.
 * EpicCardView lists progress, release and the epic's stories, with taps handed back to the host
 * to open them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;

namespace Selvario.Views;

/// A story's card. Every field applies as soon as it is edited. The
/// header carries the key, the status, any note, the source link and
/// the way to start work.
internal sealed class StoryCardView : View
{
    /// <summary>
    /// The host supplies the model, read fresh on every access, and Open and Show for moving to
    /// other cards or screens.
    /// </summary>
    private readonly ProjectView host;
    private readonly string id;

    /// <summary>
    /// Made once in the constructor and kept, so a rebuild does not replace a field being typed
    /// into.
    /// </summary>
    private readonly TextBox points;
    private readonly TextBox sprint;
    // Built once and kept across rebuilds.
    private FrameworkElement? implement;
    private FrameworkElement? session;

    public StoryCardView(ProjectView host, string id)
    {
        this.host = host;
        this.id = id;
        Watch(host.Model);

        // Each field saves only its own value through Set; the getter reads the current story and
        // falls back to 0 when it has none.
        points = StoryParts.NumberField(n => Set(points: n), () => Meta?.Points ?? 0);
        sprint = StoryParts.NumberField(n => Set(sprint: n), () => Meta?.Sprint ?? 0);
    }

    private ProjectModel Model => host.Model;
    /// <summary>
    /// Null when the file is gone or carries no story, which Build turns into an empty card.
    /// </summary>
    private StoryMeta? Meta => Model.Files.GetValueOrDefault(id)?.Story;
    /// <summary>
    /// Epic figures come only from the epic whose key matches the story's epic ignoring case, and
    /// are an empty string when none does.
    /// </summary>
    protected override object Signature() =>
        (Model.Files.GetValueOrDefault(id)?.StoryJson?.ToJsonString(),
         Model.Files.GetValueOrDefault(id)?.Source?.ToJsonString(),
         string.Join("|", Model.AllEpics.Select(e => $"{e.Key} {e.Title}")),
         Model.AllEpics.FirstOrDefault(e =>
            string.Equals(e.Key, Meta?.Epic, StringComparison.OrdinalIgnoreCase))
             is { } fe
            ? $"{fe.Pct} {fe.Stories.Count} {fe.Stories.Count(s => s.Meta.Status == "done")} {fe.Release}"
            : "",
         Model.Facts["releases"]?.ToJsonString(),
         Model.ActiveSprint?.Number,
         string.Join(",", Model.Roles),
         Model.Project.Members.Count);

    /// <summary>
    /// Worked example: width 700 gives Inner 632 and band 2, width 500 gives 468 and band 1, width
    /// 400 gives 368 and band 0.
    /// </summary>
    protected override int Band(double width) => Inner(width) >= 520 ? 2 : Inner(width) >= 380 ? 1 : 0;
    /// <summary>
    /// Caps at 664 and takes 32 off, so the cutoffs apply to the card's inner width.
    /// </summary>
    private static double Inner(double width) => Math.Min(width, 664) - 32;

    protected override UIElement Build()
    {
        if (Meta is not { } meta) return new Border();

        bool canEdit = Roles_.CanEdit(Model.Roles);
        var epics = Model.AllEpics;
        var epic = epics.FirstOrDefault(e =>
            string.Equals(e.Key, meta.Epic, StringComparison.OrdinalIgnoreCase));
        var people = Model.Project.Members
            .Select(m => App.Account.People.GetValueOrDefault(m.PersonId))
            .OfType<Person>().ToList();

        FrameworkElement Field(string label, FrameworkElement control) =>
            Ui.VStack(4, StoryParts.FieldLabel(label), control);

        var note = string.IsNullOrEmpty(meta.Note) ? null : meta.Note;
        // Before the first layout ActualWidth is 0, so 700 is assumed and the wide layout (632) is
        // built.
        double width = Inner(ActualWidth > 0 ? ActualWidth : 700);
        var source = StoryParts.SourceLink(Model.Files.GetValueOrDefault(id)?.Source);
        // Editors only; built once and kept across rebuilds.
        var beginWork = canEdit ? Keep(implement ??= ProjectViews.Implement(host, id)) : null;

        // Same cutoffs as Band: at 520 and up one row; from 380 to 519 start-work stays on the key
        // row and the note wraps below; under 380 start-work gets its own line.
        FrameworkElement header = width >= 520
            ? Ui.HStack(10, Ui.Text(meta.Key, 12.5, T.Ink, Ui.Medium, false, 0, T.Mono),
                // One line. The note drops to a line of its own where
                // the width runs out, and wraps there.
                StoryParts.StatusMenu(host, id, meta), note is null ? null
                    : Ui.Text(note, 12, T.Amber),
                Ui.Spacer(), source, beginWork)
            : Ui.VStack(8, Ui.HStack(10, Ui.Text(meta.Key, 12.5, T.Ink, Ui.Medium, false, 0, T.Mono),
                    StoryParts.StatusMenu(host, id, meta), Ui.Spacer(), source,
                    width >= 380 ? beginWork : null),
                note is null ? null : Ui.Text(note, 12, T.Amber, wrap: true),
                width < 380 && beginWork is not null
                    ? Ui.Left(beginWork) : null);

        // An owner that resolves to an empty name shows as Unassigned.
        string Owner() => Model.OwnerName(meta.Owner, App.Account.People) is var n && n.Length > 0
            ? n : "Unassigned";
        var ownerMenu = StoryParts.SmallMenu(
            title: Owner(),
            enabled: canEdit,
            items: [Menus.Item("Unassigned", () => Set(owner: "")),
                    ..people.Select(p => Menus.Item(p.Name, () => Set(owner: p.Id)))]);

        StoryParts.ShowNumber(points, meta.Points, "", canEdit);
        // The sprint field's empty text names the active sprint when there is one.
        StoryParts.ShowNumber(sprint, meta.Sprint,
            Model.ActiveSprint is { } a ? $"Backlog · now {a.Number}" : "Backlog", canEdit);
        // With no matching epic the raw key still shows, so a story tagged with an unknown epic
        // keeps its tag visible.
        string EpicTitle() => epic is null ? (meta.Epic ?? "No epic") : $"{epic.Key} · {epic.Title}";
        var epicMenu = StoryParts.SmallMenu(
            title: EpicTitle(),
            enabled: canEdit,
            items: [Menus.Item("No epic", () => Set(epic: "")),
                    ..epics.Select(e => Menus.Item($"{e.Key} · {e.Title}", () => Set(epic: e.Key)))]);

        // The epic's release is passed as the inherited value for the menu's first item.
        var release = ReleaseMenu.Of(host, id, meta.Release, epic?.Release, canEdit);

        // Five weighted columns when wide, two when not.
        var grid = StoryParts.FieldGrid(
            width >= 520 ? [1, 0.7, 0.8, 1.7, 1.3] : [1, 1],
            14,
            Field("Owner", ownerMenu),
            Field("Points", Keep(points)),
            Field("Sprint", Keep(sprint)),
            Field("Epic", epicMenu),
            Field("Release", release));

        // Where the story's epic stands; a tap opens the epic.
        FrameworkElement? epicRow = null;
        // Bar width is width minus 300, clamped to 40..180: 632 gives 180, 400 gives 100, 320
        // gives 40.
        if (epic is not null)
            epicRow = new Press(Ui.HStack(10,
                Ui.Text("Epic progress", 12, T.Muted),
                Ui.W(Ui.MinW(StoryParts.ProgressBar(epic.Pct), 40), Math.Clamp(width - 300, 40, 180)),
                Ui.Text($"{epic.Pct}% · {epic.Stories.Count(s => s.Meta.Status == "done")}/{epic.Stories.Count} stories",
                    12, T.Muted),
                Ui.Spacer()),
                onTap: () => host.Open(epic.Id));

        return StoryParts.Reading(Ui.Pad(Ui.Box(Ui.VStack(12,
            // The session is made once and kept across rebuilds.
            header, grid, epicRow, Keep(session ??= ProjectViews.Session(host, id))), T.Panel), 16, 14));
    }

    /// <summary>
    /// Only the named argument is set; the rest go to SetStory as null, and a failure is reported
    /// as "Couldn't save that".
    /// </summary>
    private void Set(string? owner = null, int? points = null, int? sprint = null, string? epic = null)
    {
        StoryParts.Run(() => Model.SetStory(id, App.Account.People, owner: owner, points: points,
            sprint: sprint, epic: epic), "Couldn't save that");
    }
}

/// The release a story is tagged for. A story inside an epic takes that
/// epic's release when it carries none — said, once, rather than left
/// implied.
internal static class ReleaseMenu
{
    /// <summary>
    /// value is the item's own release; inherited is the epic's, or null for an epic card.
    /// </summary>
    public static FrameworkElement Of(ProjectView host, string id, string? value,
        string? inherited, bool editable)
    {
        var m = host.Model;
        // Only the first part of the tuple ReleasesOf returns is used here, as the list of release
        // names.
        var options = Planning.ReleasesOf(m.Files, m.Versions, m.Facts).Item1
            .Select(r => r.Record.Name).ToList();
        // The first item saves an empty release, naming the inherited one when there is one.
        var items = new List<MenuFlyoutItemBase>
        {
            Menus.Item(inherited is null ? "No release" : $"From the epic ({inherited})",
                () => Apply("")),
        };
        // Keep a release that left the file selected rather than resetting
        // it behind the person's back.
        if (value is not null && !options.Contains(value))
            items.Add(Menus.Item(value, () => Apply(value)));
        items.AddRange(options.Select(n => Menus.Item(n, () => Apply(n))));

        void Apply(string release) => StoryParts.Run(() => m.SetStory(id, App.Account.People,
            release: release), "Couldn't save that");

        // The title shows the own release, else the inherited one marked "(epic)", else "No
        // release".
        return StoryParts.SmallMenu(value ?? (inherited is null ? "No release" : $"{inherited} (epic)"),
            editable, items);
    }
}

/// An epic's card: its progress, release and stories.
internal sealed class EpicCardView : View
{
    private readonly ProjectView host;
    private readonly string id;

    public EpicCardView(ProjectView host, string id)
    {
        this.host = host;
        this.id = id;
        Watch(host.Model);
    }

    private ProjectModel Model => host.Model;
    /// <summary>
    /// Takes each story's id, title, status and points, so a change to any story in the epic
    /// rebuilds the card.
    /// </summary>
    protected override object Signature() =>
        (Model.Files.GetValueOrDefault(id)?.StoryJson?.ToJsonString(),
         Model.Files.GetValueOrDefault(id)?.Source?.ToJsonString(),
         Model.AllEpics.FirstOrDefault(e => e.Id == id) is { } ex
            ? string.Join("|", ex.Stories.Select(s => $"{s.Id} {s.Title} {s.Meta.Status} {s.Meta.Points}"))
            : "",
         Model.Facts["releases"]?.ToJsonString(),
         string.Join(",", Model.Roles));

    /// <summary>
    /// Two bands, split at width 392.
    /// </summary>
    protected override int Band(double width) => width >= 392 ? 1 : 0;

    protected override UIElement Build()
    {
        var epic = Model.AllEpics.FirstOrDefault(e => e.Id == id);
        // Empty card when the file has no story or the id is not among the model's epics.
        if (Model.Files.GetValueOrDefault(id)?.Story is not { } meta || epic is null)
            return new Border();

        // Same inner width as the story card, narrow under 360; before layout ActualWidth is 0, so
        // the card starts wide.
        bool narrow = ActualWidth > 0
            && Math.Min(ActualWidth, 664) - 32 < 360;
        int done = epic.Stories.Count(s => s.Meta.Status == "done");
        var blocks = new List<UIElement> {
            Ui.HStack(10, Ui.Text(meta.Key, 12.5, T.Ink, Ui.Medium, false, 0, T.Mono),
                StoryParts.StatusPill(epic.Status), StoryParts.Capsule(Ui.CenterV(Ui.Text("Epic", 11.5, T.Text2)), null, 22),
                Ui.Spacer(), StoryParts.SourceLink(Model.Files.GetValueOrDefault(id)?.Source)),
            Ui.HStack(10, Ui.Fill(StoryParts.ProgressBar(epic.Pct)),
                Ui.Text($"{epic.Pct}%", 12.5, T.Ink)),
            Ui.VStack(4,
                StoryParts.FieldLabel("Release"),
                Ui.Left(Ui.MaxW(ReleaseMenu.Of(host, id, meta.Release, null,
                    Roles_.CanEdit(Model.Roles)), 260))),
            Ui.Text($"{epic.DonePoints} of {epic.Points} points done · {done} of {epic.Stories.Count}"
                + " stories done", 12, T.Muted, wrap: true),
        };
        // Each story row is preceded by a dividing line; an epic with no stories shows no list.
        if (epic.Stories.Count > 0)
            blocks.Add(Ui.VStack(0, epic.Stories.SelectMany(st =>
                    new UIElement[] { Ui.Line(), StoryParts.StoryLine(st, host.Open, narrow) }).ToArray()));
        // Leaves the card for the host's backlog screen.
        blocks.Add(Ui.Left(Buttons.Link("Open the backlog", () => host.Show("backlog"),
            color: T.BrandText)));
        return StoryParts.Reading(Ui.Pad(Ui.Box(Ui.VStack(12, blocks.ToArray()), T.Panel), 16, 14));
    }
}
