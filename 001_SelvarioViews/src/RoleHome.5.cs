/*
 * Builds several home-page panels from the project model M: epics with story progress, the
 * living-doc tiles (inline or behind a fold), change requests and the risk register. Each panel
 * method reads M and returns either a finished element or null when there is nothing to show. Rows
 * and tiles are Press elements that navigate through Nav when clicked. The fold state lives in the
 * docsOpen field, and toggling it calls Invalidate so the page is rebuilt. Wide and narrow
 * variants are paired in Fits and sized from the page width, minus the panel margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using Windows.UI.Text;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    /// <summary>
    /// Draws 45-degree stripes across a w-by-h panel. Stepping x by 6·√2 leaves 6 units of
    /// perpendicular gap between stripes. Starting at -h and running past w+h lets the slanted
    /// lines cover the corners, and the clip trims whatever falls outside.
    /// </summary>
    private static new FrameworkElement Hatch(double w, double h)
    {
        var stripes = new Canvas { Width = w, Height = h, Background = T.Panel, Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, w, h) } };
        double step = 6 * Math.Sqrt(2);
        for (double x = -h; x < w + h; x += step)
            stripes.Children.Add(new Line { X1 = x, Y1 = h, X2 = x + h, Y2 = 0, Stroke = T.Faded(T.BrandText, 0.55), StrokeThickness = 3 });
        return Ui.Box(stripes, null, 3, null, 1);
    }

    /// <summary>One epic: key, title, progress and an optional end cell, in a wide and a narrow layout.</summary>
    private FrameworkElement EpicRow(string id, string key, double keySize, double keyWidth, string title,
                                     double titleSize, FontWeight weight, int pct, double barWidth, FrameworkElement? end)
    {
        // Collects the title TextBlocks from both layouts, so the hover handlers underline
        // whichever one is showing.
        var titles = new List<TextBlock>();
        // Called twice. An element can have only one parent, so each layout gets its own key,
        // title and progress elements.
        FrameworkElement Layout(bool wide)
        {
            var name = Ui.Text(title, titleSize, T.Ink, weight);
            titles.Add(name);
            var keyText = Ui.W(Ui.Text(key, keySize, T.Muted, Ui.Semibold, false, 0, T.Mono), keyWidth);
            var progress = Ui.W(Ui.HStack(8, Ui.Fill(Meter(pct, 4, T.Text2)),
                                          Ui.W(Ui.Text($"{pct}%", 12, T.Muted, null, false, 0, T.Mono), 36)), barWidth);
            if (wide)
            {
                var cells = new List<UIElement> { keyText, Ui.Fill(name), progress };
                if (end != null) cells.Add(end);
                return Ui.HStack(12, cells.ToArray());
            }
            var lower = new List<UIElement> { progress };
            // The caller's end element is already placed in the wide layout, so the narrow one
            // gets a copy.
            if (end != null) lower.Add(Copy(end));
            return Ui.VStack(6, Ui.HStack(12, keyText, Ui.Fill(name)), Ui.HStack(12, lower.ToArray()));
        }

        // The wide layout's threshold is the sum of its fixed parts: key, gaps, 120 for the title,
        // the bar and the measured end cell. For the epic panel, 64+12+120+12+128 plus 12+80 for
        // an 80-wide end cell gives 428.
        double endWidth = end == null ? 0 : 12 + EndWidth(end);
        var row = new Press(Ui.Margin(new Fits((keyWidth + 12 + 120 + 12 + barWidth + endWidth, Layout(true)),
                                               (null, Layout(false))).Hint(page - 32), 0, 8, 0, 8),
                            () => Nav.Open(id), corner: 0);
        row.PointerEntered += (_, _) => { foreach (var t in titles) t.TextDecorations = TextDecorations.Underline; };
        row.PointerExited += (_, _) => { foreach (var t in titles) t.TextDecorations = TextDecorations.None; };
        return row;
    }

    private static double EndWidth(FrameworkElement end)
    {
        // Measuring with unbounded space gives the element's natural width, even before it is
        // placed anywhere.
        end.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return end.DesiredSize.Width;
    }

    /// <summary>A fresh copy of a text end cell, so it can sit in a second layout; anything else comes back as is.</summary>
    private static Microsoft.UI.Xaml.FrameworkElement Copy(Microsoft.UI.Xaml.FrameworkElement end) =>
        end is TextBlock t ? Ui.Right(Ui.MinW(Ui.Text(t.Text, t.FontSize, t.Foreground), t.MinWidth)) : end;

    /// <summary>
    /// Returns null only when there are neither epics nor stories. With epics but no stories, the
    /// panel still shows with 0%.
    /// </summary>
    private FrameworkElement? Epics(bool hideDone)
    {
        var stories = M.AllStories;
        var all = M.AllEpics;
        if (all.Count == 0 && stories.Count == 0) return null;
        // When done epics are hidden, their count is kept so the header can still report them as
        // finished.
        int finished = hideDone ? all.Count(EpicDone) : 0;
        var shown = hideDone ? all.Where(e => !EpicDone(e)).ToList() : all;
        int points = stories.Sum(s => s.Meta.Points);
        int donePoints = stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
        int doneCount = stories.Count(s => s.Meta.Status == "done");
        // Weighted by points when any story has points: 5 of 8 points done gives 62.5 before
        // HomeData.Round. With no points it falls back to counts, so 1 of 4 stories done gives 25.
        int pct = stories.Count == 0 ? 0 : (points > 0 ? HomeData.Round(donePoints / (double)points * 100) : HomeData.Round(doneCount / (double)stories.Count * 100));

        // The " open · N finished" part appears only when done epics were actually filtered out.
        string meta = $"{Plural(shown.Count, "epic", "epics")}{(finished > 0 ? $" open · {finished} finished" : "")} · {Plural(stories.Count, "story", "stories")} · {pct}% done";
        UIElement body = shown.Count == 0 ? Ui.Margin(Ui.Text("No epics yet. Stories are in the backlog.", 12.5, T.Muted), 0, 12, 0, 0)
            : Ui.Margin(Ui.VStack(0, Ruled(shown.Select(e => EpicRow(e.Id, e.Key, 12, 64, e.Title, 13, Ui.Medium, e.Pct, 128,
                Ui.Right(Ui.MinW(Ui.Text($"{e.Stories.Count(s => s.Meta.Status == "done")}/{e.Stories.Count} stories", 12, T.Muted), 80)))))), 0, 12, 0, 0);
        return Panel("Epics", meta, Link("Backlog", () => Nav.Show("backlog")), StatusBar(stories), body);
    }

    private FrameworkElement? Docs(bool fold)
    {
        // Research docs are left out of both the inline and the folded views.
        var drafts = M.LivingDocs.Where(d => d.DocRole != "research").ToList();
        // Unfolded, the panel is always returned, and Artifacts supplies the empty-state text
        // itself.
        if (!fold) return Panel("Artifacts", "each one is built from the one before it", null, Artifacts(drafts, page - 32));
        if (drafts.Count == 0) return null;

        int waiting = drafts.Count(d => M.DocState(d.Id) is DocState.Draft or DocState.Revising);
        var chev = Ui.Icon(docsOpen ? "\uE70E" : "\uE70D", 11, T.Muted);
        var head = Ui.MinH(Ui.Pad(Ui.HStack(8, Ui.Text("Docs", 13, T.Ink, Ui.Semibold),
            Ui.Fill(Ui.Text(waiting > 0 ? $"{waiting} {(waiting == 1 ? "draft" : "drafts")} waiting" : $"{drafts.Count} docs, all approved", 12, waiting > 0 ? T.Amber : T.Muted)), chev),
            16, 0), 44);
        // Flips the shared fold flag and rebuilds the page, so the next pass takes the other
        // branch below.
        var toggle = new Press(head, () => { docsOpen = !docsOpen; Invalidate(); }, corner: 12);
        if (!docsOpen) return Ui.Box(toggle, T.Panel, 12, T.Line, 1);

        // The width is page - 48 rather than page - 32, because the 8 and 16 margins on each side
        // shrink the space for tiles.
        var expanded = Ui.Margin(Ui.VStack(0, Ui.MinH(Ui.Margin(Ui.HStack(8, Ui.Text("Artifacts", 13, T.Ink, Ui.Semibold),
                                      Ui.Fill(Ui.Text("each one is built from the one before it", 12, T.Muted))), 16, 12, 16, 6), 26),
                                      Ui.Margin(Artifacts(drafts, page - 48), 16, 0, 16, 16)), 8, 8, 8, 8);
        return Ui.Box(Ui.VStack(0, toggle, Ui.Line(), expanded), T.Panel, 12, T.Line, 1);
    }

    /// <summary>A grid of document tiles, three, two or one to a row by the width given.</summary>
    private FrameworkElement? Artifacts(List<FileRow> docs, double width)
    {
        if (docs.Count == 0) return Empty("No living docs yet. Add a brief to docs/ to start the chain.");
        // For example, a width of 600 falls between 496 and 784 and gives two columns.
        int cols = width >= 784 ? 3 : width >= 496 ? 2 : 1;
        var tiles = new List<FrameworkElement>();
        tiles.AddRange(docs.Select(DocTile));
        return Cells(cols, 10, 10, tiles);
    }

    private FrameworkElement DocTile(FileRow d)
    {
        var s = M.DocState(d.Id);
        var series = M.Versions.GetValueOrDefault(d.Id) ?? new List<Selvario.Core.Version>();
        // The latest version counts as the one being edited only when it is still a draft.
        var editing = series.LastOrDefault() is { IsDraft: true } last ? last : null;
        var cur = M.Current(d.Id);
        bool waiting = s is DocState.Draft or DocState.Revising;
        string approver = ApproverLabel(d.DocRole);
        // Missing versions fall back to 1. A revision with current v2 and draft v3 reads "v2 →
        // v3".
        string rev = s switch {
            DocState.Empty => "—",
            DocState.Draft => $"v{editing?.VersionNumber ?? 1}",
            DocState.Revising => $"v{cur?.VersionNumber ?? 1} → v{editing?.VersionNumber ?? 1}",
            _ => $"v{cur?.VersionNumber ?? 1}",
        };
        string note = s switch {
            DocState.Empty => "Empty · Selvario can draft it",
            DocState.Draft => "First draft · waiting on " + approver,
            DocState.Revising => "Draft · waiting on " + approver,
            _ => "Approved " + HomeData.Day(cur?.Date),
        };

        var body = Ui.VStack(8,
            Ui.HStack(8, Ui.Fill(Ui.Text(HomeData.DocLabel.GetValueOrDefault(d.DocRole ?? "", "Doc"), 12, T.Muted)),
                      Ui.Text(rev, 12, waiting ? T.Amber : T.Muted, null, false, 0, T.Mono)),
            Ui.Text(d.Name, 13.5, T.Ink, Ui.Medium),
            Ui.HStack(6, Ui.Dot(6, s == DocState.Approved ? T.Green : s == DocState.Empty ? T.LineStrong : T.Amber),
                      Ui.Fill(Ui.Text(note, 12, T.Muted))));
        // Waiting tiles keep a faint amber fill, and leaving hover restores that fill rather than
        // clearing it.
        var normal = waiting ? T.Faded(T.Amber, 0.05) : T.Clear;
        var box = Ui.Pad(Ui.Box(Ui.Top(body), normal, 8, waiting ? T.Faded(T.Amber, 0.4) : T.Line, 1), 12, 10);
        var cur2 = new Press(box, () => Nav.Open(d.Id), corner: 8);
        cur2.PointerEntered += (_, _) => box.Background = T.Hover;
        cur2.PointerExited += (_, _) => box.Background = normal;
        return cur2;
    }

    private string ApproverLabel(string? role)
    {
        // Maps a doc role to the member roles that can approve it and a label. An unknown or null
        // role yields nulls.
        var r = role switch {
            "brief" or "epics" or "story" or "prd" => (new[] { Role.Po }, "PO"),
            "ux" => (new[] { Role.Po, Role.Designer }, "PO or designer"),
            "architecture" or "readiness" => (new[] { Role.TechLead }, "tech lead"),
            _ => ((Role[]?)null, (string?)null),
        };
        if (r.Item1 == null) return "approval";
        // Members whose person record or first name is missing are dropped by OfType<string>.
        var names = M.Project.Members.Where(m => m.Roles.Intersect(r.Item1).Any()).Select(m => A.People.GetValueOrDefault(m.PersonId)?.First).OfType<string>().ToList();
        // No matching name gives "the tech lead". One name gives "Name (tech lead)". Several names
        // are joined as "A, B or C" without the label.
        if (names.Count == 0) return "the " + r.Item2;
        if (names.Count == 1) return names[0] + " (" + r.Item2 + ")";
        return string.Join(", ", names.SkipLast(1)) + " or " + names[^1];
    }

    /// <summary>The change requests, newest name first, each shown as implemented.</summary>
    private FrameworkElement? ChangeRequests()
    {
        var crs = M.Files.Values.Where(f => f.Kind == "markdown" && f.DocRole == "change")
                               .OrderByDescending(f => f.Name, NaturalOrder.Instance).ToList();
        // Becomes null when the crMeta fact is not a JSON object, and each row then shows its
        // update day instead.
        var meta = M.Facts["crMeta"] as System.Text.Json.Nodes.JsonObject;

        var rows = crs.Select<FileRow, UIElement>(f =>
        {
            var v = M.Latest(f.Id);
            // Takes the first line of the latest version with any leading "#" heading marker
            // removed.
            string t = Regex.Replace(v?.Text.Split('\n')[0] ?? "", @"^#\s*", "");
            // A heading like "CR-4 · Export · notes" splits into at most three trimmed parts: the
            // id "CR-4" and the title "Export". Without a '·', the id comes from the file name
            // minus ".md", and the empty title falls back to the file name.
            var parts = t.Contains('·') ? t.Split('·', 3).Select(p => p.Trim()).ToList() : new List<string>();
            string id = parts.FirstOrDefault() ?? Regex.Replace(f.Name, @"\.md$", "");
            string title = parts.Count > 1 ? parts[1] : "";
            var m = meta?[f.Id];
            return new Press(Ui.Pad(Ui.HStackTop(12,
                Ui.Margin(Ui.W(Ui.Text(id, 12, T.Muted, null, false, 0, T.Mono), 48), 0, 1, 0, 0),
                Ui.Fill(Ui.VStack(2, Ui.Text(title.Length == 0 ? f.Name : title, 13.5, T.Ink, Ui.Medium),
                    Ui.Text(m != null ? Json.Str(m, "impact") + " · from " + Json.Str(m, "from") : "Updated " + HomeData.Day(v?.Date), 12, T.Muted))),
                Ui.Margin(Ui.HStack(6, Ui.Dot(6, T.Green), Ui.Text("Implemented", 12, T.Text2)), 0, 1, 0, 0)),
                0, 10), () => Nav.Open(f.Id), corner: 0);
        });
        return Panel("Change requests", crs.Count == 0 ? null : $"{crs.Count} total", null,
            crs.Count == 0 ? Empty("None yet. When someone asks for a change in chat, Selvario opens one here and drafts every doc it touches.") : null,
            Ui.VStack(0, Ruled(rows)));
    }

    private FrameworkElement? RiskRegister()
    {
        // Users who may assign risks see themselves as owner. Everyone else sees the first PM
        // member's first name, or no subtitle if there is none.
        bool own = Permissions.Can(M.Roles, new Act.AssignRisk());
        string? pm = M.Project.Members.FirstOrDefault(m => m.Roles.Contains(Role.Pm)) is { } p
            ? A.People.GetValueOrDefault(p.PersonId)?.First : null;
        var risks = M.Risks;
        // With no risks, the empty message replaces the table. Otherwise a 620 threshold chooses
        // between the table and the list layout.
        return Panel("Risk register", own ? "you own this register" : pm == null ? null : "owned by " + pm + " (PM)", null,
            risks.Count == 0 ? Empty("No risks logged yet. Tell Selvario in the chat about one, or ask it what could go wrong.") : null,
            risks.Count == 0 ? null : new Fits(
                (620, RiskTable(risks, own)),
                (null, RiskList(risks, own))).Hint(page - 32),
            Failure("risks"));
    }
}
