using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;

namespace Selvario.Views;

// A Panel that shows one child of a pair: the wide one while its natural single-line width fits,
// the narrow one otherwise. Measure decides, because the panel reports only the shown child's size.
//
// The wide child is first asked with infinite width for its natural width, which does not depend
// on the available width, so the choice does not flip between passes.
//
// It uses <= with half a pixel to spare, so a row whose width was divided with rounding still
// counts as fitting.
sealed class FoldPanel : Panel
{
    /// <summary>
    /// Starts wide; Arrange reads this flag, so it holds whatever the most recent Measure decided.
    /// </summary>
    private bool wide = true;

    public FoldPanel(UIElement wide, UIElement narrow)
    {
        Children.Add(wide);
        Children.Add(narrow);
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var natural = Children[0];
        var folded = Children[1];
        natural.Measure(new Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        // The last Measure call on a child decides its DesiredSize, so each child is measured
        // again with the real width after the infinite pass. The value used for the size and for
        // arranging is then the constrained one.
        wide = natural.DesiredSize.Width <= available.Width + 0.5;
        natural.Measure(available);
        // The folded child is measured on every pass, even while hidden, so its size is already
        // current when the choice flips to it.
        folded.Measure(available);
        var size = wide ? natural.DesiredSize : folded.DesiredSize;
        // The width is capped at the available width. An unwrapped wide child that measured a few
        // pixels wider under the half-pixel slack cannot then ask for more than the parent gave.
        return new Windows.Foundation.Size(Math.Min(size.Width, available.Width), size.Height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var (show, hide) = wide
            ? (Children[0], Children[1])
            : (Children[1], Children[0]);
        show.Arrange(new Windows.Foundation.Rect(0, 0, final.Width, final.Height));
        // The hidden child is arranged into an empty rect.
        hide.Arrange(new Windows.Foundation.Rect(0, 0, 0, 0));
        // It is also hidden by opacity and kept out of hit testing.
        show.Opacity = 1;
        show.IsHitTestVisible = true;
        hide.Opacity = 0;
        hide.IsHitTestVisible = false;
        return final;
    }
}

static class CodingKit
{
    public static string FirstName(string? personId)
    {
        // The person may not be known to the account; then it is "Someone".
        var name = personId is null ? null
            : App.Account.People.GetValueOrDefault(personId)?.Name;
        // Only the first space-separated word is kept, so "Ana Lee" shows as "Ana". A missing or
        // empty name falls back to "Someone".
        return name is { Length: > 0 } ? name.Split(' ')[0] : "Someone";
    }

    // A multi-line block of muted prose.
    public static TextBlock Para(string t) => Ui.Text(t, 13, T.Text2, lines: true).LineHeight(19);

    // Paints a field's frame; `content` lets the frame hold more than the field itself.
    //
    // It also brightens on focus. With no filled ground there is otherwise nothing to tell which of
    // several empty fields the keyboard is in.
    public static Border Framed(TextBox t, double radius = 6, double minHeight = 32,
        UIElement? content = null)
    {
        // The first stroke follows the field's current focus, because the frame may be built while
        // the field already has the keyboard; the handlers below only catch later changes.
        var box = Ui.Pad(Ui.Box(content ?? t, T.Bg, radius,
            stroke: t.FocusState != FocusState.Unfocused ? T.Muted : T.LineStrong), 10, 0).MinH(minHeight);
        t.GotFocus += (_, _) => box.BorderBrush = T.Muted;
        t.LostFocus += (_, _) => box.BorderBrush = T.LineStrong;
        return box;
    }

    // A borderless field: the frame around it is what says where the input is.
    public static TextBox Bare(double size = 13, bool lines = false)
    {
        var t = Form.Bare(Kit.BareField("", size));
        t.AcceptsReturn = lines;
        t.TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap;
        return t;
    }

    // The same shape with a 6px corner.
    public static TextBox Input(string placeholder, double height = 32)
    {
        var t = Form.Input(placeholder, height: height);
        t.CornerRadius = new CornerRadius(6);
        return t;
    }

    // A choice that reads as the field it replaced: the current value, then a caret.
    public static FrameworkElement Select(string title, MenuFlyout menu)
        => new Press(Ui.Box(Ui.Pad(Ui.HStack(8, Ui.Fill(Ui.Text(title, 13, T.Ink)), Ui.Icon("\uE70D", 9, T.Muted)),
            10, 0), null, 6, T.LineStrong).H(32), () => { },
            T.Bg, T.Hover, 6)
        { Flyout = menu };

    // Empty ring, or a ring with a dot when chosen.
    public static FrameworkElement Ring(bool on, double size = 14)
        => Ui.ZStack(
            new Ellipse { Width = size, Height = size, Stroke = on ? T.BrandText : T.Muted, StrokeThickness = 1.5 },
            on ? Ui.CenterH(Ui.Dot(size / 2, T.BrandText)) : null)
            .W(size).H(size);

    public static FrameworkElement Label(string text) => Ui.Text(text, 12, T.Muted);

    // A balanced grid: the width is cut into `n` equal columns and items fill them in order.
    public static Grid Columns(int n, double spacing, double rowSpacing,
        IReadOnlyList<FrameworkElement> items)
    {
        var grid = new Grid { ColumnSpacing = spacing, RowSpacing = rowSpacing };
        for (var c = 0; c < n; c++)
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < items.Count; i++)
        {
            // A new Auto row starts at every multiple of n. With n = 3 and 7 items there are three
            // rows, and item 4 sits at row 1, column 1. n must be above zero, or the modulo
            // throws.
            if (i % n == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Grid.SetRow(items[i], i / n);
            Grid.SetColumn(items[i], i % n);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    /// <summary>
    /// A relative or malformed link is ignored. The launch is not awaited, so its result is never
    /// checked.
    /// </summary>
    public static void Open(string url)
    { if (Uri.TryCreate(url, UriKind.Absolute, out var u)) _ = Windows.System.Launcher.LaunchUriAsync(u); }
}

// The Coding page: the coding setup and the sessions it has run.
sealed class CodingView : View
{
    private readonly ProjectView host;
    private bool mine;
    private CodingSetup? setup;
    private string? setupFor;
    private readonly ScrollViewer scroll = Ui.Scroll(new Grid(), pad: false);

    public CodingView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model.Coding);
        Watch(host.Model.Connectors);
        // The services are started on every Loaded, which may fire again when the page is
        // re-attached.
        Loaded += (_, _) =>
        {
            Model.Connectors.Start();
            Model.Coding.Start(Model.Project.WorkspaceId);
        };
    }

    private ProjectModel Model => host.Model;

    protected override UIElement Build()
    {
        var coding = Model.Coding;
        var settings = coding.Settings;
        var me = Model.Project.Member(Model.MeId);
        var repos = (Model.Connectors.List ?? []).Where(c =>
            CodeBox.RepoProviders.Contains(c.Provider) && c.Status == "connected").ToList();
        // This is null when the saved connector is not among the connected repository connectors.
        // The PR wording and host name are then built from a null provider.
        var provider = repos.FirstOrDefault(c => c.Id == settings?.ConnectorId)?.Provider;
        // Only the list is filtered by "Mine"; the running count and the limit stay project-wide.
        var rows = mine ? coding.Sessions.Where(s => s.RequestedBy == Model.MeId).ToList() : coding.Sessions;
        // Counted over all sessions, not the "Mine" filter, and queued ones are left out, so it
        // reads against the project limit. For example, 2 live sessions with 1 of them queued show
        // "1 of N running".
        var running = coding.Sessions.Count(s => s.IsLive && s.Status != "queued");

        TextBlock Title() => Ui.Text("Coding", 22, T.Ink, Ui.Semibold).Spacing(-0.3);

        var stack = new List<UIElement>
        {
            // One row while it fits, and a heading over its sentence when it does not.
            new FoldPanel(
                Ui.HStack(12, Title(),
                    Ui.Text("Selvario implements stories in the project's repository and opens draft "
                        + "pull requests for your team to review.", 13, T.Muted)
                        .Bottom().Margin(0, 0, 0, 4)),
                Ui.VStack(4, Title(),
                    Ui.Text("Selvario implements stories in the project's repository and opens draft "
                        + "pull requests for your team to review.", 13, T.Muted, lines: true))),
        };

        // A skeleton is shown until both the coding state and the connector list have loaded, so
        // "Connect a repository first" never flashes before the list arrives.
        if (!coding.Loaded || Model.Connectors.List is null)
            stack.Add(Kit.Skeleton(double.NaN, 160, 12));
        else if (repos.Count == 0)
        {
            // Only members who can manage members get the button; anyone else, or a member not
            // found in the project, is told who connects it.
            var manage = me is not null && Roles_.CanManageMembers(me.Roles, me.Admin);
            stack.Add(Ui.Pad(Ui.Box(Ui.VStack(4,
                Ui.Text("Connect a repository first", 13, T.Ink, weight: Ui.Medium),
                Ui.Text("Selvario writes code in a GitHub, GitLab or Azure DevOps repository "
                    + "connected to this project.", 13, T.Text2, lines: true),
                manage
                    ? Buttons.Lime("Open Connectors", () => ProjectSheets.Connectors(host)).Left().Margin(0, 8, 0, 0)
                    : Ui.Text("A project admin or the PM connects it in Connectors.",
                        13, T.Muted, lines: true).Margin(0, 4, 0, 0)), T.Panel, 12, T.Line), 16));
        }
        else
        {
            // The setup form is rebuilt only when the saved settings change, keyed by their
            // UpdatedAt, or "new" while there are none. Other rebuilds of this page reuse the same
            // instance, so anything typed into it stays.
            var key = settings?.UpdatedAt ?? "new";
            if (setup is null || setupFor != key)
            {
                setup = new CodingSetup(host);
                setupFor = key;
            }
            // Keep is passed the same instance across rebuilds unless the key above has changed.
            stack.Add(Keep(setup));
        }

        TextBlock Heading() => Ui.Text("Sessions", 15, T.Ink, Ui.Semibold);

        if (settings is { Enabled: true })
        {
            // The count shares the heading's row while that fits, and takes its own line when it does
            // not.
            var count = $"{running} of {coding.Limit} running"
                + (settings.BoxState is { } s ? $" · dev box {s switch { "running" => "on", "creating" or "starting" => "starting", "stopping" => "switching off", _ => "off" }}" : "")
                + " · it switches itself off when nothing runs";
            var sessions = new List<UIElement>
            {
                new FoldPanel(
                    Ui.HStack(12, Heading(), Ui.Text(count, 12.5, T.Muted), Ui.Spacer(), Whose()),
                    Ui.VStack(4, Ui.HStack(12, Heading(), Ui.Spacer(), Whose()),
                        Ui.Text(count, 12.5, T.Muted, lines: true))),
            };
            if (rows.Count == 0)
                sessions.Add(Ui.Text("No sessions yet. Open a story and press “Selvario builds it”.",
                    13, T.Muted, lines: true));
            // The groups are chosen by separate tests. Finished takes only sessions that are
            // neither live nor "pr_open".
            sessions.Add(Group("Running", rows.Where(s => s.IsLive).ToList(), provider));
            sessions.Add(Group("Draft " + CodeBox.PrWord(provider) + "s", rows.Where(s => s.Status == "pr_open").ToList(), provider));
            // A session that is not live and whose status is not "pr_open" lands here, whatever
            // else its status says.
            sessions.Add(Group("Finished (last 30 days)", rows.Where(s => !s.IsLive && s.Status != "pr_open").ToList(), provider));
            stack.Add(Ui.VStack(12, [.. sessions]));
        }

        scroll.Background = T.Bg;
        scroll.Content = new CappedColumn(
            Ui.Pad(Ui.VStack(20, [.. stack]), 28, 28, 28, 64), 860);
        return scroll;
    }

    // Only this member's sessions, or the whole project's.
    private FrameworkElement Whose()
    {
        FrameworkElement Choice(string label, bool on, bool pick)
            => new Press(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(label, 12, on ? T.Ink : T.Muted,
                weight: on ? Ui.Medium : null)), null, 4), 10, 0).H(22), () =>
                { mine = pick; Invalidate(); }, on ? T.Hover : null, T.Hover, 4);

        // One whole control, not two floating pills.
        return Ui.Pad(Ui.Box(Ui.HStack(2, Choice("Everyone", !mine, false), Choice("Mine", mine, true)),
            null, 6, T.Line), 2);
    }

    private FrameworkElement? Group(string title, List<CodeSession> rows, string? provider)
    {
        // An empty group yields null instead of a bare heading over an empty box.
        if (rows.Count == 0) return null;
        return Ui.VStack(6,
            Ui.Text(title.ToUpperInvariant(), 11, T.Muted).Spacing(0.5),
            Ui.Box(Ui.VStack(0, Kit.Lined(rows.Select(s => Row(s, provider)))), T.Panel, 12, T.Line)
                .Clipped());
    }

    private FrameworkElement Row(CodeSession s, string? provider)
    {
        var who = CodingKit.FirstName(s.RequestedBy);

        TextBlock Key() => Ui.Text(s.StoryKey, 12, T.Ink, Ui.Medium, mono: T.Mono);
        TextBlock Title() => Ui.Text(s.Title, 13, T.Ink);
        TextBlock Status() => Ui.Text(
            s.Status == "pr_open" && s.PrNumber is { } number ? $"{CodeBox.PrWord(provider)} #{number}" : s.StatusLabel,
            12, s.Status switch { "asking" => T.Amber, "failed" => T.Red, _ => T.Muted });
        TextBlock Facts() => Ui.Text($"{who} · {s.Duration()} · {s.SpentCredits:N0} credits",
            12, T.Muted);

        var body = new Press(new FoldPanel(
            // Wide: everything on one line, the title taking what is left.
            Ui.HStack(12, Key(), Ui.Fill(Title().MinW(120)), Status(), Facts()),
            // Narrow: the key and title on one line, the status and facts under them.
            Ui.VStack(2, Ui.HStack(12, Key(), Ui.Fill(Title())), Ui.HStack(8, Status(), Ui.Fill(Facts())))),
            () => host.Open(s.FileId));

        // A session with a link gets it as its own control, apart from the row that opens the story.
        var url = s.PrUrl;
        var box = Ui.Pad(Ui.Box(Ui.HStack(12,
            Ui.Fill(body),
            url is not null ? Ui.Tip(new Press(Ui.ZStack(
                Ui.CenterV(Ui.CenterH(s.Status == "pr_open" ? GitIcons.PullRequest(12, T.Muted) : Ui.Icon("\uE8A7", 12, T.Muted)))).W(24).H(24),
                () => CodingKit.Open(url), null, T.Hover, 6), "Open on " + CodeBox.HostName(provider)) : null),
            null, 0), 14, 10);
        // The hover tint covers the whole padded row, link button included, and is cleared to
        // transparent on exit.
        box.PointerEntered += (_, _) => box.Background = T.Faded(T.Hover, 0.6);
        box.PointerExited += (_, _) => box.Background = T.Clear;
        return box;
    }
}

// A column that never asks for more than `max` and centres below it.
sealed class CappedColumn : Panel
{
    private readonly double max;

    public CappedColumn(UIElement child, double max)
    {
        this.max = max;
        Children.Add(child);
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var w = Math.Min(available.Width, max);
        Children[0].Measure(new Windows.Foundation.Size(w, double.PositiveInfinity));
        // Under an infinite width the column reports the capped width, 860 here. Otherwise it
        // claims the whole available width so the centring in Arrange has room to work.
        return new Windows.Foundation.Size(
            double.IsInfinity(available.Width) ? w : available.Width, Children[0].DesiredSize.Height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var w = Math.Min(final.Width, max);
        // The child is centred in the spare width. A final width of 1000 with a cap of 860 places
        // it at x = 70.
        Children[0].Arrange(new Windows.Foundation.Rect(
            (final.Width - w) / 2, 0, w, Children[0].DesiredSize.Height));
        return final;
    }
}
