using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Selvario.Core;
using Selvario.Views;

namespace Selvario;

/// <summary>The screens the command-line shot modes can render, over a seeded project: the
/// signed-in person "me" (with Tom beside them) in workspace w1, on project p1 with a brief, a
/// research folder, a price list and two stories under one epic in a running sprint, with its
/// board.</summary>
public static class Fixture
{
    /// <summary>A screen by name: ToolFixtures' own, the app's screens over the seeded data, or the
    /// live app ("live…", from a fresh start: a shot run keeps its session in memory, so signed
    /// out).</summary>
    public static UIElement Screen(string name)
    {
        if (ToolFixtures.Screen(name) is { } tool) return tool;
        if (name.StartsWith("live"))
        {
            _ = App.Account.Watch();
            return new RootView();
        }
        if (name == "signin") return new SignInView();
        var model = Model();
        return name switch
        {
            "welcome" => new WelcomeView(),
            "dashboard" => Dashboard(model),
            "inbox" => Inbox(model),
            "quickask" => new QuickAskView(),
            "project" => new ProjectView(model, false),
            "brief" => new ProjectView(model, false, "brief"),
            _ => Tab(model, name),
        };
    }

    /// <summary>A project view on one of its tabs (backlog, board, sprints, roadmap, coding…).</summary>
    static UIElement Tab(ProjectModel model, string tab)
    {
        var view = new ProjectView(model, false);
        view.Nav.Show(tab);
        return view;
    }

    /// <summary>The dashboard over the seeded project: its card and its activity, as the
    /// overview would load them.</summary>
    static UIElement Dashboard(ProjectModel model)
    {
        var sprint = model.ActiveSprint;
        var card = new Overview.Card
        {
            Phases = [.. model.Phases.Select(p => new Overview.Phase(p.Label, p.State))],
            Sprint = sprint?.Name,
            SprintPct = sprint is null ? null : model.SprintStats.Pct,
            Last = model.Activity.FirstOrDefault(),
            Loaded = true,
        };
        return new DashboardView(new Overview
        {
            Cards = { [model.Project.Id] = card },
            Activity = [.. model.Activity.Select(a => (model.Project, a))],
            Loaded = true,
        });
    }

    /// <summary>The tray inbox holding the seeded drafts the signed-in person may approve.</summary>
    static UIElement Inbox(ProjectModel model)
    {
        Shell.Inbox.Fill([.. model.Drafts(true).Select(d => new Core.Inbox.Draft(model.Project, d.File.Id, d.File.Name, d.Draft.VersionNumber, d.Draft.Author ?? "", d.Draft.Note ?? ""))]);
        return new InboxView();
    }

    static T Row<T>(string json) => Json.Read<T>(JsonNode.Parse(json), Json.Rows)!;

    /// <summary>The seeded project, not started (nothing here reaches a server), with the account
    /// set to match.</summary>
    public static ProjectModel Model()
    {
        var project = Row<Project>("""{"id":"p1","slug":"bulk-orders","name":"Bulk orders","key":"BO","workspace_id":"w1","project_members":[{"user_id":"me","roles":["po","pm"],"is_admin":true},{"user_id":"tom","roles":["developer"],"is_admin":false}]}""");
        var account = App.Account;
        account.MeId = "me";
        account.Email = "me@acme.example";
        account.People = new()
        {
            ["me"] = new Person { Id = "me", Name = "Alex Morgan", Short = "Alex", Initials = "AM", Tint = "bg-st-blue", Title = "Product owner" },
            ["tom"] = new Person { Id = "tom", Name = "Tom Becker", Short = "Tom", Initials = "TB", Tint = "bg-st-green", Title = "Developer" },
        };
        account.Workspaces = [new Workspace { Id = "w1", Name = "Acme", Slug = "acme" }];
        account.WorkspaceMembers = [new WorkspaceMember { WorkspaceId = "w1", UserId = "me", Role = "admin" }, new WorkspaceMember { WorkspaceId = "w1", UserId = "tom" }];
        account.Projects = [project];
        account.Phase = Account.Phases.SignedIn;
        account.Loaded = true;

        var model = new ProjectModel(project, "me", "Alex", "Alex Morgan") { Loaded = true };
        var today = Days.Today;
        FileRow File(string json) => model.Files[Json.Str(JsonNode.Parse(json), "id")!] = Row<FileRow>(json);
        void Text(string id, int v, string status, string content) =>
            (model.Versions.TryGetValue(id, out var l) ? l : model.Versions[id] = []).Add(new Core.Version { FileId = id, VersionNumber = v, Status = status, Content = content, Author = "Alex Morgan", Date = today });

        File("""{"id":"brief","name":"brief.md","type":"file","kind":"markdown","doc_role":"brief"}""");
        Text("brief", 1, "approved", "# Bulk orders\n\nWholesale buyers order in bulk and see their tier price at checkout.\n");
        File("""{"id":"f-research","name":"research","type":"folder"}""");
        File("""{"id":"csv","parent_id":"f-research","name":"prices.csv","type":"file","kind":"csv","body":{"text":"tier,discount\nbronze,5\nsilver,10\ngold,15\n","author":"Alex Morgan"}}""");
        File("""{"id":"f-planning","name":"planning","type":"folder"}""");
        File("""{"id":"f-epics","parent_id":"f-planning","name":"epics","type":"folder"}""");
        File("""{"id":"f-stories","parent_id":"f-planning","name":"stories","type":"folder"}""");
        File("""{"id":"f-sprints","parent_id":"f-planning","name":"sprints","type":"folder"}""");
        File("""{"id":"board","parent_id":"f-sprints","name":"Sprint board.board","type":"file","kind":"board","body":{}}""");
        File("""{"id":"e1","parent_id":"f-epics","name":"BO-1-tier-pricing.epic","type":"file","kind":"markdown","doc_role":"story","story":{"key":"BO-1","status":"in_progress","owner":"me","type":"epic","release":"Beta"}}""");
        Text("e1", 1, "approved", "# BO-1 · Tier pricing\n\n**Status:** In progress · Owner: Alex Morgan · 0 points · Release Beta\n");
        File("""{"id":"s2","parent_id":"f-stories","name":"BO-2-tier-table-at-checkout.story","type":"file","kind":"markdown","doc_role":"story","story":{"key":"BO-2","status":"in_progress","owner":"me","points":5,"sprint":1,"epic":"BO-1","type":"story"}}""");
        Text("s2", 1, "approved", "# BO-2 · Tier table at checkout\n\n**Status:** In progress · Owner: Alex Morgan · 5 points · Sprint 1 · Epic BO-1\n\n## Acceptance criteria\n\n- Given a gold buyer, the checkout shows the gold price\n- The table lists every tier\n");
        File("""{"id":"s3","parent_id":"f-stories","name":"BO-3-tag-wholesale-buyers.story","type":"file","kind":"markdown","doc_role":"story","story":{"key":"BO-3","status":"ready","owner":"tom","points":3,"sprint":1,"epic":"BO-1","type":"story"}}""");
        Text("s3", 1, "approved", "# BO-3 · Tag wholesale buyers\n\n**Status:** Ready · Owner: Tom Becker · 3 points · Sprint 1 · Epic BO-1\n\n## Acceptance criteria\n\n- A buyer tagged wholesale sees tier prices\n");
        Text("s3", 2, "draft", "# BO-3 · Tag wholesale buyers\n\n**Status:** Ready · Owner: Tom Becker · 3 points · Sprint 1 · Epic BO-1\n\n## Acceptance criteria\n\n- A buyer tagged wholesale sees tier prices\n- Untagged buyers see list prices\n");

        var sprint = new SprintRecord { Number = 1, Name = "Sprint 1", Start = Days.Add(today, -4), End = Days.Add(today, 9), State = "active", Committed = 8 };
        model.Facts = new JsonObject
        {
            ["sprints"] = Json.Node(new List<SprintRecord> { sprint }),
            ["sprint"] = Json.Node(Days.ActiveFact(sprint)),
            ["releases"] = Json.Node(new List<ReleaseRecord> { new() { Name = "Beta", Date = Days.Add(today, 30) } }),
        };
        model.Activity = [new Activity { Id = "a1", Who = "Tom", Text = "moved BO-3 to Ready", TimeMillis = When.Millis(DateTimeOffset.UtcNow.AddHours(-2)), FileId = "s3" }];
        return model;
    }
}
