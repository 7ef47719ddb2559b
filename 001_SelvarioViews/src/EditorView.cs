using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// The content: tabs across the top, the open file below.
/// Home (the file tree) is tab one and can't close; everything else lives in tabs.
/// </summary>
sealed class EditorView : View
{
    readonly ProjectView host;
    FrameworkElement? home;
    bool approving;

    // One screen per open file, kept alive (and hidden) across tab switches.
    readonly Dictionary<string, FileScreen> screens = [];
    // The view browsers (backlog, board, sprints, roadmap, coding) are tabs too, kept
    // alive the same way.
    readonly Dictionary<string, FrameworkElement> views = [];

    public EditorView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
    }

    ProjectModel Model => host.Model;

    /// <summary>
    /// A rebuild happens when the docs stamp, the loaded flag or the error changes. Tab choice and
    /// version picks are not in this signature.
    /// </summary>
    protected override object Signature() => (Model.DocsStamp, Model.Loaded, Model.Error);
    /// <summary>
    /// Below 640 pixels is the narrow band, where Breadcrumb drops button titles and keeps only
    /// icons.
    /// </summary>
    protected override int Band(double width) => width < 640 ? 0 : 1;

    protected override UIElement Build()
    {
        FrameworkElement content;
        var tab = host.Active;
        if (!Model.Loaded)
        {
            content = Model.Error is { } e
                ? Kit.LoadFailed($"Couldn't open {Model.Project.Name}", e, Model.Load)
                : Kit.PageSkeleton();
        }
        else if (tab.Kind == "view")
        {
            // Views are cached by tab id for the same reason. The cache is never pruned, so
            // closing a view tab keeps its element.
            if (!views.TryGetValue(tab.Id, out var v)) views[tab.Id] = v = ProjectViews.View(tab.Id, host);
            content = Keep(v);
        }
        else if (tab.FileId is { } fid && Model.Files.TryGetValue(fid, out var file))
        {
            // A screen is created once per file id and reused, so its state survives tab switches.
            // Update refreshes it on every build.
            if (!screens.TryGetValue(fid, out var s)) screens[fid] = s = new FileScreen(host, fid);
            // Screens for files that no longer exist are dropped here. This runs only while a file
            // tab shows, so stale screens can stay until then.
            foreach (var k in screens.Keys.Where(k => !Model.Files.ContainsKey(k)).ToList())
                screens.Remove(k);
            s.Update();
            content = Ui.VStack(0,
                Breadcrumb(file),
                Ui.Fill((FrameworkElement)Keep(s)));
        }
        else if (tab.Kind == "file")
        {
            content = Ui.CenterV<Grid>(Ui.CenterH<Grid>(Ui.VStack(10,
                Ui.CenterH<FontIcon>(Ui.Icon("\uE8A5", 28, T.Muted)),
                Ui.CenterH<TextBlock>(Ui.Text("This file is gone", 15, T.Ink, weight: Ui.Semibold)),
                Ui.CenterH<TextBlock>(Ui.Text("It was moved or deleted.", 13, T.Muted)))));
        }
        else content = Keep(home ??= ProjectViews.Home(host));

        return Ui.Box(Ui.VStack(0, TabBar(), Ui.Clipped(Ui.Fill(Ui.Box(content)))), T.Bg);
    }

    FrameworkElement TabBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Home is part of the row it belongs to — pinned, but as much a tab as the rest.
        row.Children.Add(Tab("Home", "\uE80F", host.Active == Pick.Home, false, pinned: true,
            () => host.Select(Pick.Home), () => { }));
        // The active tab's child index, taken as it is added; 0 when it adds none.
        var at = 0;
        foreach (var t in host.Tabs)
        {
            var n = row.Children.Count;
            if (t.FileId is { } fid)
            {
                if (Model.Files.TryGetValue(fid, out var f))
                    row.Children.Add(Tab(f.Name, G.Of(f), host.Active == t, Marks.Of(Model, f) is not null, false,
                        () => host.Select(t), () => host.CloseTab(t)));
            }
            else if (t.Kind == "view")
                row.Children.Add(Tab(ProjectView.ViewTitle(t.Id), ProjectView.ViewGlyph(t.Id), host.Active == t, false, false,
                    () => host.Select(t), () => host.CloseTab(t)));
            if (host.Active == t && row.Children.Count > n) at = n;
        }
        // Every view in one menu, instead of a controller bar that eats scroll width.
        Press plus = new(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE710", 11, T.Muted))), 34), 40), () => { }, null, T.Hover);
        plus.Flyout = Menus.Flyout(
            Menus.Item("Backlog", () => host.Show("backlog"), "\uE8FD"),
            Menus.Item("Board", host.OpenBoard, "\uE8A9"),
            Menus.Item("Sprints", () => host.Show("sprints"), "\uE787"),
            Menus.Item("Roadmap", () => host.Show("roadmap"), "\uE7C1"),
            Menus.Line(),
            Menus.Item("Coding", () => host.Show("coding"), "\uE943"));
        var add = Ui.Tip(plus, "Open the backlog, board, sprints, roadmap or coding");
        row.Children.Add(add);

        // When the row is too narrow the middle scrolls sideways instead of shrinking,
        // so the tab you're in is pulled into view when the bar loads.
        var scroll = new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled };
        scroll.Loaded += (_, __) =>
        {
            // The home tab is child 0, and an active tab that isn't in the row leaves 0, so nothing
            // is scrolled. A file tab whose file is gone adds no child, so the index was counted
            // from the children added. The bounds check only keeps the lookup in range.
            if (at > 0 && at < row.Children.Count && row.Children[at] is FrameworkElement tab)
                tab.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        };
        return Ui.VStack(0, Ui.H(Ui.Box(scroll, T.Side), 39), Ui.Line());
    }

    static FrameworkElement Tab(string title, string glyph, bool on, bool dot, bool pinned,
        Action select, Action close)
    {
        // Titles over 30 characters keep 14 at each end around "…". A 40-character name becomes 14
        // + 1 + 14 = 29 characters, and the full title stays in the tooltip.
        var label = title.Length <= 30 ? title
            : title[..14] + "…" + title[^14..];
        // The close control keeps its position at the right edge whatever the tab shows there.
        FrameworkElement end = pinned ? Ui.W(Ui.Icon("\uE718", 10, T.Muted), 16)
            : on ? Buttons.Icon("\uE711", close, "Close", s: 8, width: 16) as FrameworkElement
                : dot ? Ui.W(Ui.CenterH(Ui.Dot(7, T.Amber)), 16) : new Border { Width = 16 };
        var inner = Ui.Pad(Ui.HStack(7, Ui.Icon(glyph, 12.5, on ? T.Ink : T.Muted),
            Ui.Tip(Ui.Text(label, 13.5, on ? dot ? T.Amber : T.Ink : T.Text2), title), end), 16, 0);
        var content = Ui.ZStack(inner,
            on ? Ui.Top(Ui.H(Ui.Box(null, T.Brand), 2)) : null,
            Ui.Right(Ui.Line(vertical: true)));
        Press tab = new(Ui.H(content, 39), select,
            on ? T.Bg : null, on ? T.Bg : T.Hover);
        // Middle-click closes any tab but home, which passes a no-op close.
        if (!pinned) tab.PointerReleased += (_, e) =>
        {
            if (e.GetCurrentPoint(tab).Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.MiddleButtonReleased)
                close();
        };
        // An unfocused tab shows its title, not an empty spot; the close control lives at
        // the right edge and appears when you point at the tab — whatever else was there.
        if (!pinned && !on && end is not Press)
        {
            var hoverClose = Ui.Hidden(Buttons.Icon("\uE711", close, "Close", s: 8, width: 16), true);
            inner.Children.Add(hoverClose);
            Grid.SetColumn(hoverClose, 2);
            tab.PointerEntered += (_, _) => { Ui.Hidden(hoverClose, false); Ui.Hidden(end, true); };
            tab.PointerExited += (_, _) => { Ui.Hidden(hoverClose, true); Ui.Hidden(end, false); };
        }
        return tab;
    }

    // What you're looking at, and what else you can look at.
    FrameworkElement Breadcrumb(FileRow file)
    {
        var versions = Model.Versions.GetValueOrDefault(file.Id) ?? [];
        var latest = versions.LastOrDefault();
        var approved = versions.LastOrDefault(v => !v.IsDraft);
        // A version picked by the user wins. Otherwise the latest is shown, and current is null
        // when the file has no versions.
        var current = host.Shown.TryGetValue(file.Id, out var c) ? c
            : latest?.VersionNumber;
        bool narrow = ActualWidth is > 0 and < 640;

        var parts = new List<string> { Model.Project.Slug };
        parts.AddRange(Tree.Path(Model.Files, file.Id));

        var ending = new List<UIElement>();
        if (file.Kind == "markdown" && latest is not null)
        {
            // Where you're reading, and what the line you can deliver looks like.
            Grid version = Ui.HStack(0,
                approved is not null && approved.VersionNumber != latest.VersionNumber
                    ? Segment($"v{approved.VersionNumber}", current == approved.VersionNumber, false,
                        () => host.ShowVersion(file.Id, approved.VersionNumber)) : null,
                Segment(latest.IsDraft ? $"v{latest.VersionNumber} draft" : $"v{latest.VersionNumber}",
                    current == latest.VersionNumber, latest.IsDraft, () => host.ShowVersion(file.Id, latest.VersionNumber)));
            ending.Add(Ui.Clipped(Ui.Box(version, null, 7, T.LineStrong)));
        }

        if (file.Kind == "markdown" && versions.FirstOrDefault(v => v.VersionNumber == current) is { } shownV
            && versions.Any(v => v.VersionNumber < shownV.VersionNumber))
        {
            // Show or hide what changed since the version before the one shown.
            var on = DocChanges.On(shownV, versions, host.Changes.TryGetValue(file.Id, out var fv) ? fv : null);
            // prev is the nearest older version, which is not always shownV minus one. The Any
            // check above guarantees one exists, so 0 is never shown.
            var prev = versions.LastOrDefault(v => v.VersionNumber < shownV.VersionNumber)?.VersionNumber ?? 0;
            ending.Add(BarButton(narrow ? null : "Changes", "\uE8AB",
                on ? "Hide what changed" : $"Show what changed since v{prev}",
                on, () => host.ShowChanges(file.Id, !on)));
        }

        // What you're looking at isn't always the current version. To deliver an old one is to
        // start a new draft from its text.
        if (file.Kind == "markdown" && latest is not null && current is { } cur
            && cur != latest.VersionNumber && Roles_.CanEdit(Model.Roles))
        {
            // Start again from this one.
            ending.Add(BarButton(narrow ? null : $"Restore v{cur}", "\uE81C",
                $"Make v{cur} the draft again", false, async () =>
                {
                    // After a restore the shown pick is cleared, so the view follows the new
                    // latest draft.
                    try { await Model.Restore(file.Id, cur); host.ShowVersion(file.Id, null); }
                    catch (Exception e) { Alert.Show("Couldn't restore that version", e.Message); }
                }));
        }

        // Opening the page on the web.
        ending.Add(BarButton(null, "\uE774", "Open on the web", false, () =>
        {
            var link = App.Account.LinkFor(Model.Project, Tree.Path(Model.Files, file.Id));
            // The launch is not awaited. Nothing happens when no link can be made.
            if (link is not null) _ = Windows.System.Launcher.LaunchUriAsync(link.Web(Backend.Config.Site));
        }));

        if (file.Kind == "markdown" && latest is not null && latest.IsDraft
            && Roles_.CanApprove(Model.Roles, file.DocRole))
        {
            ending.Add(Buttons.Lime($"Approve v{latest.VersionNumber}", async () =>
            {
                // approving is stored on the view so the rebuilt button shows busy during the
                // await. The reset comes after the catch, so a failure also clears it.
                approving = true; Invalidate();
                try { await Model.Approve(file.Id); }
                catch (Exception e) { Alert.Show("Couldn't approve", e.Message); }
                approving = false; Invalidate();
            }, busy: approving));
        }

        // The crumbs take the leftover width and the buttons keep their size. Crumbs then shortens
        // itself to whatever width is left.
        FrameworkElement bar = Ui.HStack(6, [Ui.Fill(new Crumbs(parts)), .. ending]);

        return Ui.VStack(0, Ui.H(Ui.Box(Ui.Pad(bar, 20, 0, 16, 0), T.Bg), 39), Ui.Line());
    }

    static FrameworkElement Segment(string title, bool on, bool draft, Action pick)
        => new Press(Ui.H(Ui.Pad(Ui.CenterV(Ui.Text(title, 13, draft ? T.Amber : on ? T.Ink : T.Muted)),
            11, 0), 28), pick, on ? T.Hover : T.Bg, T.Hover);

    /// <summary>A chrome button at the same size as the app's other buttons.</summary>
    static FrameworkElement BarButton(string? title, string glyph, string tip, bool on, Action click)
        => Ui.Tip(new Press(Ui.MinW(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.CenterH(
            Ui.HStack(6, Ui.Icon(glyph, 13, T.Text2), title is null ? null : Ui.Text(title, 13, T.Text2)))),
            radius: 7, stroke: T.LineStrong), title is null ? 0 : 10, 0), 28), 28),
            click, on ? T.Active : T.Bg, on ? T.Active : T.Hover, radius: 7), tip);
}

/// <summary>The page's crumbs as one line that fits, shortened from the front with "…".</summary>
sealed class Crumbs : Grid
{
    readonly List<string> parts;
    double laidFor = -1;

    public Crumbs(List<string> parts)
    {
        this.parts = parts;
        SizeChanged += (_, e) => Lay(e.NewSize.Width);
        // A first layout at a width no path reaches, so the full path shows until the real size
        // arrives.
        Lay(10_000);
        Ui.Clipped(this);
    }

    static FrameworkElement Row(IReadOnlyList<string> parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0) row.Children.Add(Ui.Icon("\uE76C", 9, T.Muted));
            // The file's own name stands out; what leads there is muted.
            row.Children.Add(Ui.Text(parts[i], 13, i == parts.Count - 1 ? T.Ink : T.Muted));
        }
        return row;
    }

    void Lay(double width)
    {
        // SizeChanged fires on every pixel of a resize. A change under one pixel keeps the current
        // row, so the candidates are not measured and rebuilt again.
        if (Math.Abs(width - laidFor) < 1) return;
        laidFor = width;
        // From the whole path down to the file name; the first that fits is shown.
        var candidates = new List<IReadOnlyList<string>> { parts };
        // With three or more parts there is a middle step, "…" plus the parent and the file. With
        // two parts that would only repeat the full path.
        if (parts.Count > 2) candidates.Add(["…", .. parts.TakeLast(2)]);
        if (parts.Count > 1) candidates.Add(["…", parts[^1]]);
        foreach (var candidate in candidates)
        {
            var row = Row(candidate);
            row.Measure(new(double.PositiveInfinity, 40));
            // Candidates run from longest to shortest, and the last one is taken even when it
            // doesn't fit. So a row is always laid, as long as parts is not empty.
            if (row.DesiredSize.Width <= width || candidate == candidates[^1])
            {
                Children.Clear();
                // When even the last candidate doesn't fit, only the file's name is shown.
                Children.Add(candidate == candidates[^1] && row.DesiredSize.Width > width
                    ? Ui.CenterV(Ui.Text(parts[^1], 13, T.Ink))
                    : row);
                return;
            }
        }
    }
}
