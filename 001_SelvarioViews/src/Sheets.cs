/*
 * Opens the app's small dialogs and runs the two ways of creating a project. StartComposer and
 * NewProjectForm both end in Sheets.StartProject, which creates the project through
 * Writes.CreateProject, reloads App.Account, finds the new project by its returned id and routes
 * to it. StartComposer takes one free-text description and derives the name from it unless the
 * user edits the name. NewProjectForm collects workspace, seed, roles and teammates explicitly.
 * Both block repeat submissions with a busy flag while the call runs and show any failure inline
 * instead of closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// The small dialogs that don't have a page: new project, invite.
/// </summary>
public static class Sheets
{
    public static void NewProject(string? workspaceId) => new NewProjectForm(workspaceId).Open();

    /// <summary>
    /// The closed handler is attached after Open, and the sheet is returned so callers can keep
    /// hold of it.
    /// </summary>
    public static Sheet Invite(Workspace w, Action? closed = null)
    {
        var sheet = new InviteForm(w).Open();
        if (closed != null) sheet.Closed += closed;
        return sheet;
    }

    public static void ProjectSettings(Project p) => new ProjectSettingsSheet(p).Open(600);
    public static void ProjectMembers(Project p) => new MembersSheet(p).Open(620);
    public static void WorkspaceSettings(Workspace w) => new WorkspaceSettingsSheet(w).Open(620);

    public static void NewWorkspace(Action<string> made) => new NewWorkspaceForm(made).Open();

    public static StartComposer StartComposer(string workspaceId, Action setUp) => new(workspaceId, setUp);

    /// <summary>Make the project, then open it once it has loaded.</summary>
    public static async Task StartProject(string name, string description, string seed,
        IEnumerable<Writes.NewMember> members, string? workspaceId, (string said, string full)? ask)
    {
        // The account is reloaded because the local Projects list won't hold the new id until
        // then; if it is still missing afterwards, a BackendException is thrown rather than
        // routing to nothing.
        var id = await Writes.CreateProject(name, description, seed, members, workspaceId);
        await App.Account.Load();
        var project = App.Account.Projects.FirstOrDefault(p => p.Id == id)
            ?? throw new BackendException("The project was made but hasn't loaded yet.");
        // Only the "starter" seed opens on the brief tab, and AskFirst is set exactly when an ask
        // pair was supplied.
        App.Router.Show(project, new(Tab: seed == "starter" ? "brief" : null, AskFirst: ask != null, Ask: ask));
    }

    public static MenuFlyoutItemBase[] PhotoItems()
    {
        var acc = App.Account;
        var path = acc.Me?.AvatarPath;
        // The path is captured once, when the menu is built. Remove(true) uses path!, which holds
        // because the remove entry only exists when path is non-null. Remove(false) passes the
        // path as it stands, including null. Errors are caught here because an async void method
        // has no caller to observe them.
        async void Remove(bool remove)
        {
            try
            {
                if (remove) { await People.RemoveImage(ImageKind.Person, acc.MeId, path!); await acc.Load(); }
                else await Images.Set(ImageKind.Person, acc.MeId, path);
            }
            catch (Exception e) { Form.Alert(remove ? "Couldn't remove your photo" : "Couldn't upload your photo", e.Message); }
        }
        // When there is no photo, the second entry is null, so the array always has two slots.
        return [
            Menus.Item(path == null ? "Add a photo…" : "Change photo…", () => Remove(false), "\uE8B9", true),
            path == null ? null : Menus.Item("Remove photo", () => Remove(true), "\uE711", true)
        ];
    }
}

/// <summary>What to build: one box to say it in. The name comes out of what you said.</summary>
public sealed class StartComposer : View
{
    public string WorkspaceId { get; }

    private readonly TextBox text = Form.Bare(Kit.BareField("Who it's for, what it should do, anything that's fixed already…", 14));
    private readonly TextBox name = Form.Bare(Kit.BareField("", 13));
    private readonly Action setUp;
    private bool named;       // someone has typed their own name, so it stops following
    private bool empty = true;
    private bool busy;
    private string? error;
    private Microsoft.UI.Xaml.Controls.Border? box;
    private string auto = "";

    static readonly string[] Examples =
    [
        "A partner portal where wholesale buyers place bulk orders and track refunds",
        "An app that replaces our Excel budget sheet, on phone and web",
        "Self-serve refunds in our merchant dashboard",
    ];

    public StartComposer(string workspaceId, Action setUp, string typed = "")
    {
        WorkspaceId = workspaceId;
        this.setUp = setUp;
        text.AcceptsReturn = true;
        text.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        text.MinHeight = 66;
        text.MaxHeight = 210;
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        Form.OnCtrlEnter(text, () => Start());
        // The name follows the description until it has been edited. Invalidate runs only when
        // emptiness flips, which is the only state the layout depends on: examples versus name
        // row, and whether Start is enabled.
        text.TextChanged += (_, _) => { if (!named) Sync(); if ((Said.Length == 0) != empty) { empty = Said.Length == 0; Invalidate(); } };
        text.GotFocus += (_, _) => { if (box != null) box.BorderBrush = T.Muted; };
        text.LostFocus += (_, _) => { if (box != null) box.BorderBrush = T.LineStrong; };

        name.Padding = new(8, 4, 8, 0);
        // Sync assigns auto before name.Text, so its own change compares equal and leaves named
        // false. Editing the name back to exactly the auto text makes it follow again.
        name.TextChanged += (_, _) => named = name.Text != auto;
        Form.OnEnter(name, () => Start());

        Form.FocusSoon(text);
        // Sync and empty are set explicitly so the initial state is correct whether or not setting
        // Text raises TextChanged here.
        text.Text = typed;
        Sync();
        empty = Said.Length == 0;
    }

    string Said => text.Text.Trim();

    void Sync() => name.Text = auto = Writes.ProjectName(text.Text);

    protected override UIElement Build()
    {
        // Input is locked while a start is in flight and re-enabled by the rebuild after it ends.
        text.IsEnabled = !busy;
        var header = Ui.HStack(10,
            Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uF4A5", 14, T.BrandText))), T.BrandSoft, 16, null, 1), 32), 32),
            Ui.Fill(Ui.VStack(2,
                Ui.Text("What are you building?", 15, T.Ink, Ui.Semibold),
                Ui.Text("Describe it, roughly. Selvario makes the project and starts on the brief.", 12.5, T.Text2, null, true))));
        var start = Ui.Tip(Buttons.Lime("Start", () => Start(), true, "\uE74A", Said.Length > 0, busy), "Start the project (Ctrl+Enter)");
        // The box is kept so the focus handlers can recolour its border without a rebuild; its
        // initial border still reflects the current focus.
        box = Ui.Pad(Ui.Box(
            Ui.VStack(0, this.Keep(text), Ui.Margin(Ui.HStack(6, Ui.Spacer(), start), 0, 8, 0, 0)),
            T.Bg, 12, text.FocusState != FocusState.Unfocused ? T.Muted : T.LineStrong, 1), 12);
        // The name appears once there's something to name; before that, a few example ideas
        // to pick from.
        UIElement below = Said.Length == 0
            ? Ui.Flow(6, Examples.Select<string, UIElement>(ex => Chip(ex, () =>
            {
                // Picking an example fills the text, focuses it and puts the caret at the end; the
                // resulting TextChanged swaps the chips for the name row.
                text.Text = ex; text.Focus(FocusState.Programmatic); text.SelectionStart = ex.Length;
            })).ToArray())
            : Ui.HStack(8, Ui.Text("Project name", 12.5, T.Text2), Ui.Fill(Ui.H(Ui.Box(this.Keep(name), T.Bg, 7, T.Line, 1), 28)));
        var shaped = Ui.Flow(4, Ui.Text("Want to pick roles and add your team first?", 12.5, T.Muted),
            new Press(Ui.VStack(1, Ui.Text("Set it up yourself", 12.5, T.Ink, Ui.Medium), Ui.H(Ui.Box(null, T.Brand, 0, null, 1), 2)), setUp) { });
        return Ui.Pad(Ui.Box(Ui.VStack(16, header, box, Form.Error(error, 12.5), below, shaped), T.Panel, 16, T.LineStrong, 1), 20);
    }

    static Press Chip(string title, Action click)
    {
        var chip = Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(title, 12.5, T.Text2)), T.Bg, 14, T.Line, 1), 12, 0), 28);
        var p = new Press(chip, click, null, null, 14);
        p.PointerEntered += (_, _) => chip.BorderBrush = T.LineStrong;
        p.PointerExited += (_, _) => chip.BorderBrush = T.Line;
        return p;
    }

    /// <summary>
    /// Ctrl+Enter, Enter in the name and the button all land here, so the busy check stops a second
    /// project being created mid-request.
    /// </summary>
    async Task Start()
    {
        var said = Said;
        if (said.Length == 0 || busy) return;
        busy = true; error = null; Invalidate();
        // An unedited name is recomputed from the trimmed text instead of reusing the last synced
        // value.
        var chosen = (named ? name.Text : Writes.ProjectName(said)).Trim();
        // For example, a 75-character name is cut to its first 60 characters, and an empty name
        // becomes "New project". The description is capped at 2000 characters.
        if (chosen.Length > 60) chosen = chosen[..60];
        try
        {
            // The creator joins with roles po and pm and the flag set to true. The ask pair
            // carries a prompt wrapping the text, plus the text itself.
            await Sheets.StartProject(chosen.Length == 0 ? "New project" : chosen, said.Length > 2000 ? said[..2000] : said,
                "starter", [new(App.Account.MeId, ["po", "pm"], true)], WorkspaceId,
                ("Here's what I'm building:\n\n" + said + "\n\nDraft the brief from this, and ask me only about what's missing.", said));
        }
        catch (Exception e) { error = "Couldn't start the project: " + e.Message; }
        // Reached on both success and failure; on success the router has already shown the
        // project.
        busy = false; Invalidate();
    }
}

/// <summary>A project, for when there's more than the idea (roles, the team).</summary>
public sealed class NewProjectForm : Dialog
{
    private string? workspaceId;
    private readonly TextBox name = Form.Input("e.g. Partner Portal");
    private readonly TextBox description = Form.Area("A sentence or two. Selvario reads it when drafting your docs.");
    private string seed = "starter";
    private readonly List<Role> roles = [Role.Po, Role.Developer];
    private readonly List<Writes.NewMember> team = [];
    private string? error;

    public NewProjectForm(string? workspaceId)
    {
        this.workspaceId = workspaceId;
        name.TextChanged += (_, _) => ButtonsChanged();
        Form.OnEnter(name, () => Create());
        Dialog.FocusFirst(name);
    }

    protected override string Title => "New project";
    protected override string Subtitle => "A shared folder for the product, its living docs, the team and Selvario.";

    /// <summary>
    /// Falls back to the first workspace when the id is null or not among the account's workspaces,
    /// so it is null only when there are none.
    /// </summary>
    Workspace? Workspace => App.Account.Workspaces.FirstOrDefault(w => w.Id == workspaceId) ?? App.Account.Workspaces.FirstOrDefault();

    List<Person> Others()
    {
        var acc = App.Account;
        var ws = Workspace;
        if (ws == null) return [];
        // Lists the chosen workspace's members, leaving out the current user and anyone already in
        // the team. Ids without a loaded Person are dropped, and the rest are sorted by name.
        return acc.WorkspaceMembers.Where(m => m.WorkspaceId == ws.Id && m.UserId != acc.MeId && !team.Any(t => t.PersonId == m.UserId))
            .Select(m => acc.People.GetValueOrDefault(m.UserId)).OfType<Person>().OrderBy(p => p.Name).ToList();
    }

    protected override UIElement Build()
    {
        var acc = App.Account;
        return Ui.VStack(20,
            acc.Workspaces.Count > 1 ? Form.Labeled("Workspace", null, WorkspacePicker()) : null,
            Form.Labeled("Name", null, this.Keep(name)),
            Form.Labeled("What are you building?", "Optional", this.Keep(description)),
            Form.Labeled("Start with", null, Form.Columns(8,
                Form.SeedCard("\uE8B7", "Product starter", "docs/ with an empty brief, PRD and architecture, plus research/, design/ and stories/.",
                    seed == "starter", () => { seed = "starter"; Changed(); }),
                Form.SeedCard("\uE8A5", "Empty", "Just a README. Add your own folders.",
                    seed == "blank", () => { seed = "blank"; Changed(); }))),
            Form.Labeled("Your roles", "· pick any; you'll also be the project admin",
                Form.RoleToggles(roles, Changed)),
            Form.Labeled("Team", "· optional, you can add people later",
                Ui.VStack(8, TeamList(), AddTeammate())),
            Form.Error(error, 13));
    }

    FrameworkElement? WorkspacePicker()
    {
        var ws = Workspace;
        var menu = new MenuFlyout();
        foreach (var w in App.Account.Workspaces)
            menu.Items.Add(Menus.Radio(w.Name, "workspace", w.Id == ws?.Id, () => { workspaceId = w.Id; team.Clear(); Changed(); }));
        return Ui.Left(new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(8,
                ws == null ? null : Pictures.WorkspaceTile(ws, 20), Ui.Text(ws?.Name ?? "", 13.5, T.Ink, Ui.Medium),
                Ui.Icon("\uE70D", 9, T.Muted))), null, 9, T.LineStrong, 1), 10, 0), 34), () => { }, T.Bg, T.Hover, 9) { Flyout = menu });
    }

    FrameworkElement? TeamList()
    {
        if (team.Count == 0) return null;
        var rows = team.Select(member =>
        {
            var person = App.Account.People.GetValueOrDefault(member.PersonId);
            // Stored role strings are parsed, unparseable ones are dropped, and the rest are
            // sorted. A change rewrites the member's Roles list in place.
            var picker = Form.RolePicker(Roles_.Sort(member.Roles.Select(Roles_.Parse).OfType<Role>().ToList()),
                r => { member.Roles.Clear(); member.Roles.AddRange(r.Select(Roles_.Raw)); Changed(); }, true);
            var drop = Buttons.Icon("\uE711", () => { team.Remove(member); Changed(); }, "Remove " + (person?.Name ?? "them"), 10);
            return Ui.Pad(Ui.HStack(10, Pictures.Avatar(person, 24), Ui.Fill(Ui.Text(person?.Name ?? "Someone", 13, T.Ink)), picker, drop), 12, 8);
        });
        return Ui.Box(Ui.VStack(0, Kit.Lined(rows)), null, 10, T.Line, 1);
    }

    FrameworkElement AddTeammate()
    {
        var acc = App.Account;
        var others = Others();
        var ws = Workspace;
        var menu = new MenuFlyout();
        // With no one left to add, workspace admins get an invite entry and everyone else gets a
        // plain label.
        if (others.Count == 0)
        {
            if (ws != null && acc.IsAdmin(ws))
                menu.Items.Add(Menus.Item("No one else in " + ws.Name + " yet: invite people", () => Sheets.Invite(ws), "\uE8FA", true));
            else
                menu.Items.Add(Menus.Label("No one else in " + (ws?.Name ?? "this workspace") + " yet. Invite people first."));
        }
        else
        {
            menu.Items.Add(Menus.Label("Joins as Developer; change it after"));
            foreach (var p in others)
                menu.Items.Add(Menus.Item(p.Title.Length == 0 ? p.Name : p.Name + " · " + p.Title,
                    () => { team.Add(new(p.Id, ["developer"], false)); Changed(); }, null, true));
        }
        // The click does nothing by itself; the attached flyout opens the menu.
        var add = Buttons.Quiet("Add a teammate", () => { }, "\uE8FA", true);
        add.Flyout = menu;
        return Ui.Left(add);
    }

    protected override IEnumerable<UIElement> Actions()
    {
        yield return Buttons.Quiet("Cancel", Close, null, false);
        // Enabled only with a non-blank name and at least one role, the same conditions Create
        // checks.
        yield return Buttons.Lime("Create project", () => Create(), false, null, name.Text.Trim().Length > 0 && roles.Count > 0, Busy);
    }

    async Task Create()
    {
        var title = name.Text.Trim();
        // Guards again, because Enter in the name field bypasses the button's enabled state.
        if (title.Length == 0 || roles.Count == 0 || Busy) return;
        Busy = true; error = null; Changed();
        try
        {
            // The creator goes first in the member list, with roles sorted and then turned back
            // into raw strings.
            var me = new Writes.NewMember(App.Account.MeId, Roles_.Sort(roles).Select(Roles_.Raw).ToList(), true);
            await Sheets.StartProject(title, description.Text, seed, [me, .. team], Workspace?.Id, null);
            // On success the dialog closes and returns before Changed, so a closed dialog isn't
            // rebuilt.
            Busy = false; Close();
            return;
        }
        catch (Exception e) { error = "Couldn't create the project: " + e.Message; }
        // After a failure the form stays open with the error shown and the entered values kept.
        Busy = false; Changed();
    }
}
