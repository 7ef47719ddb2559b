/*
 * Builds the role-specific parts of the home view from the shared model M. For QA, it handles
 * sending work back with a required reason, opening a bug in Chat, and drawing test-case rows. For
 * the stakeholder, it shows the release, milestones, high risks, decisions and a comment thread.
 * For the tech lead, it shows the architecture doc and the coding panel. Redraws go through
 * Invalidate, and state lives in fields: the reused qaReason box, the qaSendingBack flag, and the
 * followingCoding flag with its codingShown snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using Selvario.Core;
using static Selvario.Views.Ui;

namespace Selvario.Views;

/// <summary>The home view, one layout per role. Everything reads off the same ProjectModel.</summary>
public sealed partial class RoleHome : View
{
    // QA's write side. QaSendBack sets the status back and adds one comment so someone reads why the work came back.

    FrameworkElement QaSendBack(StoryRow row, string owner, string key)
    {
        // The placeholder addresses the owner by first name, and the confirmation on send uses the
        // same name.
        var first = FirstName(owner);
        qaReason.PlaceholderText = "What should " + first + " fix? (required)";
        var send = Buttons.Lime("Send back", () =>
        {
            var note = qaReason.Text.Trim();
            // The reason is trimmed first, so a reason made only of spaces is also ignored.
            if (note.Length == 0) return;          // empty does nothing
            // The status is set first, with the note in its text, and the note is then posted
            // again as its own comment on the story.
            Run(key, async () =>
            {
                await M.SetStatus(row.Id, "in_progress", A.People, "Sent back by " + M.MeShort + ": " + note);
                await M.AddComment(note, row.Id);
            }, "Couldn't save it");
            QaSay(row.Meta.Key + " sent back to " + first);
            // Clearing the box and the flag closes the panel on the next redraw, so the box starts
            // empty the next time it opens.
            qaReason.Text = "";
            qaSendingBack = false;
            Invalidate();
        });
        var cancel = new Press(Ui.Pad(Ui.CenterV(Text("Cancel", 12.5, T.Ink, Medium)), 10, 0).H(28), () => { qaSendingBack = false; Invalidate(); }, null, T.Hover, 7);
        qaReason.Loaded += FocusReason;   // caret goes in once, when the panel opens
        // qaReason is a field, so each build places the same box again and any typed reason is
        // kept.
        return Holding(HStack(8, Ui.Fill(Keep(qaReason)), Ui.Bottom(VStack(6, send, cancel))), qaReason);
    }

    private void FocusReason(object sender, RoutedEventArgs e)
    {
        // The handler removes itself, so a later Loaded on the same box does not move the caret
        // again.
        qaReason.Loaded -= FocusReason;
        qaReason.Focus(FocusState.Programmatic);
    }

    void QaBug(StoryRow row, string failing = "")
    {
        // Opens the story and pre-fills Chat with the bug.
        Nav.Open(row.Id);
        // With key S-12 and failing set to "Login works", Chat receives: Log a bug on S-12: "Login
        // works" fails.
        Nav.Chat(failing.Length == 0 ? "Log a bug on " + row.Meta.Key + ": " : $"Log a bug on {row.Meta.Key}: \"{failing}\" fails. ");
    }

    FrameworkElement QaCaseRow(TestCase t, bool first, bool judge, string key)
    {
        // Pass gets a filled green badge and fail a filled red one, each with an icon. Any other
        // status, including an empty one, gets a hollow outlined circle.
        var dot = t.Status is "pass" or "fail"
            ? ((UIElement)Box(Ui.CenterV(Ui.CenterH(Icon(t.Status == "pass" ? "\uE73E" : "\uE711", 7, T.White))), t.Status == "pass" ? T.Green : T.Red, 8).W(16).H(16))
            : new Ellipse { Width = 16, Height = 16, Stroke = T.LineStrong, StrokeThickness = 1 };
        var text = Ui.LineHeight(Text(t.Text, 13, T.Text2, wrap: true), 18);
        text.TextTrimming = TextTrimming.None;        // wraps instead of trimming
        var ask = HStack(10, dot, Ui.Fill(text));
        FrameworkElement whether;
        if (judge)
        {
            FrameworkElement Answer(string label, bool on, SolidColorBrush tone, CornerRadius r)
            {
                // Pressing the answer that is already chosen resets the case to untested; a new
                // failure files a bug against the story.
                return CaseSegment(t, key, label, on, tone, r);
            }
            // The two segments share one border. Pass has its left corners rounded (5,0,0,5) and
            // Fail its right corners (0,5,5,0), so together they read as a single pill.
            whether = Box(Panes(0,
                Answer("Pass", t.Status == "pass", T.Green, new(5, 0, 0, 5)),
                Line(true, T.LineStrong),
                Answer("Fail", t.Status == "fail", T.Red, new(0, 5, 5, 0))), null, 6, T.LineStrong, 1).H(23);
        }
        else
        {
            // Read-only rows capitalise the first letter, so "blocked" shows as "Blocked". An
            // empty status stays empty, which keeps the [0] index from running on an empty string.
            whether = Text(t.Status.Length == 0 ? "" : char.ToUpperInvariant(t.Status[0]) + t.Status[1..], 11.5, T.Muted);
        }
        var line = new Trailing(ask, whether) { Spacing = 10, MinMain = 200, Below = 6, Indent = 26 }.MinH(20);
        var row = Ui.Pad(Box(line, t.Status == "fail" ? T.Faded(T.Red, 0.06) : null, 0, null, 1), 12, 6);
        // Each row except the first gets a rule above it.
        return first ? row : VStack(0, Line(false), row);
    }

    // Stakeholder reads Lifecycle. With nothing planned or shipped there is no release to lead with, so the milestones take its place.
    FrameworkElement Stakeholder()
    {
        var life = M.Lifecycle;
        // The page counts as live when a next release exists or anything has shipped.
        var live = life.Next != null || life.Shipped.Count > 0;
        // Not live: milestones fill the right column. Live with shipments: the shipped panel. Live
        // with only a next release: the column is left null.
        FrameworkElement? right = !live ? ClientMilestones() : life.Shipped.Count > 0 ? ShippedPanel(life.Shipped) : null;
        return VStack(20,
            live ? ReleaseHero(life.Next, life.Later, life.IsLive, life.Shipped.FirstOrDefault()) : null,
            new Columns(X4l, [3, 2], right, VStack(20, ClientHighRisks(), ClientDecisions())) { Stretch = false },
            Panel("Comments", "the team sees these in their activity", null, CommentThread("client", null, null, "Ask the team a question or leave feedback", 8)));
    }

    // Milestones as a timeline, with sprint progress on the current one.
    FrameworkElement ClientMilestones()
    {
        var ms = M.Milestones;
        // Without an active sprint this is 0, which turns off the progress text on the current
        // milestone.
        var sprintNo = M.ActiveSprint?.Number ?? 0;
        var stats = M.SprintStats;
        var rows = ms.Select((m, i) =>
        {
            // Only "done" and "current" get filled dots; any other state gets a hollow circle.
            FrameworkElement dot = m.State switch
            {
                "done" => Box(Ui.CenterV(Ui.CenterH(Icon("\uE73E", 8.5, T.White))), T.Green, 9).W(18).H(18),
                "current" => Box(Ui.CenterH(Dot(6, T.OnBrand)), T.Brand, 9).W(18).H(18),
                _ => new Ellipse { Width = 18, Height = 18, Fill = T.Panel, Stroke = T.LineStrong, StrokeThickness = 2 },
            };
            var title = Text(m.Title, 13.5, m.State == "next" ? T.Text2 : T.Ink,
                m.State == "current" ? Semibold : null, true);
            // On the current milestone with a sprint running, the line reads like "<date> · 40%
            // done, 5 days left".
            var sub = Text(m.Date + (m.State == "current" && sprintNo > 0
                ? $" · {stats.Pct}% done, {stats.DaysLeft} days left" : ""), 12, T.Muted);
            var row = HStackTop(12, Ui.Margin(dot, 0, 2, 0, 0), Ui.Fill(VStack(0, title, sub)));
            if (i == ms.Count - 1) return (UIElement)row;            // the last one has nothing after it
            row.Margin = new Thickness(0, 0, 0, 16);
            // The connector is 2 wide at x=8, so it sits centred under the 18-wide dot. It starts
            // at y=20, the dot's bottom (2 margin + 18).
            return ZStack(new Border   // runs from under the dot down to the next one
            {
                Width = 2,
                Background = m.State == "done" ? T.Faded(T.Green, 0.5) : T.LineStrong,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 20, 0, 0)
            }, row);
        }).ToArray();
        // The subtitle counts only milestones in the "done" state.
        return Panel("Milestones", $"{ms.Count(m => m.State == "done")} of {ms.Count} reached", null, rows);
    }

    FrameworkElement ClientHighRisks()
    {
        // Only an exact "high" severity passes; other spellings or cases are left out.
        var high = M.Risks.Where(r => r.Severity == "high").ToList();
        return Panel("High risks", null, null,
            high.Count == 0 ? Empty("No high risks right now.") : null,
            VStack(0, high.Select(r => Ui.Margin(VStack(4,
                Text(r.Title, 13.5, T.Ink, Medium, wrap: true),
                string.IsNullOrEmpty(r.Mitigation) ? null : Text(r.Mitigation, 12.5, T.Text2, wrap: true),
                string.IsNullOrEmpty(r.Owner) ? null : HStack(6, OwnerFace(r.Owner, 16), Text(r.Owner + (r.Review != null ? " · review " + r.Review : ""), 12, T.Muted))), 0, 4, 0, 4)).ToArray()));
    }

    FrameworkElement ClientDecisions()
    {
        var doc = M.Doc("decisions");
        // Keeps lines starting "- **", drops the leading "- ", skips any line mentioning "ADR-",
        // and keeps at most 5. A missing doc or missing text gives an empty list.
        var decisions = (doc == null ? Array.Empty<string>() :
            (M.Current(doc.Id)?.Text ?? "").Split('\n'))
            .Where(l => l.StartsWith("- **")).Select(l => l[2..])
            .Where(l => !l.Contains("ADR-")).Take(5).ToList();
        return Panel("Recent decisions", null, null,
            VStack(0, decisions.Select((d, i) =>
            {
                // For "**Auth** · Use tokens · team", the label is "Auth" in the 56-wide column
                // and the text is "Use tokens · team".
                var parts = Regex.Split(d, @"\s*·\s*");
                return Ruled(Ui.Margin(HStackTop(12,
                    Ui.Margin(Text(parts[0].Replace("*", ""), 12, T.Muted).W(56), 0, 1, 0, 0),
                    Ui.Fill(Text(string.Join(" · ", parts.Skip(1)), 13, T.Text2, wrap: true))), 0, 8, 0, 8), i > 0);
            }).ToArray()));
    }

    public static bool Offline { get; set; }

    FrameworkElement TechLead()
    {
        // This is called on every build; the guard inside makes only the first call subscribe.
        FollowCoding();
        return VStack(20,
            new Columns(X4l, [3, 2], TLArchitecture(), TLPendingApprovals()),
            new Columns(X4l, [1, 1], TLTechRisk(), TLDecisionLog()),
            TLCoding());
    }

    // Subscribes once; redraws only when what the coding panel shows has changed.
    void FollowCoding()
    {
        // Without the flag, each redraw would add another Changed handler and call Start again.
        if (followingCoding) return;
        followingCoding = true;
        M.Coding.Changed += () =>
        {
            // The model can raise Changed for things the panel does not show; only a different
            // snapshot string causes a redraw.
            if (CodingShown() != codingShown) Invalidate();
        };
        M.Coding.Start(M.Project.WorkspaceId);
    }

    /// <summary>
    /// The snapshot joins the loaded flag, the enabled setting, and each session's id, status, PR
    /// number and title, e.g. "True|True|7:running:12:Fix login". A change in any of these counts
    /// as a visible change.
    /// </summary>
    string CodingShown() =>
        $"{M.Coding.Loaded}|{M.Coding.Settings?.Enabled}|{string.Join(",", M.Coding.Sessions.Select(s => $"{s.Id}:{s.Status}:{s.PrNumber}:{s.Title}"))}";

    /// <summary>
    /// When rule is true, a horizontal line is stacked above the row.
    /// </summary>
    static UIElement Ruled(UIElement row, bool rule) => rule ? VStack(0, Line(false), row) : row;

    // The architecture doc as it stands: the approved version, the draft on top and what it adds, then its sections and decisions.
    FrameworkElement TLArchitecture()
    {
        var doc = M.Doc("architecture");
        var list = doc == null ? null : M.Versions.GetValueOrDefault(doc.Id);
        // A missing doc or an empty version list gives null in place of the panel, so the column
        // is left empty.
        if (doc == null || list == null || list.Count == 0) return null!;
        // The base version is the newest non-draft. If every entry is a draft, the first entry is
        // used.
        var version = list.LastOrDefault(v => !v.IsDraft) ?? list[0];
        FrameworkElement Column(string title, IEnumerable<UIElement> rows) =>
            VStack(4, Text(title, 11.5, T.Muted), VStack(2, rows.ToArray()));
        // A draft counts only when it is the newest entry and there is an older one to compare
        // with. A lone draft is shown as the base version itself, noted as not approved.
        var draft1 = list.Count > 1 && list[^1].IsDraft ? list[^1] : null;
        var changed = draft1 == null ? new List<string>() : HomeData.AddedBullets(version.Text, draft1.Text);
        // There are three cases: a lone draft reads "First draft · not approved yet", an approved
        // base shows its approval day, and a pending draft shows its own note or nothing.
        var note = Text(draft1 == null ? version.IsDraft ? "First draft · not approved yet" : "Approved " + HomeData.Day(version.Date) : draft1.Note ?? "", 12, T.Muted, wrap: true);
        note.TextAlignment = TextAlignment.Right;
        var items = new List<UIElement>
        {
            HStack(8,
                Ui.Bottom(Text($"v{version.VersionNumber}", 22, T.Ink, Semibold, false, 0, T.Mono)),
                draft1 == null ? null : Ui.Margin(Ui.Bottom(Text($"→ v{draft1.VersionNumber} draft", 13, T.Amber, null, false, 0, T.Mono)), 0, 0, 0, 3),
                Ui.Margin(Ui.Bottom(Ui.Fill(note)), 8, 0, 0, 3)),
        };
        // The amber box appears only when a draft exists and adds at least one bullet.
        if (draft1 != null && changed.Count > 0)
            items.Add(Ui.Margin(Ui.Pad(Box(VStack(4,
                        [Text($"What v{draft1.VersionNumber} adds", 12, T.Amber, Medium),
                         ..changed.Select(l => Text("+ " + l, 12.5, T.Text2, wrap: true))]),
                    T.Faded(T.Amber, 0.06), 8, T.Faded(T.Amber, 0.35), 1), 12, 10), 0, 12, 0, 0));
        // Sections and decisions come from the draft when there is one, so they show what the doc
        // is about to become.
        var text = (draft1 ?? version).Text;
        var decisions = HomeData.Adrs(text).Select(a =>
        {
            // The text is split at the first colon, so "ADR-3: Use queues" shows "ADR-3" in muted
            // mono followed by "Use queues". Text without a colon is shown whole as the mono
            // label.
            var c = a.IndexOf(':');
            var line = new TextBlock { FontSize = 13, Foreground = T.Text2, TextWrapping = TextWrapping.WrapWholeWords };
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c < 0 ? a : a[..c], FontFamily = T.Mono, FontSize = 11.5, Foreground = T.Muted });
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c < 0 ? "" : " " + a[(c + 1)..].Trim() });
            return (UIElement)line;
        });
        // Sections and decisions sit side by side once the page is 632 wide.
        items.Add(Ui.Margin(new Columns(page >= 632 ? 0 : double.PositiveInfinity, [1, 1],
            Column("Sections", HomeData.Headings(text).Select(h => Text(h, 13, T.Text2, wrap: true))),
            Column("Architecture decisions", decisions)) { Spacing = 16, Stretch = false }, 0, 12, 0, 0));
        // The subtitle is the doc's path, and Open navigates to the doc itself.
        return Panel("Architecture", M.Path(doc.Id),
            Link("Open", () => Nav.Open(doc.Id)),
            items.ToArray());
    }
}
