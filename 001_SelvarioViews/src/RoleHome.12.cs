/*
 * Builds the tech-lead cards for a role home screen (pending approvals, stories with technical
 * risk, the decision log and coding sessions), plus lookup tables and small layout helpers. Each
 * card reads the shared model M, filters and orders its rows, and hands them to Panel with an
 * Empty message when nothing matches. TLDecisionLog and TLCoding return null when their data isn't
 * there. Each row is wrapped in Ruled with i > 0, which is false for the first row only.
 */
namespace Selvario.Views;

using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Shapes = Microsoft.UI.Xaml.Shapes;
using static Selvario.Views.Ui;

public sealed partial class RoleHome : View
{
  // ─── Team lead ─────────────────────────────────────────────────────────────

  // ── Tech lead cards ───

  FrameworkElement TLPendingApprovals()
  {
    // Two queues, one card: architecture and readiness docs whose latest version is a
    // draft, and stories waiting on a code review. A review belongs here because it is
    // the exact same act as an approval.
    var pend = M.Files.Values
      .Where(f => f.Kind == "markdown"
        && f.DocRole is "architecture" or "readiness"
        && M.Versions.GetValueOrDefault(f.Id) is { Count: > 0 } vs && vs[^1].IsDraft
        && Permissions.Can(M.Roles, new Act.ApproveDoc(f.DocRole!)))
      .OrderBy(f => f.Name, StringComparer.Ordinal)
      .Select(f => (f.Id, $"{f.Name} v{M.Versions[f.Id][^1].VersionNumber}", M.Versions[f.Id][^1].Note ?? "", true));
    // Review rows carry false as the fourth value, so they get an Open button that navigates to
    // the story instead of an Approve button.
    var review = M.SprintStats.InReview.Select(s => (s.Id, $"Code review: {s.Meta.Key}",
      $"{s.Title} · {FirstName(M.OwnerName(s.Meta.Owner, A.People))} asked for review", false));
    // Draft docs are listed before code reviews. The count feeds the subtitle, which is null when
    // there are no rows.
    var rows = pend.Concat(review).ToList();
    // Approve runs under the key "approvals", the same key passed to Failure, so an error from
    // M.Approve appears on this card with the message given here.
    return Panel("Pending approvals", rows.Count > 0 ? $"{rows.Count} open" : null, null,
      rows.Count == 0 ? Empty("Nothing waiting on you.") : null,
      VStack(0, rows.Select((r, i) => Ruled(Ui.Margin(HStack(12,
        Ui.Fill(VStack(2,
          Text(r.Item2, 13.5, T.Ink, Ui.Medium),
          Text(r.Item3, 12, T.Muted, wrap: true))),
        r.Item4
          ? Button("Approve", () => Run("approvals", () => M.Approve(r.Item1), "Couldn't approve it"), true)
          : Button("Open", () => Nav.Open(r.Item1), false)),
        0, 10, 0, 10),
        i > 0)).ToArray()),
      Failure("approvals"));
  }

  FrameworkElement TLTechRisk()
  {
    // Keeps only risks whose StoryId exists in M.Files, so the M.Files lookup below cannot miss.
    var rows = M.Risks.Where(r => r.StoryId is not null && M.Files.ContainsKey(r.StoryId!)).ToList();
    return Panel("Stories with technical risk", "from the risk register", null,
      rows.Count == 0 ? Empty("No stories are flagged.") : null,
      VStack(0, rows.Select((r, i) => {
        // The file may have no Story. The key text and status pill are then passed as null, while
        // the title, badge and mitigation still show.
        var s = M.Files[r.StoryId!].Story;
        return Ruled(new Press(Ui.Margin(VStack(6,
          HStack(8, s is null ? null : Text(s.Key, 11.5, T.Muted, null, false, 0, T.Mono), Ui.Fill(Text(r.Title, 13.5, T.Ink)), SeverityBadge(r.Severity)),
          HStack(8, s is null ? null : StatusPill(s.Status), Ui.Fill(Text(r.Mitigation ?? "No mitigation yet", 12, T.Muted)))),
          0, 10, 0, 10),
          () => Nav.Open(r.StoryId!)),
          i > 0);
      }).ToArray()));
  }

  FrameworkElement TLDecisionLog()
  {
    var f = M.Doc("decisions");
    // Only the latest version of the decisions doc is read. The card is dropped when the doc or
    // its versions are missing.
    var v = f is null ? null : M.Versions.GetValueOrDefault(f.Id)?.LastOrDefault();
    if (v is null) return null;
    // Keeps lines that start with "**", with or without a leading "- ", and strips that marker.
    // For example, "- **Q1** · ADR 4: chose X" becomes "**Q1** · ADR 4: chose X".
    var rows = v.Text.Split('\n')
      .Where(l => Regex.IsMatch(l, @"^(- )?\*\*"))
      .Select(l => l.StartsWith("- ") ? l[2..] : l)
      .ToList();
    return Panel("Decision log", M.Path(f!.Id), Link("Open", () => Nav.Open(f.Id)),
      rows.Select((e, i) => {
        // For "**Q1** · ADR 4: chose X", the 56-wide left column shows "Q1" with its asterisks
        // removed, and the main text is "ADR 4: chose X", drawn in Ink because it contains "ADR".
        // A line with no "·" shows whole in Text2.
        var parts = e.Split('·').Select(p => p.Trim()).ToList();
        var meta = parts.Count > 1 ? parts[1] : null;
        return Ruled(Ui.Margin(HStackTop(12,
          Ui.Margin(Ui.W(Text(parts[0].Replace("*", ""), 12, T.Muted), 56), 0, 1, 0, 0),
          Ui.Fill(Text(meta ?? e, 13, meta?.Contains("ADR") == true ? T.Ink : T.Text2, wrap: true))),
          0, 8, 0, 8),
          i > 0);
      }).ToArray());
  }

  FrameworkElement TLCoding()
  {
    var c = M.Coding;
    // codingShown is set before the Loaded check, so it is updated even when the card returns
    // null.
    codingShown = CodingShown();
    if (!c.Loaded) return null;
    var on = c.Settings?.Enabled == true;
    var live = c.Sessions.Where(s => s.IsLive).ToList();
    var prs = c.Sessions.Where(s => s.Status == "pr_open").ToList();
    // Sessions asking a question come first, then the other live ones, then open drafts.
    var attention = live.Where(s => s.Status == "asking").Concat(live.Where(s => s.Status != "asking")).Concat(prs).ToList();
    var me = M.Project.Member(M.MeId);
    // Anyone with the admin flag or the Po or Pm role counts as admin here. This only changes the
    // link label to "Switch on" when coding is off.
    var admin = me is not null && (me.Admin || me.Roles.Contains(Role.Po) || me.Roles.Contains(Role.Pm));
    return Panel("Selvario coding",
      on ? $"{live.Count} running · {prs.Count} draft {(prs.Count == 1 ? "PR" : "PRs")} to review" : "off",
      Link(on ? "All sessions" : admin ? "Switch on" : "Coding", () => Nav.Show("coding")),
      !on
        ? Empty("Switch coding on and developers can have Selvario implement a story and open a draft PR for review.")
        : attention.Count == 0
          ? Empty("Nothing running and no drafts waiting. Developers start Selvario from a story's card.")
          : VStack(0, attention.Take(6).Select((x, i) => Ruled(new Press(Ui.Margin(HStack(12,
              Text(x.StoryKey, 12, T.Ink, Ui.Medium, false, 0, T.Mono),
              Ui.Fill(Text(x.Title, 13, T.Text2)),
              Text(x.Status == "pr_open" && x.PrNumber is int n ? $"Draft PR #{n}" : x.StatusLabel, 12, x.Status == "asking" ? T.Amber : T.Muted)),
              0, 8, 0, 8),
            () => Nav.Open(x.FileId)), i > 0)).ToArray()));
  }

  /// <summary>
  /// Suggested acceptance criteria keyed by story id; a story can have more than one.
  /// </summary>
  static readonly Dictionary<string, string[]> BaSuggested = new()
  {
    ["vd36"] = new[]
    {
      "Given a live discount, when I open analytics, then I see how many orders used each tier in the last 30 days.",
      "Given no orders yet, when I open analytics, then I see an empty state that explains what will show.",
    },
    ["vd29"] = new[] { "Given no discounts, when I open the app, then I see an empty state with a Create discount button." },
    ["vd30"] = new[] { "Given a free-shipping tier, when the cart drops below it, then shipping is charged again." },
    ["vd32"] = new[] { "Given a 200-line cart, when the Function runs, then it finishes inside Shopify's limits." },
    ["vd34"] = new[] { "Given a theme without app block support, when I add the block, then the app says which themes work." },
    ["vd35"] = new[] { "Given the Pro plan, when I cancel, then Pro features stay until the end of the billing period." },
    ["vd37"] = new[] { "Given a code that doesn't combine, when both apply, then the shopper gets the better of the two." },
  };

  /// <summary>
  /// File extensions are listed in lowercase and without a leading dot.
  /// </summary>
  static readonly string[] DesignImageExt = { "png", "jpg", "jpeg", "gif", "webp", "svg", "avif" };

  static readonly (string key, string title)[] DevGroups =
  {
    ("ready", "Ready"),
    ("in_progress", "In progress"),
    ("in_review", "Review"),
  };

  /// <summary>
  /// Maps a story id to its architecture section; "·" joins two sections for one story.
  /// </summary>
  static readonly Dictionary<string, string> DevArchSection = new()
  {
    ["vd31"] = "Stack",
    ["vd32"] = "Discount logic",
    ["vd33"] = "Discount logic",
    ["vd34"] = "Storefront",
    ["vd35"] = "Stack",
    ["vd36"] = "Stack",
    ["vd37"] = "Discount logic",
    ["vd41"] = "Discount logic · Storefront",
  };

  /// <summary>
  /// Maps a status to its next status and the button label. Statuses without an entry, such as
  /// in_review, have no next-step button.
  /// </summary>
  static readonly Dictionary<string, (string, string)> DevNext = new()
  {
    ["ready"] = ("in_progress", "Start"),
    ["in_progress"] = ("in_review", "Send to review"),
    ["blocked"] = ("in_progress", "Unblock"),
  };

  static readonly double[] Breaks = { 536, 600, 632, 704, 768, 832 };

  /// <summary>
  /// Draws an 18×18 outlined circle with a 2-pixel stroke; a null fill falls back to T.Clear.
  /// </summary>
  static FrameworkElement RingMarker(Brush stroke, Brush fill = null)
  {
    var dot = new Shapes.Ellipse { Width = 18, Height = 18 };
    dot.Stroke = stroke;
    dot.StrokeThickness = 2;
    dot.Fill = fill ?? T.Clear;
    return dot;
  }

  static FrameworkElement LegendRow(Brush color, string label, string value) =>
    HStack(6,
      Ui.H(Ui.W(Box(null, color, 1, null, 1), 12), 2),
      Text(label, 12, T.Text2),
      Spacer(8),
      Text(value, 12, T.Ink, Ui.Medium));

  /// <summary>
  /// An epic with no stories never counts as done, even if its Pct is 100.
  /// </summary>
  static bool EpicDone(EpicRow e) => e.Stories.Count > 0 && !(e.Pct < 100);

  /// <summary>
  /// The span is always set, so calling with the default resets any span the element had before.
  /// </summary>
  static void Place(Grid grid, UIElement e, int row, int col, int span = 1)
  {
    Grid.SetRow((FrameworkElement)e, row);
    Grid.SetColumn((FrameworkElement)e, col);
    Grid.SetColumnSpan((FrameworkElement)e, span);
    grid.Children.Add(e);
  }

  sealed record Bar_(string Label, int Committed, int Completed, bool Active);
}
