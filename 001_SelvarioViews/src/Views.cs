using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Selvario.Core;
using Windows.UI.Text;
using Microsoft.UI.Dispatching;
using Windows.Storage.Pickers;
using Version = Selvario.Core.Version;

namespace Selvario.Views;

/// <summary>
/// The badge on a file's icon: blocked, new or changed.
/// </summary>
public sealed record Marks(string Letter, SolidColorBrush Color, string Title)
{
    /// <summary>The one badge (if any) this file's state demands: blocked beats new beats changed.</summary>
    public static Marks? Of(ProjectModel m, FileRow f)
    {
        // Only reviewers allowed to see drafts get a badge, and only markdown files with at least
        // one version; everyone else sees none.
        if (!Permissions.Can(m.Roles, new Act.SeeDrafts()) || f.Kind != "markdown" ||
            m.Versions.GetValueOrDefault(f.Id) is not { Count: > 0 } vs) return null;
        var latest = vs[^1];
        // A blocked story outranks every draft badge, but only while its sprint is the active one;
        // otherwise the draft checks below still apply.
        if (f.Story is { Status: "blocked" } story)
        {
            var active = m.ActiveSprint;
            if (active is { } sprint && story.Sprint == sprint.Number) return new Marks("!", T.Red, story.Note ?? "Blocked");
        }
        // A lone draft version means the file has never been approved, so it reads as new rather
        // than changed.
        if (latest.IsDraft && vs.Count == 1) return new Marks("U", T.Green, "New file, not approved yet");
        if (latest.IsDraft) return new Marks("M", T.Amber, $"v{latest.VersionNumber} draft waiting for approval");
        // An approved latest version can still be badged when the story note begins with
        // "Changed"; the match is case-sensitive.
        if (f.Story?.Note is { } note && note.StartsWith("Changed")) return new Marks("M", T.Amber, note);
        return null;
    }
}

/// <summary>Whether a version's diff highlights show.</summary>
public static class DocChanges
{
    /// <summary>Turns one version's diff highlights on (true) or off (false); a version with no earlier version stays off.</summary>
    public static bool On(Version v, List<Version> all, bool? pick)
        => all.Any(x => x.VersionNumber < v.VersionNumber) && (pick ?? v is { IsDraft: true, VersionNumber: > 1 } && v.Text.Length > 0);
}

/// <summary>A one-button message.</summary>
public static class Alert
{
    public static void Show(string title, string message) => Sheet.Show(s => Sheet.Frame(s, title, null,
        Ui.Selectable(Ui.Text(message, 13.5, T.Text2)), Buttons.Lime("OK", s.Close)));
}

/// <summary>Go to a file or a command by typing part of its name: files first, then commands.</summary>
sealed class PaletteView : View
{
    readonly Sheet sheet;
    readonly ProjectModel model;
    readonly List<(string, string, string, Action)> commands;
    readonly Action<string> open;
    readonly TextBox input = Kit.BareField("Search files and commands", 16);

    public PaletteView(Sheet sheet, ProjectModel model, List<(string, string, string, Action)> commands,
        Action<string> open)
    {
        this.sheet = sheet;
        this.model = model;
        this.commands = commands;
        this.open = open;
        input.TextChanged += (_, _) => Invalidate();
        ((UIElement)input).KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            var (files, cmds) = Results();
            // Enter takes the first file before any command, matching the row highlighted in
            // Build.
            if (files.FirstOrDefault() is { } f) Pick(f.Id);
            else if (cmds.FirstOrDefault().Item4 is { } run) Run(run);
        };
        Form.FocusSoon(input);
    }

    /// <summary>The files and commands the box answers with right now: contiguous letters, files capped at ten (six when empty).</summary>
    (List<FileRow> Files, List<(string, string, string, Action)> Cmds) Results()
    {
        // Matching is case-insensitive substring search on the trimmed text, against the full path
        // rather than just the name.
        var q = input.Text.Trim().ToLowerInvariant();
        // Folders never appear; results sort by ordinal path so the order is stable and
        // culture-independent.
        var files = model.Files.Values.Where(f => !f.IsFolder && (q.Length == 0 || model.Path(f.Id).ToLowerInvariant().Contains(q)))
            .OrderBy(f => model.Path(f.Id), StringComparer.Ordinal).Take(q.Length == 0 ? 6 : 10).ToList();
        // Commands match on their first and third fields together, so typing part of either finds
        // them; an empty query lists them all, uncapped.
        var cmds = q.Length == 0 ? commands : commands.Where(c => (c.Item1 + " " + c.Item3).ToLowerInvariant().Contains(q)).ToList();
        return (files, cmds);
    }

    void Pick(string id)
    {
        // The sheet closes before the file opens or the command runs, so that action does not
        // happen underneath the palette.
        sheet.Close();
        open(id);
    }

    void Run(Action run)
    {
        sheet.Close();
        run();
    }

    protected override UIElement Build()
    {
        FrameworkElement Heading(string t) => Ui.Margin(Ui.Text(t, 11.5, T.Muted, Ui.Medium), 16, 10, 16, 4);
        var (files, cmds) = Results();
        var rows = new List<UIElement>();
        if (files.Count > 0) rows.Add(Heading("Files"));
        rows.AddRange(files.Select((f, i) => Row(G.Of(f), f.Kind == "markdown" ? T.Blue : T.Muted,
            f.Name, model.Path(f.Id), i == 0, () => Pick(f.Id))));
        if (cmds.Count > 0) rows.Add(Heading("Go to"));
        // A command row is highlighted only when no file matched, since the first file otherwise
        // holds the highlight.
        rows.AddRange(cmds.Select((c, i) => Row(c.Item2, T.Muted, c.Item1, null, files.Count == 0 && i == 0, () => Run(c.Item4))));
        if (files.Count == 0 && cmds.Count == 0) rows.Add(Ui.Pad(Ui.Text("Nothing matches.", 13, T.Muted), 16));

        return Ui.VStack(0,
            Ui.H(Ui.Pad(Ui.HStack(10, Ui.Icon("\uE721", 14, T.Muted), Ui.Fill(Keep(input))), 16, 0), 50),
            Ui.Line(false),
            Ui.H(Ui.Scroll(Ui.Margin(Ui.VStack(0, rows.ToArray()), 0, 0, 0, 6)), 380));
    }

    /// <summary>One clickable result line: icon, title and an optional detail; the first one is highlighted.</summary>
    internal static FrameworkElement Row(string glyph, Brush tint, string title, string? detail, bool first, Action click)
        => new Press(Ui.H(Ui.Pad(Ui.HStack(10, Ui.W(Ui.Icon(glyph, 14, tint), 18), Ui.Text(title, 14, T.Ink),
                detail == null ? null : Ui.Fill(Ui.Text(detail, 12.5, T.Muted)), detail == null ? Ui.Spacer(0) : null), 16, 0), 34),
            click, first ? T.Hover : null, T.Hover, 0);
}
