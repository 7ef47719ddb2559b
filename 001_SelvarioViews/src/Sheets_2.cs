/*
 * Two dialogs for workspace membership: one invites a list of email addresses to an existing
 * workspace and then reports what happened to each, the other creates a new workspace. Both follow
 * the same pattern. Typing in the input box refreshes the action buttons. A submit guarded by Busy
 * calls a Writes operation and then reloads App.Account. An exception leaves the dialog open with
 * a message under the form. The invite dialog switches from its entry form to an outcome list once
 * it has results.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Invite people to the workspace. They join it (and come through join links
/// too); to add someone to a project, use that project's members.</summary>
public sealed class InviteForm : Dialog
{
    readonly Workspace workspace;
    /// <summary>
    /// Role applied to every address in one send; the two seed cards set it, and exactly one of
    /// them shows as selected.
    /// </summary>
    bool admin;
    string error;
    /// <summary>
    /// Empty means the dialog is still the entry form; once Send fills it, Build and Actions switch
    /// to the outcome list and a single Done button.
    /// </summary>
    List<Writes.Invited> results;
    readonly TextBox emails = Form.Area("mai@company.com, tom@company.com", rows: 3);

    /// <summary>
    /// Passing a non-empty results list opens the dialog straight on the outcome view; null starts
    /// a fresh form.
    /// </summary>
    public InviteForm(Workspace workspace, List<Writes.Invited> results = null)
    {
        this.workspace = workspace;
        this.results = results ?? new();
        emails.TextChanged += (_, _) => ButtonsChanged();
        FocusFirst(emails);
    }

    /// <summary>
    /// Parsed afresh from the text on each read, so the button label, its enabled state and Send
    /// all see the same current list.
    /// </summary>
    List<string> Addresses => People.ParseEmails(emails.Text);
    protected override string Title => "Invite people to " + workspace.Name;
    protected override string Subtitle => "They join the workspace; add them to projects from each project's members.";

    protected override UIElement Build()
    {
        if (results.Count == 0)
            return Ui.VStack(20,
                Form.Labeled("Emails", "· separate with commas or new lines", Keep(emails)),
                Form.Labeled("As", null, Form.Columns(8,
                    Form.SeedCard("\uE77B", "Member", "Works in the projects they're added to.", !admin, () => { admin = false; Changed(); }),
                    Form.SeedCard("\uE8D7", "Admin", "Also invites people and manages the workspace.", admin, () => { admin = true; Changed(); }))),
                Form.Error(error, 13));

        // Each outcome gets a row: a muted icon for status "invited" and a green one otherwise,
        // the text from Note, and a copy button only when the result carries a link. Copied state
        // is checked per email, so copying one row's link leaves the other rows' labels alone.
        var lines = Kit.Lined(from r in results select (UIElement)Ui.Pad(Ui.HStack(10,
            Ui.Icon(r.Status == "invited" ? "\uE715" : "\uE930", size: 14,
                color: r.Status == "invited" ? T.Muted : T.Green),
            Ui.Fill(Ui.VStack(2,
                Ui.Text(r.Email, 13.5, T.Ink, Ui.Medium),
                Ui.Text(Note(r), 12.5, T.Muted, wrap: true))),
            r.Link is { } link ? Buttons.Quiet(IsCopied(r.Email) ? "Copied" : "Copy link",
                () => Copy(r.Email, link.ToString()),
                IsCopied(r.Email) ? "\uE73E" : "\uE8C8") : null), 12, 10));

        return Ui.VStack(20,
            Ui.Box(Ui.VStack(0, lines),
                corners: 10, border: T.Line),
            Form.Error(error, 13));
    }

    /// <summary>Honest, because we can't always email: people who already belong, and an
    /// invite we had to hand over to the user to send themselves.</summary>
    string Note(Writes.Invited r) => r.Status == "added" ? "Added."
        : r.Status == "member" ? "Already in " + workspace.Name + "."
        : r.Emailed ? "Invite emailed. They join from the link in it."
        : "Couldn't email the invite. Share the link.";

    protected override IEnumerable<UIElement> Actions()
    {
        if (results.Count == 0)
        {
            var count = Addresses.Count;
            yield return Buttons.Quiet("Cancel", Close);
            // The label counts the parsed addresses: three emails give "Invite 3 people", one
            // gives "Invite", and with none the button is disabled.
            yield return Buttons.Lime(count > 1 ? $"Invite {count} people" : "Invite", () => Send(),
                enabled: count > 0, pending: Busy);
        }
        else yield return Buttons.Lime("Done", Close);
    }

    async Task Send()
    {
        var addresses = Addresses;
        if (addresses.Count == 0 || Busy) return;
        Busy = true; error = null; Changed();
        try
        {
            // If the invite throws, results stays empty and the form remains with the error under
            // it. Results is assigned before the account reload, so if only the reload fails, the
            // outcome list shows with the error beneath it.
            results = await Writes.Invite(workspace.Id, addresses, admin);
            await App.Account.Load();
        }
        catch (Exception e) { error = "Couldn't invite them: " + e.Message; }
        Busy = false; Changed();
    }
}

/// <summary>Create a workspace; whoever creates it becomes its admin.</summary>
public sealed class NewWorkspaceForm : Dialog
{
    readonly Action<string> made;
    readonly TextBox name = Form.Input("e.g. Northwind");
    bool byDomain;
    string error;

    public NewWorkspaceForm(Action<string> made)
    {
        this.made = made;
        var domain = People.CompanyDomain(App.Account.Email);
        // The join-by-domain box starts ticked only when none of the account's workspaces already
        // allows the user's company domain. If one already allows it, the new workspace defaults
        // to invite-only.
        byDomain = !App.Account.Workspaces.Any(w => w.AllowedDomain != null && w.AllowedDomain == domain);
        name.TextChanged += (_, _) => ButtonsChanged();
        Form.OnEnter(name, () => Create());
        FocusFirst(name);
    }

    static string Domain => People.CompanyDomain(App.Account.Email);
    protected override string Title => "Create a workspace";
    protected override string Subtitle => "A workspace holds a team's projects and people. You'll be its admin.";

    /// <summary>
    /// The domain checkbox appears only when the account email yields a company domain, and Create
    /// sends byDomain only in that case.
    /// </summary>
    protected override UIElement Build() => Ui.VStack(20,
        Form.Labeled("Name", null, Keep(name)),
        Domain is { } domain ? Form.Check(byDomain,
            "Anyone with an @" + domain + " email can join",
            "They find it when they sign up. Everyone else needs an invite.",
            () => { byDomain = !byDomain; Changed(); }) : null,
        Form.Error(error, 13));

    protected override IEnumerable<UIElement> Actions()
    {
        yield return Buttons.Quiet("Cancel", Close);
        yield return Buttons.Lime("Create workspace", () => Create(),
            enabled: name.Text.Trim().Length > 0, pending: Busy);
    }

    async Task Create()
    {
        var title = name.Text.Trim();
        if (title.Length == 0 || Busy) return;
        Busy = true; error = null; Changed();
        try
        {
            var id = await Writes.CreateWorkspace(title, Domain != null && byDomain);
            await App.Account.Load();
            // The caller receives the new id after the account reload, so whatever it opens next
            // can find the workspace in App.Account. On failure the dialog stays open with the
            // message and Busy cleared.
            made(id);
            Busy = false; Close();
        }
        catch (Exception e) { error = "Couldn't create it: " + e.Message; Busy = false; Changed(); }
    }
}
