/*
 * Checks three diff helpers, each returning runs tagged Same, Removed or Added. ComputeEdits
 * returns index sets of removed and added items, LineDiff returns runs of whole lines, and
 * BlockDiff returns runs of blank-line-separated blocks.
 */
namespace Selvario.Core.Tests;

public class DiffRules
{
    /// <summary>
    /// Reduces runs to kind and text pairs so a whole result compares in one Assert.Equal.
    /// </summary>
    static (DiffKind, string)[] Flat(List<DiffRun> runs) => runs.Select(r => (r.Kind, r.Text)).ToArray();

    /// <summary>
    /// A changed line is not paired with its replacement: the old one comes out Removed, then the
    /// new one Added.
    /// </summary>
    [Fact]
    public void LineDiffShowsChangedLineAsRemovedThenAdded()
        => Assert.Equal([(DiffKind.Same, "a"), (DiffKind.Removed, "b"), (DiffKind.Added, "B"), (DiffKind.Same, "c")],
            Flat(LineDiff.Runs("a\nb\nc", "a\nB\nc")));

    [Fact]
    public void LineDiffJoinsConsecutiveLinesOfOneKind()
        => Assert.Equal([(DiffKind.Added, "x\ny"), (DiffKind.Same, "a\nb"), (DiffKind.Removed, "c\nd")],
            Flat(LineDiff.Runs("a\nb\nc\nd", "x\ny\na\nb")));

    /// <summary>
    /// The removed whitespace line yields no run at all, and the Same lines on either side of it
    /// stay two separate runs rather than being joined.
    /// </summary>
    [Fact]
    public void LineDiffDropsWhitespaceOnlyRuns()
        => Assert.Equal([(DiffKind.Same, "a"), (DiffKind.Same, "b")],
            Flat(LineDiff.Runs("a\n  \nb", "a\nb")));

    /// <summary>
    /// Only the middle paragraph differs, so the heading and list come out Same, and the paragraph
    /// is removed and re-added whole with its inner newline kept.
    /// </summary>
    [Fact]
    public void BlockDiffMarksOnlyTheChangedParagraph()
        => Assert.Equal(
            [(DiffKind.Same, "# T"), (DiffKind.Removed, "One line\nand more"), (DiffKind.Added, "One line\nand less"), (DiffKind.Same, "- a\n- b")],
            Flat(BlockDiff.Runs("# T\n\nOne line\nand more\n\n- a\n- b\n", "# T\n\nOne line\nand less\n\n- a\n- b\n")));

    [Fact]
    public void BlockDiffOfNothingIsEmpty() => Assert.Empty(BlockDiff.Runs(null, ""));

    /// <summary>
    /// Indices point into the split inputs: removing b at 1 of "a b c" and adding d at 2 of "a c d"
    /// turns one into the other.
    /// </summary>
    [Theory]
    [InlineData("a b c", "a c d", new[] { 1 }, new[] { 2 })]
    [InlineData("a b", "a b", new int[0], new int[0])]
    [InlineData("", "x y", new int[0], new[] { 0, 1 })]
    [InlineData("x y", "", new[] { 0, 1 }, new int[0])]
    public void ComputeEdits(string a, string b, int[] removed, int[] added)
    {
        var (r, ad) = Changes.ComputeEdits(a.Split(' ', StringSplitOptions.RemoveEmptyEntries), b.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(removed, r.Order());
        Assert.Equal(added, ad.Order());
    }

    /// <summary>
    /// Besides the edit count, what remains of a after its removals must equal what remains of b
    /// after its additions.
    /// </summary>
    [Fact]
    public void ComputeEditsIsAShortestScriptKeepingACommonSubsequence()
    {
        string[] a = ["a", "b", "c", "a", "b", "b", "a"], b = ["c", "b", "a", "b", "a", "c"];
        var (r, ad) = Changes.ComputeEdits(a, b);
        Assert.Equal(5, r.Count + ad.Count); // Myers' paper example: D = 5
        Assert.Equal(a.Where((_, i) => !r.Contains(i)), b.Where((_, j) => !ad.Contains(j)));
    }
}
