using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Selvario.Core;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    // ----- pieces shared by every role's home ----------------------------

    // One glance at where the product stands: the release in flight, the sprint,
    // or what's blocked — whichever is true right now. Included everywhere so no
    // role flies blind when it's also someone's project.
    FrameworkElement Pulse()
    {
        var lc = M.Lifecycle;
        var sprint = M.ActiveSprint;
        var stats = M.SprintStats;
        var bl = M.BacklogProgress;
        // With a sprint, blockers come from that sprint's stats. Without one, every story marked
        // "blocked" counts, so the tile never reads zero just because no sprint is running.
        var blocked = sprint != null ? stats.Blocked : M.AllStories.Where(s => s.Meta.Status == "blocked").ToList();
        var highRisks = M.Risks.Where(r => r.Severity == "high").ToList();

        List<FrameworkElement> cells = [];
        if (lc.Next is { } rel)
            // The release already wears its forecast, so the date is risk's word —
            // not one typed hours earlier by the person it would have to out-argue.
            cells.Add(Tile(() => Nav.Show("roadmap"),
                Caption("\uE7C1", "Next release" + (rel.Record.Date is { } d ? " · " + Days.Short(d) : "")),
                Ui.Text(rel.Record.Name, 15, T.Ink, Ui.Semibold),
                Ui.Margin(
                    new Fits(
                        (null, ForecastPill(rel.Forecast, withDate: true)),
                        (null, ForecastPill(rel.Forecast, withDate: false))),
                    0, 2, 0, 0)));
        else
        {
            var nm = M.NextMilestone;
            cells.Add(Tile(null,
                Caption("\uE7C1", "Next milestone"),
                Ui.Text(nm?.Title ?? "Nothing planned", 15, T.Ink, Ui.Semibold),
                Ui.Text(nm == null ? "Add one when the PRD is approved"
                    : $"{nm.Label} · in {Math.Max(0, Days.Between(Days.Today, nm.Date))} days", 12, T.Muted)));
        }

        if (sprint is not null)
            cells.Add(Tile(() => Nav.Show("board"),
                Ui.Text($"{sprint.Name} · {stats.DaysLeft} days left", 11.5, T.Muted),
                Big($"{stats.Pct}%", $"{stats.Done}/{stats.Total} pts"),
                Ui.Margin(DashboardView.Bar(stats.Pct), 0, 4, 0, 0)));
        else if (bl.Stories > 0)
            // Only when there's no sprint to point it at — never competing with one.
            cells.Add(Tile(() => Nav.Show("backlog"),
                Ui.Text("Backlog · " + Plural(bl.Stories, "story", "stories")
                    + (bl.Epics > 0 ? " · " + Plural(bl.Epics, "epic", "epics") : ""), 11.5, T.Muted),
                Big($"{bl.Pct}%", $"{bl.DonePoints}/{bl.Points} pts"),
                Ui.Margin(DashboardView.Bar(bl.Pct), 0, 4, 0, 0)));
        else if (!lc.IsLive && lc.Next == null)
        {
            // Not between sprints on purpose — Discover, Plan and Build carry no
            // committed backlog yet, and a bare "0%" would look like failure.
            var phases = M.Phases;
            var phase = M.CurrentPhase;
            // If the current phase is not in the list, FindIndex returns -1; clamping to 0 treats
            // the first phase as current instead of leaving every cell unlit.
            var at = Math.Max(0, phases.FindIndex(p => p.Label == phase.Label));
            var track = new Grid { ColumnSpacing = 2, Height = 4, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var (i, p) in phases.Index())
            {
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var cell = Ui.Box(null,
                    i < at || p.State == PhaseState.Done ? T.BrandText : i == at ? T.Faded(T.BrandText, 0.5) : T.Active,
                    2);
                Grid.SetColumn(cell, i);
                track.Children.Add(cell);
            }
            cells.Add(Tile(null,
                Ui.Text("Phase · no sprint yet", 11.5, T.Muted),
                Ui.Text(phase.Label, 22, T.Ink, Ui.Semibold),
                track));
        }

        // Pressing the tile opens only the first blocker; the line below lists every one. With no
        // blockers, the tile is not pressable at all.
        cells.Add(Tile(blocked.Count > 0 ? () => Nav.Open(blocked[0].Id) : null,
            Caption("\uE823", "Open blockers"),
            Ui.Text($"{blocked.Count}", 22, blocked.Count == 0 ? T.Ink : T.Red, Ui.Semibold),
            Ui.Text(blocked.Count == 0 ? "Nothing blocked"
                : string.Join(", ", blocked.Select(b => b.Meta.Key + (b.Meta.Note != null ? " · " + b.Meta.Note : ""))),
                12, T.Muted)));
        cells.Add(Tile(null,
            Caption("\uE7BA", "High risks"),
            Ui.Text($"{highRisks.Count}", 22, highRisks.Count == 0 ? T.Ink : T.Red, Ui.Semibold),
            Ui.Text(highRisks.FirstOrDefault()?.Title ?? "None open", 12, T.Muted)));

        // All cells in one row when the page is wide enough for them, two across
        // otherwise.
        return Cells(page >= cells.Count * 130 + (cells.Count - 1) * 10 ? cells.Count : 2, 10, 10, cells);
    }

    static FrameworkElement Tile(Action action, params UIElement[] content)
    {
        // The minimum height of 92 keeps tiles with short content level with their neighbours in
        // the same row.
        var box = Ui.MinH(Ui.Pad(Ui.Box(Ui.Top(Ui.VStack(4, content)), T.Panel, 12, T.Line, 1), 14, 12), 92);
        if (action == null) return box;
        Press p = new(box, action, radius: 12);
        // The hover border is set on the inner box, not the Press, because the box owns the drawn
        // frame.
        p.PointerEntered += (_, _) => box.BorderBrush = T.LineStrong;
        p.PointerExited += (_, _) => box.BorderBrush = T.Line;
        return p;
    }
    static FrameworkElement Caption(string glyph, string text)
        => Ui.HStack(5, Ui.Icon(glyph, 10, T.Muted), Ui.Fill(Ui.Text(text, 11.5, T.Muted)));
    static FrameworkElement Big(string value, string detail)
        => Ui.HStack(8, Ui.Bottom(Ui.Text(value, 22, T.Ink, Ui.Semibold)), Ui.Margin(Ui.Bottom(Ui.Text(detail, 12, T.Muted)), 0, 0, 0, 4), Ui.Spacer());

    /// <summary>
    /// Items are placed row by row, `across` per row, and a new auto-height row is added each time
    /// a row starts. across must be at least 1, or the modulo throws.
    /// </summary>
    public static Grid Cells(int across, double h, double v, IReadOnlyList<FrameworkElement> items)
    {
        var g = new Grid { ColumnSpacing = h, RowSpacing = v };
        for (var i = 0; i < across; i++)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < items.Count; i++)
        {
            if (i % across == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(items[i], i / across);
            Grid.SetColumn(items[i], i % across);
            g.Children.Add(items[i]);
        }
        return g;
    }

    // Recent news across everything, for the roles that don't own a workflow.
    FrameworkElement ActivityFeed(int limit, bool agentOnly = false)
    {
        var items = (agentOnly ? M.Activity.Where(a => a.Who == "Selvario") : M.Activity).Take(limit).ToList();
        if (items.Count == 0) return Empty("Nothing yet.");

        // Fresh activity wears a tint for its first minute. Only a feed still
        // holding something fresh gets a timer, which redraws once the freshest
        // item turns a minute old.
        var now = DateTimeOffset.UtcNow;
        // Seconds until the freshest item passes a minute old; items already older give negative
        // values and drop out, and DefaultIfEmpty makes the result 0 when none are fresh. With
        // items 20s and 45s old this gives 40, so the feed redraws once, 40.5s from now.
        var perish = items.Select(a => 60 - (now - a.Date).TotalSeconds).Where(s => s > 0).DefaultIfEmpty(0).Max();
        if (perish > 0)
        {
            // Each redraw rebuilds the feed, so the previous timer is stopped before a new one is
            // made; otherwise old timers would also fire and trigger redraws of their own.
            highlight?.Stop();
            highlight = DispatcherQueue.CreateTimer();
            // The extra half second puts the redraw just past the minute mark. Without it, the
            // tint check below could still see the item as under 60s and keep it tinted.
            highlight.Interval = TimeSpan.FromSeconds(perish + 0.5);
            highlight.IsRepeating = false;
            highlight.Tick += (_, _) => Invalidate();
            highlight.Start();
        }
        return Ui.VStack(2, items.Select(a =>
        {
            // An activity whose file is no longer in M.Files gets no target, so its row is shown
            // but disabled rather than opening a missing file.
            var target = a.FileId is { } f && M.Files.ContainsKey(f) ? f : null;
            var line = Ui.Runs(13, (a.Who, T.Ink, Ui.Medium), (" " + a.Text, T.Text2, FontWeights.Normal));
            return new Press(
                Ui.Pad(Ui.HStackTop(10, OwnerFace(a.Who, 20), Ui.Fill(line),
                    Ui.Margin(Ui.Text(Selvario.Core.When.Ago(a.Date), 11.5, T.Muted), 0, 1, 0, 0)), 8, 6),
                () => { if (target != null) Nav.Open(target); },
                (now - a.Date).TotalSeconds < 60 ? T.BrandSoft : null, radius: 8)
            { IsEnabled = target != null };
        }).ToArray());
    }

    // Comments left while working a file (or, scopeless, anything), with a box to
    // add one pinned to the scope. The thread clamps to `limit`; callers that need
    // the whole history link to the place that shows it.
    FrameworkElement CommentThread(string key, List<string> fileIds, string on,
        string placeholder = "Write a comment", int limit = 6)
    {
        // A null fileIds means no scope, so every comment is shown. With a scope, comments without
        // a file never match.
        var all = M.Comments.Where(c => fileIds == null || (c.FileId != null && fileIds.Contains(c.FileId))).ToList();
        var shown = all.Take(limit).ToList();
        List<UIElement> rows = [];
        if (shown.Count == 0) rows.Add(Empty("No comments yet."));
        foreach (var c in shown)
        {
            List<UIElement> head = [
                Ui.Text(c.Author, 13, T.Ink, Ui.Medium),
                Ui.Text(c.Role, 12, T.Muted)];
            // The "on" link is added only while the file still exists; a comment on a removed file
            // keeps just its author and role.
            if (c.FileId is { } f && M.Files.GetValueOrDefault(f) is { } scoped)
                head.Add(Ui.HStack(6, Ui.Text("on", 12, T.Muted), HoverText(scoped.Name, 11.5, T.Muted, T.Ink,
                    () => Nav.Open(f), T.Mono)));
            var body = Ui.LineHeight(Ui.Text(c.Text, 13, c.Author == M.MeName ? T.Ink : T.Text2, wrap: true), 19);
            body.TextTrimming = TextTrimming.None;
            // The face drops a pixel so it sits level with the author's name.
            rows.Add(Ui.HStackTop(10,
                Ui.Margin(OwnerFace(c.Author, 24), 0, 1, 0, 0),
                Ui.Fill(Ui.VStack(2,
                    Ui.HStackTop(6, Ui.Fill(new Flex(6, 2, [.. head])),
                        Ui.Margin(Ui.Text(Selvario.Core.When.Ago(c.Date), 12, T.Muted), 0, 1, 0, 0)),
                    body))));
        }

        if (Permissions.Can(M.Roles, new Act.Comment()))
        {
            // A bare field with no border of its own; the frame around it holds.
            if (!commentBoxes.TryGetValue(key, out var box))
            {
                commentBoxes[key] = box = Kit.BareField(placeholder);
                box.TextWrapping = TextWrapping.Wrap;
                box.AcceptsReturn = true;
                box.MaxHeight = 128;
                var field = box;
                field.PreviewKeyDown += (_, e) =>
                {
                    // Enter posts (Comment is a single action, no menu); Shift keeps breaking the line.
                    if (e.Key != Windows.System.VirtualKey.Enter) return;
                    // Enter with Shift held falls through to the box, which accepts returns, so a
                    // line break is added instead of posting.
                    if (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                        .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
                    e.Handled = true;
                    SendComment(key, field, on);
                };
                // The button tracks the box, so the state is knowable before pressing.
                field.TextChanged += (_, _) =>
                {
                    // The send button is looked up by key at event time, because each redraw makes
                    // a new button and stores it in sendButtons.
                    if (sendButtons.TryGetValue(key, out var press))
                        press.Opacity = field.Text.Trim().Length == 0 ? 0.4 : 1;
                };
                field.GotFocus += (_, _) =>
                {
                    if (commentFrames.TryGetValue(key, out var frame)) frame.BorderBrush = T.Muted;
                };
                field.LostFocus += (_, _) =>
                {
                    if (commentFrames.TryGetValue(key, out var frame)) frame.BorderBrush = T.LineStrong;
                };
            }
            var send = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE74A", 12, T.OnBrand))), 28), 28),
                () => SendComment(key, box, on), T.Brand, T.Faded(T.Brand, 0.85), 6), "Send comment");
            // The starting opacity is set from the text the box keeps between redraws; TextChanged
            // only updates it after that.
            send.Opacity = box.Text.Trim().Length == 0 ? 0.4 : 1;
            sendButtons[key] = send;
            var well = Ui.Pad(Ui.Box(Holding(Ui.HStack(8,
                    Ui.Fill(Keep(box)),
                    Ui.Bottom(send)), box), T.Bg, 8,
                box.FocusState == FocusState.Unfocused ? T.LineStrong : T.Muted),
                12, 6, 6, 6);
            commentFrames[key] = well; // its edge follows focus
            rows.Add(well);
        }
        // In the thread so it's seen in place, not wherever the press happened to be
        // standing — the same home a filing failure has.
        if (failures.GetValueOrDefault(key) is { } failure)
            rows.Add(Ui.Text(failure, 12, T.Red, wrap: true));

        return Ui.VStack(12, [.. rows]);
    }

    void SendComment(string key, TextBox box, string on)
    {
        var t = box.Text.Trim();
        if (t.Length == 0) return;
        // The box is emptied before posting, so a second Enter cannot post the same text twice. If
        // posting fails, the text is not put back, and only the failure message appears.
        box.Text = "";
        Run(key, () => M.AddComment(t, on), "Couldn't post it");
    }

    /// <summary>
    /// async void: any exception from work is caught here and stored under key, to be shown by the
    /// thread or by Failure; nothing reaches the caller.
    /// </summary>
    async void Run(string key, Func<Task> work, string what = "Couldn't save it")
    {
        // Any old failure is cleared when a new attempt starts, so a retry that succeeds leaves no
        // stale error. A redraw is asked for only if something was actually removed.
        if (failures.Remove(key)) Invalidate();
        try { await work(); }
        catch (Exception e) { failures[key] = $"{what}: {e.Message}"; Invalidate(); }
    }

    FrameworkElement Failure(string key)
        => failures.GetValueOrDefault(key) is { } message ? Ui.Text(message, 12, T.Red, wrap: true) : null;

    // ----- panels ---------------------------------------------------------

    public static Border Panel(string title, string hint, UIElement action, params UIElement[] content)
    {
        var head = new PanelHead(Ui.Text(title, 13, T.Ink, Ui.Semibold, wrap: true),
            hint == null ? null : Ui.Text(hint, 12, T.Muted, lines: 2), action)
        { MinHeight = 26, Margin = new Thickness(16, 12, 16, 6) };
        return Ui.Box(Ui.VStack(0, head,
            Ui.Margin(Ui.VStack(0, content), 16, 0, 16, 16)), T.Panel, 12, T.Line, 1);
    }

    // A text link with a trailing arrow — "go to the full thread" rather than a button.
    public static Press Link(string title, Action action)
    {
        var label = Ui.Text(title, 12.5, T.Text2);
        var arrow = Ui.Icon("\uE72A", 11, T.Text2);
        Press p = new(Ui.HStack(4, label, arrow), action);
        p.PointerEntered += (_, _) => { label.Foreground = T.Ink; arrow.Foreground = T.Ink; };
        p.PointerExited += (_, _) => { label.Foreground = T.Text2; arrow.Foreground = T.Text2; };
        return Ui.Left(p);
    }

    public static TextBlock Empty(string text) => Ui.Margin(Ui.Text(text, 13, T.Muted, wrap: true), 0, 8, 0, 8);

    public static Press Button(string title, Action action, bool primary = false, string icon = null, bool enabled = true, bool busy = false)
        => Ui.Left(primary ? Buttons.Lime(title, action, true, icon, enabled, busy) : Buttons.Quiet(title, action, icon, true, enabled));

    // Text that reads as a link: legible idle, lifting to the hover colour with
    // an underline while the pointer is over it.
    public static Press HoverText(string text, double size, Brush color, Brush hover,
        Action action, FontFamily font = null)
    {
        var label = Ui.Text(text, size, color, font: font);
        Press p = new(label, action);
        p.PointerEntered += (_, _) =>
        {
            label.Foreground = hover;
            label.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        };
        p.PointerExited += (_, _) => { label.Foreground = color; label.TextDecorations = Windows.UI.Text.TextDecorations.None; };
        return p;
    }
}
