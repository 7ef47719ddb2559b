using System.Text.Json.Nodes;

namespace Selvario.Core;

/// <summary>Ready-to-review proposals and answered chat messages across every project you're
/// on. A proposal is yours to act on iff its file's document role is one you may review in
/// its project.</summary>
public sealed class Inbox : Observable
{
    public List<Draft> Drafts { get; private set; } = [];
    public HashSet<string> Approving { get; } = [];
    public string? Error { get; private set; }
    public event Action<Draft>? NewDraft;    // fired for drafts that weren't there before
    public event Action<string, string, string>? Replied;  // project id, name, snippet

    private Account? account;
    private Channel? channel;
    private HashSet<string>? seen;           // id@v keys; updates fire only for new ones
    private readonly HashSet<string> writing = [];  // assistant messages mid-stream
    private CancellationTokenSource? refreshing;

    public void Start(Account a)
    {
        // Stop first so a second Start drops the old channel and any pending refresh before
        // swapping accounts.
        Stop();
        account = a;
        // A null baseline makes the next load record what exists without firing NewDraft, so
        // signing in doesn't ring for every old draft.
        seen = null;
        Refresh();
        channel = Backend.Realtime.Channel("win:inbox:" + a.MeId)
            .OnChange("file_versions", null, _ => OnMain(() => Refresh(600)))
            .OnChange("chat_messages", "owner_id=eq." + a.MeId,
                c => OnMain(() => OnChat(c)));
        channel.Subscribe();
    }

    public void Stop()
    {
        channel?.Unsubscribe();
        channel = null;
        refreshing?.Cancel();
        Drafts = [];
        writing.Clear();
        Notify();
    }

    /// <summary>Their proposal or reply would otherwise wait for the next refresh; the short
    /// delay lets an approval's own bookkeeping (status flip, log entry) land first, and
    /// bursts of triage collapse into one pass.</summary>
    public void Refresh(int delayMs = 0)
    {
        refreshing?.Cancel();
        // Each call cancels the one before, so a burst of changes ends in a single Load after the
        // last delay.
        var cts = refreshing = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delayMs, cts.Token); }
            catch { return; }
            OnMain(async () =>
            {
                // Checked again on the main thread because Stop or a newer Refresh may cancel
                // after the delay has already finished.
                if (cts.IsCancellationRequested) return;
                await Load();
            });
        });
    }

    public record Draft(Project Project, string FileId, string Name, int V, string Author, string Note)
    { public string Id => Project.Id + "/" + FileId; }

    private async Task Load()
    {
        var a = account;
        var ch = channel;
        if (a is null || a.Phase != Account.Phases.SignedIn) return;
        try
        {
            var drafts = await Backend.Db.From("file_versions")
                .Select("project_id, file_id, v, note, author, content")
                .Eq("status", "draft").Order("v", false).Get();
            var ids = drafts.Select(r => Json.Str(r, "project_id"))
                .OfType<string>().Distinct().ToList();
            var files = ids.Count == 0 ? [] : await Backend.Db.From("files")
                .Select("project_id, id, name, doc_role")
                .In("project_id", ids).Eq("kind", "markdown").Get();
            // A Stop, or a new Start, while the rows were read leaves them unused.
            if (channel != ch) return;
            var byFile = new Dictionary<string, JsonNode>();
            foreach (var f in files)
            {
                if (f is not null) byFile.TryAdd(Json.Str(f, "project_id") + "/" + Json.Str(f, "id"), f);
            }
            var result = new List<Draft>();
            var shown = new HashSet<string>();
            foreach (var r in drafts)
            {
                var key = Json.Str(r, "project_id") + "/" + Json.Str(r, "file_id");
                // Rows come newest version first, so the first row per file wins. The key is
                // claimed before the content check, so a blank newest draft also hides that file's
                // older drafts.
                if (!shown.Add(key)) continue;                      // newest draft per file
                if (string.IsNullOrWhiteSpace(Json.Str(r, "content"))) continue;
                // Only markdown files match here; drafts of any other kind, or with no file row,
                // drop out.
                if (!byFile.TryGetValue(key, out var f)) continue;  // the policy passed it by
                var p = a.Projects.FirstOrDefault(p => p.Id == Json.Str(r, "project_id"));
                if (p is null) continue;
                var me = p.Member(a.MeId);
                // Being a member isn't enough: one of my roles must be able to approve this file's
                // doc_role.
                if (me is null || !Roles_.CanApprove(me.Roles, Json.Str(f, "doc_role"))) continue;
                result.Add(new Draft(p, Json.Str(r, "file_id") ?? "", Json.Str(f, "name") ?? "",
                    (int?)Json.Int(r, "v") ?? 0, Json.Str(r, "author") ?? "", Json.Str(r, "note") ?? ""));
            }
            result = [.. result.OrderBy(d => d.Project.Name).ThenBy(d => d.Name)];
            if (seen is not null)   // bell rings only once the baseline is in place
            {
                // The key carries the version, so a new draft of a file already listed fires
                // again.
                foreach (var d in result.Where(d => !seen.Contains($"{d.Id}@{d.V}"))) NewDraft?.Invoke(d);
            }
            // The baseline is replaced, not merged, so a draft that leaves and comes back counts
            // as new.
            seen = [.. result.Select(d => $"{d.Id}@{d.V}")];
            Drafts = result;
            Error = null;
        }
        catch (Exception e) { Error = e.Message; }
        Notify();
    }

    /// <summary>Own-thread inserts carry their full text, so no refetch.</summary>
    private void OnChat(Change c)
    {
        var o = c.Record;
        if (Json.Str(o, "id") is not { } id || Json.Str(o, "role") != "assistant") return;
        if (Json.Bool(o, "streaming") == true) { writing.Add(id); return; }
        // A finish counts only as an UPDATE for a message first seen streaming. Inserts that
        // arrive already complete, or repeat saves, are ignored.
        if (c.Type != "UPDATE" || !writing.Remove(id)) return;   // a save, not the finish
        if (Json.Str(o, "project_id") is not { } projectId) return;
        // A reply is news for the project; the notification body is its first line, capped.
        var text = (Json.Str(o, "text") ?? "").Split('\n')[0];
        Replied?.Invoke(projectId,
            account?.Projects.FirstOrDefault(p => p.Id == projectId)?.Name ?? "your project",
            text.Length > 180 ? text[..180] : text);
    }

    public void Fill(List<Draft> drafts)
    {
        Drafts = drafts;
        Notify();
    }

    public async Task Approve(Draft d)
    {
        Approving.Add(d.Id);
        Notify();
        try
        {
            // Matching on status draft leaves a version that was already decided untouched.
            await Backend.Db.From("file_versions").Eq("project_id", d.Project.Id)
                .Eq("file_id", d.FileId).Eq("v", d.V).Eq("status", "draft")
                .Update(new { status = "approved", date = When.Today() });
            await Writes.Log(d.Project.Id, account?.Me?.First ?? "", $"approved {d.Name} v{d.V}", d.FileId);
            // Removed locally so the card disappears before the delayed refresh confirms it.
            Drafts.RemoveAll(x => x.Id == d.Id);
            Refresh(400);
        }
        catch (Exception e) { Error = e.Message; }
        // Cleared on failure too, so the button doesn't stay stuck in its approving state.
        Approving.Remove(d.Id);
        Notify();
    }
}
