/*
 * Shows the project's connected tools and lets people add new ones, as one sheet that is rebuilt
 * from scratch whenever something changes. Build reads the connector list from the model and lays
 * out the team's rows, the person's own rows, and the add sections. Each row's transient state
 * (busy, confirm, note) lives in a dictionary keyed by connector id, and each add section's state
 * lives in an AddState, so both survive the rebuilds that Invalidate triggers. The text and
 * password boxes are created once and reused by every form, which keeps typed input across
 * rebuilds. The currently shown form's submit button is kept between rebuilds so typing can enable
 * it without another rebuild.
 */
using System.Text.RegularExpressions;
using Selvario.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Selvario.Views;

/// Connect the other tools the team uses, so that Selvario brings in what matters to
/// this project and keeps it current, and works in them when someone asks. Restricted
/// to the people who run the project's integrations.
internal sealed partial class ConnectorsSheet : Dialog
{
    private const double Inset = 48; // sheet padding (24) each side

    private readonly ProjectView host;
    /// <summary>
    /// Per-connector UI state keyed by connector id, created on first use by StateOf and kept
    /// across rebuilds; Build's local list of the same name shadows it.
    /// </summary>
    private readonly Dictionary<string, RowState> rows = [];
    /// <summary>
    /// Separate add-section state for the team's connectors and the person's own, so each can have
    /// its own open form, busy provider and note.
    /// </summary>
    private readonly AddState team = new(), personal = new();
    /// <summary>
    /// Single instances shared by every form that needs them, so what was typed survives a rebuild;
    /// Open clears only the token when a form opens.
    /// </summary>
    private readonly TextBox email = Input(), azdoProject = Input(), gitlabPlace = Input(), customName = Input(), customUrl = Input();
    private readonly PasswordBox token = Form.Hairline(new PasswordBox
    {
        FontSize = 13, Height = 32, MinHeight = 0, Padding = new(10, 5, 10, 0),
        CornerRadius = new(7), BorderThickness = new(1), VerticalContentAlignment = VerticalAlignment.Center,
    });

    /// The page's submit button, kept so the text boxes can enable it as the person types.
    private Press? submit;
    /// <summary>
    /// The open form's readiness check, paired with submit; Build resets both and FormButtons sets
    /// them, so when both sections show a form, the one built last is tracked.
    /// </summary>
    private Func<bool>? submitReady;

    /// <summary>
    /// Whether the GitLab form was last built in self-hosted mode, recorded by GitlabForm so a text
    /// change can tell when the form needs rebuilding.
    /// </summary>
    private bool gitlabWasSelfHosted;

    public ConnectorsSheet(ProjectView host)
    {
        this.host = host;
        Watch(host.Model.Connectors);

        // These boxes only change the submit button's state, so typing calls UpdateSubmit instead
        // of rebuilding; the GitLab address box has its own handler below.
        foreach (var box in new[] { email, azdoProject, customName, customUrl })
            box.TextChanged += (_, _) => UpdateSubmit();
        token.PasswordChanged += (_, _) => UpdateSubmit();

        // The GitLab form shows a token box once the address turns out to be self-hosted,
        // so it is rebuilt whenever that changes.
        gitlabPlace.TextChanged += (_, _) =>
        {
            if (GitlabSelfHosted != gitlabWasSelfHosted) { Invalidate(); return; }
            UpdateSubmit();
        };
    }

    /// A form text box at the sheet's size, with its rounder corners.
    private static TextBox Input()
    {
        var box = Form.Input(fontSize: 13);
        box.CornerRadius = new(7);
        return box;
    }

    private ProjectModel Model => host.Model;
    private ProjectConnectors C => Model.Connectors;
    /// <summary>
    /// Null when the current person is not found among the project's members.
    /// </summary>
    private Member? Me => Model.Project.Member(Model.MeId);
    /// <summary>
    /// False when Me is null, so a person missing from the member list sees the read-only team
    /// section.
    /// </summary>
    private bool Manage => Me is { } me && Roles_.CanManageMembers(me.Roles, me.Admin);

    /// Come back to this page when someone signs in or installs the app in the browser.
    private string ReturnTo =>
        "/p/" + App.Account.WorkspaceOf(Model.Project)?.Slug + "/" + Model.Project.Slug;

    protected override string Title => "Connectors";

    protected override string Subtitle =>
        "Connect the tools your team already uses. Selvario brings in what matters to " + Model.Project.Name +
        " (issues, docs, the sprint) and keeps it current in the background, and works in them when someone asks, within each person's roles.";

    protected override IEnumerable<UIElement> Actions()
    {
        // The sheet's only footer action, which just closes it.
        yield return Buttons.Quiet("Done", Close);
    }

    /// Below this, the connectors sit one to a line instead of two.
    protected override int Band(double width) => width + Inset >= 480 ? 1 : 0;

    /// <summary>
    /// Fire and forget: the launch result is discarded.
    /// </summary>
    private static void OpenSite(string path) =>
        _ = Windows.System.Launcher.LaunchUriAsync(Backend.Site.Url(path));

    /// Gives a form field its placeholder and keeps it for the sheet.
    private T Put<T>(T field, string placeholder) where T : Control
    {
        if (field is TextBox box) box.PlaceholderText = placeholder;
        else if (field is PasswordBox password) password.PlaceholderText = placeholder;
        return this.Keep(field);
    }

    /// <summary>
    /// Whitespace-only text counts as empty.
    /// </summary>
    private static bool Empty(TextBox box) => box.Text.Trim().Length == 0;

    private bool NoToken => token.Password.Trim().Length == 0;

    protected override UIElement Build()
    {
        // A null list means nothing has loaded yet or loading failed; then shared is null too, and
        // mine falls back to an empty list.
        var connections = C.List;
        var shared = connections?.Where(c => c.OwnerId == null).ToList();
        var mine = connections?.Where(c => c.OwnerId == Model.MeId).ToList() ?? [];

        // Cleared before building so a button from the previous build is never updated;
        // FormButtons sets them again only if a form is shown this time.
        submit = null;
        submitReady = null;

        var lines = new List<UIElement> { Ui.Line() };
        var rows = new List<UIElement>();

        // With no list there are no shared rows, so only this note appears, showing the load error
        // if there is one.
        if (connections == null) rows.Add(Note(C.Error ?? "Loading…"));
        // Only a loaded but empty team list shows this note; a null list does not.
        if (shared is { Count: 0 }) rows.Add(Note("Nothing connected for the team yet."));
        rows.AddRange((shared ?? []).Select(c => Row(c, Manage)));

        lines.Add(Ui.Pad(Ui.VStack(4, rows.ToArray()), 12));

        if (mine.Count > 0)
        {
            lines.Add(Ui.Line());
            lines.Add(Ui.Pad(Ui.VStack(4,
                new List<UIElement>
                {
                    Ui.Margin(Ui.Text("Just for you", 12, T.Muted, Ui.Semibold), left: 8, right: 8, bottom: 4),
                }.Concat(mine.Select(c => Row(c, true))).ToArray()), 12));
        }

        lines.Add(Ui.Line());
        // Managers get the team add section, told each provider's status from the first shared
        // connector of that provider; everyone else gets a short note instead.
        lines.Add(Manage ? Add(team, false, shared is { } s ? s.GroupBy(c => c.Provider)
                  .ToDictionary(g => g.Key, g => g.First().Status) : [])
                  : Ui.Pad(Ui.Text("Project admins and the PM connect tools for the team.", 12.5, T.Muted), 20, 16));

        // Only a project editor sees this: their tools can change things, so person B
        // connecting theirs should be a decision, not a surprise.
        if (Roles_.CanEdit(Model.Roles))
        {
            lines.Add(Ui.Line());
            // The personal section's status map comes from the person's own connectors, so a
            // provider added for the team still offers "Add for me".
            lines.Add(Add(personal, true, mine.GroupBy(c => c.Provider).ToDictionary(g => g.Key, g => g.First().Status)));
        }

        lines.Add(Ui.Line());
        lines.Add(Ui.Pad(Footnote(), 20, 14));

        // Runs after the form's button has been created this build, so the new button starts
        // enabled or dimmed to match what is already typed.
        UpdateSubmit();
        // Negative margins pull the content out by the sheet's padding so the dividing lines reach
        // its edges.
        return Ui.Margin(Ui.VStack(0, lines.ToArray()), left: -24, top: -16, right: -24, bottom: -20);
    }

    private static FrameworkElement Note(string text) =>
        Ui.Pad(Ui.Text(text, 13, T.Muted), 8, 10);

    // Selvario's side, and a clear line between it and what the tools do on their own.
    private static TextBlock Footnote()
    {
        var note = new TextBlock { FontSize = 12, Foreground = T.Muted, TextWrapping = TextWrapping.Wrap };
        Ui.LineHeight(note, 18);
        note.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = "What's synced shows up as it is in the tool. Changes approved here go back to it; " +
                   "anything else Selvario does there happens only when someone asks, and client stakeholders can only read. " +
                   "Sign-ins are stored encrypted and never leave Selvario's servers. ",
        });
        var link = new Microsoft.UI.Xaml.Documents.Hyperlink { Foreground = T.Muted, UnderlineStyle = Microsoft.UI.Xaml.Documents.UnderlineStyle.Single };
        link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "All connector guides" });
        // Opens the site's connector guides page in the browser.
        link.Click += (_, _) => OpenSite("guides/connectors");
        note.Inlines.Add(link);
        return note;
    }

    /// One glyph, one line: the small icon, then what it says.
    private static TextBlock Tight(string glyph, string text, Brush color, double size = 12, Brush? iconColor = null, string? after = null)
    {
        var line = new TextBlock { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, MaxLines = 1 };
        // The glyph is drawn at 80% of the text size in the icon font, and takes iconColor when
        // given so the icon can differ from the text.
        line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = glyph, FontFamily = T.Icons, FontSize = size * 0.8, FontWeight = FontWeights.Bold, Foreground = iconColor ?? color });
        // A thin space separates the glyph from the text.
        line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "\u2009" + text, Foreground = color });
        // Optional trailing text, always muted, used for the row's meta.
        if (after != null) line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = after, Foreground = T.Muted });
        return line;
    }

    /// <summary>
    /// Creates and stores a fresh state the first time an id is seen, so later rebuilds reuse the
    /// same busy, confirm and note values.
    /// </summary>
    private RowState StateOf(string id) => rows.TryGetValue(id, out var s) ? s : rows[id] = new();

    /// One connected tool: what it links to, what state it's in, and reconnect / remove.
    private FrameworkElement Row(Connector c, bool manage)
    {
        var st = StateOf(c.Id);
        // The creator's first name from the known people, or null when there is no creator or they
        // aren't known.
        var who = c.CreatedBy is { } by ? App.Account.People.GetValueOrDefault(by)?.First : null;
        // Example: a connected connector from a preset whose By is the vendor name, created by a
        // known person, gives " · " + vendor + " · connected by " + first name; a pending one
        // reads "added by".
        var meta = " · " + (c.Preset?.By ?? c.Host) + (who == null ? "" : " · " + (c.Status == "connected" ? "connected" : "added") + " by " + who);

        var text = Ui.VStack(1, Ui.Text(c.Name, 13.5, T.Ink, Ui.Medium), StateLine(c, meta));
        // Manage controls whether the reconnect, menu and remove actions appear at all.
        var head = Ui.HStack(12, ProjectSheets.ToolTile(c.Brand), Ui.Fill(text), manage ? Ui.Margin(Actions(c, st), left: 8) : null);
        // The note line appears under the row only when Say has set one, in red for errors.
        var body = Ui.Pad(Ui.Box(Ui.VStack(4, head, st.Note == null ? null! : Ui.Margin(Ui.Text(
            st.Note, 12, st.NoteIsError ? T.Red : T.Text2), left: 44)), radius: 8), 8, 10);

        // Hover highlight on the whole row.
        body.PointerEntered += (_, _) => body.Background = T.Faded(T.Hover, 0.5);
        body.PointerExited += (_, _) => body.Background = T.Clear;
        return body;
    }

    /// A row's second line: following, syncing, waiting, or what's wrong.
    private static FrameworkElement StateLine(Connector c, string meta)
    {
        // A code host connected through its app: following changes, or read-only with the reason.
        if (c.Status == "connected" && c.Auth == "app")
        {
            // A connected app with an error still reads code but doesn't follow changes; the error
            // text becomes the tooltip.
            if (c.Error is { } why)
                return Ui.Tip(Tight("\uE7BA", "Read-only, not following changes yet", T.Amber, after: meta), why);

            // The first of these settings that is present names where pushes are followed.
            var place = c.Setting("account") ?? c.Setting("project") ?? c.Setting("path");
            // GitLab says "merge requests", every other code host "pull requests".
            return Tight("\uE73E", "Following pushes and " + (c.Provider == "gitlab" ? "merge" : "pull") + " requests" + (place == null ? "" : " in " + place),
                T.Ink, iconColor: T.Green, after: meta);
        }

        if (c.Status == "connected")
        {
            // Example: 12 tools with 3 write tools gives "12 tools, 3 can change things"; with 0
            // write tools just "12 tools". This is the tooltip for every connected state below.
            var tools = $"{c.Tools.Count} tools{(c.WriteTools > 0 ? $", {c.WriteTools} can change things" : "")}";
            // Never synced, or syncing turned off: "Connected", with ", not syncing" added only
            // when a sync has happened before.
            if (c.SyncedAt == null || !c.SyncEnabled)
                return Ui.Tip(Tight("\uE73E", "Connected" + (c.SyncedAt != null ? ", not syncing" : ""), T.Ink,
                    iconColor: T.Green, after: meta), tools);

            // A running or queued sync shows a spinner instead of a glyph.
            if (c.SyncStatus is "syncing" or "queued")
            {
                var text = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
                text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Syncing…", Foreground = T.Ink });
                text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = meta, Foreground = T.Muted });
                return Ui.Tip(Ui.HStack(4, new Spinner(10), Ui.Fill(text)), tools);
            }

            if (c.SyncStatus == "error")
                return Ui.Tip(Tight("\uE7BA", c.SyncError ?? "The last sync didn't finish", T.Red, after: meta), tools);

            // An empty string when never synced, though that case returned above.
            var ago = c.SyncedAt is { } at ? When.Ago(When.Parse(at)) : "";
            // When the helper returns "now" the text reads "just now"; otherwise its value plus "
            // ago".
            return Ui.Tip(Tight("\uE73E", "In sync · " + (ago == "now" ? "just now" : ago + " ago"), T.Ink,
                iconColor: T.Green, after: meta), tools);
        }

        if (c.Status == "pending")
        {
            var note = new TextBlock { FontSize = 12, Foreground = T.Muted, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
            note.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = c.Setting("awaiting") == "approval" ? "Waiting for a GitHub org owner to approve" : "Waiting for sign-in",
            });
            note.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = meta });
            return note;
        }

        // Every other status is shown as broken, with the error as both text and tooltip.
        return Ui.Tip(Tight("\uE7BA", c.Error ?? "Not working", T.Red, after: meta), c.Error);
    }

    /// Sign in again when it's needed, otherwise sync / turn off / check; then remove, behind a confirm.
    private FrameworkElement Actions(Connector c, RowState st)
    {
        var items = new List<UIElement>();
        // The pattern binds first: auth is "oauth" or "app", and the connector is not connected or
        // is an app with an error. Those connectors get a sign-in or install button instead of the
        // menu.
        if (c.Auth is "oauth" or "app" && (c.Status != "connected" || (c.Auth == "app" && c.Error != null)))
            items.Add(Buttons.Lime(c.Provider == "github" ? "Install" : "Sign in", () => Reconnect(c, st),
                icon: "\uE8A7", enabled: st.Busy == null, busy: st.Busy == "reconnect"));
        else
        {
            // App-based code hosts follow pushes, so they get no sync items.
            var canSync = c.Status == "connected" && c.Auth != "app";
            // The background-sync toggle is offered only after a first sync; the check item is
            // always there.
            var more = Menus.Flyout(
                canSync ? Menus.Item(c.SyncedAt != null ? "Sync now" : "Bring in what's there", () => Sync(c), "\uE72C", c.SyncStatus != "syncing") : null,
                canSync && c.SyncedAt != null
                    ? Menus.Item(c.SyncEnabled ? "Stop syncing in the background" : "Keep in sync in the background", () => SetSync(c, st), c.SyncEnabled ? "\uE769" : "\uE768")
                    : null,
                Menus.Item("Check the connection", () => Check(c, st), "\uE73E"));
            // While checking, a spinner takes the menu button's place; while any other action
            // runs, the button is dimmed.
            items.Add(st.Busy == "check" ? Ui.W(Ui.CenterH(new Spinner(12)), 26) : Ui.Opacity(Form.More(more, "More for " + c.Name), st.Busy == null ? 1 : 0.45));
            // Only disables the button when the helper returned the control itself.
            if (items[^1] is Control last) last.IsEnabled = st.Busy == null;
        }

        // Removal takes two clicks: the first sets Confirm and rebuilds, showing the red "Remove
        // for everyone" button, which then calls Remove.
        if (!st.Confirm)
            items.Add(Buttons.Icon("\uE711", () => { st.Confirm = true; Invalidate(); },
                "Remove " + c.Name, 10, 28));
        else
            items.Add(new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(5, st.Busy == "remove" ? new Spinner(11, T.White) : null,
                    Ui.Text("Remove for everyone", 12.5, T.White, Ui.Semibold))), radius: 7), 10, 0), 28),
                () => Remove(c, st), T.Red, T.Faded(T.Red, 0.85), 7) { IsEnabled = st.Busy == null });

        return Ui.HStack(4, items.ToArray());
    }

    /// <summary>
    /// Every note change rebuilds the sheet so the row shows it.
    /// </summary>
    private void Say(RowState st, string text, bool error = false)
    {
        st.Note = text;
        st.NoteIsError = error;
        Invalidate();
    }

    /// <summary>
    /// Marks the row busy so the menu turns into a spinner, then reports the outcome or any thrown
    /// error as the row's note.
    /// </summary>
    private async void Check(Connector c, RowState st)
    {
        st.Busy = "check";
        Invalidate();
        try
        {
            var result = await C.Check(c);
            // A result without a tool count reads as 0 tools.
            if (result.Ok) Say(st, $"{c.Name} works. {result.Tools ?? 0} tools available.");
            else Say(st, c.Name + " isn't working: " + result.Error, true);
        }
        catch (Exception e) { Say(st, "Couldn't check it: " + e.Message, true); }
        // Runs after both success and failure; Say has already rebuilt, so this second rebuild
        // removes the spinner.
        st.Busy = null;
        Invalidate();
    }

    private async void Reconnect(Connector c, RowState st)
    {
        st.Busy = "reconnect";
        Invalidate();
        try
        {
            // The server gives the address to sign in at, with ReturnTo as where the browser comes
            // back.
            var uri = await C.Reconnect(c, ReturnTo);
            await Windows.System.Launcher.LaunchUriAsync(uri);
            // The sheet does not wait for the sign-in; the note only tells the person to finish in
            // the browser.
            Say(st, "Finish " + (c.Provider == "github" ? "installing" : "signing in") + " in your browser. This turns connected by itself.");
        }
        catch (Exception e) { Say(st, "Couldn't start the sign-in: " + e.Message, true); }
        st.Busy = null;
        Invalidate();
    }

    /// Ask the assistant to read the tool and bring in what belongs here, then open the chat.
    private void Sync(Connector c)
    {
        // A connector that has never synced gets a first-import request that asks before bringing
        // in unclear items; later ones ask only for changes.
        var first = c.SyncedAt == null;
        Model.Ask(first
            ? "Look at what's in " + c.Name + " and bring in what belongs to this project. If it isn't clear what belongs here, ask me first."
            : "Sync with " + c.Name + " now: bring in what changed since the last sync and tell me briefly what's new.",
            null, first ? "Bring in what's in " + c.Name : "Sync with " + c.Name, "chat");
        // The work happens in the chat, so the sheet closes and the chat opens.
        Close();
        host.SetChat(true);
    }

    /// <summary>
    /// Flips background syncing without a busy state; only a failure shows on the row.
    /// </summary>
    private async void SetSync(Connector c, RowState st)
    {
        try { await C.SetSync(c, !c.SyncEnabled); }
        catch (Exception e) { Say(st, e.Message, true); }
    }

    private async void Remove(Connector c, RowState st)
    {
        // Busy "remove" shows a spinner on the confirm button and disables the row's other
        // actions.
        st.Busy = "remove";
        Invalidate();
        try { await C.Remove(c); }
        catch (Exception e) { Say(st, "Couldn't remove it: " + e.Message, true); }
        st.Busy = null;
        // Confirm is reset after success or failure, so a failed removal goes back to the plain
        // remove icon.
        st.Confirm = false;
        Invalidate();
    }

    private sealed class RowState
    {
        /// <summary>
        /// Null, or one of "check", "reconnect" or "remove"; any value disables the row's actions.
        /// </summary>
        public string? Busy;
        public bool Confirm;
        public string? Note;
        public bool NoteIsError;
    }

    private bool GitlabSelfHosted
    {
        get
        {
            var place = gitlabPlace.Text.Trim();
            return team.GitlabWithToken || place.StartsWith("http") && !GitlabCom().IsMatch(place);
        }
    }
    [GeneratedRegex(@"^https?://gitlab\.com(/|$)")]
    private static partial Regex GitlabCom();

    private sealed class AddState
    {
        /// <summary>
        /// The provider id of the open form, or "custom", or null when none is open.
        /// </summary>
        public string? Form;
        /// <summary>
        /// The provider id being connected; while set, the section's buttons are disabled and that
        /// one shows a spinner.
        /// </summary>
        public string? Busy;
        public string? Note;
        public bool NoteIsError;
        public bool GitlabWithToken;
        /// <summary>
        /// One of "oauth", "token" or "none", picked with the custom server's radios.
        /// </summary>
        public string CustomAuth = "oauth";
    }

    /// The connectors to offer, grouped by how they're added, each with its own header
    /// saying what that choice means: the team's, or just mine.
    private FrameworkElement Add(AddState a, bool personal, Dictionary<string, string> added)
    {
        // The custom MCP server card is offered only to the team.
        var list = ConnectorProvider.All.Where(p => p.Personal == personal).Select(p => p.Id).ToList();
        if (!personal) list.Add("custom");

        // Two to a line until they stop fitting; a form always gets its own full line.
        var single = ActualWidth > 0 && ActualWidth + Inset < 480;
        var lines = new List<List<string>>();
        var current = new List<string>();

        void Flush()
        {
            if (current.Count > 0) lines.Add(current);
            current = [];
        }

        // Example, two to a line, with providers A, B, C and D and C's form open: A and B fill a
        // line, C flushes nothing and gets its own line, then D is left and flushed at the end,
        // giving lines [A, B], [C] and [D].
        foreach (var id in list)
        {
            if (id == a.Form)
            {
                Flush();
                lines.Add([id]);
                continue;
            }

            current.Add(id);
            if (current.Count == (single ? 1 : 2)) Flush();
        }
        Flush();

        var grid = Ui.VStack(8, lines.Select(line =>
        {
            var row = new Grid { ColumnSpacing = 8 };
            // A lone card spans the full width only on a narrow sheet or when it is the open form;
            // a leftover card such as D above keeps two columns and takes half the width.
            var wide = line.Count == 1 && (single || line[0] == a.Form) ? 1 : 2;
            for (var n = 0; n < wide; n++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            for (var n = 0; n < line.Count; n++)
            {
                var card = line[n] == "custom" ? CustomCard(a) : Card(a, ConnectorProvider.Of(line[n]), added);
                Grid.SetColumn(card, n);
                row.Children.Add(card);
            }
            return row;
        }).ToArray());

        return Ui.Pad(Ui.VStack(12,
            Ui.Text(personal ? "Just for you" : "Connect a tool for the team", 13, T.Ink, Ui.Semibold),
            personal ? Ui.Margin(Ui.Text("Only you see these, and Selvario uses them only when you ask.", 12, T.Muted), top: -8) : null,
            a.Note == null ? null! : Ui.Text(a.Note, 12.5, a.NoteIsError ? T.Red : T.Text2),
            grid), 20, 16);
    }

    /// Brand tile, name and description, with a link to the guide when there is one.
    private static FrameworkElement Head(string brand, string name, string blurb, string? guide = null) => Ui.HStackTop(10,
        ProjectSheets.ToolTile(brand),
        Ui.Fill(Ui.VStack(2,
            Ui.Text(name, 13, T.Ink, Ui.Medium),
            Ui.LineHeight(Ui.Text(blurb, 12, T.Muted), 17),
            guide == null ? null : Ui.Left(Buttons.Link("How to connect", () => OpenSite("guides/" + guide), size: 11.5)))));

    private FrameworkElement Card(AddState a, ConnectorProvider p, Dictionary<string, string> added)
    {
        var form = a.Form == p.Id;
        FrameworkElement body;
        if (form)
        {
            // GitLab and Azure DevOps have their own forms; every other provider with a form uses
            // the token form.
            body = p.Id switch { "gitlab" => GitlabForm(a, p), "azdo" => AzdoForm(a, p), _ => TokenForm(a, p) };
        }
        else if (added.TryGetValue(p.Id, out var result))
        {
            // A provider already in the status map is shown as connected, or as added but still
            // waiting for sign-in.
            body = Tight(result == "connected" ? "\uE73E" : "\uE74A", result == "connected"
                ? "Connected" : "Added above: sign in to finish", T.Muted);
        }
        else
        {
            // Label order: personal connectors, then GitHub, then Azure DevOps and GitLab, then
            // sign-in or token by the provider's auth.
            var button = p.Personal ? "Add for me"
                : p.Id == "github" ? "Install on GitHub"
                : p.Id is "azdo" or "gitlab" ? "Connect"
                : p.Auth == "oauth" ? "Sign in with " + p.By : "Add token";
            body = Ui.Left(Ui.HStack(8,
                Small(button, a.Busy == p.Id, a.Busy == null, () =>
                {
                    // OAuth, GitHub and personal connectors start connecting at once; the rest
                    // open their form first.
                    if (p.Auth == "oauth" || p.Id == "github" || p.Personal) Connect(a, p.Id);
                    else Open(a, p.Id);
                }),
                p.Id == "atlassian" ? Buttons.Link("or use an API token", () => Open(a, p.Id), size: 11.5) : null));
        }
        return Ui.Pad(Ui.Box(Ui.VStack(8, Head(p.Brand, p.Name, p.Blurb, p.Guide), Ui.Spacer(), body), null, 8, T.LineStrong), 12);
    }

    private FrameworkElement CustomCard(AddState a)
    {
        // Until its form is opened the custom card shows just the open button; its busy flag is
        // always false, so it never shows a spinner.
        FrameworkElement body = a.Form != "custom"
            ? Ui.Left(Small("Add a server", false, a.Busy == null, () => Open(a, "custom")))
            : Ui.VStack(8,
                Ui.HStack(8, Ui.Fill(Put(customName, "Name, e.g. Billing API")), Ui.Fill(Put(customUrl, "https://…/mcp"))),
                Ui.Left(Ui.HStack(16,
                    Radio("Sign in (OAuth)", a.CustomAuth == "oauth", () => { a.CustomAuth = "oauth"; Invalidate(); }),
                    Radio("Token", a.CustomAuth == "token", () => { a.CustomAuth = "token"; Invalidate(); }),
                    Radio("No sign-in", a.CustomAuth == "none", () => { a.CustomAuth = "none"; Invalidate(); }))),
                a.CustomAuth == "token" ? Put(token, "Bearer token") : null,
                FormButtons(a, "Connect", "custom", () => !Empty(customName) && !Empty(customUrl)
                    && (a.CustomAuth != "token" || !NoToken), () =>
                {
                    var o = new Dictionary<string, string> { ["name"] = customName.Text, ["serverUrl"] = customUrl.Text, ["auth"] = a.CustomAuth };
                    // The token is sent only when token auth is chosen, even if the box still
                    // holds one.
                    if (a.CustomAuth == "token") o["token"] = token.Password;
                    Connect(a, "custom", o);
                }));

        return Kit.Dashed(Ui.Pad(Ui.VStack(8,
            Head("mcp", "Another MCP server", "Any tool with a remote MCP server: your own APIs, a docs search, an internal system."),
            Ui.Spacer(), body), 12), radius: 8);
    }

    /// A choice kept to the form's own language, so it isn't the platform's radio.
    private static FrameworkElement Radio(string title, bool on, Action pick)
    {
        var dot = Ui.W(Ui.ZStack(
            new Ellipse { Width = 14, Height = 14, Stroke = on ? T.BrandText : T.Muted, StrokeThickness = 1.5 },
            on ? Ui.CenterH(Ui.Dot(6, T.BrandText)) : null), 14);
        // The whole dot and label is one press that calls pick, which sets the choice and
        // rebuilds.
        return new Press(Ui.Pad(Ui.HStack(6, Ui.H(dot, 14), Ui.Text(title, 12.5, T.Ink)), 0, 4), pick);
    }

    private FrameworkElement TokenForm(AddState a, ConnectorProvider p)
    {
        var atlassian = p.Id == "atlassian";
        return Ui.VStack(8,
            atlassian ? Put(email, "Your Atlassian email") : null,
            Put(token, atlassian ? "API token (id.atlassian.com → Security)" : "Token"),
            p.TokenHint == null ? null! : Ui.LineHeight(Ui.Text(p.TokenHint, 11.5, T.Muted), 16),
            p.TokenLink == null ? null! : CreateToken(p.TokenLink),
            FormButtons(a, "Connect", p.Id, () => !NoToken, () =>
            {
                var o = new Dictionary<string, string> { ["token"] = token.Password };
                // The email is sent trimmed and only when the box has text.
                if (!Empty(email)) o["email"] = email.Text.Trim();
                Connect(a, p.Id, o);
            }));
    }

    private static FrameworkElement CreateToken(string link) => Ui.Left(new Press(
        Tight("\uE8A7", "Create a token", T.Ink),
        () => Windows.System.Launcher.LaunchUriAsync(new Uri(link))));

    private FrameworkElement GitlabForm(AddState a, ConnectorProvider p)
    {
        // Records the mode this form is built in, so the address box's handler can tell when a
        // change needs a rebuild.
        var selfHosted = gitlabWasSelfHosted = GitlabSelfHosted;
        var instance = Uri.TryCreate(gitlabPlace.Text.Trim(), UriKind.Absolute, out var parsed) && parsed.Host.Length > 0
            ? parsed.Scheme + "://" + parsed.Host : "https://gitlab.com";

        return Ui.VStack(8,
            Put(gitlabPlace, "acme, or https://gitlab.acme.com/acme/web"),
            selfHosted ? Put(token, "Access token with the api scope") : null,
            selfHosted ? CreateToken(instance + "/-/user_settings/personal_access_tokens?name=Selvario&scopes=api") : null,
            Ui.LineHeight(Ui.Text(selfHosted ? "A personal, group or project access token with the api scope, from someone with the Maintainer role. Selvario only reads code, and adds the webhooks itself."
                : "A group follows all its projects. Selvario only reads code, and adds the webhooks itself.", 11.5, T.Muted), 16),
            selfHosted ? null : Ui.Left(Buttons.Link("or use an access token", () => { a.GitlabWithToken = true; Invalidate(); }, size: 11.5)),
            FormButtons(a, selfHosted ? "Connect" : "Sign in with GitLab", p.Id, () => !Empty(gitlabPlace) && (!GitlabSelfHosted || !NoToken),
                () =>
                {
                    var o = new Dictionary<string, string> { ["gitlabPlace"] = gitlabPlace.Text.Trim() };
                    // A token is sent only in self-hosted mode; otherwise the server goes on to
                    // sign-in.
                    if (GitlabSelfHosted) o["token"] = token.Password;
                    Connect(a, p.Id, o);
                }));
    }

    private FrameworkElement AzdoForm(AddState a, ConnectorProvider p) => Ui.VStack(8,
        Put(azdoProject, "https://dev.azure.com/acme/Shop"),
        Ui.LineHeight(Ui.Text("The project's address, from your browser. Selvario follows its repos read-only, and sets up the webhooks itself.",
            11.5, T.Muted), 16),
        FormButtons(a, "Sign in with Microsoft", p.Id, () => !Empty(azdoProject), () => Connect(a, p.Id,
            new Dictionary<string, string> { ["azdoProject"] = azdoProject.Text.Trim() })));

    /// A small secondary button; while its work runs it shows a spinner and stays disabled.
    private static Press Small(string title, bool busy, bool enabled, Action click)
    {
        // When not busy this is a plain quiet button, disabled while another provider in the
        // section is busy.
        if (!busy) return Buttons.Quiet(title, click, null, true, enabled);

        // The row's own size and stroke while the work runs: the same shape as the others.
        return new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(5,
                new Spinner(11), Ui.Text(title, 12.5, T.Ink, Ui.Medium))), null, 7, T.LineStrong), 10, 0), 28),
            click, T.Bg, T.Hover, 7)
        {
            // Disabled while busy so the same work can't be started twice.
            IsEnabled = false,
        };
    }

    /// The page's submit button; kept so its state can follow the form as it fills in.
    private FrameworkElement FormButtons(AddState a, string title, string provider, Func<bool> ready, Action go)
    {
        // Each call replaces the tracked button, so only the form built last is updated as the
        // person types.
        submit = Buttons.Lime(title, go, icon: null, busy: a.Busy == provider);
        submitReady = ready;

        // Cancel closes the form and rebuilds; the typed text stays in the shared boxes.
        return Ui.Left(Ui.HStack(8, submit, Buttons.Link("Cancel", () => { a.Form = null; Invalidate(); })));
    }

    private void UpdateSubmit()
    {
        // Nothing to do when no form is shown.
        if (submit == null || submitReady == null) return;
        // Only the team section's busy state is checked here.
        var enabled = submitReady() && team.Busy == null;
        submit.IsEnabled = enabled;
        // Dimmed to the same 0.45 as a disabled row menu.
        submit.Opacity = enabled ? 1 : 0.45;
    }

    /// Opens one of the team's forms, with a GitLab address filled in when one is given.
    internal void Preview(string form, string? place = null)
    {
        // Opens the form first, since Open clears the token; setting the address afterwards fires
        // its handler, which rebuilds if the mode changes.
        Open(team, form);
        if (place != null) gitlabPlace.Text = place;
    }

    private void Open(AddState a, string id)
    {
        a.Form = id;
        a.Note = null;
        // The token box is shared, so clearing it keeps one provider's token from showing in
        // another's form.
        token.Password = "";
        // Rebuilds before focusing so the chosen field is part of the new layout.
        Invalidate();
        // Focus goes to the form's first field: the email for Atlassian and the token for other
        // token forms.
        Control field = id switch
        {
            "atlassian" => email,
            "gitlab" => gitlabPlace,
            "azdo" => azdoProject,
            "custom" => customName,
            _ => token,
        };
        Form.FocusSoon(field);
    }

    private async void Connect(AddState a, string provider, Dictionary<string, string>? extra = null)
    {
        // Marks the provider busy and clears any old note, so its button shows a spinner and the
        // section's others are disabled.
        a.Busy = provider;
        a.Note = null;
        Invalidate();
        try
        {
            var result = await C.Add(provider, ReturnTo, extra);

            // With an address to sign in at, open it; otherwise it's added, so go on in the chat.
            if (Uri.TryCreate(result.AuthorizeUrl, UriKind.Absolute, out var uri))
            {
                await Windows.System.Launcher.LaunchUriAsync(uri);
                a.Note = "Finish signing in in your browser. The connector turns connected above by itself.";
                a.NoteIsError = false;
                // The form closes but the sheet stays open, so the note can show.
                a.Form = null;
            }
            else
            {
                a.Form = null;
                // Clears the shared inputs and the busy state here, because the return skips the
                // shared clean-up at the end.
                token.Password = "";
                email.Text = "";
                a.Busy = null;
                // Closes the sheet and opens the chat.
                Close();
                host.SetChat(true);
                return;
            }
        }
        catch (Exception e)
        {
            // On failure the form stays open with its input kept, so the person can correct it and
            // retry.
            a.Note = "Couldn't connect: " + e.Message;
            a.NoteIsError = true;
        }
        // Reached after a browser sign-in or a failure; clears busy and rebuilds to show the note.
        a.Busy = null;
        Invalidate();
    }
}
