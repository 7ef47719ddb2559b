namespace Selvario.Core;

/// Dev box sizes, concurrency per plan and the naming rules shared with
/// the site.
public static class CodeBox
{
    /// <summary>
    /// Credits used when no cap is chosen for a session.
    /// </summary>
    public const int DefaultCap = 1500;

    /// How many sessions a plan may run at once.
    public static int Concurrency(string? plan) => plan switch
    {
        "team" => 2,
        "pro" or "internal" => 5,
        _ => 1,
    };

    /// <summary>
    /// A size not in Sizes gets its first letter capitalised, so "xl" reads "Xl"; an empty size
    /// stays empty.
    /// </summary>
    public static string Label(string size) =>
        Sizes.FirstOrDefault(s => s.Size == size).Label
            ?? (size.Length > 0 ? char.ToUpperInvariant(size[0]) + size[1..] : size);

    /// GitLab calls its pull requests merge requests.
    public static string PrWord(string? provider) => provider == "gitlab" ? "merge request" : "PR";
    public static string HostName(string? provider) => provider switch
    {
        "gitlab" => "GitLab",
        "azdo" => "Azure DevOps",
        _ => "GitHub",
    };

    /// Title from the story's first heading; the file name, then the key,
    /// as fallbacks.
    public static string StoryTitle(string text, string? name, string key)
    {
        // Only a line starting "# " counts, so "## Sub" and an indented "# " are skipped; lines
        // split on '\n' keep any '\r', which Trim removes.
        var line = text.Split('\n').FirstOrDefault(l => l.StartsWith("# "));
        if (line is not null)
        {
            var h = line[2..].Trim();
            // For "# ABC-12: Login", the key and the separators ' ', ':', '-', '·' are dropped,
            // giving "Login".
            if (h.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                h = h[key.Length..].Trim(' ', ':', '-', '·');
            if (h.Length > 0) return h;
        }
        // Without a usable heading, "ABC-12-user-login.story" becomes "user login"; if nothing is
        // left, the key is returned.
        var n = System.Text.RegularExpressions.Regex.Replace(name ?? key, @"\.(story|md)$", "");
        var fromFile = (n.StartsWith(key, StringComparison.OrdinalIgnoreCase) ? n[key.Length..].Trim('-') : n).Replace('-', ' ');
        return fromFile.Length > 0 ? fromFile : key;
    }

    /// The default branch: selvario/<KEY>-<slug>, the slug from the title
    /// kebab-cased.
    public static string BranchFor(string key, string title)
    {
        // Each run of characters outside a-z0-9 becomes one dash, so "Fix: Log-in!" gives
        // "fix-log-in-".
        var slug = System.Text.RegularExpressions.Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-");
        // The slug is cut to 40 characters before trimming, so a cut that ends on a dash leaves no
        // trailing dash. An all-symbol title gives just selvario/KEY.
        slug = (slug.Length > 40 ? slug[..40] : slug).Trim('-');
        return $"selvario/{key}" + (slug.Length == 0 ? "" : "-" + slug);
    }

    /// <summary>
    /// Credits are per size; Label falls back when a size has no entry here.
    /// </summary>
    public static readonly IReadOnlyList<(string Size, string Label, string Spec, int Credits)> Sizes =
        new (string, string, string, int)[] { ("small", "Small", "4 shared CPUs, 2 GB", 5), ("medium", "Medium", "2 CPUs, 4 GB", 25), ("large", "Large", "4 CPUs, 8 GB", 50) };

    /// Connector providers that host repositories.
    public static readonly HashSet<string> RepoProviders = new() { "github", "gitlab", "azdo" };
}
