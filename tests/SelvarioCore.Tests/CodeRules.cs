/*
 * Pins CodeBox and CodeSession rules with examples: how a story title is picked from its text,
 * file name or key, how a branch name is built from a key and title, how many sessions each plan
 * allows, and how a session's elapsed time is worded.
 */
namespace Selvario.Core.Tests;

public class CodeRules
{
    /// <summary>
    /// The cases show a fallback chain. A top-level heading naming the key wins, then any top-level
    /// heading, then the file name with the key stripped or its extension dropped, then the key
    /// itself. Indented and second-level headings do not count, and "# ABC-12 -" falls through an
    /// empty heading and an empty stripped name to the key.
    /// </summary>
    [Theory]
    [InlineData("# ABC-12: Login\n", "x.story", "Login")]
    [InlineData("Intro\n# abc-12 · Log in\r\n", null, "Log in")]       // key matched in any case
    [InlineData("# Other title", "x.story", "Other title")]
    [InlineData("## Sub\n  # Indented", "ABC-12-user-login.story", "user login")]
    [InlineData("# ABC-12 -", "ABC-12.md", "ABC-12")]                   // empty heading, empty file name
    [InlineData("", "notes.md", "notes")]
    [InlineData("", null, "ABC-12")]
    public void StoryTitle(string text, string? name, string expected)
        => Assert.Equal(expected, CodeBox.StoryTitle(text, name, "ABC-12"));

    /// <summary>
    /// Titles are lowercased, and runs of anything but ASCII letters and digits become one dash, so
    /// "Café   menu" gives caf-menu. The slug is cut to 40 characters with trailing dashes trimmed,
    /// and an empty slug leaves just the prefix and key.
    /// </summary>
    [Theory]
    [InlineData("Fix: Log-in!", "selvario/ABC-1-fix-log-in")]
    [InlineData("  Café   menu", "selvario/ABC-1-caf-menu")]
    [InlineData("!!!", "selvario/ABC-1")]
    [InlineData("", "selvario/ABC-1")]
    [InlineData("aaaaaaaaa bbbbbbbbb ccccccccc ddddddddd eeee", "selvario/ABC-1-aaaaaaaaa-bbbbbbbbb-ccccccccc-ddddddddd")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "selvario/ABC-1-aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void BranchFor(string title, string expected) => Assert.Equal(expected, CodeBox.BranchFor("ABC-1", title));

    [Theory]
    [InlineData("team", 2)]
    [InlineData("pro", 5)]
    [InlineData("internal", 5)]
    [InlineData(null, 1)]
    public void Concurrency(string? plan, int expected) => Assert.Equal(expected, CodeBox.Concurrency(plan));

    /// <summary>
    /// A finished time replaces the given now. A +01:00 offset puts 11:00:29 local only 29 seconds
    /// after the 10:00 UTC start, which still reads 0 min.
    /// </summary>
    [Theory]
    [InlineData("2025-01-01T12:05:00Z", 0, "2 h 5 min")]   // finished: now is ignored
    [InlineData(null, 45, "45 min")]
    [InlineData(null, 60, "1 h 0 min")]
    [InlineData(null, -10, "0 min")]                       // clock skew clamps to 0
    [InlineData("2025-01-01T11:00:29+01:00", 0, "0 min")]  // offsets are honoured
    public void Duration(string? finished, int minutesLater, string expected)
    {
        var s = new CodeSession { CreatedAt = "2025-01-01T10:00:00Z", FinishedAt = finished };
        Assert.Equal(expected, s.Duration(new DateTimeOffset(2025, 1, 1, 10, 0, 0, TimeSpan.Zero).AddMinutes(minutesLater)));
    }
}
