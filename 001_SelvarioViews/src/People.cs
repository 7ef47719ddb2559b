/*
 * Shows a workspace settings dialog and an invite-join page, both drawn from fields by a Build
 * method and redrawn after their handlers change state. The settings dialog rereads the live
 * workspace each time it builds. From that it shows the logo, name, email-domain joining, members
 * with role and removal menus, and pending invites. Admin-only controls are hidden or disabled for
 * others. The join page looks up an invite token, shows a spinner, an invalid-link message or the
 * invite, and accepts it on request. A small extension centers text blocks for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.System;
using Windows.UI;
using Selvario.Core;

namespace Selvario.Views;

// Renaming a workspace, and letting people in or out of it. Admins only;
// ordinary members get a quiet note instead and can only leave.
public sealed class WorkspaceSettingsSheet : Dialog
{
    /// <summary>
    /// A snapshot from the caller; only its Id is trusted, and Current looks up the fresh copy by
    /// that Id.
    /// </summary>
    private readonly Workspace workspace;
    /// <summary>
    /// True when the caller passed no invite list. Then invites are fetched on Loaded and refetched
    /// after the invite sheet closes; a supplied list is never refetched.
    /// </summary>
    private readonly bool live;
    private readonly TextBox name = Form.Input("", 14, 38);
    /// <summary>
    /// Replaced by LoadInvites and trimmed in place when an invite is cancelled.
    /// </summary>
    private List<PendingInvite> invites = [];
    /// <summary>
    /// While set, the upload button is disabled, loses its icon, and a spinner shows beside the
    /// Logo label.
    /// </summary>
    private bool logoBusy;
    /// <summary>
    /// Dirty as of the last Build; TextChanged compares against it so typing only triggers Changed
    /// when the Save button should appear or vanish.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Shown by Form.Error at the bottom; set through Fail, the logo handler and LoadInvites.
    /// </summary>
    private string failure;

    public WorkspaceSettingsSheet(Workspace workspace, List<PendingInvite> invites = null)
    {
        this.workspace = workspace;
        live = invites == null;
        this.invites = invites ?? [];
        name.Text = workspace.Name;
        // Example: with the name "Ops", typing "Ops2" flips Dirty from false to true and calls
        // Changed once; typing on to "Ops23" keeps it true and calls nothing.
        name.TextChanged += (_, _) => { if (Dirty != dirty) Changed(); };
        Form.OnEnter(name, Rename);
        // Only live sheets fetch invites; a supplied list is shown as is.
        if (live) Loaded += (_, _) => LoadInvites();
    }

    // The workspace as it is now; the caller's copy can be a snapshot.
    private Workspace Current => App.Account.Workspaces.FirstOrDefault(w => w.Id == workspace.Id) ?? workspace;
    private bool Admin => App.Account.IsAdmin(Current);
    /// <summary>
    /// Both sides are trimmed, so "  Ops " against "Ops" is not dirty, and a blank or
    /// whitespace-only name never is.
    /// </summary>
    private bool Dirty => name.Text.Trim().Length > 0 && name.Text.Trim() != Current.Name;
    private void Fail(string message) { failure = message; Changed(); }

    protected override string Title => "Workspace settings";
    protected override string Subtitle { get {
        // Example: a count of 1 gives "Ops · 1 person", and 3 gives "Ops · 3 people".
        int n = App.Account.MemberCount(Current);
        return $"{Current.Name} · {n} {(n == 1 ? "person" : "people")}";
    } }

    protected override UIElement Build()
    {
        var account = App.Account;
        var w = Current;
        bool admin = Admin;
        var members = account.WorkspaceMembers.Where(m => m.WorkspaceId == w.Id).ToList();
        // Counted so the last remaining admin can be protected below.
        int admins = members.Count(m => m.Role == "admin");
        // Can be null; then the domain checkbox is not offered.
        string domain = People.CompanyDomain(account.Email);
        name.IsEnabled = admin;
        // Resynced on each build so the TextChanged check compares against what this build drew.
        dirty = Dirty;

        // Non-admins see a note instead of buttons; Remove appears only when a logo exists.
        UIElement logoWork = admin
            ? Ui.HStack(8, Buttons.Quiet(w.LogoPath == null ? "Upload" : "Replace", () => Logo(false), logoBusy ? null : "\uE898", true, !logoBusy),
                w.LogoPath == null ? null : Buttons.Link("Remove", () => Logo(true)))
            : Ui.Text("Workspace admins change it.", 12.5, T.Muted);
        UIElement nameWork = Ui.HStack(8, Ui.Fill(Keep(name)),
            admin && dirty ? Buttons.Lime("Save", Rename) : null);

        FrameworkElement domainBox = null;
        // Shown when the user's domain is known and they are admin or a domain is already allowed.
        // Ticking sets the user's domain, unticking clears it, and non-admins get it disabled. The
        // else branch only shows a note when a domain is allowed and this user's is unknown.
        if (domain != null && (admin || w.AllowedDomain != null))
            domainBox = Form.Check(
                w.AllowedDomain == domain,
                $"Anyone with an @{domain} email can join",
                "They find it when they sign up. Everyone else needs an invite.",
                () => Writing.Run(Fail, () => People.SetDomain(w.Id, w.AllowedDomain == domain ? null : domain)),
                admin);
        else if (w.AllowedDomain is { } d) domainBox = Ui.Text($"Anyone with an @{d} email can join.", 12.5, T.Muted);

        var people = members.Select(m =>
        {
            var person = account.People.GetValueOrDefault(m.UserId);
            // The sole admin's row disables both the role change and removal or leaving, so a
            // workspace can't end up with no admin.
            bool last = m.Role == "admin" && admins == 1;
            bool mine = m.UserId == account.MeId;
            UIElement trail;
            // Non-admins get a menu only on their own row, to leave; other rows get an empty 26 by
            // 26 grid in the menu button's place.
            if (admin || mine)
            {
                var items = new List<MenuFlyoutItemBase>();
                if (admin)
                {
                    // Passes true to promote when the member isn't an admin and false to demote an
                    // admin.
                    items.Add(Menus.Item(m.Role == "admin" ? "Make member" : "Make admin",
                        () => Writing.Run(Fail, () => People.SetWorkspaceRole(w.Id, m.UserId, m.Role != "admin")),
                        "\uEA18", !last));
                    items.Add(Menus.Line());
                }
                items.Add(Menus.Item(mine ? $"Leave {w.Name}" : $"Remove from {w.Name}", () =>
                {
                    Writing.Run(Fail, () => People.RemoveFromWorkspace(w.Id, m.UserId));
                    // The dialog closes right after starting the leave, since this line doesn't
                    // wait for Writing.Run.
                    if (mine) Close();
                }, mine ? null : "\uE74D", !last));
                trail = Form.More(Menus.Flyout(items.ToArray()), $"More for {person?.Name ?? "them"}");
            }
            else trail = new Grid { Width = 26, Height = 26 };
            return Ui.Pad(Ui.HStack(10, Pictures.Avatar(person, 28),
                Ui.Text(person?.Name ?? "Someone", 13.5, T.Ink), mine ? Ui.Text("you", 11.5, T.Muted) : null, Ui.Spacer(),
                Ui.Text(m.Role == "admin" ? "Admin" : "Member", 12.5, T.Muted), trail), 0, 4);
        });

        UIElement invited = null;
        // Pending invites are listed for admins only.
        if (admin && invites.Count > 0) invited = Ui.VStack(4, [
            Ui.Margin(Ui.Text("Invited, not joined yet", 13, T.Ink, Ui.Medium), 0, 0, 0, 4),
            .. invites.Select(i =>
            {
                // Only invites that carry a link get a copy button; its label and icon switch once
                // IsCopied reports that invite.
                var copyLink = i.Link is { } link ? Form.Ghost(IsCopied(i.Id) ? "Copied" : "Copy link",
                    IsCopied(i.Id) ? "\uE73E" : "\uE8C8", () => Copy(i.Id, link.ToString()), 12) : null;
                var cancel = Menus.Item("Cancel invite", () =>
                {
                    // Dropped from the local list before the server call, so the row goes on the
                    // next redraw without waiting for a refetch.
                    invites.RemoveAll(x => x.Id == i.Id);
                    Writing.Run(Fail, () => People.CancelInvite(i.Id));
                    Changed();
                }, "\uE711");
                return Ui.Pad(Ui.HStack(10, Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE715", 12, T.Muted))), T.Hover, 14, null, 1), 28), 28),
                    Ui.Fill(Ui.Text(i.Email, 13.5, T.Ink)), copyLink, Form.More(Menus.Flyout(cancel), $"More for {i.Email}")), 0, 4);
            }),
        ]);

        return Ui.VStack(20,
            Ui.HStack(14, Pictures.WorkspaceTile(w, 48),
                Ui.VStack(6, Ui.HStack(6, Ui.Text("Logo", 13, T.Ink, Ui.Medium), logoBusy ? new Spinner(12) : null), logoWork)),
            Form.Labeled("Name", null, nameWork),
            domainBox,
            Ui.VStack(4, [
                Ui.Margin(Ui.Text("People", 13, T.Ink, Ui.Medium), 0, 0, 0, 4),
                .. people,
            ]),
            invited,
            Form.Error(failure));
    }

    /// <summary>
    /// A cancelled picker returns before logoBusy is set. The workspace is captured before any
    /// await, so the current logo path is passed along to be replaced or removed. Any exception
    /// lands in failure, and logoBusy is cleared afterwards either way.
    /// </summary>
    private async void Logo(bool remove)
    {
        var w = Current;
        try
        {
            byte[] data = remove ? null : await Images.Pick();
            if (!remove && data == null) return;
            logoBusy = true; Changed();
            await Writing.Run(Fail, () => remove
                ? People.RemoveImage(ImageKind.Workspace, w.Id, w.LogoPath)
                : People.SetImage(ImageKind.Workspace, w.Id, data, w.LogoPath, Images.SquarePng));
        }
        catch (Exception ex) { failure = ex.Message; }
        logoBusy = false; Changed();
    }

    private void Rename()
    {
        string typed = name.Text.Trim();
        // Repeats the admin and dirty checks because the Enter key calls this too, not only the
        // Save button.
        if (!Admin || typed.Length == 0 || typed == Current.Name) return;
        Writing.Run(Fail, () => People.RenameWorkspace(Current.Id, typed));
    }

    private async Task LoadInvites()
    {
        // Non-admins return before fetching and without calling Changed.
        if (!Admin) return;
        try { invites = await People.PendingInvites(workspace.Id); }
        catch (Exception ex) { failure = ex.Message; }
        Changed();
    }

    protected override IEnumerable<UIElement> Leading()
    {
        // The callback reloads invites only on live sheets, matching how they were first loaded.
        if (Admin) yield return Buttons.Lime("Invite people", () => Sheets.Invite(Current, () => { if (live) LoadInvites(); }), false, "\uE8FA");
    }

    protected override IEnumerable<UIElement> Actions()
    {
        yield return Buttons.Quiet("Done", Close);
    }
}

// What someone lands on from a link in a workspace invite.
public sealed class JoinView : View
{
    public string Token { get; }
    private InvitePreview preview;
    private bool looked;
    private bool busy;
    private string error;

    /// <summary>
    /// Passing a preview counts as already looked up, so Look is only wired to Loaded when neither
    /// a preview nor looked is given.
    /// </summary>
    public JoinView(string token, InvitePreview preview = null, bool looked = false)
    {
        Token = token;
        this.preview = preview;
        this.looked = looked || preview != null;
        if (!this.looked) Loaded += (_, _) => Look();
    }

    /// <summary>
    /// A failed lookup is logged, leaves preview null and still sets looked, so Body shows the
    /// invalid-link message rather than spinning forever.
    /// </summary>
    private async Task Look()
    {
        if (looked) return;
        try { preview = await People.Preview(Token); }
        catch (Exception ex) { Log.Error("looking up an invite", ex); }
        looked = true;
        Invalidate();
    }

    protected override UIElement Build()
    {
        var brand = Ui.Left(Ui.Margin(Ui.H(Ui.HStack(10, new SelvarioMark(24),
            Ui.Spacing(Ui.Text("selvario", 16, T.Ink, Ui.Semibold), -0.6)), 48), 24, 0, 0, 0));
        var card = Ui.Box(Ui.VStack(0, brand, Ui.Fill(Ui.Scroll(Ui.CenterV(Ui.CenterH(Ui.Pad(Ui.MaxW(Body(), 420), 24, 64)))))), T.Bg);
        return card;
    }

    private FrameworkElement Body()
    {
        // Three states: not yet looked up, looked up with no preview meaning invalid, and a real
        // invite.
        if (!looked) return Ui.CenterH(Ui.HStack(8, new Spinner(14), Ui.Text("Looking up the invite…", 14, T.Muted)));
        var p = preview;
        if (p == null) return Ui.VStack(20,
            Ui.CenterH(Ui.Spacing(Ui.Text("This invite link isn't valid", 26, T.Ink, Ui.Semibold), -0.8)),
            Centering.Center(Ui.Text("It may have been revoked. Ask whoever sent it for a new one.", 14.5, T.Text2, wrap: true)),
            Ui.CenterH(Buttons.Quiet("Go to Selvario", () => App.Router.SetJoin(null))));

        var account = App.Account;
        FrameworkElement logo = Form.Tile(p.WorkspaceName, p.Color, p.Logo, 64, 16, 20);
        // The Z translation gives ThemeShadow a depth to cast from, lifting the tile off the page.
        logo.Translation = new(0, 0, 16);
        logo.Shadow = new ThemeShadow();
        string who = p.InvitedBy != null ? $"{p.InvitedBy} invited you" : "You're invited";
        // A workspace of one reads "to work with them" rather than "1 people".
        string members = p.Members == 1 ? "them" : $"{p.Members} people";
        // Say which address the invite was for when it isn't the one we're
        // signed in as.
        string invited = p.Email.Length > 0 && !p.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase)
            ? $" (the invite was for {p.Email})" : "";
        // An accepted invite shows a note and disables the Join button; the email note is skipped
        // when the invite email is empty or matches case-insensitively.
        return Ui.VStack(28,
            Ui.CenterH(logo),
            Ui.VStack(8,
                Centering.Center(Ui.Spacing(Ui.Text($"Join {p.WorkspaceName}", 28, T.Ink, Ui.Semibold, true), -0.8)),
                Centering.Center(Ui.Text($"{who} to work with {members} on Selvario, the workspace where the team and its AI ship together.", 14.5, T.Text2, wrap: true))
            ),
            p.Accepted ? Centering.Center(Ui.Text("This invite has been used already.", 14, T.Text2, wrap: true)) : null,
            Ui.VStack(12,
                Form.LimeOn($"Join {p.WorkspaceName}", () => { _ = Join(); }, "\uE72A", !p.Accepted, busy, 44),
                Centering.Center(Ui.Text($"Signed in as {account.Email}{invited}", 12.5, T.Muted, wrap: true)),
                Ui.CenterH(Buttons.Link("Not now", () => App.Router.SetJoin(null), 13, T.Text2))),
            Form.ErrorBox(error));
    }

    private async Task Join()
    {
        // Blocks a second accept while the first is in flight and clears any earlier error before
        // trying.
        if (busy) return;
        busy = true; error = null; Invalidate();
        try
        {
            var workspace = await People.Accept(Token);
            // The account is reloaded before selecting the workspace id that Accept returns and
            // leaving the join page. On failure the message is shown and busy is cleared so the
            // user can retry.
            await App.Account.Load();
            DashboardView.WorkspaceId = workspace;
            App.Router.SetJoin(null);
        }
        catch (Exception ex) { error = ex.Message; }
        busy = false; Invalidate();
    }
}

internal static class Centering
{
    /// <summary>
    /// Centers both the lines within the block and the block in its parent, then returns the same
    /// instance so it can wrap a Ui.Text call inline.
    /// </summary>
    public static TextBlock Center(this TextBlock t)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }
}
