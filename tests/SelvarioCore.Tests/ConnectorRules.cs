/*
 * Pins how a Connector decides which tools need approval and which brand key it shows. A tool is
 * read-only unless its name holds a write word, and an explicit read-only hint overrides the name
 * either way. The brand comes from a preset provider, or for custom ones from words in the server
 * URL and display name.
 */
namespace Selvario.Core.Tests;

public class ConnectorRules
{
    /// <summary>
    /// Write words count only as whole words inside camel-case or snake-case names, so createIssue
    /// and create_issue match while getSettings and listPRs do not.
    /// </summary>
    [Theory]
    [InlineData("createIssue", null, false)]
    [InlineData("create_issue", null, false)]
    [InlineData("getSettings", null, true)]   // "settings" is not the word "set"
    [InlineData("listPRs", null, true)]
    [InlineData("frobnicate", null, true)]    // no write word in the name
    [InlineData("deleteEverything", true, true)] // the hint wins either way
    [InlineData("getIssue", false, false)]
    public void IsReadOnly(string name, bool? hint, bool expected)
    {
        var tool = new Connector.Tool { Name = name, Annotations = hint is null ? null : new Connector.ToolHints { ReadOnlyHint = hint } };
        Assert.Equal(expected, Connector.IsReadOnly(tool));
    }

    /// <summary>
    /// Only search passes IsReadOnly here, so createPage and set_status make the count of 2.
    /// </summary>
    [Fact]
    public void WriteToolsCountsTheOnesNeedingApproval()
    {
        var c = new Connector { Tools = [new() { Name = "search" }, new() { Name = "createPage" }, new() { Name = "set_status" }] };
        Assert.Equal(2, c.WriteTools);
    }

    /// <summary>
    /// A preset provider maps straight to its key, ignoring URL and name, with azdo giving
    /// azuredevops. Custom ones are matched on URL and name together, a name naming both tracker
    /// and wiki gives the combined key, and mcp is the fallback when no word matches.
    /// </summary>
    [Theory]
    [InlineData("figma", "", "My Jira", "figma")]                              // preset wins
    [InlineData("azdo", "", "", "azuredevops")]
    [InlineData("custom", "https://acme.atlassian.net/jira/mcp", "", "jira")]
    [InlineData("custom", "", "Team Confluence", "confluence")]
    [InlineData("custom", "https://x.example", "Jira and Confluence", "atlassian")]
    [InlineData("custom", "https://mcp.atlassian.com/v1", "", "atlassian")]
    [InlineData("custom", "https://dev.azure.com/org", "", "azuredevops")]
    [InlineData("custom", "", "Azure DevOps boards", "azuredevops")]
    [InlineData("custom", "", "Linear issues via GitHub", "linear")]          // first listed word wins
    [InlineData("custom", "https://tools.example.com", "Internal", "mcp")]
    public void Brand(string provider, string url, string name, string expected)
        => Assert.Equal(expected, new Connector { Provider = provider, ServerUrl = url, Name = name }.Brand);
}
