/*
 * Renders the account's project dashboard: a top bar with the current workspace and a search
 * field, a workspace sidebar, and a page with a greeting, pending approvals, filterable project
 * cards and recent activity. On each Build the view asks the overview model to load once the
 * account has loaded and its set of project ids has changed. Page then reads that model's needs,
 * cards and activity, narrowed to projects in the selected workspace. The selected workspace id is
 * kept in Prefs, while the filter, search text and composer live on the instance; handlers change
 * them and call Invalidate. Layout choices come from the page width, using the same thresholds in
 * Band and Page.
 */
namespace Selvario.Views;

using Selvario.Core;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;



public sealed class DashboardView : View
{
    readonly Selvario.Core.Overview overview;
    readonly bool live; // drives the engine; explicit models supply only themselves
    readonly TextBox search = Kit.BareField("Find a project", 13.5);
    Filter filter = Filter.All;
    StartComposer composer;   // one instance across renders so the typed prompt survives
    /// <summary>
    /// The comma-joined project ids the overview was last loaded for, so that Build reloads only
    /// when that set changes.
    /// </summary>
    string loadedFor = "";

    public DashboardView(Selvario.Core.Overview overview = null)
    {
        this.overview = overview ?? Selvario.Core.Overview.Shared;
        // Decided from the argument, not the field, because the field is never null after the line
        // above.
        live = overview == null;
        Watch(App.Account);
        Watch(this.overview);
        // Every keystroke renders again, so the name filter in Page follows the text as it is
        // typed.
        search.TextChanged += (_, _) => Invalidate();
    }

    /// <summary>
    /// Static and backed by Prefs, so every DashboardView shares one selection; it reads as empty
    /// when nothing is stored.
    /// </summary>
    public static string WorkspaceId { get => Prefs.Get("workspace") ?? ""; set => Prefs.Set("workspace", value); }

    /// <summary>
    /// Falls back to the first workspace when the stored id matches none, for example when it is
    /// empty, and is null only when the account has no workspaces.
    /// </summary>
    Workspace Workspace =>
        App.Account.Workspaces.FirstOrDefault(w => w.Id == WorkspaceId) ?? App.Account.Workspaces.FirstOrDefault();

    /// <summary>
    /// Keeps only projects the current person is a member of. With a null workspace the comparison
    /// is against a null id, so only projects with no workspace id pass.
    /// </summary>
    List<Project> ProjectsIn(Workspace w) =>
        App.Account.Projects.Where(p => p.WorkspaceId == w?.Id && p.Member(App.Account.MeId) != null).ToList();

    /// <summary>
    /// Worked example: a width of 1320 gives min(1180, 1071) - 72 = 999.
    /// </summary>
    static double PageWidth(double width) => Math.Min(1180, width - 249) - 72;

    protected override int Band(double width)
    {
        var page = PageWidth(width);
        var side = page >= 860;
        var main = side ? page - 352 : page;
        // Packs three flags into bits: 1 when activity sits beside the main column, 2 when the
        // main column fits two card columns, and 4 when the header buttons fit beside the
        // greeting. For width 1320 (page 999) the main column is 647, giving 1|2|4 = 7; for width
        // 900 (page 579) the result is 0. Page recomputes the same three flags.
        return (side ? 1 : 0) | (main >= 592 ? 2 : 0) | (page >= 640 ? 4 : 0);
    }

    protected override UIElement Build()
    {
        var account = App.Account;
        var key = string.Join(",", account.Projects.Select(p => p.Id));
        // Loading is skipped for an explicitly supplied overview and until the account is loaded.
        // It is repeated only when projects are added, removed or reordered.
        if (live && account.Loaded && key != loadedFor) { loadedFor = key; overview.Load(account); }

        // While the account is loading, Page is not built at all.
        var content = account.Loaded ? Ui.Scroll(Page()) : Kit.AccountLoading(account);

        var body = Ui.Panes(0,
            Ui.W(Sidebar(), 248),
            Ui.Line(),
            Ui.Fill(Ui.Box(content, paint: T.Bg)));

        return Ui.Box(Ui.VStack(0, Bar(), Ui.Fill(body)), paint: T.Bg);
    }

    UIElement Bar()
    {
        var w = Workspace;
        var crumb = Ui.HStack(10,
            TopBar.Brand(),
            w == null ? null : Ui.Text("/", 18, T.LineStrong, FontWeights.Light),
            w == null ? null : Ui.HStack(7, Pictures.WorkspaceTile(w, 22), Ui.Text(w.Name, 14, T.Ink, Ui.Medium)));
        // The local name hides the field. The field's TextBox is passed through Keep on each
        // render instead of being recreated, and the query is read from it.
        var search = App.Window.Interactive(
            Ui.MaxW(
                Ui.MinW(Kit.SearchBox(Keep(this.search), 30), 150),
                360));
        return TopBar.Frame(crumb, search, TopBar.AccountMenu());
    }

    FrameworkElement Sidebar()
    {
        var account = App.Account;
        // Builds one row per workspace, each with a context menu, and adds the invite item only
        // for admins. The count uses ProjectsIn, so it covers only projects the current person
        // belongs to.
        var rows = account.Workspaces.Select(w => Menus.WithMenu(
            WorkspaceRow(w, w.Id == Workspace?.Id, ProjectsIn(w).Count),
            Menus.Flyout(
                Menus.Item("Workspace settings…", () => Sheets.WorkspaceSettings(w), "\uE713"),
                account.IsAdmin(w) ? Menus.Item("Invite people…", () => Sheets.Invite(w), "\uE8FA") : null))).ToArray();

        var create = new Press(Ui.H(
            Ui.Pad(Ui.HStack(10,
                Ui.W(Ui.Icon("\uE710", 12, T.Text2), 28),
                Ui.Text("Create a workspace", 13, T.Text2),
                Ui.Spacer()), 8, 0), 34),
            () => Sheets.NewWorkspace(id => { WorkspaceId = id; Invalidate(); }),
            pressPaint: T.Hover, corner: 8);

        return Ui.Box(Ui.VStack(0,
            Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Spacing(Ui.Text("WORKSPACES", 11, T.Muted, Ui.Semibold), 0.8))), 16, 0), 40),
            Ui.Fill(Ui.Scroll(Ui.Pad(Ui.VStack(2, rows), 8, 0))),
            Ui.Line(false),
            Ui.Pad(create, 8)),
            paint: T.Side);
    }

    UIElement WorkspaceRow(Workspace w, bool selected, int projects)
    {
        var people = App.Account.MemberCount(w);
        // Shows a label such as "1 project · 3 people". Choosing a workspace also resets the
        // filter to All.
        return new Press(
            Ui.H(Ui.Pad(Ui.HStack(10,
                Pictures.WorkspaceTile(w, 28),
                Ui.Fill(Ui.VStack(1,
                    Ui.Text(w.Name, 13.5, T.Ink, Ui.Medium),
                    Ui.Text($"{projects} {(projects == 1 ? "project" : "projects")} · {people} {(people == 1 ? "person" : "people")}", 12, T.Muted)))), 8, 0), 48),
            () => { WorkspaceId = w.Id; filter = Filter.All; Invalidate(); },
            selected ? T.Active : null, selected ? T.Active : T.Hover, 8);
    }

    UIElement Page()
    {
        var account = App.Account;
        var w = Workspace;
        var projects = ProjectsIn(w);
        var query = search.Text.Trim();
        // Only the card grid honours the role filter and the trimmed, culture-aware
        // case-insensitive query. The summary, needs, unread count, activity and filter counts
        // below all use every project in the workspace.
        var mine = projects
            .Where(p => Test(filter, p.Member(account.MeId)?.Roles ?? []))
            .Where(p => query.Length == 0 || p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        var ids = projects.Select(p => p.Id).ToHashSet();
        var needs = overview.Needs.Where(n => ids.Contains(n.Project.Id)).ToList();
        // Projects that have no card yet add 0 to the unread total.
        var unread = projects.Sum(p => overview.Cards.GetValueOrDefault(p.Id)?.Unread ?? 0);
        // Keeps the first nine entries in the overview's own order.
        var activity = overview.Activity.Where(x => ids.Contains(x.Project.Id)).Take(9).ToList();

        // Before the first layout ActualWidth is 0, so a width of 1320 is assumed.
        var page = PageWidth(ActualWidth > 0 ? ActualWidth : 1320);
        var side = page >= 860;
        var narrow = (side ? page - 352 : page) < 592;   // the main column alone
        var wide = page >= 640;      // the buttons fit beside the greeting

        // greeting + summary, and the workspace buttons that hang off it
        var greeting = Ui.VStack(6,
            Ui.Spacing(Ui.Text(Greeting(), 28, T.Ink, Ui.Semibold), -0.4),
            SummaryLine(projects.Count, needs.Count, unread));
        // When wide, the buttons are bottom-aligned to the right of the greeting; otherwise they
        // wrap onto their own row beneath it.
        UIElement head = wide
            ? Ui.HStack(16, Ui.Bottom(greeting), Ui.Spacer(), Ui.Bottom(Ui.HStack(12, HeaderButtons(w).ToArray())))
            : Ui.VStack(16,
                greeting,
                Ui.HStack(12, [.. HeaderButtons(w), Ui.Spacer()]));

        // what needs you in this workspace
        var attention = needs.Count == 0 ? null
            : Kit.Section("Needs you", "across projects", Kit.Lined(needs.Take(5).Select(NeedRow)));

        // Each segment is labelled with the number of workspace projects that pass that filter,
        // whatever the search text is.
        var filters = Kit.Segmented(Enum.GetValues<Filter>()
            .Select(f => (f, f.ToString(), (int?)projects.Count(p => Test(f, p.Member(account.MeId)?.Roles ?? [])))), filter,
            f => { filter = f; Invalidate(); });

        UIElement grid;
        // There are three cases: an empty workspace shows the start composer; projects hidden by
        // the filter or search show a message; otherwise matching cards appear followed by a New
        // project card.
        if (projects.Count == 0)
        {
            // The composer is rebuilt only when the workspace changes, so switching workspaces
            // drops a prompt that was typed for another one.
            if (composer == null || composer.WorkspaceId != w?.Id)
                composer = Sheets.StartComposer(w?.Id, () => Sheets.NewProject(w?.Id));
            grid = Keep(composer);
        }
        else if (mine.Count == 0)
            grid = Kit.Empty("No projects match.");
        else
            grid = Cards(narrow ? 1 : 2, 12,
                [.. mine.Select(p => ProjectCard(p, overview.Cards.GetValueOrDefault(p.Id),
                    needs.Count(n => n.Project.Id == p.Id))), NewCard()]);

        var work = Ui.VStack(32,
            attention,
            Ui.VStack(12,
                Ui.HStack(12, Ui.Text("Your projects", 15, T.Ink, Ui.Semibold), filters, Ui.Spacer()),
                grid));

        var recentRows = new List<UIElement>();
        // Four skeleton rows stand in for activity until the overview has loaded.
        if (!overview.Loaded)
            recentRows.Add(Ui.Pad(Ui.VStack(14, Enumerable.Range(0, 4).Select(_ =>
                (UIElement)Ui.HStack(10,
                    Kit.Skeleton(20, 20, 5),
                    Ui.Fill(Ui.VStack(6,
                        Kit.Skeleton(double.NaN, 10, 6),
                        Kit.Skeleton(120, 10, 6))))).ToArray()), 14));
        else if (activity.Count == 0)
            recentRows.Add(Ui.Pad(Ui.Text("Nothing yet.", 13, T.Muted), 14));
        // Rows are appended in every case, so any activity already present follows the skeleton.
        recentRows.AddRange(activity.Select(x => ActivityRow(x.Project, x.Item2)));
        var recent = Kit.Section("Recent activity", null, recentRows.ToArray());

        UIElement body = side
            ? Ui.HStackTop(32, Ui.Fill(work), Ui.W(recent, 320))
            : Ui.VStack(32, work, recent);

        // Width is capped at 1180, with a deeper bottom padding than on the other sides.
        return Ui.MaxW(Ui.Pad(Ui.Box(Ui.VStack(32, head, body)), 36, 36, 36, 60), 1180);
    }

    IEnumerable<UIElement> HeaderButtons(Workspace w)
    {
        if (w != null)
        {
            var admin = App.Account.IsAdmin(w);
            // Non-admins get a People button that opens the same settings sheet; only admins get
            // Invite.
            yield return Outline(admin ? "Settings" : "People", admin ? "\uE713" : "\uE716", () => Sheets.WorkspaceSettings(w));
            if (admin) yield return Outline("Invite", "\uE8FA", () => Sheets.Invite(w));
        }
        // Always the last button, and also the only one when there is no workspace. The workspace
        // is resolved at click time.
        yield return Buttons.Lime("New project", () => Sheets.NewProject(Workspace?.Id), icon: "\uE710");
    }

    static Press Outline(string title, string glyph, Action click) => new(
        Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.HStack(8, Ui.Icon(glyph, 13, T.Ink), Ui.Text(title, 14, T.Ink, Ui.Medium)))), corner: 10, b: T.LineStrong), 16, 0), 38),
        click, T.Bg, T.Hover, 10);

    static string Greeting()
    {
        // Uses the local hour: 0–11 is morning, 12–17 is afternoon and 18–23 is evening. The first
        // name is added only when Me is set.
        var hour = DateTime.Now.Hour;
        var part = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        return App.Account.Me is { } me ? $"{part}, {me.First}" : part;
    }

    UIElement SummaryLine(int projects, int needs, int unread)
    {
        // A skeleton is shown until the overview loads, but only when there are projects whose
        // figures would be missing.
        if (!overview.Loaded && projects > 0) return Ui.Margin(Kit.Skeleton(320, 13, 6), 0, 3, 0, 3);
        // Example: 3 projects, 1 need and no unread messages gives "You're in 3 projects. 1 thing
        // needs you."
        var parts =
            $"You're in {projects} {(projects == 1 ? "project" : "projects")}. " +
            $"{(needs == 0 ? "Nothing needs you right now" : $"{needs} {(needs == 1 ? "thing needs" : "things need")} you")}" +
            $"{(unread == 0 ? "" : $", and Selvario has {unread} new {(unread == 1 ? "message" : "messages")}")}.";
        // Replaces the whole sentence when there are no projects, so needs and unread are not
        // mentioned.
        if (projects == 0) parts = "You're not in any projects here yet.";
        return Ui.Text(parts, 14.5, T.Text2, wrap: true);
    }

    /// <summary>
    /// The note is added after the author only when it is non-empty. Clicking opens the project at
    /// the file the approval concerns.
    /// </summary>
    static UIElement NeedRow(Selvario.Core.Overview.Need n) => new Press(
        Ui.Pad(Ui.HStack(12,
            Ui.Dot(7, T.Amber),
            Ui.Fill(Ui.VStack(2,
                Ui.Text($"Approve {n.Name} v{n.V}", 13.5, T.Ink, Ui.Medium, lines: 2),
                Ui.Text(n.Author + " drafted it" + (n.Note.Length == 0 ? "" : " · " + n.Note), 12.5, T.Muted))),
            Ui.Right(Ui.MaxW(
                Ui.HStack(6, Pictures.ProjectTile(n.Project, 18), Ui.Text(n.Project.Name, 12, T.Muted)),
                200)),
            Ui.Icon("\uE72A", 12, T.Muted)), 16, 12),
        () => App.Router.Show(n.Project, new Router.Target(FileId: n.FileId)),
        pressPaint: T.Faded(T.Hover, 0.6));

    static UIElement ActivityRow(Project p, Activity act)
    {
        // The actor's name and the action text are separate runs in one text block, capped at two
        // lines.
        var line = Ui.Runs(13, (act.Who, T.Ink, Ui.Medium), (" " + act.Text, T.Text2, FontWeights.Normal));
        line.MaxLines = 2;
        return Ui.Margin(new Press(
            Ui.Pad(Ui.HStackTop(10,
                Pictures.ProjectTile(p, 20),
                Ui.Fill(line),
                Ui.Text(When.Ago(act.Date), 11.5, T.Muted)), 10, 8),
            () => App.Router.Show(p, new Router.Target(FileId: act.FileId)),
            pressPaint: T.Faded(T.Hover, 0.6), corner: 8), 4, 0, 4, 0);
    }

    UIElement ProjectCard(Project p, Selvario.Core.Overview.Card card, int needs)
    {
        var account = App.Account;

        var identity = Ui.HStackTop(12,
            Pictures.ProjectTile(p, 40),
            Ui.Fill(Ui.VStack(3,
                Ui.Text(p.Name, 15, T.Ink, Ui.Semibold),
                Ui.MinH(Ui.LineHeight(Ui.Text(string.IsNullOrEmpty(p.Description) ? "No description yet." : p.Description,
                    12.5, T.Muted, lines: 2), 17), 34))));

        // the people
        var roles = p.Member(account.MeId)?.Roles ?? [];
        // A "You" label followed by one badge per role the current person holds in this project.
        var you = new List<UIElement> { Ui.Text("You", 12, T.Muted) };
        you.AddRange(roles.Select(r => Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(r.Short(), 10.5, T.BrandText, Ui.Semibold)),
            T.BrandSoft, 9), 6, 0), 18)));
        var who = Ui.HStack(6, you.ToArray());

        // the footer: what it needs and how much there is to read
        var footer = Ui.HStack(10,
            needs > 0 ? Ui.HStack(4, Ui.Dot(6, T.Brand), Ui.Text($"{needs} {(needs == 1 ? "needs" : "need")} you", 12, T.Ink, Ui.Medium)) : null,
            card is { Unread: > 0 } ? Ui.HStack(4, Ui.Icon("\uE8BD", 12, T.Text2), Ui.Text($"{card.Unread}", 12, T.Text2)) : null,
            Kit.Faces(p.Members.Take(4).Select(m => account.People.GetValueOrDefault(m.PersonId)), 20));

        var col = Ui.VStack(16,
            identity,
            Progress(card),
            Ui.Spacer(),   // the flexible child, so the footer stays on the bottom edge whatever one card's description costs
            Ui.VStack(8,
                Ui.Line(false),
                new PushRow(who, footer),
                card?.Last is { } last
                    ? Ui.Text($"{last.Who} {last.Text} · {When.Ago(last.Date)}", 11.5, T.Muted)
                    : null));

        // The minimum height keeps cards in a row even when descriptions or footers differ.
        var box = Ui.MinH(Ui.Box(Ui.Pad(col, 16), T.Panel, 12, T.Line), 210);
        var wrap = new Press(box, () => App.Router.Show(p), corner: 12);
        // hovering prefetches the project
        wrap.PointerEntered += (_, _) => { box.BorderBrush = T.LineStrong; ProjectModel.Prefetch(p, account.MeId); };
        wrap.PointerExited += (_, _) => box.BorderBrush = T.Line;
        return wrap;
    }

    /// <summary>Where the project is and how far through it.</summary>
    static UIElement Progress(Selvario.Core.Overview.Card card)
    {
        // A skeleton is shown until the card exists, has loaded and has phases, so the indexing
        // below always has a phase to read.
        if (card == null || !card.Loaded || card.Phases.Count == 0)
            return Ui.VStack(8,
                Kit.Skeleton(120, 12, 6),
                Kit.Skeleton(double.NaN, 6, 3),
                Kit.Skeleton(180, 10, 6));

        // PhaseIndex is used directly to index Phases, so it must lie within the list.
        var at = card.PhaseIndex;
        var count = $"phase {at + 1} of {card.Phases.Count}";
        var reading = card.Sprint is { } sprint
            ? Ui.HStack(8,
                Ui.Text($"{sprint} · {card.SprintPct ?? 0}%", 12.5, T.Ink, Ui.Medium),
                Ui.Text(card.Phases[at].Label + " phase", 12.5, T.Muted))
            : Ui.HStack(8,
                Ui.Text(card.Phases[at].Label, 12.5, T.Ink, Ui.Medium),
                Ui.Text($"{count} · no sprint yet", 12.5, T.Muted));

        UIElement bar;
        // A known sprint percentage draws one continuous bar; without one, each phase gets an
        // equal cell.
        if (card.SprintPct is { } pct)
            bar = Bar(pct, 6);
        else
        {
            var strip = new Grid { ColumnSpacing = 2, Height = 6 };
            foreach (var (i, phase) in card.Phases.Index())
            {
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Example with four phases and at = 2: cells 0 and 1 are solid, cell 2 is faded
                // and cell 3 is pale. A later phase marked Done is still drawn solid.
                var mark = i < at || phase.State == PhaseState.Done ? T.BrandText
                    : i == at ? T.Faded(T.BrandText, 0.45) : T.Active;
                var cell = Ui.Tip(Ui.Box(null, mark, 3), phase.Label);
                Grid.SetColumn(cell, i);
                strip.Children.Add(cell);
            }
            bar = strip;
        }

        return Ui.VStack(8,
            reading,
            bar,
            Ui.Text(card.Milestone is { } next ? "Next: " + next : "No milestones yet", 12, T.Muted));
    }

    /// <summary>A sprint's progress, drawn as two columns.</summary>
    public static FrameworkElement Bar(int pct, double height = 6)
    {
        var grid = new Grid { Height = height };
        // The two star columns split the width pct to (100 - pct); for example, 30 gives 30* and
        // 70*, and values outside 0–100 are clamped first.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(pct, 0, 100), GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - Math.Clamp(pct, 0, 100), GridUnitType.Star) });
        var done = Ui.Box(null, T.Active, height / 2);
        // The pale track spans both columns, and the brand fill added next stays in column 0, so
        // it covers only the done share.
        Grid.SetColumnSpan(done, 2);
        grid.Children.Add(done);
        grid.Children.Add(Ui.Box(null, T.BrandText, height / 2));
        return grid;
    }

    UIElement NewCard() => new Press(
        Ui.MinH(Kit.Dashed(Ui.CenterV(Ui.VStack(8,
            Ui.CenterH(Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE710", 14, T.Muted))), T.Hover, 18), 36), 36)),
            Ui.CenterH(Ui.Text("New project", 13.5, T.Muted)))), 12), 210),
        () => Sheets.NewProject(Workspace?.Id),
        pressPaint: T.Faded(T.Hover, 0.5), corner: 12);

    /// <summary>
    /// Places items row-major, adding an auto-height row at the start of each row. For example,
    /// five items in two columns land in rows 0, 0, 1, 1, 2. Every item must be a FrameworkElement
    /// or the cast fails.
    /// </summary>
    static Grid Cards(int columns, double spacing, UIElement[] items)
    {
        var grid = new Grid { ColumnSpacing = spacing, RowSpacing = spacing };
        for (var i = 0; i < columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < items.Length; i++)
        {
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow((FrameworkElement)items[i], i / columns);
            Grid.SetColumn((FrameworkElement)items[i], i % columns);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    enum Filter { All, Leading, Building, Following }

    // who counts as what, on the dashboard: leader and editor are it; anyone with
    // their hands on the project is building it; an observer alone only watches
    static bool Test(Filter f, IReadOnlyList<Role> roles) => f switch
    {
        Filter.Leading => roles.Contains(Role.Po) || roles.Contains(Role.Pm),
        Filter.Building => roles.Any(r => r is not Role.Po and not Role.Pm and not Role.Stakeholder),
        Filter.Following => roles.All(r => r == Role.Stakeholder),
        _ => true,
    };
}
