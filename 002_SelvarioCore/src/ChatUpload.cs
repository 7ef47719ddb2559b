/*
 * Describes where a chat upload should land and one upload tray entry, and converts both to and
 * from JSON. UploadTarget writes either a newFolder or a folderId key, and when reading, newFolder
 * wins over folderId. ChatUpload.From reads the known keys and also keeps a deep copy of the whole
 * source object. ToJson starts from that copy and overwrites the known keys, so keys this class
 * does not model survive a round trip.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// <summary>Where an upload should land — an existing folder, the root, or a new folder.</summary>
public sealed record UploadTarget(string? FolderId, string? NewFolder = null)
{
    /// <summary>
    /// FolderId and NewFolder are both null, so this serializes as {"folderId": null}, and by
    /// record equality it equals In(null).
    /// </summary>
    public static readonly UploadTarget Root = new((string?)null);

    public static UploadTarget In(string? folderId) => new(folderId);

    public static UploadTarget Make(string name) => new((string?)null, name);

    /// <summary>
    /// NewFolder takes precedence, so a target with both values set serializes with only the
    /// newFolder key.
    /// </summary>
    public JsonObject ToJson() => NewFolder is { } name
        ? new JsonObject { ["newFolder"] = name }
        : new JsonObject { ["folderId"] = FolderId };

    /// <summary>
    /// A node that is not an object gives null. An object with neither key gives In(null), which
    /// equals Root.
    /// </summary>
    public static UploadTarget? From(JsonNode? n) => n is not JsonObject o
        ? null
        : Json.Str(o, "newFolder") is { } name
            ? Make(name)
            : In(Json.Str(o, "folderId"));
}

/// <summary>One file in the chat card's upload tray.</summary>
public sealed class ChatUpload
{
    private static readonly string[] TextExtensions = ["md", "mdx", "txt", "csv", "json", "yml", "yaml"];

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Mime { get; set; } = "application/octet-stream";

    /// <summary>"reading" · "needsTarget" · "uploading" · "consumed" · "imported" · "failed".</summary>
    public string Status { get; set; } = "reading";

    public string? Summary { get; set; }
    public UploadTarget? Suggestion { get; set; }
    public List<UploadTarget> Options { get; set; } = new();
    public UploadTarget? Picked { get; set; }
    public bool? Auto { get; set; }
    public string? NodeId { get; set; }
    public string? BlobKey { get; set; }

    /// <summary>A path chip pasted into the composer, not an uploaded file.</summary>
    public string? Text { get; set; }

    /// <summary>
    /// Values below 1 MiB are rounded to whole KB with a floor of 1, so 0 gives "1 KB" and 1500
    /// gives "1 KB". 1572864 gives "1.5 MB".
    /// </summary>
    public string SizeLabel => Size < 1048576
        ? $"{Math.Max(1, (int)Math.Round(Size / 1024.0))} KB"
        : $"{Size / 1048576.0:0.0} MB";

    /// <summary>Unknown keys are kept verbatim in <see cref="ToJson"/>.</summary>
    private JsonObject rest = new();

    /// <summary>
    /// The extension is compared without its dot and in lowercase, so "notes.MD" matches "md". The
    /// 400,000-byte cap applies to matched extensions and text/ MIME types alike.
    /// </summary>
    public static bool IsText(string name, string mime, long size) =>
        (TextExtensions.Contains(Path.GetExtension(name).TrimStart('.').ToLowerInvariant())
         || mime.StartsWith("text/")) && size <= 400_000;

    public static ChatUpload? From(JsonNode? n)
    {
        // An entry without an id is rejected as a whole and returns null.
        if (n is not JsonObject o || Json.Str(o, "id") is not { } id) return null;
        // Size is parsed from the node's JSON text, so 2048.7 becomes 2048. A quoted string fails
        // to parse and becomes 0. Options entries that are not objects are dropped.
        var u = new ChatUpload
        {
            Id = id,
            Name = Json.Str(o, "name") ?? "",
            Size = double.TryParse(o["size"]?.ToJsonString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var s) ? (long)s : 0,
            Mime = Json.Str(o, "mime") ?? "application/octet-stream",
            Status = Json.Str(o, "status") ?? "reading",
            Summary = Json.Str(o, "summary"),
            Suggestion = UploadTarget.From(o["suggestion"]),
            Options = (o["options"] as JsonArray ?? [])
                .Select(UploadTarget.From)
                .OfType<UploadTarget>()
                .ToList(),
            Picked = UploadTarget.From(o["picked"]),
            Auto = Json.Bool(o, "auto"),
            NodeId = Json.Str(o, "nodeId"),
            BlobKey = Json.Str(o, "blobKey"),
            Text = Json.Str(o, "text"),
        };
        // The copy includes the known keys as well, but ToJson overwrites or removes each of them.
        u.rest = (JsonObject)o.DeepClone();
        return u;
    }

    public JsonObject ToJson()
    {
        // The clone is needed because a JsonNode can have only one parent, and it keeps rest
        // unchanged across repeated calls.
        var o = (JsonObject)rest.DeepClone();
        o["id"] = Id;
        o["name"] = Name;
        o["size"] = Size;
        o["mime"] = Mime;
        o["status"] = Status;
        // Options is always written, as an empty array when there are none.
        o["options"] = new JsonArray([.. Options.Select(t => t.ToJson())]);
        // Optional keys that are null are removed rather than written, so a stale value copied
        // from rest cannot survive.
        Set(o, "summary", Summary);
        Set(o, "suggestion", Suggestion?.ToJson());
        Set(o, "picked", Picked?.ToJson());
        Set(o, "auto", Auto);
        Set(o, "nodeId", NodeId);
        Set(o, "blobKey", BlobKey);
        Set(o, "text", Text);
        return o;
    }

    private static void Set(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key);
        else o[key] = value;
    }
}
