/*
 * Checks ProjectLink, which reads the workspace, project and remaining path segments from links of
 * the form /p/workspace/project/..., and builds web links that parse back to the same value.
 */
namespace Selvario.Core.Tests;

public class LinkRules
{
    /// <summary>
    /// For the app scheme the host counts as the first segment. Escapes are decoded per segment, so
    /// %2F stays inside the project name instead of splitting the path.
    /// </summary>
    [Theory]
    [InlineData("https://selvario.app/p/ws/project/a/b", "ws", "project", "a/b")]
    [InlineData("https://selvario.app/p/ws/project", "ws", "project", "")]
    [InlineData("selvario://p/ws/project/board", "ws", "project", "board")] // host is the first segment
    [InlineData("selvario:///p/ws/project", "ws", "project", "")]
    [InlineData("https://selvario.app/p/my%20space/pr%2Fj/a%20b", "my space", "pr/j", "a b")]
    public void Parse(string url, string ws, string project, string path)
    {
        var link = ProjectLink.Parse(new Uri(url))!;
        Assert.Equal((ws, project), (link.Workspace, link.Project));
        Assert.Equal(path.Split('/', StringSplitOptions.RemoveEmptyEntries), link.Path);
    }

    /// <summary>
    /// Fewer than two names after p, another first segment, or a web host that happens to be p all
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("https://selvario.app/p/ws")]
    [InlineData("https://selvario.app/q/ws/project")]
    [InlineData("https://selvario.app/")]
    [InlineData("selvario://q/ws/project")]
    [InlineData("https://p/ws/project")] // a web host is not a segment
    public void NotAProjectLink(string url) => Assert.Null(ProjectLink.Parse(new Uri(url)));

    /// <summary>
    /// The round trip covers a space and a slash inside names, which must be escaped for the parse
    /// to match.
    /// </summary>
    [Fact]
    public void WebLinkParsesBackToTheSame()
    {
        var link = new ProjectLink("my space", "pr/j", ["a b"]);
        Assert.Equal(link, ProjectLink.Parse(link.Web("https://selvario.app")));
    }
}
