/*
 * Exercises the lenient JSON readers: the Int extension, which takes only JSON numbers and rounds
 * them, and Json.Read, which yields the type's default on a mismatch and accepts numbers written
 * as strings.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core.Tests;

public class JsonRules
{
    /// <summary>
    /// -2.6 rounds to -3, while a quoted number, a missing key or an array root all give null
    /// rather than a guess.
    /// </summary>
    [Theory]
    [InlineData("""{"n":7}""", 7)]
    [InlineData("""{"n":2.5}""", 2)] // banker's rounding
    [InlineData("""{"n":3.5}""", 4)]
    [InlineData("""{"n":-2.6}""", -3)]
    [InlineData("""{"n":"7"}""", null)]
    [InlineData("""{"m":7}""", null)]
    [InlineData("""[7]""", null)]
    public void Int(string json, int? expected) => Assert.Equal(expected, JsonNode.Parse(json).Int("n"));

    /// <summary>
    /// An object where a list is expected, text where a number is expected, and a null node all
    /// give the default: null for reference types and 0 for int.
    /// </summary>
    [Fact]
    public void ReadGivesDefaultForNullOrMismatchedJson()
    {
        Assert.Null(Json.Read<List<SprintRecord>>(JsonNode.Parse("""{"number":1}""")));
        Assert.Null(Json.Read<SprintRecord>(JsonNode.Parse("""{"number":"one"}""")));
        Assert.Null(Json.Read<StoryMeta>(null));
        Assert.Equal(0, Json.Read<int>(JsonNode.Parse("\"x\"")));
    }

    [Fact]
    public void ReadAcceptsNumbersWrittenAsStrings()
        => Assert.Equal(3, Json.Read<SprintRecord>(JsonNode.Parse("""{"Number":"3"}"""))!.Number);

    /// <summary>
    /// Quoted or decimal points are rounded, so "2.6" gives 3. Unreadable text, null, objects and
    /// arrays give 0 instead of failing the whole read.
    /// </summary>
    [Theory]
    [InlineData("\"3\"", 3)]
    [InlineData("\"2.6\"", 3)]
    [InlineData("\"lots\"", 0)]
    [InlineData("2.0", 2)]
    [InlineData("5", 5)]
    [InlineData("null", 0)]
    [InlineData("""{"a":[1,2]}""", 0)]
    [InlineData("[1,{\"b\":2}]", 0)]
    public void StoryPointsReadLeniently(string points, int expected)
    {
        // Keys on both sides of the odd value must still be read.
        var meta = Json.Read<StoryMeta>(JsonNode.Parse($$"""{"key":"BO-1","points":{{points}},"status":"done","sprint":"4"}"""));
        Assert.Equal(("BO-1", expected, "done", 4), (meta!.Key, meta.Points, meta.Status, meta.Sprint));
    }
}
