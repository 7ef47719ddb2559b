using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Syntax;

namespace Selvario.Core;

/// <summary>
/// A document split at its top-level blocks, each one still in the markdown it was written as.
/// This is how Notion edits what's there instead of replacing it - click one block, rewrite it,
/// and everything else is untouched.
/// </summary>
public sealed class DocBlocks
{
    public DocBlocks(string? source)
    {
        var doc = Markdig.Markdown.Parse(source ?? "", Pipeline);
        // Split on '\n' only, so a '\r' stays on the end of its line and is counted in its length.
        Lines = (source ?? "").Split('\n');

        // starts[i] is the character offset of line i; each earlier line adds its length plus one
        // for its '\n'. For lines "ab","","c": 0, 3, 4.
        var starts = Lines.Select((_, i) => Lines.Take(i).Sum(l => l.Length + 1)).ToList();

        var spans = new List<(int First, int Last)>();
        foreach (var block in doc)
        {
            var first = LineAt(block.Span.Start);
            var last = LineAt(block.Span.End);
            // Blocks that map to no line are skipped.
            if (first >= 0 && last >= first) spans.Add((first, last));
        }
        Spans = spans;

        int LineAt(int pos)
        {
            var i = starts.BinarySearch(pos);
            // A position inside a line finds no exact start; ~i - 1 is the line before the
            // insertion point, the one holding it.
            return i < 0 ? ~i - 1 : i;
        }
    }

    /// <summary>The document split into lines, for showing what's around a block being edited.</summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>(first line, last line) for each block, 0-based inclusive.</summary>
    public IReadOnlyList<(int First, int Last)> Spans { get; }
    public int Count => Spans.Count;

    /// <summary>The markdown for one block, exactly as written.</summary>
    public string Source(int i) =>
        i < 0 || i >= Spans.Count ? "" : string.Join("\n", Lines.Skip(Spans[i].First).Take(Spans[i].Last - Spans[i].First + 1));

    /// <summary>
    /// The document with block <paramref name="i"/> replaced by <paramref name="text"/>. Editing one
    /// block never reformats the rest, because nothing else is touched. Empty text removes the block.
    /// </summary>
    public string Replacing(int i, string text)
    {
        // Surrounding line breaks are dropped so the block's line count is what it holds.
        var lines = text.Trim('\n', '\r');
        // Whitespace-only text counts as empty and removes the block.
        if (lines.Trim().Length == 0) lines = "";

        if (i < 0 || i >= Spans.Count)
        {
            // Nothing to replace - this is a new block, so it goes on the end.
            if (lines.Length == 0) return string.Join("\n", Lines);
            var kept = Lines.ToList();
            while (kept.Count > 0 && kept[^1].Trim().Length == 0) kept.RemoveAt(kept.Count - 1);
            return string.Join("\n", (kept.Count == 0 ? [] : kept.Append("")).Concat(lines.Split('\n')).Append(""));
        }

        var all = Lines.ToList();
        var (first, last) = Spans[i];

        if (lines.Length == 0)
        {
            // Removing a block takes its trailing blank line too.
            if (last + 1 < all.Count && all[last + 1].Trim().Length == 0) last++;
            all.RemoveRange(first, last - first + 1);
        }
        else
        {
            // Lines outside the block are kept as written, blank lines included.
            all.RemoveRange(first, last - first + 1);
            all.InsertRange(first, lines.Split('\n'));
        }
        return string.Join("\n", all);
    }

    // Same options used to draw any of this, so what gets split up is what gets shown.
    static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UsePipeTables(new PipeTableOptions { UseGfmRules = true }).UseTaskLists().Build();
}
