/*
 * Builds the two strips that frame a project screen: a top bar with breadcrumbs, search, member
 * badges and action buttons, and a bottom status bar with connection state and draft counts. Each
 * bar takes the ProjectView it sits in, reads all data through that view's Model, and calls Watch
 * on the model in its constructor. Signature returns the model values that each bar's Build output
 * depends on.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using Selvario.Core;

namespace Selvario.Views;

internal sealed class ProjectTopBar : View
{
    private readonly ProjectView host;
    /// <summary>
    /// Forwards to the host on every read rather than caching, so Build always sees the host's
    /// current model.
    /// </summary>
    private ProjectModel Model => host.Model;

    public ProjectTopBar(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
    }

    // The chat button shows the unread dot.
    protected override object Signature() => (Model.Unread, Model.Loaded);
    /// <summary>
    /// Uses the same 1080 px cut that Build applies to the member badges.
    /// </summary>
    protected override int Band(double width) => width > 1080 ? 1 : 0;

    private static FrameworkElement Slash() => Ui.Text("/", 18, T.LineStrong, FontWeights.Light);

    protected override UIElement Build()
    {
        Account account = App.Account;
        Project project = Model.Project;

        Press brand = App.Window.Interactive(Ui.Tip(new Press(TopBar.Brand(), App.Router.Home, radius: 6), "All projects"));

        // A project with no workspace gets a null here, and the middle crumb is then left out.
        Workspace? workspace = account.WorkspaceOf(project);

        // The -6 margins cancel the 6 px inner padding, so the text lines up with the slashes
        // while the hover area still reaches past it. Clicking saves the workspace preference
        // before routing home.
        Press? crumb1 = workspace is null ? null : App.Window.Interactive(Ui.Margin(
            Ui.Tip(new Press(
                Ui.H(Ui.Pad(Ui.HStack(7, Pictures.WorkspaceTile(workspace, 22), Ui.Text(workspace.Name, 14, T.Ink, Ui.Medium)), 6, 0), 30),
                () => { Prefs.Set("workspace", workspace.Id); App.Router.Home(); },
                null, T.Hover, 7), workspace.Name + "'s projects"), -6, 0, -6, 0));

        List<MenuFlyoutItemBase> items =
        [
            Menus.Label(project.Name),
            Menus.Item("Members and roles…", () => ProjectSheets.Members(host), "\uE716"),
            Menus.Item("Connectors…", () => ProjectSheets.Connectors(host), "\uEA86"),
            Menus.Item("Project settings…", () => ProjectSheets.Settings(host), "\uE713"),
        ];
        // Adds one labelled section per workspace. A null workspace is titled "Projects", and only
        // the current project's item gets a glyph.
        foreach ((Workspace w, List<Project> list) in account.Mine)
            items.AddRange(new MenuFlyoutItemBase[] { Menus.Line(), Menus.Label(w?.Name ?? "Projects") }
                .Concat(list.Select(o => Menus.Item(o.Name, () => App.Router.Show(o), o.Id == project.Id ? "\uE73E" : null))));
        var menu = Menus.Flyout([.. items]);

        // The press action is empty because clicking opens the menu attached as its Flyout.
        Press crumb2 = App.Window.Interactive(Ui.Margin(
            new Press(
                Ui.H(Ui.Pad(Ui.HStack(7, Pictures.ProjectTile(project, 22), Ui.Text(project.Name, 14, T.Ink, Ui.Medium), Ui.Icon("\uE70D", 9, T.Muted)), 6, 0), 30),
                () => { }, null, T.Hover, 7) { Flyout = menu },
            -6, 0, -6, 0));

        // The second slash is null exactly when crumb1 is, so a missing workspace leaves no
        // separator behind.
        Grid crumbs = Ui.HStack(10, brand, Slash(), crumb1, crumb1 is null ? null : Slash(), crumb2);

        Press searchInner = new(Ui.Pad(Ui.HStack(8,
            Ui.Icon("\uE721", 12, T.Muted), Ui.Fill(Ui.Text("Search files and commands", 13.5, T.Muted)), Ui.Text("Ctrl K", 12, T.Muted)), 12, 0),
            host.Palette, T.Bg, T.Hover, 9);
        Border search = App.Window.Interactive(Ui.H(Ui.Box(searchInner, null, 9, T.LineStrong), 30));
        // The search box stretches between 150 and 360 px.
        Ui.MinW(search, 150); Ui.MaxW(search, 360);

        // The member row drops first on a medium window; it returns on a wide one.
        var avatars = ActualWidth > 1080
            ? Model.Roles.Select(r => Ui.Tip(
                Ui.H(Ui.Pad(Ui.Box(
                    Ui.CenterV(Ui.Text(Roles_.Short(r), 11.5, T.BrandText, Ui.Semibold)),
                    T.BrandSoft, 11, T.Faded(T.Brand, 0.6)), 8, 0), 22),
                Roles_.Label(r)))
            : [];

        Press connectors = App.Window.Interactive(Buttons.Icon("\uEA86", () => ProjectSheets.Connectors(host), "Connectors", side: 32));

        // The dot appears only while the chat panel is closed. For example, Unread 3 with the chat
        // open shows no dot.
        Grid chatGlyph = Ui.H(Ui.W(Ui.ZStack(
            Ui.CenterV(Ui.CenterH(Ui.Icon("\uE8BD", 15, T.Ink))),
            Model.Unread > 0 && !host.ChatOpen ? Ui.Margin(Ui.Top(Ui.Right(Ui.Dot(8, T.Brand))), 0, 4, 4, 0) : null), 32), 30);
        Press chat = App.Window.Interactive(Ui.Tip(new Press(
            chatGlyph, () => host.SetChat(!host.ChatOpen), host.ChatOpen ? T.Hover : null, T.Hover, 8), "Chat with Selvario (Ctrl+J)"));

        // Member badges come first, so on a narrow window only connectors, chat and the account
        // menu remain.
        var actions = Ui.HStack(4, new List<UIElement>(avatars) { connectors, chat, Ui.Margin(TopBar.AccountMenu(), 6, 0, 0, 0) }.ToArray());

        return TopBar.Frame(crumbs, search, actions, T.Bg);
    }
}

internal sealed class StatusBar : View
{
    private readonly ProjectView host;

    public StatusBar(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
    }

    protected override object Signature() => (host.Model.DocsStamp, host.Model.Loaded);

    protected override UIElement Build()
    {
        ProjectModel model = host.Model;
        // This count drives the amber notice at the right. Drafts(false) in the row drives the
        // open count.
        int drafts = model.Drafts(true).Count;
        int people = model.Project.Members.Count;
        UIElement T_(string s) => Ui.Text(s, 12, T.Muted);

        // Counts pick singular or plural, so 1 gives "1 member" and 2 gives "2 members". The
        // waiting notice is null when drafts is 0.
        Grid row = Ui.HStack(18,
            Ui.HStack(6, Ui.Dot(6, model.Loaded ? T.Green : T.Muted), T_(model.Loaded ? "Live" : "Connecting…")),
            T_($"{people} {(people == 1 ? "member" : "members")}"),
            T_($"{model.Drafts(false).Count} drafts open"),
            Ui.Spacer(),
            drafts > 0 ? Ui.HStack(6, Ui.Dot(6, T.Amber), T_($"{drafts} {(drafts == 1 ? "draft" : "drafts")} waiting on you")) : null);

        // Stacks a divider line above the 27 px bar.
        return Ui.VStack(0,
            Ui.Line(),
            Ui.H(Ui.Box(Ui.Pad(row, 16, 0), T.Side), 27));
    }
}
