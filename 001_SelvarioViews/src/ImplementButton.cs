/*
 * Renders the Implement control for one work item and sends the user either to an in-app coding
 * session or to an external prompt handoff. ImplementButton reads the project's coding and
 * connector models and starts both once it is loaded. It builds one of three shapes: a split brand
 * button when coding is enabled and the viewer is a developer or tech lead, a split button with a
 * remembered default tool, or a single button that only opens the menu. Menu and Handoff share two
 * preferences: "devTool" holds the last handoff target, and "devRepos" maps project ids to a
 * chosen repository. Starting an in-app build opens StartSessionSheet, which collects a note and a
 * credit cap, then calls StartSession.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// Implement a work item. Selvario can build it itself as a draft pull request when coding
/// is switched on and the viewer is a developer or the tech lead. Otherwise the story is
/// handed to Claude Code, on the web or in the terminal, as a prompt that runs only once
/// it is sent.
/// </summary>
internal sealed class ImplementButton : View
{
    /// <summary>
    /// Both models are watched because Build and Menu read sessions, settings and connectors from
    /// them. The Start calls wait for Loaded, so they happen only once the control is in the visual
    /// tree.
    /// </summary>
    public ImplementButton(ProjectView host, string fileId)
    {
        this.host = host;
        this.fileId = fileId;
        Watch(host.Model.Coding);
        Watch(host.Model.Connectors);
        Loaded += (_, _) =>
        {
            Model.Connectors.Start();
            Model.Coding.Start(Model.Project.WorkspaceId);
        };
    }

    private readonly ProjectView host;
    private readonly string      fileId;

    private ProjectModel Model => host.Model;
    /// <summary>
    /// When the file is missing or has no story, a fresh StoryMeta is used, so Key and Epic carry
    /// that type's defaults rather than null.
    /// </summary>
    private StoryMeta    Meta  => Model.Files.GetValueOrDefault(fileId)?.Story ?? new StoryMeta();
    private string       Text  => Model.Latest(fileId)?.Text ?? "";

    /// <summary>"" until the person settles on a way to get it done.</summary>
    private static string Tool => Prefs.Get("devTool") ?? "";

    /// <summary>Repositories named in the project's GitHub connectors.</summary>
    private System.Collections.Generic.List<string> GithubRepos =>
        (Model.Connectors.List ?? [])
            .Where(c => c.Provider == "github")
            .SelectMany(c => (c.Setting("repos") ?? "").Split([',', ' ', '\n', '\t'],
                StringSplitOptions.RemoveEmptyEntries))
            .Where(r => Regex.IsMatch(r, @"^[\w.-]+/[\w.-]+$"))
            .ToList();

    /// <summary>The repository each project was last pointed the links at.</summary>
    private System.Collections.Generic.Dictionary<string, string> SavedRepos
    {
        get
        {
            try
            {
                // A missing preference parses "{}" to an empty map, and a stored "null" falls back
                // to []. Malformed JSON is swallowed by the catch, so callers always get a
                // dictionary they can modify.
                return JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                           Prefs.Get("devRepos") ?? "{}") ?? [];
            }
            catch { return []; }
        }
    }

    protected override UIElement Build()
    {
        // Selvario's own build is offered only when coding is switched on and the viewer holds the
        // developer or tech lead role. In every other case the Claude Code routes are shown.
        var auto   = Model.Coding.Settings?.Enabled == true
                     && (Model.Roles.Contains(Role.Developer) || Model.Roles.Contains(Role.TechLead));
        // The left label depends on these two lookups. A live session shows "on it", any other
        // session not merged or closed shows "work", and no such session shows "builds it".
        var live   = Model.Coding.Sessions.FirstOrDefault(s => s.FileId == fileId && s.IsLive);
        var latest = Model.Coding.Sessions.FirstOrDefault(s =>
                     s.FileId == fileId && s.Status is not ("merged" or "closed"));

        // On: one control, two parts. The left half starts - or points to - Selvario's own
        // draft pull request; the right half opens the other ways to implement.
        if (auto)
        {
            // Pressing the left half starts a session only when latest is null. Otherwise the
            // press does nothing and the tooltip points to the session below.
            var left = Ui.Tip(new Press(Ui.H(Ui.Pad(Ui.HStack(6,
                    Ui.Icon("\uF4A5", 12, T.OnBrand),
                    Ui.Text(live != null ? "Selvario is on it" : latest != null ? "Selvario's work" : "Selvario builds it",
                        12.5, T.OnBrand, Ui.Medium)), 10, 0), 28),
                    () => { if (latest == null) Start(); }, null, T.Faded(T.White, 0.15), 0),
                latest != null ? "Its session is below" : null);

            // The press action is empty because the attached flyout does the work. latest is
            // passed on so the menu's start item is disabled while a session is open.
            var right = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(
                    Ui.Icon("\uE70D", 9, T.OnBrand))), 26), 28),
                    () => { }, null, T.Faded(T.White, 0.15), 0)
                    { Flyout = Menu(selvario: true, latest) },
                "Other ways to implement");

            // The middle element is a 1-pixel-wide divider with a translucent black fill, placed
            // between the two halves.
            return Ui.Clipped(Ui.Box(Ui.HStack(0, left,
                Ui.H(Ui.W(Ui.Box(null, new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0, 0, 0)), 0, null, 1), 1), 28),
                right), T.Brand, 7, null, 1));
        }

        // Handoff stores the tool before launching, so this branch appears after the first
        // handoff, and the main press then repeats that tool directly.
        if (Tool.Length > 0)
        {
            var main = new Press(Ui.H(Ui.Pad(Ui.HStack(6,
                Ui.Icon("\uE943", 12, T.Ink), Ui.Text("Implement", 12.5, T.Ink, Ui.Medium)), 10, 0), 28),
                () => Handoff(Tool), T.Bg, T.Hover, 0);
            var more = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(
                Ui.Icon("\uE70D", 9, T.Muted))), 26), 28), () => { }, T.Bg, T.Hover, 0)
                { Flyout = Menu() }, "Implement in Claude Code");
            return Ui.Clipped(Ui.Box(Ui.HStack(0, main, Ui.H(Ui.Line(true, T.LineStrong), 28), more),
                T.Bg, 7, T.LineStrong, 1));
        }

        // Nothing chosen yet: one button that only opens the options.
        return Ui.Box(new Press(Ui.H(Ui.Pad(Ui.HStack(6,
            Ui.Icon("\uE943", 11, T.Ink), Ui.Text("Implement", 12.5, T.Ink, Ui.Medium),
            Ui.Icon("\uE70D", 9, T.Muted)), 10, 0), 28), () => { }, T.Bg, T.Hover, 7)
            { Flyout = Menu() },
            null, 7, T.LineStrong, 1);
    }

    private MenuFlyout Menu(bool selvario = false, CodeSession open = null)
    {
        var me      = Model.Project.Member(Model.MeId);
        // Coding can only be offered once a connector from RepoProviders reports "connected". The
        // admin test accepts member managers as well as the tech lead.
        var capable = (Model.Connectors.List ?? []).Any(c => Selvario.Core.CodeBox.RepoProviders.Contains(c.Provider)
                                                    && c.Status == "connected");
        var admin   = me != null && (Roles_.CanManageMembers(me.Roles, me.Admin)
                                    || me.Roles.Contains(Role.TechLead));
        var allowed = Model.Coding.Settings?.Enabled == true;
        var repos   = GithubRepos;

        var key = Meta.Key;

        var items = new System.Collections.Generic.List<MenuFlyoutItemBase>();
        if (selvario)
        {
            items.Add(Menus.Item("Selvario builds it · draft PR", Start, "\uF4A5", enabled: open == null));
            items.Add(Menus.Line());
        }
        items.Add(Menus.Label("Or open " + key + " in Claude Code on your own account."));
        items.Add(Menus.Label("Nothing runs until you press send."));
        // The default marker appears only outside the auto split button and only on the entry that
        // matches the remembered tool.
        items.Add(Menus.Item("Claude Code on the web" + (!selvario && Tool == "web" ? " · default" : ""),
            () => Handoff("web")));
        items.Add(Menus.Item("Claude Code in my terminal" + (!selvario && Tool == "terminal" ? " · default" : ""),
            () => Handoff("terminal")));

        // Radios appear only for two or more repositories. With exactly one, ChosenRepo returns it
        // without any choice being made.
        if (repos.Count > 1)
        {
            items.Add(Menus.Line());
            items.Add(Menus.Label("Repository for Claude Code"));
            items.AddRange(repos.Select(r => Menus.Radio(r, "devRepo", r == ChosenRepo,
                () => SaveRepo(r))));
        }

        // Why Selvario cannot build it here. The button that switches coding on is offered
        // only when the viewer is the one who can do it.
        if (!selvario)
        {
            items.Add(Menus.Line());
            // The checks run in order. A missing repository connection wins, then an admin who can
            // switch coding on gets a button, then a non-admin is told who can, and the last case
            // means coding is on but the viewer's role excludes it.
            if (!capable)
                items.Add(Menus.Label("For Selvario to build stories itself, connect GitHub, GitLab or Azure DevOps first (Connectors)."));
            else if (!allowed && admin)
                items.Add(Menus.Item("Let Selvario build stories…", () => host.Show("coding"), "\uF4A5", enabled: true));
            else if (!allowed)
                items.Add(Menus.Label("Selvario can build stories itself once the tech lead or the PM switches on coding."));
            else
                items.Add(Menus.Label("Developers and the tech lead can have Selvario build it."));
        }

        return Menus.Flyout([.. items]);
    }

    /// <summary>
    /// The whole map is read and rewritten, so choices saved for other projects are kept and only
    /// this project's entry is replaced.
    /// </summary>
    private void SaveRepo(string r)
    {
        var saved = SavedRepos;
        saved[Model.Project.Id] = r;
        Prefs.Set("devRepos", JsonSerializer.Serialize(saved));
    }

    private void Handoff(string tool)
    {
        // Only the value is escaped. The keys passed in are fixed literals.
        string Q(string k, string v) => k + "=" + Uri.EscapeDataString(v);

        Prefs.Set("devTool", tool);
        var story = Meta;
        var intro = new StringBuilder($"Implement {story.Key} from the Selvario project \"{Model.Project.Name}\"");
        if (story.Epic is { Length: > 0 } epic) intro.Append($" (epic {epic})");
        intro.Append(".");
        intro.Append("\n\n");

        // Long stories are cut; the prompt names where the full story is.
        var body = Text.Trim();
        // For example, a 3000-character body keeps its first 2400 characters, trims trailing
        // whitespace and appends a note naming the file, or the story key when the file has no
        // name.
        if (body.Length > 2400)
            body = body[..2400].Trim()
                   + "\n[…cut; the full story is " + (Model.Files.GetValueOrDefault(fileId)?.Name ?? story.Key)
                   + " in Selvario]";
        intro.Append(body);
        intro.Append("\n\n");
        intro.Append($"Follow this repo's CLAUDE.md and conventions. Work on a branch named after {story.Key}, "
                   + $"cover the acceptance criteria with tests, and open a pull request that mentions {story.Key}. "
                   + $"If the story is unclear, ask before building.");

        var prompt = intro.ToString();
        var repo   = ChosenRepo;

        // The repository parameter is left out when no repository is listed. The launch task is
        // not awaited, and Invalidate rebuilds the control so the new default tool shows at once.
        Windows.System.Launcher.LaunchUriAsync(new Uri(tool == "web"
            ? "https://claude.ai/code?" + Q("prompt", prompt) + (repo == null ? "" : "&" + Q("repositories", repo))
            : "claude-cli://open?" + (repo == null ? "" : Q("repo", repo) + "&") + Q("q", prompt)));
        Invalidate();
    }

    /// <summary>The saved repository when it is still listed; the first listed one otherwise.</summary>
    private string ChosenRepo
    {
        get
        {
            // Suppose "a/b" is saved. If the list is ["c/d", "a/b"], the result is "a/b". If the
            // list is only ["c/d"], the result is "c/d". With no repositories at all, the result
            // is null.
            var saved = SavedRepos.GetValueOrDefault(Model.Project.Id);
            return saved != null && GithubRepos.Contains(saved) ? saved : GithubRepos.FirstOrDefault();
        }
    }

    /// <summary>
    /// The title comes from CodeBox.StoryTitle using the story text, the file name and the key. The
    /// same title later names the branch shown in the sheet.
    /// </summary>
    private void Start() =>
        new StartSessionSheet(host, fileId, Meta, Selvario.Core.CodeBox.StoryTitle(Text,
            Model.Files.GetValueOrDefault(fileId)?.Name, Meta.Key)).Open(width: 480);
}

/// <summary>
/// Starting a session: an optional note, and the most credits it may spend.
/// </summary>
internal sealed class StartSessionSheet : Dialog
{
    /// <summary>
    /// The cap starts at 1500 credits, and Hint runs once here so its text is already filled in
    /// before the first keystroke.
    /// </summary>
    public StartSessionSheet(ProjectView host, string fileId, StoryMeta meta, string story)
    {
        this.host = host; this.fileId = fileId; this.meta = meta; this.story = story;
        Watch(host.Model.Coding);

        cap.Text = $"{1500}";
        cap.TextChanged += (_, _) => Hint();
        Hint();
        FocusFirst(note);
    }

    private readonly ProjectView host;
    private readonly string      fileId;
    private readonly string      story;
    private readonly StoryMeta   meta;

    private readonly TextBox     note = Form.Area(
        "e.g. keep the old endpoint working until the app updates", 3, 5, 14);
    private readonly TextBox     cap  = CodingKit.Input("", 28);
    private readonly TextBlock   capHint = Ui.Text("", 12.5, T.Muted, wrap: true);

    /// <summary>
    /// Holds the message of the last failed StartSession call, and each new attempt clears it.
    /// </summary>
    private string failure;

    private static readonly Windows.UI.Text.FontWeight Normal = Microsoft.UI.Text.FontWeights.Normal;

    private ProjectCoding Coding => host.Model.Coding;

    /// <summary>
    /// Queued sessions do not count as running. Full becomes true once the running count reaches
    /// Coding.Limit, and then the primary action reads "Queue it" and Build shows which sessions
    /// are occupying the slots.
    /// </summary>
    private System.Collections.Generic.List<CodeSession> Running =>
        Coding.Sessions.Where(s => s.IsLive && s.Status != "queued").ToList();
    private bool Full => Running.Count >= Coding.Limit;

    /// <summary>
    /// Commas are stripped before parsing, and unparseable text falls back to 1500. The result is
    /// floored at 100, so "2,500" gives 2500, "abc" gives 1500, and "20" or "-5" gives 100.
    /// </summary>
    private int Cap => Math.Max(100,
        int.TryParse(cap.Text.Trim().Replace(",", ""), out var c) ? c : 1500);

    /// <summary>
    /// The dollar figure uses integer division, so 1550 credits shows as $15 and 99 never occurs
    /// because of the floor.
    /// </summary>
    private void Hint() => capHint.Text =
        $"credits (${Cap / 100}). A story usually takes a few hundred to a couple of thousand.";

    protected override string Title    => "Selvario implements " + meta.Key;
    protected override string Subtitle => "It writes the code in "
        + (Coding.Settings?.Repo ?? "the project's repository")
        + ", runs the tests and opens a draft pull request for your team to review.";

    /// <summary>
    /// Cancel is disabled while Busy, so the dialog cannot be closed during an in-flight start.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<UIElement> Actions() =>
    [
        Buttons.Quiet("Cancel", Close, enabled: !Busy),
        Buttons.Lime(Full ? "Queue it" : "Start", Go, busy: Busy),
    ];

    protected override UIElement Build()
    {
        var running = Running;
        var me      = App.Account;
        // The foreground is reset on each build because the same TextBlock instance is reused
        // through Keep.
        capHint.Foreground = T.Muted;

        return Ui.VStack(14,
            // The branch the work goes on, and who it goes out as.
            Ui.HStack(6, Ui.Icon("\uF003", 12, T.Muted), Ui.Fill(Ui.Text(
                Selvario.Core.CodeBox.BranchFor(meta.Key, story), 12, T.Muted, mono: T.Mono))),

            Form.Labeled("Anything to add?", "optional", this.Keep(note)),
            Ui.HStack(8, Ui.Text("Stop at", 12.5, T.Muted),
                Ui.Tip(Ui.W(this.Keep(cap), 96), "Credit limit for this session"), Ui.Fill(this.Keep(capHint))),

            Ui.Pad(Ui.Box(Ui.Runs(12.5,
                    ("Goes out as ", T.Ink, Normal), (host.Model.MeName, T.Ink, Ui.Medium),
                    (me.Email.Length == 0 ? "" : " <" + me.Email + ">", T.Muted, Normal),
                    (", with Selvario as co-author.", T.Ink, Normal)),
                T.Faded(T.Hover, 0.6), 6), 10, 8),

            Full ? Ui.Text($"{running.Count} of {Coding.Limit} sessions are running ({string.Join(", ", running.Select(s => s.StoryKey))}). {meta.Key} starts by itself when one finishes.",
                12.5, T.Text2, wrap: true) : null,
            Form.Error(failure));
    }

    /// <summary>
    /// async void is acceptable here because every exception is caught. Busy is set and failure
    /// cleared before the await, so the spinner shows. Success closes the dialog, and failure shows
    /// the exception message and re-enables the buttons.
    /// </summary>
    private async void Go()
    {
        Busy = true; failure = null; Changed();
        try { await Coding.StartSession(fileId, meta.Key, story, Cap, note.Text); Busy = false; Close(); }
        catch (Exception ex) { failure = ex.Message; Busy = false; Changed(); }
    }
}
