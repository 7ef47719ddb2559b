using System.Text.RegularExpressions;

namespace Selvario.Core;

/// <summary>A story's or epic's markdown: its heading, its <c>**Status:**</c> line, its
/// acceptance criteria, and the key and file name a new one gets.</summary>
public static partial class Stories
{
    /// <summary>The first "# " heading without the key in front of it ("# BO-5 · Saving" gives
    /// "Saving"), or "" when there is no heading.</summary>
    public static string Title(string md)
    {
        var line = md.Split('\n').FirstOrDefault(l => l.StartsWith("# "));
        return line is null ? "" : KeyRx().Replace(line[2..].Trim(), "").Trim(' ', ':', '-', '·', '–', '—');
    }

    /// <summary>The bullets under the "## Acceptance criteria" heading, up to the next heading;
    /// a task box in front of a bullet is not part of its text.</summary>
    public static List<string> Criteria(string md)
    {
        var list = new List<string>();
        var inside = false;
        foreach (var raw in md.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            if (l.StartsWith("#")) { inside = CriteriaRx().IsMatch(l); continue; }
            if (inside && (l.StartsWith("- ") || l.StartsWith("* ")) && TaskRx().Replace(l[2..], "").Trim() is { Length: > 0 } c)
                list.Add(c);
        }
        return list;
    }

    /// <summary>The next key under a prefix: one past the highest number any story holds.</summary>
    public static string NextKey(string prefix, IEnumerable<StoryMeta> metas) =>
        prefix + "-" + (metas.Select(m => m.Key.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(m.Key[(prefix.Length + 1)..], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1);

    /// <summary>The decoration and first text of a new story or epic.</summary>
    public static (StoryMeta Meta, string Content) NewContent(string kind, string key, string title)
    {
        var meta = new StoryMeta { Key = key, Status = "ready", Type = kind };
        var body = kind == "epic"
            ? "## Goal\n\n*What this epic delivers, and for whom.*\n"
            : "## Story\n\n*Who wants this, what they want, and why.*\n\n## Acceptance criteria\n\n*No acceptance criteria yet.*\n";
        return (meta, $"# {key} · {title}\n\n{StatusLine(meta, null)}\n\n{body}");
    }

    /// <summary>The <c>**Status:**</c> line the fields read as: status, owner, points, and the
    /// sprint, epic and release when set.</summary>
    public static string StatusLine(StoryMeta m, string? ownerName)
    {
        var owner = ownerName is { Length: > 0 } ? ownerName : m.Owner.Length > 0 ? m.Owner : "Unassigned";
        var parts = new List<string> { StoryStatus.Label(m.Status), "Owner: " + owner, m.Points == 1 ? "1 point" : $"{m.Points} points" };
        if (m.Sprint > 0) parts.Add("Sprint " + m.Sprint);
        if (!string.IsNullOrEmpty(m.Epic)) parts.Add("Epic " + m.Epic);
        if (!string.IsNullOrEmpty(m.Release)) parts.Add("Release " + m.Release);
        return "**Status:** " + string.Join(" · ", parts);
    }

    /// <summary>The text with its status line swapped for this one; without one, the line goes
    /// under the heading, or on top when there is no heading.</summary>
    public static string ReplaceStatusLine(string content, string line)
    {
        var lines = content.Split('\n').ToList();
        var at = lines.FindIndex(l => l.StartsWith("**Status:**"));
        if (at >= 0) { lines[at] = line; return string.Join("\n", lines); }
        var head = lines.FindIndex(l => l.StartsWith("# "));
        if (head < 0) return line + "\n\n" + content;
        lines.InsertRange(head + 1, ["", line]);
        return string.Join("\n", lines);
    }

    /// <summary>A file-name slug of the title: lower case, at most so many words and characters,
    /// joined by dashes.</summary>
    public static string FileSlug(string title, int words, int chars)
    {
        var slug = string.Join("-", SlugRx().Split(title.ToLowerInvariant()).Where(w => w.Length > 0).Take(words));
        return (slug.Length > chars ? slug[..chars] : slug).Trim('-');
    }

    /// <summary>"story" or "epic" from a file name's extension, else null.</summary>
    public static string? KindOf(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch { ".story" => "story", ".epic" => "epic", _ => null };

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*-\d+")]
    private static partial Regex KeyRx();
    [GeneratedRegex(@"^#+\s*Acceptance criteria\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex CriteriaRx();
    [GeneratedRegex(@"^\[[ xX]\]\s*")]
    private static partial Regex TaskRx();
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex SlugRx();
}

/// <summary>What a typed new-file name becomes, and the kind of file it makes.</summary>
public static class NewFile
{
    /// <summary>A name without an extension is a markdown document.</summary>
    public static string Name(string typed) => Path.HasExtension(typed) ? typed : typed + ".md";

    /// <summary>markdown, csv, board or text.</summary>
    public static string KindFor(string name) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".md" or ".mdx" => "markdown",
            ".csv" => "csv",
            ".board" => "board",
            _ => "text",
        };
}
