using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Selvario.Core;

namespace Selvario.Views;

/// The top of the tree: picks the screen for where the account and the
/// router stand.
public sealed class RootView : View
{
    private Project? shown;
    private ProjectView? projectView;
    private DashboardView? dashboard;
    private WelcomeView? welcome;
    private JoinView? join;

    public RootView()
    {
        Watch(App.Account);
        Watch(App.Router);
    }

    protected override UIElement Build()
    {
        var account = App.Account;
        // The router takes the account state first, so everything below reads an up-to-date
        // router.
        App.Router.Take(account);

        // Signed out with a project still open: go back home.
        if (account.Phase == Account.Phases.SignedOut && App.Router.Project is not null)
            App.Router.Home();

        if (account.Phase != Account.Phases.SignedIn)
        {
            // Views that need a ready account are dropped, and an open project view is closed,
            // so stale ones are never shown again after a sign-out.
            dashboard = null; welcome = null; join = null;
            projectView?.Close(); shown = null; projectView = null;
        }

        switch (account.Phase)
        {
            case Account.Phases.Starting:
                return Ui.CenterV(Ui.CenterH(new SelvarioMark(56)));
            case Account.Phases.SignedOut:
                return new SignInView();
            default:
                if (App.Router.Join is { } token)
                {
                    // A different invite token replaces the join view; the same token keeps it,
                    // along with its state.
                    if (join?.Token != token) join = new JoinView(token);
                    return Keep(join);
                }
                join = null;
                // Welcome takes priority over an open project when there is no workspace or when
                // the router asks for it.
                if (account.InNoWorkspace || App.Router.Welcoming)
                    return Keep(welcome ??= new WelcomeView());
                welcome = null;
                if (App.Router.Project is { } project)
                {
                    // The project view is kept while the same project stays open. Switching
                    // projects closes the old view before the new one is made.
                    if (shown?.Id != project.Id || projectView is null)
                    {
                        projectView?.Close();
                        shown = project;
                        projectView = new ProjectView(project);
                    }
                    // A new landing on the project already open (a draft from the inbox, a
                    // notification, a link) lands the kept view again.
                    else if (App.Router.Landing is not null) projectView.Land();
                    return Keep(projectView);
                }
                // With no project open, any project view is closed before the dashboard shows.
                projectView?.Close();
                shown = null; projectView = null;
                return Keep(dashboard ??= new DashboardView());
        }
    }
}
