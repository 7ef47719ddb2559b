using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvario.Core;

// ════════════════════════════════════════════════════════════════════════════
// Selvario's own page address, read from a web link or the app scheme.
// ════════════════════════════════════════════════════════════════════════════

public sealed record ProjectLink(string Workspace, string Project, IReadOnlyList<string> Path)
{
    /// <summary>Reads any Selvario link into its parts. A project page is
    /// <c>/p/{workspace}/{project}/{then the project's own path}</c>. A link in the
    /// application scheme carries the same address, with its host standing for
    /// the first segment.</summary>
    public static ProjectLink? Parse(Uri url)
    {
        var parts = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToList();
        if (url.Scheme == "selvario" && url.Host.Length > 0) parts.Insert(0, url.Host);
        // Anything shorter than p/workspace/project, or not starting with "p", is not a project
        // link.
        if (parts.Count < 3 || parts[0] != "p") return null;
        return new ProjectLink(parts[1], parts[2], parts.Skip(3).ToList());
    }

    /// <summary>
    /// Path is compared item by item. A record's default equality would compare the list reference,
    /// so two parses of the same link would differ.
    /// </summary>
    public bool Equals(ProjectLink? o) =>
        o is not null && Workspace == o.Workspace && Project == o.Project && Path.SequenceEqual(o.Path);
    /// <summary>
    /// The hash joins Path with "/", which stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Workspace, Project, string.Join("/", Path));

    /// <summary>The web address of the same page on the given site.</summary>
    public Uri Web(string site) =>
        new($"{site}/p/{string.Join("/", new[] { Workspace, Project }.Concat(Path).Select(Uri.EscapeDataString))}");
}
