using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// <summary>A <c>risks[]</c> entry inline in a story row. <see cref="StoryId"/>
/// tells which story an entry came from once entries of several stories sit in
/// one list.</summary>
public sealed class Risk
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Entries missing these fields read as a medium-severity, human-sourced risk.
    /// </summary>
    public string Severity { get; set; } = "medium";
    public string Source { get; set; } = "human";
    public string? Owner { get; set; }
    public string? Mitigation { get; set; }
    public string? Review { get; set; }
    public string? StoryId { get; set; }
    /// <summary>
    /// This is a shallow copy. Every field is a string, so changing the copy leaves the original
    /// alone.
    /// </summary>
    public Risk Copy() => (Risk)MemberwiseClone();
}

/// <summary>A <c>tests[]</c> entry inline in a story row. <see cref="StoryId"/>
/// tells which story an entry came from once entries of several stories sit in
/// one list.</summary>
public sealed class TestCase
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// A test with no status reads as untested.
    /// </summary>
    public string Status { get; set; } = "untested";
    // Lenient read: a test not tied to an acceptance criterion may carry "ac": null.
    [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleInt))] public int Ac { get; set; }
    public string? StoryId { get; set; }
    /// <summary>
    /// This is a shallow copy. All fields are value types or strings, so the copy is independent.
    /// </summary>
    public TestCase Copy() => (TestCase)MemberwiseClone();
}

/// <summary>A comment on a note, stamped with when it was made.</summary>
public sealed class NoteComment
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Date is worked out from At and is never serialized. Only the millisecond number travels.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public System.DateTimeOffset Date => When.FromMillis(At);
    /// <summary>
    /// At is stored in milliseconds as a double.
    /// </summary>
    public double At { get; set; }
    public string? FileId { get; set; }
}

/// <summary>A checklist line with an owner, ticked off when done.</summary>
public sealed class ChecklistItem
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Owner { get; set; } = "";
    public bool Done { get; set; }
    /// <summary>
    /// This is a shallow copy. Strings and the bool make it independent of the original.
    /// </summary>
    public ChecklistItem Copy() => (ChecklistItem)MemberwiseClone();
}

/// <summary>A question a human still owes the build — a decision that isn't in
/// the prompt, an account that doesn't exist yet.</summary>
public sealed class Question
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string From { get; set; } = "";
    public string Ask { get; set; } = "";
    public string? Answer { get; set; }
    /// <summary>
    /// A question read without a status counts as open.
    /// </summary>
    public string Status { get; set; } = "open";
    /// <summary>The note this question was raised from, and what it blocks.</summary>
    public string? FileId { get; set; }
    public string? Blocks { get; set; }
}

public sealed class Milestone
{
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>A design the build expected that never arrived. <see cref="Key"/>
/// identifies the need, and <see cref="Frame"/> which render the page sits on.</summary>
public sealed class DesignNeed
{
    public string? Key { get; set; }
    public string StoryId { get; set; } = "";
    public string Need { get; set; } = "";
    public string? Frame { get; set; }
    /// <summary>
    /// A design need read without a state counts as missing.
    /// </summary>
    public string State { get; set; } = "missing";
}

public sealed class DeployEnvironment
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string When { get; set; } = "";
    public string State { get; set; } = "";
}
