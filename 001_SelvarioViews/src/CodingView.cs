using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>The project's one switch for Selvario Coding, with the repository, the
/// base and the dev box size. Members and guests see a one-line summary; nobody but
/// the tech lead, the PM and an admin gets the form.</summary>
internal sealed class CodingSetup : View
{
    private readonly ProjectView host;
    private bool enabled;
    private bool open;
    private bool saving;
    private string connectorId;
    private string repo;
    private string size;
    private string failure;
    // Repositories come from the connection itself, loaded when a connection is
    // picked; null is the unanswered state, an empty list an answered one that shows
    // nothing. 'reposFor' pins a load to the connection it asked for, so a slow
    // answer can't land on a newer selection.
    private List<string> repos;
    private string reposError;
    private string reposFor;
    private readonly TextBox baseField = CodingKit.Input("The repository's default branch");
    private readonly TextBox repoField = CodingKit.Input("");

    public CodingSetup(ProjectView host)
    {
        this.host = host;
        Watch(host.Model.Connectors);
        Watch(host.Model.Coding);
        var c = host.Model.Coding.Settings;
        enabled = c?.Enabled ?? false;
        // With no saved setting the first usable connection is preselected; with none at all the
        // id is "" and Form loads no repositories.
        connectorId = c?.ConnectorId ?? Connections.FirstOrDefault()?.Id ?? "";
        repo = c?.Repo ?? "";
        baseField.Text = c?.BaseBranch ?? "";
        size = c?.BoxSize ?? "small";
        // A project that isn't switched on opens straight to the form; one that is shows the
        // summary until Settings is pressed.
        open = !(c?.Enabled ?? false);
        // Typed text survives a rebuild.
        repoField.TextChanged += (_, _) => repo = repoField.Text.Trim();
    }

    private ProjectModel M => host.Model;
    private CodeSettings Settings => M.Coding.Settings;
    /// <summary>
    /// Only repository providers whose connection reports "connected" qualify; a null list counts
    /// as no connections.
    /// </summary>
    private List<Connector> Connections => (M.Connectors.List ?? new List<Connector>())
        .Where(c => CodeBox.RepoProviders.Contains(c.Provider) && c.Status == "connected").ToList();
    /// <summary>
    /// Someone not found among the project's members never gets the form.
    /// </summary>
    private bool CanSetUp =>
        M.Project.Member(M.MeId) is { } me &&
        (me.Admin || me.Roles.Contains(Role.TechLead) || me.Roles.Contains(Role.Pm));
    private string Provider => Connections.FirstOrDefault(c => c.Id == connectorId)?.Provider;

    /// <summary>
    /// 32 is taken off the width before the bands: 600 wide leaves 568, band 2; 520 leaves 488,
    /// band 1; anything under 512 is band 0.
    /// </summary>
    protected override int Band(double width) => width - 32 >= 560 ? 2 : width - 32 >= 480 ? 1 : 0;
    /// <summary>
    /// Before layout the width is 0, so the widest band is assumed.
    /// </summary>
    private int Wide => ActualWidth > 0 ? Band(ActualWidth) : 2;

    /// <summary>
    /// Both conditions are checked, so a member whose open flag is set still sees only the summary.
    /// </summary>
    protected override UIElement Build() => open && CanSetUp ? Form() : Summary();

    private FrameworkElement Summary()
    {
        var s = Settings;
        var who = s?.UpdatedBy is { } by && App.Account.People.GetValueOrDefault(by) is { Name: { } n }
            ? " · switched on by " + n.Split(' ')[0] : "";
        var line = s?.Enabled == true
            ? $"On · {s.Repo ?? ""} · {CodeBox.Label(s.BoxSize)} box{who}"
            : "Off. Selvario doesn't write code in this project.";
        return Ui.Pad(Ui.Box(Ui.HStack(12,
            Ui.Dot(8, s?.Enabled == true ? T.Green : T.LineStrong),
            Ui.Fill(Ui.Text(line, 13, T.Ink, wrap: true)),
            !CanSetUp ? s?.Enabled == true ? null
                : Ui.MaxW(Ui.Text("The tech lead or the PM switches it on here.", 13, T.Muted, wrap: true), 300)
                : Buttons.Quiet("Settings", () => { open = true; Invalidate(); })),
            T.Panel, 12, T.Line), 16, 12);
    }

    private FrameworkElement Form()
    {
        // A load runs only when the picked connection differs from the one last asked for, so
        // rebuilding the form doesn't refetch; switching connections triggers a fresh load and
        // clears the list.
        if (connectorId.Length > 0 && reposFor != connectorId)
        {
            LoadRepos();
        }
        var wide = Wide;
        var check = enabled
            ? Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(
                Ui.Icon("\uE73E", 10, T.Bg))), T.BrandText, 3, thick: 1), 15), 15)
            : Ui.H(Ui.W(Ui.Box(null, null, 3, T.Muted, 1.5), 15), 15);

        var toggle = new Press(Ui.HStackTop(10,
            Ui.Margin(check, 0, 2, 0, 0),
            Ui.Fill(Ui.VStack(2,
                Ui.Text("Selvario may push branches and open draft pull requests", 13, T.Ink, Ui.Medium, wrap: true),
                Ui.Text("Only its own selvario/ branches. It never touches the main branch and never merges; your team reviews every pull request.",
                    13, T.Text2, wrap: true)))),
            () => { enabled = !enabled; Invalidate(); });

        var connection = Field("Connection", CodingKit.Select(
            Connections.FirstOrDefault(c => c.Id == connectorId) is { } cur ? ConnectionName(cur) : "Choose a connection",
            Menus.Flyout(Connections.Select(c => Menus.Radio(ConnectionName(c), "connection",
                    c.Id == connectorId,
                    () => { connectorId = c.Id; Invalidate(); })).ToArray())));

        // The repository is picked from the list the connection can see. A field
        // stands in while the list loads or when it fails, so a name can still be typed.
        FrameworkElement repoPick;
        if (repos is { } listed)
        {
            repoPick = CodingKit.Select(listed.Count == 0 ? "No repositories this connection can see"
                : repo.Length > 0 ? repo : "Choose a repository",
                Menus.Flyout(listed.Select(r => Menus.Radio(r, "repo", r == repo,
                    () => { repo = r; Invalidate(); })).ToArray()));
        }
        else
        {
            repoField.PlaceholderText = reposError != null ? "owner/name" : "Loading…";
            // Assigned only on a difference, since setting Text fires TextChanged and would move
            // the caret during typing.
            if (repoField.Text != repo)
            {
                repoField.Text = repo;
            }
            repoPick = Keep(repoField);
        }
        var repository = Field("Repository", Ui.VStack(4, repoPick,
            reposError is { } e ? Ui.Text(e, 11.5, T.Red, wrap: true) : null));

        var start = new Grid();
        start.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 380 });
        start.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        start.Children.Add(Field("Branch to start from", Keep(baseField)));

        var sizes = CodeBox.Sizes.Select(b =>
        {
            var on = size == b.Item1;
            return (FrameworkElement)new Press(Ui.Pad(Ui.Box(Ui.VStack(2,
                Ui.HStack(8, CodingKit.Ring(on, 12), Ui.Text(b.Item2, 13, T.Ink, Ui.Medium)),
                Ui.Text($"{b.Item3} · {b.Item4} credits an hour while running", 12, T.Muted, wrap: true)),
                null, 8, on ? T.Ink : T.Line), 12, 8), () => { size = b.Item1; Invalidate(); },
                null, T.Faded(T.Hover, 0.5), 8);
        }).ToList();
        var box = Ui.VStack(6,
            CodingKit.Label("Dev box"),
            CodingKit.Columns(wide == 2 ? 3 : 1, 8, 8, sizes),
            Ui.Text($"One box for the project, shared by its sessions ({M.Coding.Limit} at once on your plan). It switches itself off when nothing runs, and a new size applies the next time it starts.",
                12, T.Muted, wrap: true));

        var pr = Ui.LineHeight(Ui.Text(
            "Author: the person who pressed Implement\nCo-authored-by: Selvario <agent@selvario.example>\n\nDraft " +
            CodeBox.PrWord(Provider) + ": \"Implemented by Selvario for <first name> from <story key>\"",
            11.5, T.Ink, null, true, 0, T.Mono), 17);
        var author = Ui.VStack(4,
            CodingKit.Label("Commits and pull requests"),
            Ui.Pad(Ui.Box(Ui.Selectable(pr), T.Faded(T.Hover, 0.6), 6, thick: 1), 12, 8));

        // Connection and repository sit side by side from band 1 up; the dev box cards need band 2
        // for three columns.
        var whos = CodingKit.Columns(wide >= 1 ? 2 : 1, 12, 12, [connection, repository]);

        // Save is blocked while saving, and when switching on without a repository; switching off
        // needs no repository.
        var locked = !saving && (!enabled || repo.Length != 0);
        var save = Ui.HStack(8,
            Buttons.Lime("Save", Save, enabled: locked, busy: saving),
            Settings != null ? Buttons.Link("Cancel", () => { open = false; Invalidate(); }, 12.5, T.Muted) : null,
            Settings?.Enabled == true && !enabled
                ? Ui.Fill(Ui.Text("Running sessions stop and keep their work on their branches. Open drafts stay open.",
                    12, T.Muted, wrap: true)) : null);

        return Ui.Pad(Ui.Box(Ui.VStack(16,
            toggle, whos, start, box,
            author,
            failure is { } f ? Ui.Text(f, 12.5, T.Red, wrap: true) : null,
            save), T.Panel, 12, T.Line), 16);
    }

    private static string ConnectionName(Connector c) =>
        CodeBox.HostName(c.Provider) + (c.Setting("account") is { } who ? " · " + who : "");

    private static FrameworkElement Field(string label, FrameworkElement content) =>
        Ui.VStack(4, CodingKit.Label(label), content);

    private async void LoadRepos()
    {
        // The connection is captured before the await, so after it a mismatch with reposFor means
        // the user picked another connection and this answer is dropped.
        var id = connectorId;
        reposFor = id;
        // Clearing to null puts the form back into its typed-field state until the answer arrives.
        repos = null;
        reposError = null;
        // Nobody who can't pick is asking; a member opening a project loads nothing.
        if (!CanSetUp || !open)
        {
            return;
        }
        try
        {
            // Offline repos, where the model has them, stand in for the connection's listing.
            var listed = M.Coding.OfflineRepos ?? await ProjectCoding.Repos(id);
            // Checked again after the await because the picker may have moved on while the listing
            // was in flight.
            if (reposFor != id)
            {
                return;
            }
            repos = listed;
            // A committed repository survives a connection switch when the new
            // connection can see it under the same name, and the first listed one
            // takes the selection otherwise so saving asks nothing more.
            if (repo.Length == 0 || !listed.Contains(repo))
            {
                repo = listed.FirstOrDefault() ?? "";
            }
        }
        catch (Exception ex)
        {
            // A stale failure is dropped too, so an old error never shows under a newer
            // connection.
            if (reposFor != id)
            {
                return;
            }
            // repos stays null on failure, so the typed field remains and the error shows beneath
            // it.
            reposError = ex.Message;
        }
        Invalidate();
    }

    private async void Save()
    {
        // The flag disables Save before the await, so a second press can't send overlapping saves.
        saving = true;
        failure = null;
        Invalidate();
        try
        {
            var b = baseField.Text.Trim();
            // Empty strings go out as null, so a blank branch or repository clears the setting
            // rather than storing "".
            await M.Coding.SaveSettings(enabled, connectorId.Length > 0 ? connectorId : null,
                repo.Length > 0 ? repo : null, b.Length > 0 ? b : null, size);
            // The form stays open after switching off, so the Off state can be reviewed or
            // switched back on from here.
            if (enabled)
            {
                open = false;
            }
        }
        catch (Exception e) { failure = e.Message; }
        // Reached on success and on failure alike, so the button never stays busy.
        saving = false;
        Invalidate();
    }
}

/// <summary>The agent view of a story: the Implement button where it can start work,
/// the session (transcript, progress, Stop, retry) where one exists now or has before.</summary>
internal sealed class StoryCodingView : View
{
    private readonly ProjectView host;
    private readonly string fileId;
    private readonly ImplementButton implement;
    private readonly SessionPanel panel;

    public StoryCodingView(ProjectView host, string fileId)
    {
        this.host = host;
        this.fileId = fileId;
        implement = new ImplementButton(host, fileId);
        panel = new SessionPanel(host, fileId);
        Watch(host.Model.Coding);
        // Started on every load rather than once.
        Loaded += (_, _) => host.Model.Coding.Start(host.Model.Project.WorkspaceId);
    }

    /// <summary>Rebuild only when the view's shape moves (a session appears, a role
    /// changes); the button and the panel own their own updates, so a full rebuild per
    /// notice would tear the button's hover and the transcript's scroll state down for
    /// nothing.</summary>
    protected override object Signature() => (host.Model.Coding.SessionFor(fileId) != null,
        Roles_.CanEdit(host.Model.Roles));

    protected override UIElement Build()
    {
        var styles = Roles_.CanEdit(host.Model.Roles);
        var session = host.Model.Coding.SessionFor(fileId) != null;
        // The view collapses for readers on a story without a session, rather than leaving an
        // empty gap.
        Visibility = styles || session ? Visibility.Visible : Visibility.Collapsed;
        return Ui.VStack(12,
            styles ? Ui.Left(Keep(implement)) : null,
            session ? Keep(panel) : null);
    }
}
