/*
 * Describes each connector that can be set up, as a fixed list of records with a display name,
 * maker, sign-in kind, description, brand key and optional token help. Of finds an entry by its
 * Id. Guide maps an Id to the help-article slug for its setup panel, and gives null for any Id it
 * does not list, such as figma-edit.
 */
namespace Selvario.Core;

/// <summary>
/// In the listed entries, Auth is one of oauth, token, none or app. TokenHint and TokenLink are set
/// on just two entries. Personal is true only on figma-edit, where it is passed as a named argument
/// after two explicit nulls.
/// </summary>
public sealed record ConnectorProvider(string Id, string Name, string By, string Auth, string Blurb,
    string Brand, string? TokenHint = null, string? TokenLink = null, bool Personal = false)
{
    /// <summary>
    /// The Ids in this list are distinct, so Of finds at most one entry for each Id.
    /// </summary>
    public static readonly IReadOnlyList<ConnectorProvider> All = new[]
    {
        new ConnectorProvider("atlassian", "Jira & Confluence", "Atlassian", "oauth",
            "Search, create and update Jira issues; read, create and update Confluence pages.", "atlassian",
            "Create it with all scopes at id.atlassian.com → Security → API tokens → Create API token with scopes → Atlassian MCP V2. Your Atlassian admin must allow API tokens for the Rovo MCP server.",
            "https://id.atlassian.com/manage-profile/security/api-tokens"),
        new ConnectorProvider("figma", "Figma", "Figma", "token",
            "Read-only, for the whole team: Selvario reads designs, frames and variables, and checks them against the UX spec and stories.", "figma",
            "A Figma personal access token (starts with figd_): Figma → Settings → Security → Personal access tokens. Selvario sees what that account can see.",
            "https://help.figma.com/hc/en-us/articles/8085703771159-Manage-personal-access-tokens"),
        new ConnectorProvider("figma-edit", "Figma editing", "Figma", "none",
            "Lets Selvario edit designs in your own Figma, under your name, when you ask. You pair your Figma plugin once; no token.", "figma", null, null, Personal: true),
        new ConnectorProvider("linear", "Linear", "Linear", "oauth", "Issues, projects and cycles.", "linear"),
        new ConnectorProvider("notion", "Notion", "Notion", "oauth", "Search, read and write pages and databases.", "notion"),
        new ConnectorProvider("sentry", "Sentry", "Sentry", "oauth", "Errors and issues from production, for QA and DevOps.", "sentry"),
        new ConnectorProvider("github", "GitHub", "GitHub", "app",
            "Follows pushes and pull requests, links them to stories and keeps their status current. With coding switched on, Selvario also opens draft pull requests.", "github"),
        new ConnectorProvider("azdo", "Azure DevOps", "Microsoft", "app",
            "Follows pushes and pull requests in Azure Repos, links them to stories and keeps their status current. With coding switched on, Selvario also opens draft pull requests.", "azuredevops"),
        new ConnectorProvider("gitlab", "GitLab", "GitLab", "app",
            "Follows pushes and merge requests on gitlab.com or your own GitLab, links them to stories and keeps their status current. With coding switched on, Selvario also opens draft merge requests.", "gitlab"),
    };

    /// Help-articles guide slug for the setup panel.
    public string? Guide => Id switch
    {
        "atlassian" => "jira-confluence",
        "linear" or "notion" or "sentry" => "linear-notion-sentry",
        "github" => "github",
        "gitlab" => "gitlab",
        "azdo" => "azure-devops",
        "figma" => "figma",
        _ => null,
    };

    /// <summary>
    /// Matching is an exact, case-sensitive comparison, and an unknown Id gives null.
    /// </summary>
    public static ConnectorProvider? Of(string id) => All.FirstOrDefault(p => p.Id == id);
}
