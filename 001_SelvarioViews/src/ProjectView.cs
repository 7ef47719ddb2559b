/*
 * Holds the project screen's navigation state: open tabs, the active pick, expanded folders,
 * pinned versions, change toggles and whether the chat shows. The explorer, editor, chat, top bar
 * and status bar all read that state, and each method that changes it invalidates the panes that
 * depend on it. The constructor wires in two DragHandle dividers, which resize and save the side
 * columns, and a window-wide Ctrl+K / Ctrl+J handler that Close must remove. On first load, Land
 * sets up the first tabs and consumes the router's pending landing. Fit recomputes column widths
 * on every resize, drag and chat toggle.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>What the main panes hold: Home, a backlog view, or a file.</summary>
public sealed record Pick(string Kind, string Id)
{
    /// <summary>
    /// Records compare by value, so Tabs.Contains, IndexOf and Active == t match on kind and id
    /// rather than on instance.
    /// </summary>
    public static readonly Pick Home = new("home", "");
    public static Pick File(string id) => new("file", id);
    public static Pick ViewOf(string name) => new("view", name);
    /// <summary>
    /// Null for home and view picks, so it doubles as the test for a file tab.
    /// </summary>
    public string? FileId => Kind == "file" ? Id : null;
}

/// <summary>What a pane needs from the page around it.</summary>
public sealed record Nav(Action<string> Open, Action<string> Show, Action<string> Chat);

/// <summary>The project screen: explorer, editor, chat, under one top bar.</summary>
public sealed class ProjectView : View
{
    public ProjectModel Model { get; }
    public List<Pick> Tabs { get; } = [];
    public Pick Active { get; private set; } = Pick.Home;
    /// <summary>
    /// ShowVersion adds or removes entries; a missing key means no version was picked for that
    /// file.
    /// </summary>
    public Dictionary<string, int> Shown { get; } = [];      // fileId → version
    public Dictionary<string, bool> Changes { get; } = [];   // fileId → since the base
    public HashSet<string> Expanded { get; } = [];
    public bool ChatOpen { get; private set; } = true;
    public Nav Nav { get; }

    /// <summary>
    /// When false, this view never starts or stops the model.
    /// </summary>
    readonly bool live;
    /// <summary>
    /// Guards Loaded, which fires again if the element is re-added to the tree, so the model is
    /// started at most once.
    /// </summary>
    bool started;
    /// <summary>
    /// Read once from Prefs, falling back to 270 and 420 when the saved value is missing or does
    /// not parse.
    /// </summary>
    double explorerWidth = SavedWidth("explorerWidth", 270),
        chatWidth = SavedWidth("chatWidth", 420);
    readonly ProjectTopBar top;
    readonly ExplorerView explorer;
    readonly EditorView editor;
    readonly ChatView chat;
    readonly StatusBar status;
    readonly DragHandle left, right;
    readonly KeyEventHandler keys;

    public ProjectView(Project p) : this(new ProjectModel(p, App.Account.MeId, App.Account.Me?.First ?? "", App.Account.Me?.Name ?? "")) { }

    public ProjectView(ProjectModel model, bool live = true, string? open = null, bool chat = true)
    {
        Model = model;
        this.live = live;
        ChatOpen = chat;
        // Show with "board" resolves the board file asynchronously; Chat with null words opens the
        // chat without replacing the composed text.
        Nav = new(Open, v => { if (v == "board") OpenBoard(); else Show(v); }, words => { if (words != null) Model.Compose = words; SetChat(true); this.chat.Invalidate(); });
        top = new(this);
        explorer = new(this);
        editor = new(this);
        this.chat = new(this);
        status = new(this);
        // The dividers sit either side of the middle column: dragging the
        // left one right grows the explorer, the right one left grows the chat.
        left = new(() => explorerWidth, w => { explorerWidth = Math.Clamp(w, 200, 440); Fit(); }, 1, () => Prefs.Set("explorerWidth", $"{explorerWidth:0}"));
        right = new(() => chatWidth, w => { chatWidth = Math.Clamp(w, 320, 720); Fit(); }, -1, () => Prefs.Set("chatWidth", $"{chatWidth:0}"));

        Watch(model);
        // Before the model loads, Files may not hold the id yet, and then Open does nothing.
        if (open != null) Open(open);

        Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            // An already loaded model gets its tabs at once. The second Land after Start adds no
            // duplicates, because tabs and docs expansion are only seeded when empty and the
            // landing was cleared by the first call.
            if (Model.Loaded) Land();
            if (!this.live) return;
            await Model.Start();
            Land();
        };
        SizeChanged += (_, _) => Fit();
        keys = (_, e) =>
        {
            // Shortcuts are ignored while any sheet is open.
            if (Sheet.Open.Count > 0) return;
            // The key event carries only the key, so Ctrl is read from the current keyboard state.
            if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down)) return;
            if (e.Key == VirtualKey.K) { e.Handled = true; Palette(); }
            else if (e.Key == VirtualKey.J) { e.Handled = true; SetChat(!ChatOpen); }
        };
        // handledEventsToo lets the shortcuts fire even after a focused control has handled the
        // key.
        App.Window.Root.AddHandler(UIElement.KeyDownEvent, keys, handledEventsToo: true);
    }

    static double SavedWidth(string key, double fallback) => double.TryParse(Prefs.Get(key), out var v) ? v : fallback;

    /// <summary>
    /// Must be called when the screen goes away, or the root keeps this handler and the view alive.
    /// </summary>
    public void Close()
    {
        App.Window.Root.RemoveHandler(UIElement.KeyDownEvent, keys);
        if (live) Model.Stop();
    }

    /// <summary>
    /// Only the loaded flag and error feed the signature; tab and pane changes reach the panes
    /// through their own Invalidate calls.
    /// </summary>
    protected override object Signature() => (Model.Loaded, Model.Error);

    protected override UIElement Build()
    {
        // The editor takes whatever width the fixed-width explorer and chat leave; Fit sets those
        // widths before the first layout.
        var panes = Ui.Panes(0, Keep(explorer), Keep(left), Ui.Fill(Keep(editor)), Keep(right), Keep(chat));
        Fit();
        return Ui.Box(Ui.VStack(0, Keep(top), Ui.Fill(panes), Keep(status)), T.Bg);
    }

    /// <summary>Keeps the middle column at least 360 wide by trimming the sides.</summary>
    void Fit()
    {
        // ActualWidth is 0 before layout, so 1320 is assumed until the first SizeChanged.
        var total = ActualWidth > 0 ? ActualWidth : 1320;
        var ex = explorerWidth;
        var ch = ChatOpen ? chatWidth : 0;
        // The chat gives way first, then the explorer. Example with widths 270 and 420 at total
        // 800: over is 250, the chat drops by 100 to 320, the explorer drops by 70 to 200, and the
        // remaining 80 hides the explorer.
        var over = ex + ch + 360 - total;
        if (over > 0 && ChatOpen) { var s = Math.Min(over, ch - 320); ch -= s; over -= s; }
        if (over > 0) { var s = Math.Min(over, ex - 200); ex -= s; over -= s; }
        if (over > 0) ex = 0;
        // Widths stay at least 1; an explorer with no room is collapsed instead.
        explorer.Width = Math.Max(ex, 1);
        explorer.Visibility = left.Visibility = ex > 0 ? Visibility.Visible : Visibility.Collapsed;
        chat.Width = Math.Max(ch, 1);
        // The chat's visibility follows ChatOpen alone, so lack of room only trims it to 320,
        // never hides it.
        chat.Visibility = right.Visibility = ChatOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------- navigation

    /// <summary>Opens a file in a tab, expanding the folders above it.</summary>
    public void Open(string id)
    {
        if (!Model.Files.ContainsKey(id)) return;
        // Walks the parent chain and adds each ancestor; the walk stops when a parent id is
        // missing from Files.
        for (var folder = Model.Files[id].ParentId; folder != null; folder = Model.Files.GetValueOrDefault(folder)?.ParentId)
            Expanded.Add(folder);
        var t = Pick.File(id);
        // Reopening a file only activates its existing tab.
        if (!Tabs.Contains(t)) Tabs.Add(t);
        Select(t);
    }

    public void Show(string view)
    {
        var t = Pick.ViewOf(view);
        if (!Tabs.Contains(t)) Tabs.Add(t);
        Select(t);
    }

    /// <summary>
    /// Any exception from BoardId, or having no board, falls back to the backlog view.
    /// </summary>
    public async void OpenBoard()
    {
        try
        {
            if (await Model.BoardId() is { } id) Open(id);
            else Show("backlog");
        }
        catch { Show("backlog"); }
    }

    /// <summary>
    /// Takes any pick, including Home, which never sits in Tabs.
    /// </summary>
    public void Select(Pick t)
    {
        Active = t;
        editor.Invalidate();
        explorer.Invalidate();
        chat.Update();
    }

    public void CloseTab(Pick t)
    {
        var at = Tabs.IndexOf(t);
        if (at < 0) return;
        Tabs.RemoveAt(at);
        // Closing the active tab at index 1 of [A,B,C] selects A. Closing it at index 0 selects
        // the first tab left, or Home when none remain. Closing an inactive tab only redraws the
        // editor.
        if (Active == t)
            Select(at - 1 >= 0 && at - 1 < Tabs.Count ? Tabs[at - 1] : Tabs.FirstOrDefault() ?? Pick.Home);
        else editor.Invalidate();
    }

    public void SetChat(bool open)
    {
        // Skips the refit and the top bar redraw when nothing changes.
        if (ChatOpen == open) return;
        ChatOpen = open;
        Fit();
        top.Invalidate();
    }

    public void Ask(string fileId) { Open(fileId); SetChat(true); }

    /// <summary>A link clicked inside the app. Links to other projects are navigation.</summary>
    public void OpenLink(Uri uri)
    {
        if (!uri.IsAbsoluteUri)
        {
            // A document names its siblings. The path stays inside the project
            // or it is not a path at all.
            var path = Uri.UnescapeDataString(uri.OriginalString.Split('#', '?')[0]).TrimStart('.', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (Tree.FileAt(Model.Files, path) is { } sibling) Open(sibling.Id);
            return;
        }
        // Links on the app's own site host that parse as project links open in place when they
        // name this project, and go through the router otherwise. All other links go to
        // Markdown.Open.
        if (uri.Host == new Uri(Backend.Config.Site).Host)
        {
            if (ProjectLink.Parse(uri) is { } link)
            {
                if (App.Account.ProjectFor(link) is { } theirs && theirs.Id == Model.Project.Id)
                {
                    if (Tree.FileAt(Model.Files, link.Path) is { } here) Open(here.Id);
                    return;
                }
                App.Router.Open(uri);
                return;
            }
        }
        Markdown.Open(uri);
    }

    public void ShowVersion(string fileId, int? v)
    {
        // Null removes the pin.
        if (v is { } n) Shown[fileId] = n; else Shown.Remove(fileId);
        editor.Invalidate();
        explorer.Invalidate();
    }

    public void ShowChanges(string fileId, bool on) { Changes[fileId] = on; editor.Invalidate(); }

    /// <summary>
    /// The caller mutates the set directly, then the explorer redraws.
    /// </summary>
    public void Folders(Action<HashSet<string>> change) { change(Expanded); explorer.Invalidate(); }

    // -------------------------------------------------------------- chrome

    public static string ViewTitle(string v) => v switch
    {
        "backlog" => "Backlog", "sprints" => "Sprints", "roadmap" => "Roadmap", "coding" => "Coding", _ => v
    };

    /// <summary>
    /// Unknown view names get the same fallback glyph the palette uses for Board.
    /// </summary>
    public static string ViewGlyph(string v) => v switch
    {
        "backlog" => "\uE8FD", "sprints" => "\uE787", "roadmap" => "\uE7C1", "coding" => "\uE943", _ => "\uE8A9"
    };

    // ------------------------------------------------------------- launching

    /// <summary>The first arrival: a tab per view the person's role can see, and
    /// the docs folder opened; again for each landing the router brings.</summary>
    public void Land()
    {
        // Does nothing until the model has loaded.
        if (!Model.Loaded) return;
        // Expands the root docs folder only when nothing is expanded yet, so a file opened earlier
        // keeps its own folders.
        if (Expanded.Count == 0 && Model.Files.Values.FirstOrDefault(f => f.IsFolder && f.Name == "docs" && f.ParentId == null) is { } docs)
            Expanded.Add(docs.Id);
        if (Tabs.Count == 0)
        {
            var roles = Model.Roles;
            // A Developer alone gets backlog and roadmap; a Pm gets backlog and sprints.
            if (roles.Contains(Role.Po) || roles.Contains(Role.Developer) || roles.Contains(Role.Stakeholder) || roles.Contains(Role.Pm))
                Tabs.Add(Pick.ViewOf("backlog"));
            if (roles.Contains(Role.Po) || roles.Contains(Role.Pm))
                Tabs.Add(Pick.ViewOf("sprints"));
            if (roles.Contains(Role.Po) || roles.Contains(Role.Developer))
                Tabs.Add(Pick.ViewOf("roadmap"));
        }
        // A link that pointed into this project lands on its document; one
        // that pointed here asked something, and the chat carries it.
        var lead = App.Router.Landing;
        // Cleared so the later Land does not replay the landing.
        App.Router.Landing = null;
        // A file id wins over a path, which is looked up in the tree.
        if ((lead?.FileId ?? (lead?.Path is { Count: > 0 } p ? Tree.FileAt(Model.Files, p)?.Id : null)) is { } open) Open(open);
        // Otherwise a landing that names a role's document (the brief of a new project) opens it.
        else if (lead?.Tab is { } role && Model.Doc(role) is { } doc) Open(doc.Id);
        if (lead?.Chat == true) SetChat(true);
        if (lead?.Ask is (var on, var about))
        {
            SetChat(true);
            // The question goes to the chat with the landing's file id.
            Model.Ask(on, lead!.FileId, about, "chat", null);
        }
        editor.Invalidate();
        explorer.Invalidate();
    }

    // --------------------------------------------------------------- palette

    public void Palette()
    {
        if (Sheet.Open.Count > 0) return;
        var commands = new List<(string title, string glyph, string keywords, Action run)>
        {
            ("Home", "\uE80F", "overview dashboard", () => Select(Pick.Home)),
            ("Backlog", "\uE8FD", "stories epics", () => Show("backlog")),
            ("Board", "\uE8A9", "sprint kanban", OpenBoard),
            ("Sprints", "\uE787", "velocity plan", () => Show("sprints")),
            ("Roadmap", "\uE7C1", "releases forecast", () => Show("roadmap")),
            ("Coding", "\uE943", "implement code pull request selvario builds it dev box", () => Show("coding")),
            ("Connectors", "\uEA86", "jira confluence linear notion github gitlab figma integrations", () => ProjectSheets.Connectors(this)),
            (ChatOpen ? "Hide the chat" : "Show the chat", "\uE8BD", "selvario ask", () => SetChat(!ChatOpen))
        };
        // Each theme command saves the mode and reapplies the window theme.
        foreach (var (name, mode) in new[] { ("Match Windows", "system"), ("Light", "light"), ("Dark", "dark") })
            commands.Add(($"Theme: {name}", "\uE9E9", "appearance", () => { Prefs.Theme = mode; App.Window.Themed(); }));
        commands.Add(("All projects", "\uE8A9", "dashboard", App.Router.Home));
        // Lists every project of the account except the current one.
        foreach (var (_, projects) in App.Account.Mine)
            foreach (var p in projects.Where(p => p.Id != Model.Project.Id))
                commands.Add((p.Name, "\uE8B7", "project", () => App.Router.Show(p, null)));

        // Passing Open lets file picks in the palette open as tabs.
        Sheet.Show(s => new PaletteView(s, Model, commands, Open), 560);
    }
}

/// <summary>A thin draggable divider.</summary>
public sealed class DragHandle : Grid
{
    public DragHandle(Func<double> current, Action<double> set, int sign, Action ended)
    {
        Width = 7;
        Background = T.Clear;
        // Negative margins total the handle's 7 width, so it takes no layout space and overlaps
        // its neighbours; the z-index keeps it on top.
        Margin = new(-3, 0, -4, 0);
        Canvas.SetZIndex(this, 10);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        double? start = null;
        var origin = 0.0;
        PointerPressed += (_, e) =>
        {
            // Positions are in window coordinates, so the delta stays stable while the panes
            // resize under the pointer.
            start = e.GetCurrentPoint(null).Position.X;
            origin = current();
            CapturePointer(e.Pointer);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            // Right handle, sign -1: origin 420 and a move 30 left give 450.
            if (start is { } from) set(origin + sign * (e.GetCurrentPoint(null).Position.X - from));
        };
        PointerReleased += (_, e) => { ReleasePointerCapture(e.Pointer); End(); };
        PointerCaptureLost += (_, _) => End();

        void End()
        {
            // Release followed by capture loss calls ended only once.
            if (start == null) return;
            start = null;
            ended();
        }
    }
}
