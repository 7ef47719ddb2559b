using System.Text.RegularExpressions;

namespace Selvario.Core;

/// Pure display logic for the project Summary.
public static partial class HomeData
{
    /// The phase order the docs panel reads in, plus the label each doc shows to a person.
    public static readonly string[] DocOrder =
        ["research", "brief", "prd", "ux", "architecture", "epics", "readiness"];
    public static readonly Dictionary<string, string> DocLabel = new()
    {
        ["brainstorm"] = "Brainstorm", ["research"] = "Research", ["brief"] = "Product brief",
        ["prd"] = "Product requirements", ["ux"] = "UX design", ["architecture"] = "Architecture",
        ["epics"] = "Epics and stories", ["readiness"] = "Readiness check", ["story"] = "Story",
        ["change"] = "Change request", ["decisions"] = "Decision log", ["doc"] = "Doc"
    };

    /// One combined home per role in the set, in the sorted role order.
    /// The Stakeholder is the read-only watching lens, not a worker's home, so it steps aside
    /// whenever someone else shares the team: it comes back on its own only where it is the sole
    /// perspective.
    public static List<Role> Lenses(IEnumerable<Role> roles)
    {
        var unique = new List<Role>();
        foreach (var r in Roles_.Sort(roles))
            if (!unique.Any(o => o.Home() == r.Home())) unique.Add(r);
        // The Stakeholder is kept only when it is the single lens; any second role drops it.
        return unique.Count <= 1 ? unique : unique.Where(r => r != Role.Stakeholder).ToList();
    }

    public static string Home(this Role r) => r switch
    {
        Role.Po or Role.Pm => "Delivery", Role.Ba => "Requirements", Role.Designer => "Design",
        Role.TechLead => "Engineering", Role.Developer => "My work", Role.Qa => "Quality",
        Role.Devops => "Release", _ => "Summary"
    };

    /// <summary>
    /// Midpoints round outward: 2.5 gives 3 and -2.5 gives -3, not banker's 2.
    /// </summary>
    public static int Round(double d) => (int)Math.Round(d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Whole values print without a decimal point, 3.0 as "3"; others use invariant culture, so 2.5
    /// is never "2,5".
    /// </summary>
    public static string Number(double d) =>
        d == Math.Round(d) ? $"{(long)d}" : d.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// How a date reads day by day, and simply: "Today", "Tue 9", or the raw value if unusable.
    public static string Day(string iso) =>
        iso == Days.Today ? "Today" : Days.Short(iso) is { Length: > 0 } s ? s : iso ?? "";

    /// Release day as shown next to a planned job: "Tue 10 · 2 days late". Missing date, say so.
    public static string ReleaseWhen(string date)
    {
        if (string.IsNullOrEmpty(date)) return "Rolling, no date";
        var n = Days.Between(Days.Today, date);
        // Negative n means the date has passed: -1 reads "1 day late", -3 reads "3 days late".
        var when = n == 0 ? "today" : n == 1 ? "tomorrow" : n > 1 ? $"in {n} days" : n == -1 ? "1 day late" : $"{-n} days late";
        return Days.Short(date) + " · " + when;
    }

    // "## 3. Heading" and "## Heading" both count: the number prefix is dropped, so a doc shows
    // its plain title.
    [GeneratedRegex("^##\\s")]
    private static partial Regex HeadingRx();
    [GeneratedRegex("^##\\s*")]
    private static partial Regex HeadingPrefixRx();
    [GeneratedRegex(@"^\d+\.\s*")]
    private static partial Regex NumberRx();

    /// <summary>
    /// HeadingRx needs whitespace after "##", so "###" lines and "##Title" are left out; "## 3.
    /// Goals" becomes "Goals".
    /// </summary>
    public static List<string> Headings(string md) =>
        md.Split('\n').Where(l => HeadingRx().IsMatch(l))
          .Select(l => NumberRx().Replace(HeadingPrefixRx().Replace(l, ""), "")).ToList();
    /// <summary>
    /// Drops the leading "- ", so "- ADR-4 Use queues" gives "ADR-4 Use queues".
    /// </summary>
    public static List<string> Adrs(string md) =>
        md.Split('\n').Where(l => AdrRx().IsMatch(l)).Select(l => l[2..]).ToList();
    [GeneratedRegex("^- ADR-\\d+")]
    private static partial Regex AdrRx();

    /// Lines the new text adds, judged against the old one, so the bullets can read green.
    public static List<string> AddedBullets(string old, string @new) =>
        AddedLines(old, @new).Where(l => l.StartsWith("- ")).Select(l => l[2..]).ToList();

    /// The lines of `new` that `old` does not have, by longest common subsequence: a reworded line
    /// counts as new, an unchanged one does not.
    public static List<string> AddedLines(string old, string @new)
    {
        var o = old.Split('\n'); var n = @new.Split('\n');
        var dp = new int[o.Length + 1, n.Length + 1];
        for (var i = o.Length - 1; i >= 0; i--)
            for (var j = n.Length - 1; j >= 0; j--)
                dp[i, j] = o[i] == n[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var added = new List<string>();
        int a = 0, b = 0;
        // Loop ends with b, so old lines left over are dropped, never reported; an empty new text
        // still yields one empty line from Split.
        while (b < n.Length)
        {
            // Walk the table forward: a match consumes both sides, a skip drops the old line when
            // that keeps the longer common run, otherwise the new line is added. With old "a\nb"
            // and new "a\nc\nb", only "c" comes out.
            if (a < o.Length && o[a] == n[b]) { a++; b++; }
            else if (a < o.Length && dp[a + 1, b] >= dp[a, b + 1]) a++;
            else added.Add(n[b++]);
        }
        return added;
    }

    /// The story statement: the "## Story" section, read up to the next heading.
    public static string? Statement(string content)
    {
        var m = StoryHeadingRx().Match(content);
        if (!m.Success) return null;
        // The rest starts right after the heading line's own text, so the statement never includes
        // the heading itself.
        var rest = content[(m.Index + m.Length)..];
        var next = SectionRx().Match(rest);
        return (next.Success ? rest[..next.Index] : rest).Trim();
    }
    [GeneratedRegex("^## Story\\s*$", RegexOptions.Multiline)]
    private static partial Regex StoryHeadingRx();
    [GeneratedRegex("^## ", RegexOptions.Multiline)]
    private static partial Regex SectionRx();

    /// Requirements as the work plan writes them: `- **FR-1** text`.
    public static List<Requirement> Requirements(string md) =>
        md.Split('\n').Select(l => RequirementRx().Match(l))
          .Where(m => m.Success).Select(m => new Requirement(m.Groups[1].Value, m.Groups[2].Value)).ToList();
    /// <summary>
    /// The id takes digits, dots and dashes, so "**FR-1** text" and "**FR1.2** text" both match.
    /// </summary>
    [GeneratedRegex("^- \\*\\*(FR[-\\d.]+)\\*\\*\\s*(.*)$")]
    private static partial Regex RequirementRx();

    /// One functional requirement: its id and the text that follows it.
    public sealed record Requirement(string Id, string Text, bool Draft = false);

    /// More bullets under the story's "Acceptance criteria" heading, after its last bullet. The
    /// empty placeholder goes, and a story without the heading gets one at the end.
    public static string AddingCriteria(string content, IEnumerable<string> more)
    {
        var lines = content.Split('\n').ToList();
        var bullets = more.Select(m => "- " + m).ToList();
        var at = lines.FindIndex(l => CriteriaHeadingRx().IsMatch(l));
        if (at < 0)
            return content + "\n## Acceptance criteria\n" + string.Join("\n", bullets) + "\n";
        var end = at + 1;
        while (end < lines.Count && !lines[end].StartsWith("## ")) end++;
        // Walks backward so RemoveAt does not shift lines still to be checked; end shrinks with
        // each removal so it still marks the section's end.
        for (var i = end - 1; i > at; i--)
            if (lines[i].Trim() == "*No acceptance criteria yet.*") { lines.RemoveAt(i); end--; }
        var last = at;
        // With no bullet yet, last stays on the heading and the new bullets go right under it,
        // ahead of any prose in the section.
        for (var i = at + 1; i < end; i++) if (lines[i].StartsWith("- ")) last = i;
        lines.InsertRange(last + 1, bullets);
        return string.Join("\n", lines);
    }

    [GeneratedRegex(@"^## Acceptance criteria\s*$")]
    private static partial Regex CriteriaHeadingRx();

    /// The first two dash-separated name parts: "content-funnel" from
    /// "content-funnel-single-link-setup".
    public static string KeyOf(string name) => string.Join("-", name.Split('-').Take(2));

    /// Words that mark work as shipping a release.
    [GeneratedRegex("release|submission|launch|beta|testflight", RegexOptions.IgnoreCase)]
    internal static partial Regex ReleaseWordsRx();
}
