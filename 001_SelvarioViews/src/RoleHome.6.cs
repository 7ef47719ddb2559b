/*
 * Builds the risk and design sections of the role home page as WinUI element trees. Risks render
 * either as a four-column grid (RiskTable) or as ruled cards (RiskList); both use RiskOwner,
 * SeverityBadge and the Spotted pill, and link a risk to its story through M.Files. Designer calls
 * LoadCrState before building anything, so crState is current when DesignNeedsPanel, DesignNeedRow
 * and DesignUxSpec read it. It then stacks the needs list beside the UX spec, the design file
 * cards and a feedback thread. Each design card takes its glyph and tint from the file extension,
 * and image blobs load their thumbnails lazily through Thumbnail.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Version = Selvario.Core.Version;

namespace Selvario.Views;

public sealed partial class RoleHome
{
    /// <summary>
    /// A risk table. Severity / Risk / Owner / Review, with one line between
    /// rows. The mitigation shows under the title.
    /// </summary>
    private FrameworkElement RiskTable(List<Risk> risks, bool owns)
    {
        // The grid is captured by the local Cell function below, so every cell added through Cell
        // lands in this grid.
        var g = new Grid { ColumnSpacing = 12 };

        // Places an element at row r and column c, spanning span columns, and adds it to the grid;
        // the row definition must already exist.
        void Cell(FrameworkElement e, int r, int c, int span = 1)
        {
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            Grid.SetColumnSpan(e, span);
            g.Children.Add(e);
        }

        // Only the risk column is star-sized, so it takes whatever width the three Auto columns
        // (severity, owner, review) leave.
        foreach (var w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        }

        // Row 0 holds the header labels.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Index() pairs each header with its position, so header i goes into column i.
        foreach (var (i, h) in new[] { "Severity", "Risk", "Owner", "Review" }.Index())
        {
            Cell(Ui.Margin(Ui.Text(h, 11.5, T.Muted), 0, 6, 0, 6), 0, i);
        }

        // Each risk uses two rows, a rule and then its content. With two risks, rows 1 and 3 are
        // rules, rows 2 and 4 are content, and the grid ends up with five row definitions.
        var row = 1;

        foreach (var r in risks)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The rule spans all four columns. The post-increment puts the rule on the current row
            // and moves the content to the next row.
            Cell(Ui.Line(false), row++, 0, 4);

            // A row definition is added just before its cells so that the count of RowDefinitions
            // keeps pace with row.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(Ui.Margin(Ui.Top(SeverityBadge(r.Severity)), 0, 10, 0, 10), row, 0);
            Cell(
                Ui.Margin(
                    Ui.VStack(
                        2,
                        RiskTitle(r),
                        Ui.Text(r.Mitigation ?? "No mitigation yet", 12, T.Muted, null, true)
                    ),
                    0,
                    10,
                    0,
                    10
                ),
                row,
                1
            );
            // The owner cell takes a vertical margin of 8, where the other cells take 10.
            Cell(Ui.Margin(Ui.Top(RiskOwner(r, owns)), 0, 8, 0, 8), row, 2);
            // A risk with no review value shows a dash.
            Cell(Ui.Margin(Ui.Top(Ui.Text(r.Review ?? "—", 12.5, T.Muted)), 0, 10, 0, 10), row, 3);

            // Moves past the content row so the next risk's rule starts on a fresh row.
            row++;
        }

        return g;
    }

    // The risk title, with the AI mark the detail pane uses, so a risk that was
    // spotted reads as spotted here too.
    private FrameworkElement RiskTitle(Risk r)
    {
        FileRow storyFile = null;
        // link stays null when the risk has no StoryId or when that id is not in M.Files; either
        // way the story key is left out.
        var link = r.StoryId == null ? null : M.Files.GetValueOrDefault(r.StoryId);
        if (link != null)
        {
            storyFile = link;
        }

        // Passes null in place of the pill or the story key when the risk is not from "ai" or has
        // no linked file.
        return new Flex(
            6,
            6,
            Ui.Text(r.Title, 13, T.Ink, null, true),
            r.Source == "ai" ? Spotted() : null,
            link is not null
                ? HoverText(
                    HomeData.KeyOf(storyFile.Name),
                    11.5,
                    T.Muted,
                    T.Ink,
                    () => Nav.Open(r.StoryId),
                    T.Mono
                )
                : null
        );
    }

    // The risks as ruled cards: badges and story link, title over mitigation,
    // then the owner.
    private FrameworkElement RiskList(List<Risk> risks, bool owns)
    {
        // Each card stacks three parts: a header row (severity, pill, story key, review pushed to
        // the end), the title over its mitigation, and the owner.
        return Ui.VStack(
            0,
            Ruled(
                risks.Select<Risk, UIElement>(r =>
                    Ui.Margin(
                        Ui.VStack(
                            6,
                            new Flex(
                                6,
                                6,
                                SeverityBadge(r.Severity),
                                r.Source == "ai" ? Spotted() : null,
                                r.StoryId is { } rid && M.Files.GetValueOrDefault(rid) is { } story
                                    ? HoverText(
                                        HomeData.KeyOf(story.Name),
                                        11.5,
                                        T.Muted,
                                        T.Ink,
                                        () => Nav.Open(rid),
                                        T.Mono
                                    )
                                    : null,
                                r.Review is { } rv ? Flex.Push(Ui.Text("Review " + rv, 12.5, T.Muted)) : null
                            ),
                            Ui.VStack(
                                2,
                                Ui.Text(r.Title, 13, T.Ink, null, true),
                                Ui.Text(r.Mitigation ?? "No mitigation yet", 12, T.Muted, null, true)
                            ),
                            Ui.Margin(
                                RiskOwner(r, owns),
                                owns && !string.IsNullOrEmpty(r.Owner) ? -6 : 0,
                                0,
                                0,
                                0
                            )
                        ),
                        0,
                        10,
                        0,
                        10
                    )
                )
            )
        );
    }

    // The owner picker for a reader who owns the risks; otherwise the owner's
    // face and name, or an amber "Unassigned".
    private FrameworkElement RiskOwner(Risk r, bool owns)
    {
        // A reader who owns the risks always gets the picker, whether or not an owner is set.
        if (owns)
        {
            return OwnerPicker(r, null);
        }

        var o = r.Owner;

        // Length > 0 rules out both null and the empty string, so an empty owner also reads as
        // "Unassigned".
        if (o is { Length: > 0 })
        {
            return Ui.Left(Ui.Margin(Ui.HStack(6, OwnerFace(o, 20), Ui.Text(o, 12.5, T.Ink)), 0, 2, 0, 2));
        }

        return Ui.Text("Unassigned", 12.5, T.Amber);
    }

    // The mockup's "Selvario spotted" pill: a brand-soft box, brand auto-awesome
    // mark, brand-text label.
    static FrameworkElement Spotted() =>
        Ui.H(
            Ui.Pad(
                Ui.Box(
                    Ui.CenterV(Ui.HStack(4, Ui.Icon("\uF4A5", 9, T.BrandText), Ui.Text("Selvario spotted", 11, T.BrandText))),
                    T.BrandSoft,
                    6,
                    null,
                    1
                ),
                6,
                0
            ),
            18
        );

    private FrameworkElement Designer()
    {
        // Must run first, because the needs filter, the need rows and the spec note all branch on
        // crState.
        LoadCrState();

        // Versions are looked up only when the "ux" file exists and is markdown; any other case
        // gives null, and the spec panel is left out.
        var versions = M.Files.GetValueOrDefault("ux") is { Kind: "markdown" }
            ? M.Versions.GetValueOrDefault("ux")
            : null;

        // The UX spec panel shows only when the spec has versions.
        FrameworkElement uxSpec = versions is { Count: > 0 } ? DesignUxSpec(versions) : null;

        // The needs panel and the spec share one row in a 3:2 split; uxSpec may be null.
        return Ui.VStack(
            20,
            new Columns(X4l, [3, 2], DesignNeedsPanel(), uxSpec),
            DesignFilesPanel(),
            Panel(
                "Feedback",
                "on design files and the UX spec",
                null,
                CommentThread("design", M.DesignFileIds, "fig-tier", "Reply on tier-editor.fig", 6)
            )
        );
    }

    // The VD-41 need shows once its story exists, or while CR-14 is pending.
    private FrameworkElement DesignNeedsPanel()
    {
        // Keeps every need except the one whose StoryId is "vd41", which stays only when that file
        // exists or crState is "pending".
        var needs = M.DesignNeeds.Where(d => d.StoryId != "vd41" || M.Files.ContainsKey("vd41") || crState == "pending").ToList();

        // The subtitle counts needs whose state is anything but "done". The flag i > 0 separates
        // the first row from the ones after it.
        return Panel(
            "Stories needing design",
            $"{needs.Count(d => d.State != "done")} open",
            null,
            Ui.VStack(0, needs.Select((d, i) => Ruled(DesignNeedRow(d), i > 0)).ToArray())
        );
    }

    // Story key, the need over its sprint and design file, status on the right.
    private FrameworkElement DesignNeedRow(DesignNeed need)
    {
        // story can be null here (the "vd41" need before its file exists), and meta is set only
        // for markdown files.
        var story = M.Files.GetValueOrDefault(need.StoryId);
        var meta = story?.Kind == "markdown" ? story.Story : null;
        var frame = need.Frame is { } fid ? M.Files.GetValueOrDefault(fid) : null;
        // Any state other than "review" or "done" falls through to the amber "Needs design".
        var (label, brush) = need.State switch
        {
            "review" => ("In review", T.Blue),
            "done" => ("Designed", T.Green),
            _ => ("Needs design", T.Amber),
        };

        // With a story in sprint 7 and a frame named tier-editor.fig, the sub-line reads "Sprint 7
        // · tier-editor.fig". A story that is not markdown shows "Sprint ?", and with no story at
        // all the line reads "Arrives with CR-14".
        var sub = Ui.VStack(
            2,
            Ui.Text(need.Need, 13.5, T.Ink, null, false, 2),
            Ui.Text(
                (story is not null ? "Sprint " + (meta is null ? "?" : $"{meta.Sprint}") : "Arrives with CR-14")
                    + (frame is null ? "" : $" · {frame.Name}"),
                12,
                T.Muted,
                null,
                true
            )
        );

        // A click opens the design frame if the need has one, otherwise the story, and "cr14" when
        // the story is missing. The key column falls back to "VD-41" when there is no story
        // metadata.
        return new Press(
            Ui.Margin(
                Ui.HStackTop(
                    12,
                    Ui.Margin(
                        Ui.W(
                            Ui.Text(meta?.Key ?? "VD-41", 11.5, T.Muted, null, false, 0, T.Mono),
                            48
                        ),
                        0,
                        1,
                        0,
                        0
                    ),
                    Ui.Fill(
                        new Trailing(
                            sub,
                            Ui.Margin(
                                Ui.HStack(
                                    6,
                                    need.State == "done"
                                        ? Ui.Icon("\uE73E", 11, brush)
                                        : Ui.Dot(6, brush),
                                    Ui.Text(label, 12, brush)
                                ),
                                0,
                                1,
                                0,
                                0
                            )
                        )
                        {
                            Spacing = 12,
                            MinMain = 180,
                            Align = VerticalAlignment.Top,
                            Below = 4,
                        }
                    )
                ),
                0,
                10,
                0,
                10
            ),
            () => Nav.Open(need.Frame ?? (story is not null ? need.StoryId : "cr14")),
            null,
            null,
            0
        );
    }

    // The UX spec: the approved version, a pending draft, a note on either,
    // and the headings of the newest text.
    private FrameworkElement DesignUxSpec(List<Version> versions)
    {
        // current is the last non-draft version. When every version is a draft, it falls back to
        // the first one.
        var current = versions.LastOrDefault(v => !v.IsDraft) ?? versions[0];
        // draft is set only when the newest version is a draft.
        var draft = versions[^1].IsDraft ? versions[^1] : null;
        // A lone draft does not count as a pending draft. For [v1 approved, v2 draft], current is
        // v1, draft is v2 and hasDraft is true. For [v1 draft], current and draft are both v1,
        // hasDraft is false, and the note reads "First draft".
        var hasDraft = draft is not null && versions.Count > 1;

        // Without a pending draft, the note describes current. With one, it shows the CR-14 text
        // while crState is "pending" and the draft's own note otherwise.
        var note = Ui.LineHeight(
            Ui.Text(
                !hasDraft
                    ? current.IsDraft ? $"First draft · not approved yet. {current.Note}" : $"Approved {HomeData.Day(current.Date)}. {current.Note}"
                    : crState == "pending"
                        ? "CR-14 adds the customer tag picker. You approved the UX part; Mai makes the final call for all 4 docs."
                        : $"{draft!.Note} You and Mai can approve it.",
                12.5,
                T.Muted,
                null,
                true
            ),
            18
        );

        // Turning trimming off lets the full note wrap rather than be cut short.
        note.TextTrimming = TextTrimming.None;

        // The headings come from the draft when one exists, which covers the lone-draft case too,
        // and from current otherwise.
        return Panel(
            "UX spec",
            "ux-design.md",
            Link("Open", () => Nav.Open("ux")),
            Ui.HStack(
                8,
                Ui.Bottom(Ui.Text($"v{current.VersionNumber}", 22, T.Ink, Ui.Semibold, false, 0, T.Mono)),
                hasDraft ? Ui.Margin(Ui.Bottom(Ui.Text($"→ v{draft!.VersionNumber} draft", 13, T.Amber, null, false, 0, T.Mono)), 0, 0, 0, 3) : null,
                Ui.Spacer(0)
            ),
            Ui.Margin(note, 0, 8, 0, 0),
            Ui.Margin(
                Ui.VStack(
                    0,
                    Ui.Line(false),
                    Ui.Margin(
                        Ui.VStack(
                            4,
                            HomeData.Headings((draft ?? current).Text)
                                .Select<string, UIElement>(h => Ui.Text(h, 12.5, T.Text2))
                                .ToArray()
                        ),
                        0,
                        12,
                        0,
                        0
                    )
                ),
                0,
                12,
                0,
                0
            )
        );
    }

    // Every file under design/, in id order, as cards.
    private FrameworkElement DesignFilesPanel()
    {
        // Ordinal ordering on Id keeps the card order the same whatever the culture.
        var files = M.Files.Values.Where(f => !f.IsFolder && M.IsInside(f.Id, "f-design"))
            .OrderBy(f => f.Id, StringComparer.Ordinal)
            .ToList();

        // Four, three or two columns as the page width allows.
        var uw = page - 32;
        // uw ≥ 800 gives four columns and uw ≥ 600 gives three. For page 1000, uw is 968, giving 4
        // columns and cell = (968 − 36) / 4 = 233. For page 704, uw is 672, giving 3 columns and
        // cell = (672 − 24) / 3 = 216.
        var cols = uw + 96 >= 896 ? 4 : uw + 72 >= 672 ? 3 : 2;
        // Takes out the 12-wide gaps between columns (the same spacing passed to Cells) and splits
        // what is left evenly.
        var cell = (uw - 12 * (cols - 1)) / cols;

        return Panel(
            "Design files",
            "design/",
            Ui.Text("Drop images into design/ in the explorer", 12, T.Muted),
            files.Count > 0
                ? Cells(cols, 12, 12, [.. files.Select(f => DesignCard(f, cell))])
                : Empty("No design files yet.")
        );
    }

    private FrameworkElement DesignCard(FileRow f, double width)
    {
        var (glyph, tint) = DesignIcon(f);
        // The thumbnail is three quarters as tall as the card is wide, but never under 40; a
        // 216-wide card gets a 162-high thumbnail.
        var thumb = Ui.Clipped(
            Ui.H(
                Ui.ZStack(Ui.Box(null, T.Hover, 0, null, 1), DesignThumb(f, glyph, tint)),
                Math.Max(40, width * 3 / 4)
            )
        );

        var label = Ui.Margin(
            Ui.HStack(6, Ui.W(Ui.Icon(glyph, 11.5, tint), 14), Ui.Fill(Ui.Text(f.Name, 12.5, T.Ink))),
            10,
            8,
            10,
            8
        );

        // The border starts at T.Line; the pointer handlers below swap it to T.LineStrong while
        // hovered and back on exit.
        var box = Ui.Box(Ui.VStack(0, thumb, Ui.Line(false), label), null, 8, T.Line, 1);

        var card = new Press(
            box,
            () => Nav.Open(f.Id),
            null,
            null,
            8
        );

        card.PointerEntered += (_, _) => box.BorderBrush = T.LineStrong;
        card.PointerExited += (_, _) => box.BorderBrush = T.Line;

        return card;
    }

    private FrameworkElement DesignThumb(FileRow f, string glyph, Brush tint)
    {
        // Figma files draw a sketch instead of an icon.
        if (f.Kind == "figma")
        {
            return FigmaSketch();
        }

        var icon = Ui.CenterV(
            Ui.CenterH(Ui.Opacity(Ui.Icon(glyph, 24, tint), 0.7))
        );

        // Only image blobs get a preview, and none while offline. Other kinds
        // stay the big watermark icon.
        var ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();

        // The preview needs every condition to hold: a blob kind, a blobKey in the body, an image
        // extension and an online state.
        if (f.Kind != "blob" || f.BodyString("blobKey") is null || !DesignImageExt.Contains(ext) || Offline)
        {
            return icon;
        }

        var image = new Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Paint the lazy thumbnail from the file's bytes on disk. A missing or failed download
        // keeps the watermark icon.
        new Thumbnail { home = this, f = f, image = image, icon = icon }.Load();

        // The image sits above the icon in the stack, so the icon shows until the image has
        // content.
        return Ui.ZStack(icon, image);
    }

    static (string, Brush) DesignIcon(FileRow f)
    {
        // The extension is lowercased without its dot, so "Report.PDF" maps to "pdf".
        var ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
        // Extensions not listed get the violet image glyph if DesignImageExt holds them and the
        // muted default otherwise. The casts give every arm the same (string, Brush) type.
        var (glyph, brush) = ext switch
        {
            "md" or "mdx" => ("\uE8A5", (Brush)T.Blue),
            "story" => ("\uE9D5", T.Green),
            "epic" => ("\uE7C1", T.Violet),
            "pdf" => ("\uE7C3", T.Red),
            "fig" or "sketch" => ("\uE70F", T.Pink),
            "csv" or "xls" or "xlsx" => ("\uE80A", T.Green),
            "board" => ("\uE8A9", T.Teal),
            "yml" or "json" or "yaml" => ("\uE943", T.Amber),
            _ => DesignImageExt.Contains(ext) ? ((string, Brush))("\uE8B9", T.Violet) : ("\uE8A5", T.Muted),
        };
        return (glyph, brush);
    }
}
