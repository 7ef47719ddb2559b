/*
 * Checks ChatUpload, the JSON entry for a file sent in the chat, and UploadTarget, the place such
 * a file should go. From reads an entry into typed fields, and ToJson writes it back while keeping
 * keys the type does not model. The static helpers decide whether a file counts as text and how
 * its size is shown. Entry is the one sample used by the first three tests.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core.Tests;

public class UploadRules
{
    /// <summary>
    /// The options array mixes a root target, a new-folder target and a bare number. The size is
    /// written as a double, and "extra" is a key with no matching property.
    /// </summary>
    const string Entry = """
        {"id":"u1","name":"Notes.md","size":2048.0,"mime":"text/markdown","status":"needsTarget",
         "summary":"Meeting notes","suggestion":{"folderId":"f1"},"options":[{"folderId":null},{"newFolder":"Docs"},7],
         "picked":{"newFolder":"Docs"},"auto":true,"extra":{"keep":[1,2]}}
        """;

    [Fact]
    public void FromReadsEveryField()
    {
        // From returns null for unusable input, hence the null-forgiving operator. The double
        // 2048.0 is read as the long 2048.
        var u = ChatUpload.From(JsonNode.Parse(Entry))!;
        Assert.Equal(("u1", "Notes.md", 2048L, "needsTarget", "Meeting notes"), (u.Id, u.Name, u.Size, u.Status, u.Summary));
        Assert.Equal(UploadTarget.In("f1"), u.Suggestion);
        Assert.Equal([UploadTarget.Root, UploadTarget.Make("Docs")], u.Options); // the non-object option is dropped
        Assert.Equal((UploadTarget.Make("Docs"), (bool?)true), (u.Picked, u.Auto));
    }

    [Fact]
    public void RoundTripKeepsUnknownKeys()
    {
        var source = JsonNode.Parse(Entry)!;
        var back = ChatUpload.From(source)!.ToJson();
        Assert.True(JsonNode.DeepEquals(source["extra"], back["extra"]));
        Assert.Equal(2048L, back["size"]!.GetValue<long>());
        // The count is two, not three, because the bare number option that was dropped on reading
        // is not written back.
        Assert.Equal(2, back["options"]!.AsArray().Count);
        Assert.True(JsonNode.DeepEquals(source["picked"], back["picked"]));
    }

    [Fact]
    public void ClearedFieldsAreRemoved()
    {
        var u = ChatUpload.From(JsonNode.Parse(Entry))!;
        (u.Summary, u.Picked, u.Auto) = (null, null, null);
        // Clearing a property removes its key from the output instead of writing null, and the
        // untouched suggestion stays.
        var o = u.ToJson();
        Assert.False(o.ContainsKey("summary"));
        Assert.False(o.ContainsKey("picked"));
        Assert.False(o.ContainsKey("auto"));
        Assert.True(o.ContainsKey("suggestion"));
    }

    /// <summary>
    /// From needs an object with a string id: a missing id, a numeric id, an array and JSON null
    /// all give null.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"a.md"}""")]
    [InlineData("""{"id":7}""")]
    [InlineData("""[{"id":"u1"}]""")]
    [InlineData("null")]
    public void EntriesWithoutIdAreNull(string json) => Assert.Null(ChatUpload.From(JsonNode.Parse(json)));

    /// <summary>
    /// A .md extension counts whatever its case and even with a generic mime. A name without an
    /// extension counts when the mime is text/plain, and an image does not. The limit of 400,000
    /// bytes is inclusive.
    /// </summary>
    [Theory]
    [InlineData("Notes.MD", "application/octet-stream", 10, true)]
    [InlineData("readme", "text/plain", 10, true)]
    [InlineData("photo.png", "image/png", 10, false)]
    [InlineData("a.md", "text/markdown", 400_000, true)]
    [InlineData("a.md", "text/markdown", 400_001, false)]
    public void IsText(string name, string mime, long size, bool expected)
        => Assert.Equal(expected, ChatUpload.IsText(name, mime, size));

    /// <summary>
    /// Below a megabyte the label is whole kilobytes: 0 shows as 1 KB, and 1536 bytes (1.5 KB)
    /// shows as 2 KB. From a megabyte up it keeps one decimal, so 1572864 is 1.5 MB and 1048576 is
    /// 1.0 MB.
    /// </summary>
    [Theory]
    [InlineData(0, "1 KB")]
    [InlineData(1536, "2 KB")]
    [InlineData(1572864, "1.5 MB")]
    [InlineData(1048576, "1.0 MB")]
    public void SizeLabel(long size, string expected) => Assert.Equal(expected, new ChatUpload { Size = size }.SizeLabel);

    [Fact]
    public void TargetJsonRoundTrips()
    {
        // Root writes folderId as an explicit null, which is what tells it apart from other shapes
        // when read back. A node that is not an object reads as null.
        Assert.Equal("""{"folderId":null}""", UploadTarget.Root.ToJson().ToJsonString());
        Assert.Equal(UploadTarget.Root, UploadTarget.From(UploadTarget.Root.ToJson()));
        Assert.Equal(UploadTarget.In("f1"), UploadTarget.From(UploadTarget.In("f1").ToJson()));
        Assert.Equal(UploadTarget.Make("New"), UploadTarget.From(UploadTarget.Make("New").ToJson()));
        Assert.Equal("""{"newFolder":"N"}""", new UploadTarget("f1", "N").ToJson().ToJsonString()); // new folder wins
        Assert.Null(UploadTarget.From(JsonValue.Create("f1")));
    }
}
