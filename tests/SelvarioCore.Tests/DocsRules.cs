/*
 * Pins DocBlocks, which splits markdown into top-level blocks by line spans and rewrites one block
 * while leaving the others exactly as typed. Also covers Md helpers for dropping front matter,
 * turning design-tool links into embed URLs, fitting table column widths and finding task
 * paragraphs.
 */
namespace Selvario.Core.Tests;

public class DocsRules
{
    // Odd spacing on purpose: a block nobody touches must keep it.
    const string Doc = "# Title\n\nPara   one,  as typed\n\n*   item one\n*   item two\n\nPara two\n";

    /// <summary>
    /// Spans are zero-based line ranges, first and last inclusive. The two list lines form one
    /// block, blank lines belong to no block, and an index past the end gives empty source.
    /// </summary>
    [Fact]
    public void SplitsAtTopLevelBlocks()
    {
        var blocks = new DocBlocks(Doc);
        Assert.Equal([(0, 0), (2, 2), (4, 5), (7, 7)], blocks.Spans);
        Assert.Equal("*   item one\n*   item two", blocks.Source(2));
        Assert.Equal("", blocks.Source(9));
    }

    /// <summary>
    /// The replacement brings its own leading and trailing blank lines, yet the result has one
    /// blank separator on each side while the other blocks keep their odd spacing.
    /// </summary>
    [Fact]
    public void ReplacingOneBlockLeavesTheRestAsWritten()
        => Assert.Equal("# Title\n\nNew text\nsecond line\n\n*   item one\n*   item two\n\nPara two\n",
            new DocBlocks(Doc).Replacing(1, "\nNew text\nsecond line\n\n"));

    /// <summary>
    /// Whitespace-only text deletes the block together with the blank line after it, so no double
    /// gap is left.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("  \n ")]
    public void EmptyTextRemovesBlockAndItsTrailingBlank(string text)
        => Assert.Equal("# Title\n\n*   item one\n*   item two\n\nPara two\n", new DocBlocks(Doc).Replacing(1, text));

    /// <summary>
    /// A negative index and one equal to the block count both append, after one blank line.
    /// </summary>
    [Theory]
    [InlineData(-1)]
    [InlineData(4)]
    public void OutOfRangeIndexAppends(int i)
        => Assert.Equal("# Title\n\nPara   one,  as typed\n\n*   item one\n*   item two\n\nPara two\n\nTail\n",
            new DocBlocks(Doc).Replacing(i, "Tail"));

    /// <summary>
    /// On an empty document the appended text gets no leading blank, and appending empty text
    /// returns the document unchanged.
    /// </summary>
    [Fact]
    public void AppendingToEmptyDocOrAppendingNothing()
    {
        Assert.Equal("Tail\n", new DocBlocks("").Replacing(0, "Tail"));
        Assert.Equal(Doc, new DocBlocks(Doc).Replacing(7, ""));
    }

    /// <summary>
    /// Front matter goes only when it opens the text, is closed by a second --- line, and every
    /// line inside is key-like, a list item or blank. CRLF input keeps its line endings in the body
    /// that remains.
    /// </summary>
    [Theory]
    [InlineData("---\ntitle: X\ntags:\n  - a\n- b\n\n---\nBody", "Body")]
    [InlineData("---\r\ntitle: X\r\nowner: me\r\n---\r\nBody\r\n", "Body\r\n")]
    [InlineData("---\ntitle: X\njust prose here\n---\nBody", null)] // not key-like: kept
    [InlineData("---\ntitle: X\nBody", null)]                        // never closed
    [InlineData("Body\n---\ntitle: X\n---\n", null)]                 // not at the start
    public void DropFrontMatter(string text, string? expected)
        => Assert.Equal(expected ?? text, Md.DropFrontMatter(text));

    /// <summary>
    /// Only https links on the expected host qualify; a lookalike host or a missing scheme fails,
    /// and keys need at least ten letters or digits. File becomes design, only node-id is carried
    /// over, and proto adds hide-ui=0.
    /// </summary>
    [Theory]
    [InlineData("https://www.figma.com/file/ABCDEFGHIJ12/My-File?node-id=1-2&foo=bar",
        "https://embed.figma.com/design/ABCDEFGHIJ12/My-File?embed-host=selvario&node-id=1-2")]
    [InlineData(" https://figma.com/proto/abcdefghij ", "https://embed.figma.com/proto/abcdefghij?embed-host=selvario&hide-ui=0")]
    [InlineData("https://figma.com/board/ABCDEFGHI", null)]      // key too short
    [InlineData("https://figma.com/design/ABCDE-GHIJK", null)]   // punctuated key
    [InlineData("https://figma.com/community/ABCDEFGHIJ12", null)]
    [InlineData("https://figma.example.com/file/ABCDEFGHIJ12", null)]
    [InlineData("figma.com/file/ABCDEFGHIJ12", null)]
    public void FigmaEmbed(string raw, string? expected) => Assert.Equal(expected, Md.FigmaEmbed(raw));

    /// <summary>
    /// Ideals are 100 and 300 with floors 50 and 100. At 250 the 150 shortfall is taken in
    /// proportion to each column's room above its floor, 50 and 200, giving 70 and 180. With fill,
    /// the 400 spare goes in proportion to the ideals, giving 200 and 600, and a NaN width keeps
    /// the ideals.
    /// </summary>
    [Theory]
    [InlineData(250, false, new[] { 70.0, 180 })]   // squeezed toward the floors
    [InlineData(400, false, new[] { 100.0, 300 })]  // fits
    [InlineData(800, true, new[] { 200.0, 600 })]   // fill shares the spare width
    [InlineData(150, false, new[] { 100.0, 240 })]  // floors overflow: ideal capped at 240, not below floor
    [InlineData(double.NaN, true, new[] { 100.0, 300 })]
    public void ColumnWidths(double width, bool fill, double[] expected)
        => Assert.Equal(expected, Md.ColumnWidths([100, 300], [50, 100], width, fill));

    /// <summary>
    /// Both [ ] and [x] list items count as tasks, while a plain item and a bracket pair inside
    /// running text do not.
    /// </summary>
    [Fact]
    public void TasksAreParagraphsOpeningWithACheckbox()
    {
        var (doc, _) = Md.Parse("- [ ] first\n- [x] second\n- plain\n\nText [ ] not a task\n");
        Assert.Equal(["first", "second"], Md.Tasks(doc).Select(p => string.Concat(p.Inline!.OfType<Markdig.Syntax.Inlines.LiteralInline>().Select(l => l.Content.ToString())).Trim()));
    }
}
