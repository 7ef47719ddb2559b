namespace Selvario.Core.Tests;

public class WritesRules
{
    [Theory]
    [InlineData("Photo.png", "", "Photo.png")]
    [InlineData("Photo.png", "photo.PNG", "Photo-2.png")]   // case-insensitive
    [InlineData("a.tar.gz", "a.tar.gz", "a.tar-2.gz")]      // only the last extension
    [InlineData("name", "NAME", "name-2")]
    [InlineData("name", "name|name-2|Name-3", "name-4")]    // counts up to the first free
    public void UniqueName(string name, string taken, string expected)
        => Assert.Equal(expected, Writes.UniqueName(name, taken.Split('|', StringSplitOptions.RemoveEmptyEntries)));

    [Theory]
    [InlineData("i want to build a walking group app", "Walking group app")]
    [InlineData("We'd like to make an app. It counts steps", "App")]      // first clause, article dropped
    [InlineData("App for runners", "App for runners")]                     // connector at word 2 kept
    [InlineData("Walking group app that tracks steps", "Walking group app")]
    [InlineData("A recipe box, with tags", "Recipe box")]                  // trailing comma dropped at the cut
    [InlineData("one two three four five six seven", "One two three four five")]
    [InlineData("  ?!. ", "New project")]
    public void ProjectName(string text, string expected) => Assert.Equal(expected, Writes.ProjectName(text));
}
