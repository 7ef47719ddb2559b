/*
 * Shows one project file full-screen, choosing a view from the file's Kind and, for uploads, from
 * its extension. Build dispatches to Doc for markdown, Blob for uploads, Html for prototypes,
 * TextScreen for plain words, and shared ProjectViews pieces for csv, text and boards. Kinds the
 * switch does not name get a card that links to the web. Uploads first go through Fetch, which
 * stores either a local path or an error message and then calls Invalidate, so the next Build
 * shows the content or a retry card. Signature gathers into one tuple the file fields,
 * latest-version details, picks and role count that the screen depends on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Selvario.Core;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Text;

namespace Selvario.Views;

/// <summary>A file on its own screen.</summary>
public sealed partial class FileScreen : View
{
    /// <summary>
    /// Supplies the model and the per-file Shown and Changes picks, all looked up by fileId.
    /// </summary>
    readonly ProjectView host;
    readonly string fileId;
    /// <summary>
    /// Path from Model.Download, null until a fetch succeeds; Blob checks failure first, then
    /// local.
    /// </summary>
    string local;
    string failure;
    /// <summary>
    /// True when the prototype picker is on Source rather than Preview.
    /// </summary>
    bool source;
    /// <summary>
    /// Both controls are created once with ??= and reused on later builds.
    /// </summary>
    WebView2 web;
    ScrollViewer docScroll;
    public FileScreen(ProjectView host, string fileId) { this.host = host; this.fileId = fileId; Watch(host.Model); }

    ProjectModel Model => host.Model;
    FileRow File => Model.Files.GetValueOrDefault(fileId);
    /// <summary>
    /// Version number picked for this file, or null; Doc then falls back to the latest.
    /// </summary>
    int? Shown => host.Shown.TryGetValue(fileId, out int v) ? v : null;
    bool? ChangesPick => host.Changes.TryGetValue(fileId, out bool v) ? v : null;

    protected override object Signature()
    {
        // The latest text's length and hash are included, so editing it changes the tuple even
        // when the version count and status stay the same.
        FileRow f = File;
        List<Core.Version> versions = Model.Versions.GetValueOrDefault(fileId);
        return (f?.Name, f?.Kind, f?.Body?.ToJsonString(), f?.StoryJson?.ToJsonString(),
                     versions?.Count, versions?.LastOrDefault()?.Status, versions?.LastOrDefault()?.Text.Length, versions?.LastOrDefault()?.Text.GetHashCode(),
                     Shown, ChangesPick, Model.Roles.Count);
    }
    /// <summary>
    /// 0 below 560 wide and 1 otherwise, the same threshold Doc uses for compact.
    /// </summary>
    protected override int Band(double width) => width < 560 ? 0 : 1;

    // ---- Different kinds of file ------------------------------------------------------------------------------------

    protected override UIElement Build()
    {
        FileRow f = File;
        // An id no longer in Files yields an empty Border instead of throwing.
        if (f == null) return new Border();
        // The guarded "text" arm must stay above plain "text", or HTML files would open in the
        // text editor. Null pdf pages become empty strings, joined with blank lines.
        return f.Kind switch
        {
            "markdown" => Doc(f),
            "csv" => ProjectViews.TextFile(host, f, Model.Roles.CanEdit()),
            "blob" => Blob(f),
            "text" when IsHtml(f.Name) => Html(f.BodyString("text") ?? "", f),
            "text" => ProjectViews.TextFile(host, f, Model.Roles.CanEdit()),
            "pdf" => TextScreen(string.Join("\n\n", (f.Body?["pages"] as JsonArray ?? new JsonArray()).Select(p => p?.GetValue<string>() ?? ""))),
            "board" => ProjectViews.Board(host),
            _ => OnTheWeb(f),
        };
    }

    /// <summary>What the file is, for the router to open it as.</summary>
    public static bool IsHtml(string name) => Path.GetExtension(name).ToLowerInvariant() is ".html" or ".htm";

    /// <summary>A document on a reading surface — a card on a page — with its story, the version you're looking at and, when asked,
    /// what changed since the version before.</summary>
    FrameworkElement Doc(FileRow file)
    {
        var versions = Model.Versions.GetValueOrDefault(file.Id) ?? new List<Core.Version>();
        // ActualWidth is 0 before the first layout, which counts as not compact.
        bool compact = ActualWidth > 0 && ActualWidth < 560;
        var latest = versions.LastOrDefault();
        // A pick with no matching version, or no pick, shows the latest; with no versions both are
        // null.
        var shown = versions.FirstOrDefault(v => v.VersionNumber == Shown) ?? latest;
        var body = new List<UIElement>();
        if (file.Story != null) body.Add(ProjectViews.StoryCard(host, file));
        if (shown != null && latest != null && shown.VersionNumber != latest.VersionNumber)
            body.Add(Ui.HStack(6, Ui.Icon("\uE81C", 12, T.Muted),
                Ui.Fill(Ui.Text($"You're looking at v{shown.VersionNumber} from {Days.Short(shown.Date)}. The latest is v{latest.VersionNumber}.", 12.5, T.Muted, wrap: true))));
        // Only the latest version is editable, so viewing v3 of v5 is read-only even for editors.
        bool edit = Model.Roles.CanEdit() && shown?.VersionNumber == latest?.VersionNumber;
        // The version before is the highest number below the shown one, so with versions 1, 2 and
        // 4, showing 4 compares against 2. The first version has none and falls through to the
        // plain document.
        Core.Version before = shown != null && DocChanges.On(shown, versions, ChangesPick) ? versions.LastOrDefault(v => v.VersionNumber < shown.VersionNumber) : null;
        if (before != null)
            body.Add(ProjectViews.Diff(Bare(file, before.Text), Bare(file, shown.Text)));
        else if (shown?.Text.Trim().Length > 0)
            body.Add(ProjectViews.Doc(host, file, shown.Text, edit, file.Story != null));
        else
        {
            // Blank or whitespace-only text shows the empty card, with an editor below it only
            // when editing is allowed.
            body.Add(Empty(file));
            if (edit) body.Add(ProjectViews.Doc(host, file, shown?.Text ?? "", true));
        }
        // Margins are 24 all round when compact, else 56 across and 40 down; the reading width
        // becomes 868 or 932.
        var docBody = Ui.Margin(Ui.VStack(16, body.ToArray()),
            compact ? 24 : 56, compact ? 24 : 40, compact ? 24 : 56, compact ? 24 : 40);
        // Only Content is replaced, so later builds keep the same ScrollViewer instance.
        ScrollViewer scroll = Keep(docScroll ??= Ui.Scroll(new Grid()));
        scroll.Content = StoryParts.Reading(docBody, 820 + (compact ? 48 : 112));
        FrameworkElement document = Ui.Box(scroll, T.Bg, 0);
        return document;
    }

    /// <summary>
    /// Multiline lets ^ match any line start; the pattern takes one status line plus the newlines
    /// after it.
    /// </summary>
    [GeneratedRegex(@"^\*\*Status:\*\*.*\n+", RegexOptions.Multiline)]
    private static partial Regex StatusLineRx();

    /// <summary>
    /// Only story files lose their status line, and only the first match, so both sides of a diff
    /// compare the words alone.
    /// </summary>
    static string Bare(FileRow f, string text) => f.Story != null ? StatusLineRx().Replace(text, "", 1) : text;

    /// <summary>
    /// The draft button is a null child for non-editors; clicking it starts Model.Draft and opens
    /// the chat.
    /// </summary>
    FrameworkElement Empty(FileRow file) => Ui.Margin(Ui.VStack(14,
        Ui.Left(Ui.Icon("\uE8A5", 26, T.Blue)),
        Ui.VStack(4,
            Ui.Text("This file is empty", 15, T.Ink, Ui.Semibold),
            Ui.Text("Write it yourself, or let Selvario draft it from the docs before it.", 13.5, T.Text2, wrap: true)),
        Model.Roles.CanEdit() ? Ui.Left(Buttons.Lime("Draft with Selvario", () => { Model.Draft(file.Id); host.SetChat(true); }, icon: "\uF4A5")) : null), 0, 24);

    /// <summary>An upload downloads first; anything we have no renderer for yet is laid out for you to open — never left spinning.</summary>
    FrameworkElement Blob(FileRow f)
    {
        // Retry clears both fields before fetching again, so the next build shows the spinner.
        if (failure is { } error) return Kit.LoadFailed("Couldn't open " + f.Name, error, async () => { failure = null; local = null; await Fetch(f); });
        // The fetch is not awaited; Fetch's Invalidate brings Build back here once local or
        // failure is set.
        if (local == null) { _ = Fetch(f); return Ui.CenterV(Ui.CenterH(Ui.VStack(10, new Spinner(), Ui.Text("Opening " + f.Name + "…", 13, T.Muted)))); }
        string ext = Path.GetExtension(f.Name).ToLowerInvariant();
        // The file is passed as null, so Source shows read-only text rather than the editor.
        if (IsHtml(f.Name)) return Html(System.IO.File.ReadAllText(local), null);
        if (ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".jpeg" or ".webp")
            return Ui.Box(Ui.Scroll(Ui.Margin(new Image { Source = new BitmapImage(new System.Uri(local)), Stretch = Stretch.Uniform, MaxWidth = 1400 }, 24)), T.Bg, 0);
        if (ext == ".pdf") return new PdfPages(local);
        if (ext is ".mp4" or ".mov" or ".m4v" or ".wav" or ".mp3" or ".m4a" or ".webm")
            return Ui.Box(Ui.Margin(new MediaPlayerElement { Source = MediaSource.CreateFromUri(new System.Uri(local)), AreTransportControlsEnabled = true, Stretch = Stretch.Uniform }, 24),
                T.Bg, 0);
        if (ext is ".txt" or ".tsx" or ".yml" or ".xml" or ".log" or ".sql" or ".ini" or ".json" or ".yaml" or ".toml"
                 or ".js" or ".ts" or ".py" or ".cs" or ".sh" or ".swift")
            return TextScreen(System.IO.File.ReadAllText(local));
        // Any extension not listed above gets the open-with card.
        return OpenWith(f);
    }

    async Task Fetch(FileRow f)
    {
        // Any download exception is kept as its message, and Invalidate runs in both cases.
        try { local = await Model.Download(f.Id); } catch (System.Exception e) { failure = e.Message; }
        Invalidate();
    }

    FrameworkElement OpenWith(FileRow f)
    {
        // Body "size" is read as a byte count; if it is missing, the empty string is filtered out
        // of the joined line.
        string size = f.Body?["size"] is { } s ? Size(s.GetValue<double>()) : "";
        return Ui.CenterV(Ui.CenterH(Ui.VStack(14,
            Ui.CenterH(Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon(G.Of(f), 26, T.Blue))),
                T.Faded(T.Blue, 0.1), 14), 64), 64)),
            Ui.VStack(4,
                Ui.CenterH(Ui.Text(f.Name, 15, T.Ink, Ui.Semibold)),
                Ui.CenterH(Ui.Text(string.Join(" · ", new[] { size, f.BodyString("author"), Days.Short(f.BodyString("date")) }.Where(x => !string.IsNullOrEmpty(x))), 12.5, T.Muted))),
            Ui.CenterH(Ui.HStack(8,
                Buttons.Lime("Open", async () => { if (local != null) await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(local)); }, icon: "\uE8A7", wide: true),
                Buttons.Quiet("Show in folder", () => { if (local != null) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + local + "\""); }, "\uE838"))))));
    }

    /// <summary>
    /// 500 gives "500 B", 2048 gives "2 KB", and 1572864 gives "1.5 MB".
    /// </summary>
    static string Size(double bytes) => bytes < 1024 ? $"{bytes:0} B" : bytes < 1024 * 1024 ? $"{bytes / 1024:0} KB" : $"{bytes / 1024 / 1024:0.0} MB";

    /// <summary>A prototype is something to try and to show — it runs, or it shows what it will run; the words it was made from come second.</summary>
    FrameworkElement Html(string html, FileRow file)
    {
        // Picking a segment stores it in source and rebuilds, which swaps the view below.
        FrameworkElement picker = Kit.Segmented(new (bool, string, int?)[] { (false, "Preview", null), (true, "Source", null) }, source, s => { source = s; Invalidate(); });
        // Source edits the real file when there is one; otherwise it shows the raw html read-only.
        FrameworkElement shown = source
            ? file != null ? ProjectViews.TextFile(host, file, Model.Roles.CanEdit()) : TextScreen(html)
            : Wired(web ??= new WebView2());
        // Errors from creating the core or navigating are caught and logged here, since this async
        // void has no caller to report to.
        async void Show(WebView2 w)
        {
            try
            {
                await w.EnsureCoreWebView2Async();
                w.NavigateToString(html);
            }
            catch (System.Exception e) { Log.Error("showing a prototype", e); }
        }
        FrameworkElement Wired(WebView2 w)
        {
            // The core must be created after the control is in the tree, so navigation waits for
            // Loaded when needed. The handler removes itself, so a later load never shows this html.
            if (w.IsLoaded) Show(w);
            else { RoutedEventHandler? once = null; once = (_, _) => { w.Loaded -= once; Show(w); }; w.Loaded += once; }
            return Keep(w);
        }
        return Ui.VStack(0,
            Ui.Pad(Ui.Box(Ui.CenterH(picker), T.Bg, 0), 0, 8),
            Ui.Line(false),
            Ui.Fill(shown));
    }

    /// <summary>A text file fills the screen, so it's someone's words in front of them rather than a default.</summary>
    static FrameworkElement TextScreen(string text)
    {
        // With trimming off, long lines are not cut short with an ellipsis; the horizontal
        // scrollbar reaches them instead.
        TextBlock words = Ui.Selectable(Ui.Text(text, 12.5, T.Ink, mono: T.Mono));
        words.TextTrimming = TextTrimming.None;
        var scroll = new ScrollViewer
        {
            Content = Ui.Margin(words, 16),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
        };
        return Ui.Box(scroll, T.Bg, 0);
    }

    /// <summary>
    /// When the account has no link for this project path, the button does nothing; the launch is
    /// not awaited.
    /// </summary>
    FrameworkElement OnTheWeb(FileRow f) => Ui.CenterV(Ui.CenterH(Ui.VStack(12,
        Ui.CenterH(Ui.Icon("\uE774", 26, T.Muted)),
        Ui.CenterH(Ui.Text("This file opens on the web", 15, T.Ink, Ui.Semibold)),
        Ui.CenterH(Ui.MaxW(Ui.Text("The app shows docs, uploads and prototypes. This one is on selvario.example for now.", 13, T.Text2, wrap: true), 380)),
        Ui.CenterH(Buttons.Lime("Open on the web", () => { ProjectLink? link = App.Account.LinkFor(Model.Project, Tree.Path(Model.Files, f.Id)); if (link != null) _ = Launcher.LaunchUriAsync(link.Web(Backend.Config.Site)); })))));
}
