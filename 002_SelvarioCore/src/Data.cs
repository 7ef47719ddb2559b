/*
 * Holds the JSON-shaped records for projects, files, stories, versions, chat lines, live reply
 * frames and activity entries, each with [JsonIgnore] views that work out their values from the
 * stored fields on every read. Raw JsonNode fields stay the source of truth: Story, Cards and
 * Attachments are parsed again on each access, and Story writes back only through its setter.
 * Observable is a base for state that posts a coalesced Changed event to the context captured at
 * construction, or to the static Main context otherwise. Copy methods use MemberwiseClone, so
 * lists and JsonNodes stay shared between an original and its copy.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selvario.Core;

/// <summary>A project.</summary>
public sealed class Project
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Key { get; set; }
    public string? Color { get; set; }
    public string? LogoPath { get; set; }
    public string? WorkspaceId { get; set; }
    public string? CreatedAt { get; set; }

    [JsonPropertyName("project_members")] public List<Member> Members { get; set; } = new();

    /// Public logo URL, or null when the project has none.
    [JsonIgnore]
    public Uri? Logo => Backend.Image("project-logos", LogoPath);

    /// <summary>
    /// Scans Members in order and returns the first entry whose PersonId matches, or null when none
    /// does.
    /// </summary>
    public Member? Member(string personId) => Members.FirstOrDefault(m => m.PersonId == personId);
}

/// <summary>A project file or folder. Body stays as raw JSON.</summary>
public sealed class FileRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "file";          // file | folder
    public string? ParentId { get; set; }
    public string? Kind { get; set; }
    public string? DocRole { get; set; }
    [JsonPropertyName("story")] public JsonNode? StoryJson { get; set; }
    public JsonNode? Body { get; set; }
    public JsonNode? Source { get; set; }
    public List<string>? Feeds { get; set; }

    [JsonIgnore] public StoryMeta? Story
    {
        // Parses StoryJson on every read, and only when it is a JsonObject; null or any other node
        // kind gives null. Each read returns a fresh StoryMeta, so changes to it take effect only
        // once it is assigned back through the setter.
        get => StoryJson is JsonObject ? Json.Read<StoryMeta>(StoryJson) : null;
        set => StoryJson = value == null ? null : Json.Node(value);
    }

    [JsonIgnore] public bool IsFolder => Type == "folder";
    /// <summary>
    /// Parses the story JSON again on each call, so it is null-safe: a row without story metadata
    /// is not an epic.
    /// </summary>
    [JsonIgnore] public bool IsEpic => Story?.Type == "epic";

    public string? BodyString(string key) => Json.Str(Body, key);

    /// A shallow copy.
    public FileRow Copy() => (FileRow)MemberwiseClone();
}

/// <summary>Story metadata of a file row.</summary>
public sealed class StoryMeta
{
    public string Key { get; set; } = "";
    public string Status { get; set; } = "ready";
    public string Owner { get; set; } = "";
    [JsonConverter(typeof(FlexibleInt))] public int Points { get; set; }
    [JsonConverter(typeof(FlexibleInt))] public int Sprint { get; set; }
    public string? Note { get; set; }
    public string? Type { get; set; }                   // story | epic
    public string? Epic { get; set; }
    public string? Release { get; set; }

    [JsonIgnore] public bool IsEpic => Type == "epic";
    /// <summary>
    /// Every field here is a string or an int, so this shallow copy shares nothing mutable with the
    /// original.
    /// </summary>
    public StoryMeta Copy() => (StoryMeta)MemberwiseClone();
    /// <summary>A bug's severity: high, medium or low; stories other than bugs have none.</summary>
    public string? Severity { get; set; }
}

/// <summary>A file version.</summary>
public sealed class Version
{
    public string FileId { get; set; } = "";
    public string Status { get; set; } = "draft";
    [JsonPropertyName("v")] public int VersionNumber { get; set; }
    public string? Content { get; set; }
    public string? Note { get; set; }
    public string? Author { get; set; }
    public string? Date { get; set; }
    public JsonNode? BuiltFrom { get; set; }

    /// <summary>
    /// Never null: a version without content reads as empty text.
    /// </summary>
    [JsonIgnore] public string Text => Content ?? "";
    [JsonIgnore] public bool IsDraft => Status == "draft";
}

/// <summary>A typed part of an assistant reply.</summary>
public sealed record ReplyBlock(
    [property: JsonPropertyName("k")] string Kind,
    [property: JsonPropertyName("t")] string Text);

/// <summary>A card attached to a chat line.</summary>
public abstract record ChatCard
{
    /// <summary>
    /// Picks a card by its "type" string. For drafts, missing strings become "" and a missing "v"
    /// leaves VersionNumber null. For choices, null options become "". An "upload" without an
    /// uploadId falls through to Other, as do unknown and missing types. A missing or non-array
    /// list gives an empty card list rather than null.
    /// </summary>
    public static ChatCard Parse(JsonNode? n) => Json.Str(n, "type") switch
    {
        "drafts" => new Drafts((n?["files"] as JsonArray ?? new JsonArray())
            .Select(f => new DraftRef(Json.Str(f, "fileId") ?? "", Json.Str(f, "path") ?? "", Json.Int(f, "v"), Json.Str(f, "kind") ?? ""))
            .ToList()),
        "choices" => new Choices((n?["options"] as JsonArray ?? new JsonArray())
            .Select(o => o?.GetValue<string>() ?? "")
            .ToList()),
        "upload" when Json.Str(n, "uploadId") is { } uploadId => new Upload(uploadId),
        _ => new Other(),
    };

    public sealed record DraftRef(string FileId, string Path, int? VersionNumber, string Kind);

    public sealed record Drafts(IReadOnlyList<DraftRef> Files) : ChatCard;

    public sealed record Choices(IReadOnlyList<string> Options) : ChatCard;

    public sealed record Upload(string UploadId) : ChatCard;

    public sealed record Other : ChatCard;
}

/// <summary>A chat line, bubble-shaped: <c>{id, text, at, owner_id, role, cards?, attachments?}</c>.
/// The assistant's steps and typed reply blocks live here once the line is saved.</summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Role { get; set; } = "user";
    [JsonPropertyName("at")] public string Timestamp { get; set; } = "";
    public string? Text { get; set; }
    public List<string>? Steps { get; set; }
    public List<ReplyBlock>? Blocks { get; set; }
    [JsonPropertyName("cards")] public JsonArray? CardsJson { get; set; }
    [JsonPropertyName("attachments")] public JsonArray? AttachmentsJson { get; set; }
    public bool Streaming { get; set; }

    /// <summary>
    /// Builds a new list from CardsJson on every access, so mutating the result does not change the
    /// message.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<ChatCard> Cards =>
        CardsJson?.Select(ChatCard.Parse).ToList() ?? new List<ChatCard>();

    /// <summary>
    /// OfType&lt;string&gt; drops attachment entries with no uploadId, so this list can be shorter
    /// than AttachmentsJson.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<string> Attachments =>
        AttachmentsJson?.Select(a => Json.Str(a, "uploadId")).OfType<string>().ToList() ?? new List<string>();

    [JsonIgnore] public DateTimeOffset Date => When.Parse(Timestamp);
    [JsonIgnore] public bool IsUser => Role == "user";
    /// A shallow copy.
    public ChatMessage Copy() => (ChatMessage)MemberwiseClone();
    [JsonIgnore] public bool Working => Streaming && DateTimeOffset.UtcNow - Date < TimeSpan.FromMinutes(15);
}

/// <summary>A live frame of an assistant reply in progress.</summary>
public sealed class LiveFrame
{
    public string Id { get; set; } = "";
    public int Seq { get; set; }
    public string Text { get; set; } = "";
    public List<string>? Steps { get; set; }
    public List<ReplyBlock>? Blocks { get; set; }
    public bool? Done { get; set; }
}

/// <summary>An activity feed entry.</summary>
public sealed class Activity
{
    public string Id { get; set; } = "";
    public string Who { get; set; } = "";
    public string Text { get; set; } = "";
    [JsonPropertyName("at")] public double TimeMillis { get; set; }
    public string? FileId { get; set; }

    [JsonIgnore] public DateTimeOffset Date => When.FromMillis(TimeMillis);
}

/// <summary>Base for state that raises a coalesced Changed event on its synchronization context.</summary>
public abstract class Observable
{
    /// <summary>
    /// Captured when the object is constructed. Objects built where no context is current fall back
    /// to Main, which is read at each use.
    /// </summary>
    private readonly SynchronizationContext? made = SynchronizationContext.Current;
    /// <summary>
    /// Flag that is 1 while a Changed raise is queued and not yet run.
    /// </summary>
    private int pending;

    public static SynchronizationContext? Main { get; set; }

    private SynchronizationContext? context => made ?? Main;

    public event Action? Changed;

    protected void Notify()
    {
        // Exchange returns the previous value. If a raise is already queued, this call is
        // absorbed, so three Notify calls made before the posted callback runs produce one
        // Changed.
        if (Interlocked.Exchange(ref pending, 1) == 1) return;
        if (context == null)
        {
            // With no context at all, handlers run synchronously on the caller's thread.
            RaiseChanged();
            return;
        }
        context.Post(_ => RaiseChanged(), null);
    }

    protected void OnMain(Action work)
    {
        // Runs inline when there is no context or the caller is already on it. Otherwise the work
        // is posted and runs later, after this method returns.
        if (context == null || SynchronizationContext.Current == context)
        {
            work();
            return;
        }
        context.Post(_ => work(), null);
    }

    private void RaiseChanged()
    {
        // Cleared before the handlers run, so a Notify made during or after them queues a new
        // raise instead of being absorbed.
        Interlocked.Exchange(ref pending, 0);
        Changed?.Invoke();
    }
}
