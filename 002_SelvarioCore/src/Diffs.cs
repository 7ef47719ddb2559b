namespace Selvario.Core;

/// <summary>One run of what changed between two versions of the same document.</summary>
public sealed record DiffRun(DiffKind Kind, string Text);

public static class BlockDiff
{
    /// <summary>
    /// Per block, the same way the page splitting does it. A chat reply like "fixed the typo
    /// in 'Purpose'" has to show the block it changed and the rest of the document left alone, and a
    /// diff that took a paragraph apart at every word said otherwise. Text that moved blocks shows as
    /// removed then added, which is the honest answer - a live document doesn't know it moved either.
    /// </summary>
    public static List<DiffRun> Runs(string? old, string? @new)
    {
        var before = new DocBlocks(old);
        var after = new DocBlocks(@new);
        // Each block's exact markdown is one item, so any edit inside a block marks the whole
        // block changed.
        var (b, a) = (Enumerable.Range(0, before.Count).Select(before.Source).ToList(),
                      Enumerable.Range(0, after.Count).Select(after.Source).ToList());

        var runs = new List<DiffRun>();
        Changes.Walk(b, a, (kind, text) => runs.Add(new DiffRun(kind, text)));
        return runs;
    }
}

public static class LineDiff
{
    /// <summary>
    /// Line by line. Consecutive lines of the same kind are joined into one run, and runs
    /// that hold nothing but whitespace are left out.
    /// </summary>
    public static List<DiffRun> Runs(string old, string @new)
    {
        var groups = new List<(DiffKind kind, List<string> lines)>();
        Changes.Walk(old.Split('\n'), @new.Split('\n'), (kind, line) =>
        {
            // Back-to-back runs of the one kind read as a single thing being typed.
            if (groups.Count > 0 && groups[^1].kind == kind) groups[^1].lines.Add(line);
            else groups.Add((kind, [line]));
        });
        return groups
            .Select(g => new DiffRun(g.kind, string.Join('\n', g.lines)))
            .Where(r => r.Text.Trim().Length > 0)
            .ToList();
    }
}

/// <summary>Which bits of text changed between two lists of them. Shared by both kinds of diff above.</summary>
public static class Changes
{
    /// <summary>
    /// Which positions in two sequences changed, computed with Myers' shortest-edit-script
    /// algorithm. Past 3000 edits it gives up and marks everything on both sides as changed.
    /// </summary>
    public static (HashSet<int> Removed, HashSet<int> Added) ComputeEdits(
        IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // pos is where diagonal k = 0 sits in frontier, so k from -(n+m) to n+m never goes below
        // index 1.
        int n = a.Count, m = b.Count, offset = n + m, pos = offset + 1;
        var removed = new HashSet<int>();
        var added = new HashSet<int>();
        // frontier[pos + k] holds the furthest x reached on diagonal k for the current d.
        var frontier = new int[2 * (n + m) + 3];
        var history = new List<int[]>();

        for (int d = 0; d <= n + m; d++)
        {
            // Past 3000 edits everything on both sides counts as changed, capping time and memory
            // on very different inputs.
            if (d > 3000) return (Enumerable.Range(0, n).ToHashSet(), Enumerable.Range(0, m).ToHashSet());
            // Snapshots diagonals -d..d before round d, so history[depth][k + depth] is the state
            // the backtrack reads at that depth.
            history.Add(frontier[(pos - d)..(pos + d + 1)]);

            for (int k = -d; k <= d; k += 2)
            {
                // Step down from diagonal k + 1 (an insertion) unless k - 1 reached further; at
                // the edges only one choice exists.
                var x = k == -d || (k != d && frontier[pos + k - 1] < frontier[pos + k + 1])
                    ? frontier[pos + k + 1] : frontier[pos + k - 1] + 1;
                var y = x - k;
                // Equal items are followed along the diagonal for free; strings compare by value.
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                frontier[pos + k] = x;
                // Reaching (n, m) means d is the shortest edit distance.
                if (x < n || y < m) continue;

                // Retrace the shortest edit script back through the frontier, marking whatever moved.
                var px = n; var py = m;
                for (int depth = d; depth > 0; depth--)
                {
                    var prev = history[depth];
                    int At(int kk) => prev[kk + depth];
                    var t = px - py;
                    // Repeats the forward choice to find which diagonal this point came from.
                    var tk = t == -depth || (t != depth && At(t - 1) < At(t + 1)) ? t + 1 : t - 1;
                    var bx = At(tk);
                    var bx2 = bx - tk;
                    // Walks back over the equal run before the edit step.
                    while (px > bx && py > bx2) { px--; py--; }
                    // A step with no change in x was an insertion of b[bx2]; otherwise a[bx] was
                    // removed.
                    if (px == bx) added.Add(bx2);
                    else removed.Add(bx);
                    px = bx; py = bx2;
                }
                return (removed, added);
            }
        }
        return (removed, added);
    }

    public static void Walk(IReadOnlyList<string> a, IReadOnlyList<string> b, Action<DiffKind, string> emit)
    {
        var (removed, added) = ComputeEdits(a, b);
        int i = 0, j = 0;
        while (i < a.Count || j < b.Count)
        {
            // Removals come before additions at the same place, so a changed item shows as old
            // then new.
            if (i < a.Count && removed.Contains(i)) emit(DiffKind.Removed, a[i++]);
            else if (j < b.Count && added.Contains(j)) emit(DiffKind.Added, b[j++]);
            else { if (j < b.Count) emit(DiffKind.Same, b[j]); i++; j++; }
        }
    }
}

/// <summary>
/// The fixed set of states a story moves through, and how each one reads.
/// </summary>
public static class StoryStatus
{
    public static readonly string[] All = ["ready", "in_progress", "blocked", "in_review", "done"];

    public static string Label(string raw) => raw switch
    {
        "ready" => "Ready",
        "in_progress" => "In progress",
        "blocked" => "Blocked",
        "in_review" => "In review",
        "done" => "Done",
        _ => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(raw.Replace('_', ' ')),
    };
}
