/*
 * Project dialogs for membership and settings, plus a shared helper for writes that report their
 * own failure. Writing.Run clears the previous error through the caller's callback, runs the
 * write, reloads App.Account and hands any exception's message back through the same callback. The
 * sheets pass a Fail method that stores the message and re-renders. Both sheets read the project
 * through Current, which looks it up again in the account on each use, and derive the user's
 * rights from their own membership and roles. Most writes go through Writing.Run, while the email
 * invite and project deletion manage their own busy flag and error text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Start a write, tell the user if it failed, and refresh what they're looking at.
/// Read instead of silenced: a write that cannot land must say so, not leave the panel
/// looking as if it had been saved.</summary>
static class Writing
{
    /// <summary>
    /// If work throws, the reload is skipped; if the reload itself throws, its message is reported
    /// the same way. Most callers start this without awaiting it, and errors still reach them
    /// through failed.
    /// </summary>
    public static async Task Run(Action<string> failed, Func<Task> work)
    {
        failed(null);                   // A second try starts clean, not with the last error.
        try
        {
            await work();
            await App.Account.Load();   // Everything else of ours follows whatever was written.
        }
        catch (Exception e) { failed(e.Message); }
    }
}

/// <summary>See and change who is in a project and what each person may do.</summary>
public sealed class MembersSheet : Dialog
{
    readonly Project project;
    bool inviting;
    string note;
    string failure;
    readonly TextBox email = Form.Input("name@company.com");

    public MembersSheet(Project project)
    {
        this.project = project;
        email.TextChanged += (_, _) => Changed();
        Form.OnEnter(email, () => Invite());
    }

    /// <summary>
    /// Looked up again on each use, so renders after App.Account.Load reflect the latest write. The
    /// snapshot given at construction is the fallback when the account no longer lists that id.
    /// </summary>
    Project Current => App.Account.Projects.FirstOrDefault(p => p.Id == project.Id) ?? project;
    Member Me => Current.Member(App.Account.MeId);
    /// <summary>
    /// False when the current user isn't a member of the project; otherwise the roles decide, with
    /// the member's admin flag passed in.
    /// </summary>
    bool Manage => Me is { } me && me.Roles.CanManageMembers(me.Admin);

    void Fail(string message) { failure = message; Changed(); }
    protected override string Title => "Members and roles";
    protected override string Subtitle
    {
        get
        {
            var p = Current;
            return $"{p.Name} · {p.Members.Count} {(p.Members.Count == 1 ? "person" : "people")}. " +
                "Anyone can hold several roles; they get every home and permission those roles have.";
        }
    }

    protected override UIElement Build()
    {
        var accounts = App.Account;
        var p = Current;
        var admins = p.Members.Count(m => m.Admin);

        var rows = p.Members.Select(m =>
        {
            var person = accounts.People.GetValueOrDefault(m.PersonId);
            // The flag disables both the admin toggle and "Remove from project" for that member.
            // With two admins neither counts as last, so both items stay enabled.
            var last = m.Admin && admins == 1;   // A project always keeps one admin.
            return (UIElement)Ui.Pad(Ui.HStack(12,
                Pictures.Avatar(person, 32),
                Ui.Fill(Ui.VStack(1,
                    Ui.HStack(6,
                        Ui.Text(person?.Name ?? "Someone", 13.5, T.Ink, Ui.Medium),
                        m.PersonId == accounts.MeId ? Ui.Text("you", 11.5, T.Muted) : null,
                        m.Admin ? Ui.Tip(Ui.HStack(3, Ui.Icon("\uEA18", 10, T.Muted), Ui.Text("admin", 11, T.Muted)),
                            "Can manage members and settings") : null),
                    person?.Title is { Length: > 0 } title ? Ui.Text(title, 12, T.Muted) : null)),
                // Read-only for people who can't manage: changing it would only bounce off
                // the server, and a control that looks editable is worse than none.
                Form.RolePicker(m.Roles, Manage
                    ? roles => Writing.Run(Fail, () => People.SetRoles(p.Id, m.PersonId, roles)) : null),
                Manage ? Form.More(Menus.Flyout(
                    Menus.Item(m.Admin ? "Remove admin" : "Make admin",
                        () => Writing.Run(Fail, () => People.SetAdmin(p.Id, m.PersonId, !m.Admin)), "\uEA18", !last),
                    Menus.Line(),
                    Menus.Item("Remove from project", () => Writing.Run(Fail, () => People.Remove(p.Id, m.PersonId)), "\uE74D", !last)),
                    "More for " + (person?.Name ?? "them")) : null), 0, 8);
        });

        // Shown only after "Invite by email…" in the Add people menu sets inviting; a successful
        // Invite hides it again.
        var adding = !inviting ? null : Form.Labeled("Invite by email",
            "They join as Developer; change their roles once they're in.",
            Ui.HStack(8, Ui.Fill(Keep(email)),
            Buttons.Lime("Invite", () => Invite(), enabled: email.Text.Trim().Length > 0, pending: Busy)));

        return Ui.VStack(20,
            Ui.VStack(2, rows.ToArray()),
            adding,
            note == null ? null : Ui.Text(note, 12.5, T.Text2, wrap: true),
            Form.Error(failure, 12.5));
    }

    protected override IEnumerable<UIElement> Leading()
    {
        // Non-managers get an explanation in place of the add menu.
        if (!Manage) { yield return Ui.Text("Only project admins and the PM change members and roles.", 12.5, T.Muted, wrap: true); yield break; }

        // Add someone straight from the workspace, no email: people in this project's
        // workspace who aren't in the project yet.
        var accounts = App.Account;
        var p = Current;
        var workspace = accounts.WorkspaceOf(p);
        // Members of this project's workspace who have no membership in the project, mapped to
        // people the account knows; OfType drops any id with no entry in People.
        var familiar = accounts.WorkspaceMembers.Where(m => m.WorkspaceId == p.WorkspaceId && p.Member(m.UserId) == null)
            .Select(m => accounts.People.GetValueOrDefault(m.UserId)).OfType<Person>().ToList();

        // The header names the workspace when the account can resolve it, and falls back to a
        // generic label otherwise.
        var menu = new MenuFlyout { Items =
        {
            (MenuFlyoutItemBase)Menus.Label(workspace == null ? "People you work with" : "People in " + workspace.Name),
        } };
        foreach (var person in familiar)
            menu.Items.Add(Menus.Item(person.Title.Length == 0 ? person.Name : person.Name + " · " + person.Title, () =>
            {
                // The note is set once the add has landed and stays until another note replaces it.
                Writing.Run(Fail, async () =>
                {
                    // New members always start with just the Developer role; the list's role
                    // picker changes it afterwards.
                    await People.Add(p.Id, person.Id, new Role[] { Role.Developer });
                    note = person.First + " joined " + p.Name + " as Developer. Change their roles in the list.";
                });
            }, enabled: true));
        // Keeps the menu from showing only its header when nobody is left to add.
        if (familiar.Count == 0) menu.Items.Add((MenuFlyoutItemBase)Menus.Label("Everyone is already here"));
        menu.Items.Add((MenuFlyoutItemBase)Menus.Line());
        // Clears any earlier text, opens the inline invite row and moves focus to the email box.
        menu.Items.Add((MenuFlyoutItemBase)Menus.Item("Invite by email…", () => { inviting = true; email.Text = ""; Changed(); Form.FocusSoon(email); }, "\uE715"));

        // The button's own action does nothing; clicking it opens the attached flyout.
        var add = Buttons.Quiet("Add people", () => { }, "\uE8FA", true);
        add.Flyout = menu;
        yield return add;
    }

    protected override IEnumerable<UIElement> Actions() { yield return Buttons.Quiet("Done", Close); }

    async Task Invite()
    {
        var address = email.Text.Trim();
        // Empty input or an invite already in flight is ignored, so pressing Enter twice doesn't
        // send twice.
        if (address.Length == 0 || Busy) return;
        Busy = true; failure = null; Changed();
        try
        {
            var result = await People.Invite(address, Current, new Role[] { Role.Developer });
            await App.Account.Load();
            // There are three outcomes. "added" means the person is now in the project, with or
            // without an email sent. Otherwise the invite was either emailed, or the email failed
            // and the link is shown to pass on by hand.
            note = result.Status == "added"
                ? $"{result.Email} joined {Current.Name} as Developer{(result.Emailed ? ", and was emailed a link to it" : "")}."
                : result.Emailed ? "Emailed an invite to " + result.Email + ". They join from the link in it."
                : $"Invited {result.Email}, but couldn't email them. Send them this link: {result.Link}";
            // Only on success is the box cleared and the invite row closed; a failure keeps both,
            // so the address can be corrected and tried again.
            email.Text = ""; inviting = false;
        }
        catch (Exception e) { failure = "Couldn't add them: " + e.Message; }
        Busy = false; Changed();
    }
}

/// <summary>Rename and describe a project, and delete it.</summary>
public sealed class ProjectSettingsSheet : Dialog
{
    readonly Project project;
    readonly TextBox name = Form.Input("");
    readonly TextBox description = Form.Area("");
    readonly TextBox confirm = Form.Input("");
    bool deleting, logoBusy;
    string failure;

    public ProjectSettingsSheet(Project project)
    {
        this.project = project;
        name.Text = project.Name;
        description.Text = project.Description ?? "";
        confirm.PlaceholderText = project.Name;
        name.TextChanged += (_, _) => ButtonsChanged();
        description.TextChanged += (_, _) => ButtonsChanged();
        confirm.TextChanged += (_, _) => Changed();
        Form.OnEnter(confirm, () => Delete());
        FocusFirst(name);
    }

    Project Current => App.Account.Projects.FirstOrDefault(p => p.Id == project.Id) ?? project;
    Member Me => Current.Member(App.Account.MeId);
    bool Manage => Me is { } me && me.Roles.CanManageMembers(me.Admin);
    /// <summary>
    /// A user who isn't in the project is checked as holding no roles.
    /// </summary>
    bool Editable => (Me?.Roles ?? Array.Empty<Role>()).CanEdit();
    /// <summary>
    /// Trimmed and case-insensitive in the current culture, so typing " northwind" confirms a
    /// project named "Northwind".
    /// </summary>
    bool Confirmed => confirm.Text.Trim().Equals(Current.Name.Trim(), StringComparison.CurrentCultureIgnoreCase);
    /// <summary>
    /// Compares raw text, so adding only spaces counts as an edit; Save still requires a non-blank
    /// name.
    /// </summary>
    bool Edited => name.Text != Current.Name || description.Text != (Current.Description ?? "");
    void Fail(string message) { failure = message; Changed(); }

    protected override string Title => "Project settings";
    protected override string Subtitle => Current.Name + ": its name, what it's for and its logo.";

    protected override UIElement Build()
    {
        var p = Current;
        // Read-only for those who can't edit, rather than left editable to fail on the way out.
        name.IsEnabled = description.IsEnabled = Editable;
        // Logo controls are shown only to managers. While an upload or removal runs, the Upload
        // button drops its icon and is disabled, and a spinner shows beside the label.
        var logo = Manage ? Ui.HStack(8, Buttons.Quiet(p.LogoPath == null ? "Upload" : "Replace",
            () => Logo(false), logoBusy ? null : "\uE898", true, !logoBusy),
            p.LogoPath == null ? null : Buttons.Link("Remove", () => Logo(true), color: T.Muted)) as UIElement
            : Ui.Text("The project's admins and PM change it.", 12.5, T.Muted);
        var identity = Ui.HStack(14, Pictures.ProjectTile(p, 48),
            Ui.VStack(6, Ui.HStack(6, Ui.Text("Logo", 13, T.Ink, Ui.Medium),
                logoBusy ? new Spinner(12) : null), logo));

        FrameworkElement dangerZone = null;
        if (Manage)
        {
            // The delete button stays faded and disabled until the typed name matches, and is
            // disabled again while deletion runs.
            var delete = new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.HStack(6,
                deleting ? new Spinner(12, T.White) : Ui.Icon("\uE74D", 12, Confirmed ? T.White : T.Faded(T.Red, 0.6)),
                Ui.Text("Delete project", 13.5, Confirmed ? T.White : T.Faded(T.Red, 0.6), Ui.Semibold)))),
                corners: 10), 16, 0), 38),
                () => Delete(), Confirmed ? T.Red : T.Faded(T.Red, 0.1),
                Confirmed ? T.Faded(T.Red, 0.85) : null, corners: 10) { IsEnabled = Confirmed && !deleting };
            dangerZone = Ui.Pad(Ui.Box(Ui.VStack(10,
                Ui.Text("Delete this project", 13.5, T.Red, Ui.Semibold),
                Ui.Text("Its files, versions, chat and history go for everyone, and its connectors are disconnected. This can't be undone. Type its name to confirm.",
                    12.5, T.Text2, wrap: true),
                Ui.HStack(8, Ui.Fill(Keep(confirm)), delete)),
                corners: 12, border: T.Faded(T.Red, 0.3)), 16);
        }

        return Ui.VStack(20,
            identity,
            Form.Labeled("Name", null, Keep(name)),
            Form.Labeled("What are you building?", null, Keep(description)),
            dangerZone,
            Form.Error(failure, 12.5));
    }

    /// <summary>
    /// A cancelled pick (null data) returns before logoBusy is set, so nothing needs resetting and
    /// no write starts. Write errors arrive through Fail; the catch covers the picker and anything
    /// Writing.Run lets through.
    /// </summary>
    async void Logo(bool remove)
    {
        var p = Current;
        try
        {
            var data = remove ? null : await Images.Pick();
            if (!remove && data == null) return;
            logoBusy = true; Changed();
            // The current logo path is passed to both calls, removal and upload alike.
            await Writing.Run(Fail, () => remove
                ? People.RemoveImage(ImageKind.Project, p.Id, p.LogoPath)
                : People.SetImage(ImageKind.Project, p.Id, data, p.LogoPath, Images.SquarePng));
        }
        catch (Exception e) { failure = e.Message; }
        logoBusy = false; Changed();
    }

    protected override IEnumerable<UIElement> Actions()
    {
        yield return Buttons.Quiet("Cancel", Close);
        yield return Buttons.Lime("Save", Save, enabled: Editable && name.Text.Trim().Length > 0 && Edited);
    }

    void Save()
    {
        if (!Editable || name.Text.Trim().Length == 0 || !Edited) return;
        // Values are captured first because the sheet closes straight away without awaiting the
        // write. A failure therefore shows in an alert, since the sheet's own error line is no
        // longer on screen.
        var id = Current.Id;
        var title = name.Text; var about = description.Text;
        Writing.Run(message => { if (message != null) Form.Alert("Couldn't save the project", message); },
            () => People.RenameProject(id, title, about));
        Close();
    }

    async Task Delete()
    {
        // Requires the typed name and ignores repeat presses while a delete is running; pressing
        // Enter in the confirm box also arrives here.
        if (!Confirmed || deleting) return;
        deleting = Busy = true; failure = null; Changed();
        try
        {
            await People.DeleteProject(Current.Id);
            App.Router.Home();          // The project is gone; move the window off it.
            // The sheet closes once the deletion succeeds, so a failed reload is not taken for a
            // failed delete. A failed delete keeps it open with the message and re-enables the button.
            deleting = Busy = false;
            Close();
            await App.Account.Load();
        }
        catch (Exception e) { failure = "Couldn't delete the project: " + e.Message; deleting = Busy = false; Changed(); }
    }
}
