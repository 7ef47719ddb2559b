using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Selvario.Core;

/// <summary>Markdown helpers shared by the readers: the parsing pipeline, front-matter
/// stripping, task paragraphs, Figma links and table column widths.</summary>
public static class Md
{
    public static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables(new() { UseGfmRules = true })
        .UseTaskLists()
        .UseAutoLinks(new() { UseHttpsForWWWLinks = true })
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)   // ~~strikethrough~~ only
        .Build();

    public static (MarkdownDocument Doc, int FrontMatter) Parse(string text)
    {
        var body = DropFrontMatter(text);
        // FrontMatter is the number of characters removed; add it to body offsets to get positions
        // in the original text.
        return (Markdown.Parse(body, Pipeline), text.Length - body.Length);
    }

    /// <summary>Strips a leading front-matter block (LF or CRLF line ends) when every line in
    /// it is a key line, an indented continuation, a list item or blank; otherwise the text
    /// comes back unchanged.</summary>
    public static string DropFrontMatter(string text)
    {
        // CRLF is tested first; a text opening with "---\r\n" never matches the LF case.
        var newline = text.StartsWith("---\r\n") ? "\r\n" : text.StartsWith("---\n") ? "\n" : null;
        if (newline is null) return text;
        var bodyStart = 3 + newline.Length;
        var close = text.IndexOf(newline + "---" + newline, bodyStart, StringComparison.Ordinal);
        if (close < 0) return text;
        // Lines split on '\n' keep a trailing '\r' under CRLF. Trim still treats those as blank,
        // and the other tests only look at the start or contents.
        if (!text[bodyStart..close].Split('\n').All(l => l.Contains(':')
            || l.Trim().Length == 0 || l.StartsWith("  ") || l.StartsWith("- ")))
        {
            return text;
        }
        // close sits on the newline before the closing dashes; skip newline, "---" and newline.
        // With LF and close at 20, the body starts at 25.
        return text[(close + 3 + 2 * newline.Length)..];
    }
    /// <summary>Paragraphs that open with a GFM task-list checkbox.</summary>
    public static List<ParagraphBlock> Tasks(MarkdownDocument doc) =>
        doc.Descendants<ParagraphBlock>().Where(p => p.Inline?.FirstChild is TaskList).ToList();

    /// <summary>The URL of a paragraph that is nothing but a Figma link. Deliberately strict:
    /// prose that merely contains a link yields nothing, and a paragraph holding a second
    /// inline drops out rather than guessing which one is meant.</summary>
    public static string? FigmaLink(ParagraphBlock p)
    {
        Inline? only = null;
        for (var c = p.Inline?.FirstChild; c is not null; c = c.NextSibling)
        {
            // Whitespace literals and line breaks around the link don't count as a second inline.
            if (c is LiteralInline { Content: var t } && t.IsEmptyOrWhitespace()) continue;
            if (c is LineBreakInline) continue;
            if (only is not null) return null;
            only = c;
        }
        var raw = only switch
        {
            LinkInline { IsImage: false } l => l.Url,
            AutolinkInline { IsEmail: false } a => a.Url,
            LiteralInline l => l.Content.ToString().Trim(),
            _ => null,
        };
        // A lone plain-text URL is accepted only if it also passes FigmaEmbed.
        return raw is not null && Md.FigmaEmbed(raw) is not null ? raw : null;
    }

    /// <summary>The embed URL for a Figma file, board, slides or prototype link, or null when
    /// the link isn't one.</summary>
    public static string? FigmaEmbed(string raw)
    {
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u) || u.Host is not ("figma.com" or "www.figma.com"))
            return null;
        var seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The second segment must be a key of at least 10 ASCII letters or digits; shorter or
        // punctuated ones aren't treated as Figma links.
        if (seg.Length < 2 || !FigmaKinds.Contains(seg[0]) || seg[1].Length < 10
            || !seg[1].All(char.IsAsciiLetterOrDigit))
            return null;
        // Old "file" links are served through the design embed.
        var kind = seg[0] is "file" ? "design" : seg[0];
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        // embed-host is Figma's own contract for naming the partner in its analytics.
        List<string> parts = ["embed-host=selvario"];
        foreach (var k in new[] { "node-id", "page-id", "starting-point-node-id", "t" })
            if (q[k] is { Length: > 0 } v)
                parts.Add($"{k}={Uri.EscapeDataString(v)}");
        if (kind is "proto") parts.Add("hide-ui=0");
        // The optional name segment is kept, escaped, after the key.
        var tail = seg.Length > 2 ? "/" + Uri.EscapeDataString(seg[2]) : "";
        return $"https://embed.figma.com/{kind}/{seg[1]}{tail}?{string.Join('&', parts)}";
    }

    /// <summary>A caption for a Figma link: its name and, for a prototype, the kind, or else
    /// the frame when the link names one.</summary>
    public static string FigmaLabel(string raw)
    {
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return "Figma";
        var seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var name = seg.Length > 2 ? Uri.UnescapeDataString(seg[2]).Replace('-', ' ') : "Figma file";
        var node = System.Web.HttpUtility.ParseQueryString(u.Query)["node-id"] is { Length: > 0 } n
            ? (n.IndexOf('-') is var d and >= 0 ? string.Concat(n.AsSpan(0, d), ":", n.AsSpan(d + 1)) : n)
            : null;
        return name + (seg.FirstOrDefault() == "proto" ? " · prototype" : node is not null ? " · frame " + node : "");
    }
    private static readonly HashSet<string> FigmaKinds = ["design", "file", "proto", "board", "slides"];

    /// <summary>Ideal widths while the total fits (with fill, the spare width is shared out
    /// in proportion to the ideal widths); squeezed toward each column's narrowest width once
    /// it doesn't; and when even the narrowest widths overflow, each column keeps its ideal
    /// width capped at 240 but never below its narrowest.</summary>
    public static double[] ColumnWidths(double[] ideal, double[] narrowest, double width, bool fill)
    {
        // A column's floor never exceeds its ideal width.
        var low = ideal.Select((w, i) => Math.Min(narrowest[i], w)).ToArray();
        double wants = ideal.Sum(), needs = low.Sum();
        // Zero, negative, NaN or infinite widths, or all-zero ideals, leave the ideal widths as
        // they are.
        if (!(width > 0) || double.IsInfinity(width) || wants <= 0) return ideal;
        if (wants <= width) return fill
            ? ideal.Select(w => w + (width - wants) * w / wants).ToArray()
            : ideal;
        // This branch may sum to more than width; the caller has to handle the overflow.
        if (needs >= width) return ideal.Select((w, i) => Math.Max(low[i], Math.Min(w, 240))).ToArray();
        // Each column gets its floor plus a share of the slack in proportion to how far it could
        // shrink. Example: ideals 100 and 300, floors 50 and 100, width 250 give 70 and 180.
        return ideal.Select((w, i) => low[i] + (width - needs) * (w - low[i]) / (wants - needs)).ToArray();
    }

    /// <summary>The text with its task number index (counted as Tasks counts them) checked or
    /// cleared; the rest of the text is kept as it is. An index with no task leaves it unchanged.</summary>
    public static string ToggleTask(string text, int index, bool done)
    {
        var (doc, front) = Parse(text);
        var tasks = Tasks(doc);
        if (index < 0 || index >= tasks.Count || tasks[index].Inline?.FirstChild is not TaskList box) return text;
        // The box's span is its "[ ]" or "[x]"; only the character between the brackets changes.
        var at = front + box.Span.Start + 1;
        return at < text.Length ? text[..at] + (done ? 'x' : ' ') + text[(at + 1)..] : text;
    }
}
