/*
 * Holds per-project copies of a project model's files, versions, chat, activity, facts, records
 * and unread count, for one user at a time. Keep stores a copy, Get hands it back only to the same
 * user, and Clear forgets everything. Every read or write of the snapshots and the owner takes a
 * lock on the dictionary.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core;

public static class ProjectCache
{
    public sealed record Snapshot(
        Dictionary<string, FileRow> Files,
        Dictionary<string, List<Version>> Versions,
        List<ChatMessage> Chat,
        List<Activity> Activity,
        JsonObject Facts,
        Dictionary<string, Dictionary<string, JsonNode>> Records,
        int Unread);

    private static readonly Dictionary<string, Snapshot> snapshots = [];
    private static string owner = "";
    public static readonly HashSet<string> Fetching = [];

    public static Snapshot? Get(string meId, string projectId)
    {
        lock (snapshots) return meId == owner ? snapshots.GetValueOrDefault(projectId) : null;
    }

    public static void Keep(ProjectModel m)
    {
        lock (snapshots)
        {
            // When another user keeps a snapshot, all earlier snapshots are dropped, so Get never
            // returns one user's data to another.
            if (owner != m.MeId) { snapshots.Clear(); owner = m.MeId; }
            // The collections are copied and facts are deep-cloned, so adding or removing entries
            // in the model later leaves the snapshot as it was. Chat messages still streaming are
            // left out.
            snapshots[m.Project.Id] = new Snapshot(
                new Dictionary<string, FileRow>(m.Files),
                m.Versions.ToDictionary(k => k.Key, k => k.Value.ToList()),
                m.Chat.Where(c => !c.Streaming).ToList(),
                [.. m.Activity],
                (JsonObject)m.Facts.DeepClone(),
                m.Records.ToDictionary(k => k.Key, k => new Dictionary<string, JsonNode>(k.Value)),
                m.Unread);
        }
    }

    public static void Clear()
    {
        lock (snapshots) { snapshots.Clear(); owner = ""; }
    }
}
