/*
 * Builds the backlog page from the host's project model: a header with story, epic and point
 * totals, a progress bar, status chips beside or above the search box, an optional inline row for
 * adding a story or epic, and the story list. The list and the page share one test, Match, which
 * reads the current Filter and Query. Start opens the add row by setting adding and rebuilding the
 * page. Commit closes the row at once, then creates the item asynchronously and opens it in the
 * host. The search and title boxes are fields created once, so every rebuild reuses the same
 * instances and their text.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// The backlog page: heading, progress bar, status filters and search, an inline row for a new
/// story or epic, and the list of stories.
/// </summary>
internal sealed class BacklogView : View
{
    /// <summary>
    /// The owning project view; it supplies the model and opens a newly created item.
    /// </summary>
    private readonly ProjectView host;
    /// <summary>
    /// Null means all statuses; otherwise only stories whose status equals this exact string match.
    /// </summary>
    internal string? Filter;
    private readonly TextBox search = Kit.BareField("Search key, title, owner", 12.5);
    private readonly TextBox title = Kit.BareField("", 14);
    /// <summary>
    /// Null while no add row is open; EpicKey is empty for a story outside any epic.
    /// </summary>
    private (bool Epic, string EpicKey)? adding;
    private readonly BacklogList list;
    /// <summary>
    /// The Add button of the current add row; null until the first row is built.
    /// </summary>
    private Press? add;

    public BacklogView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
        list = new(this, host);
        search.TextChanged += (_, _) => list.Invalidate();
        title.TextChanged += (_, _) => Enable();
        title.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(); }
            else if (e.Key == VirtualKey.Escape) { e.Handled = true; Cancel(); }
        };
        Typing.Follow(search);
        Typing.Follow(title);
    }

    /// <summary>
    /// A value tuple compares by value, so a change in either the docs stamp or the loaded flag
    /// gives a different signature.
    /// </summary>
    protected override object Signature() => (Model.DocsStamp, Model.Loaded);

    // One band with the filters beside the search, one with them stacked.
    protected override int Band(double width) => Math.Min(width, 1080) - 56 >= 640 ? 1 : 0;

    private ProjectModel Model => host.Model;
    /// <summary>
    /// Empty after trimming means every story passes the search part of Match; lowercasing here and
    /// on the haystack makes the search case-insensitive.
    /// </summary>
    internal string Query => search.Text.Trim().ToLowerInvariant();

    internal bool Editable => Model.Roles.CanEdit();

    /// <summary>One story against the filters — shared by the list, so both agree on what is in.</summary>
    internal bool Match(StoryRow st) => (Filter == null || st.Meta.Status == Filter)
        && (Query.Length == 0 || $"{st.Meta.Key} {st.Title} {Model.OwnerName(st.Meta.Owner, App.Account.People)}"
            .ToLowerInvariant().Contains(Query));

    /// <summary>
    /// Before layout ActualWidth is 0, so 1000 is assumed: 1000 - 56 = 944, which puts the filters
    /// beside the search.
    /// </summary>
    protected override UIElement Build()
    {
        // The content width, measured as Band measures it.
        var width = Math.Min(ActualWidth > 0 ? ActualWidth : 1000, 1080) - 56;
        var stories = Model.AllStories;
        var epics = Model.AllEpics;
        var points = stories.Sum(s => s.Meta.Points);
        var done = stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
        var doneStories = stories.Count(s => s.Meta.Status == "done");
        // Progress goes by points when any exist, else by story count; the int cast truncates.
        // Points 5, 3, 0 with the 5 done gives 5/8 = 62.5, shown as 62. No points and 2 of 4 done
        // gives 50. No stories gives 0 and avoids dividing by zero.
        var progress = stories.Count == 0 ? 0
            : points > 0 ? (int)(done / (double)points * 100) : (int)(doneStories / (double)stories.Count * 100);

        // The New epic action appears only for members who can edit.
        var header = Planner.Header("Backlog",
            $"{Planner.Plural(stories.Count, "story", "stories")} · {Planner.Plural(epics.Count, "epic", "epics")} · {done} of {points} points done · {(Model.ActiveSprint is { } sprint ? sprint.Name + " is running" : "no sprint yet")}",
            Editable ? Planner.SmallButton("New epic", () => Start(true, "")) : null);

        // Filter chips and search. Typing in the search only refreshes the list.
        var chips = Ui.Flow(6, [
            Planner.Chip("All", null, stories.Count, Filter == null, () => Pick(null)),
            ..StoryStatus.All.Select(st => Planner.Chip(StoryStatus.Label(st), StoryParts.StatusColor(st),
                stories.Count(x => x.Meta.Status == st), Filter == st, () => Pick(st)))]);
        // This local shadows the field, so the text box itself is reached through this.search.
        var search = Ui.H(Ui.Pad(Ui.Box(Ui.HStack(6,
            Ui.Icon("\uE721", 11, T.Muted), Ui.Fill(Keep(this.search))), null, 7, T.Line), 8, 0), 28);
        // The same 640 threshold as Band, so the chosen band and this layout agree.
        FrameworkElement filters = width >= 640
            ? Ui.HStackTop(12, Ui.Fill(chips), Ui.W(search, 220))
            : Ui.VStack(10, chips, search);

        List<UIElement> rows = [header,
            StoryParts.Reading(StoryParts.ProgressBar(progress), 420),
            filters];
        // The add row sits between the filters and the list.
        if (adding is { } a) rows.Add(NewRow(a));
        rows.Add(Keep(list));
        // Invalidated on every build, so the list re-applies Match with the current Filter.
        list.Invalidate();
        return Ui.Box(Ui.Scroll(Ui.Left(Ui.MaxW(Ui.Pad(Ui.VStack(16, [.. rows]), 28), 1080))), T.Bg);
    }

    private void Pick(string? status) { Filter = status; Invalidate(); }

    /// <summary>Opens the inline row for a new story or epic and focuses its title.</summary>
    internal void Start(bool epic, string epicKey)
    {
        adding = (epic, epicKey);
        title.Text = "";
        Invalidate();
        // Focus is queued on the dispatcher rather than set directly, so it runs after the current
        // handler returns.
        DispatcherQueue.TryEnqueue(() => title.Focus(FocusState.Programmatic));
    }

    private void Cancel() { adding = null; Invalidate(); }
    /// <summary>
    /// Dims the Add button to 0.45 and disables it while the title is blank.
    /// </summary>
    private void Enable()
    {
        if (add is null) return;
        var on = title.Text.Trim().Length > 0;
        add.IsEnabled = on;
        add.Opacity = on ? 1 : 0.45;
    }

    /// <summary>
    /// A new Add button is made on every build and stored in add, so Enable always targets the
    /// visible one.
    /// </summary>
    private FrameworkElement NewRow((bool Epic, string EpicKey) a)
    {
        title.PlaceholderText = a.Epic ? "What's the epic about?"
            : a.EpicKey.Length == 0 ? "What's the story about?"
            : "A story in " + a.EpicKey + ": what's it about?";
        add = Buttons.Lime("Add", Commit);
        Enable();
        return Ui.Box(Ui.H(Ui.Pad(Ui.HStack(10, Ui.Icon(a.Epic ? "\uE7C1" : "\uE9D5", 14, T.Muted),
            Ui.Fill(Keep(title)), add, Buttons.Link("Cancel", Cancel)), 14, 0), 46), T.Panel, 12, T.Faded(T.BrandText, 0.5));
    }

    private void Commit()
    {
        // Does nothing without an open row or with a blank title, so Enter on an empty field is
        // ignored.
        if (adding is not (var epic, var epicKey) || title.Text.Trim().Length == 0) return;
        var value = title.Text;
        // The row is cleared before the async work starts, so a second Enter finds adding null and
        // cannot create a duplicate.
        adding = null;
        Invalidate();
        StoryParts.Run(async () =>
        {
            // An empty epic key is passed as null, which creates the story outside any epic.
            var key = await Model.CreateStory(epic ? "epic" : "story", value, epicKey.Length == 0 ? null : epicKey);
            host.Open(key);
        }, "Couldn't add that");
    }
}
