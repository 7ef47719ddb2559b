/*
 * Holds one project's state in memory (files, version lists, chat, activity, Facts and record
 * tables) and keeps it current. Start joins the realtime channels first and then Load replaces
 * everything with a full read; each change handler runs through OnMain, patches one table and
 * bumps DocsStamp or ChatStamp before Notify, so views know what to re-read. Write methods change
 * the local state first, call Changed_, then write rows to the database, whose realtime echo later
 * lands on the same keys. The derived properties (phases, sprint figures, needs) recompute from
 * Files, Versions, Facts and Records on every read. Stop hands a loaded model to ProjectCache, and
 * the constructor copies from that entry the next time.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// One project, loaded whole from Postgres and kept current with its channel.
/// The views share this one model, as on the browser.
public sealed partial class ProjectModel : Observable
{
    /// <summary>
    /// With a cache entry for this user and project, the state is filled from it and Loaded is set
    /// at once, so a view can draw before Start's Load finishes. Each dictionary and list is
    /// rebuilt and Facts is deep-cloned; the record values and version objects keep the same
    /// references. Live is never taken from the cache and starts empty.
    /// </summary>
    public ProjectModel(Project project, string meId, string meShort, string meName)
    {
        Project = project; MeId = meId; MeShort = meShort; MeName = meName;
        if (ProjectCache.Get(meId, project.Id) is { } warm)
        {
            Files = warm.Files.ToDictionary(k => k.Key, k => k.Value.Copy());
            Versions = warm.Versions.ToDictionary(k => k.Key, k => k.Value.ToList());
            Chat = warm.Chat.Select(m => m.Copy()).ToList();
            Activity = warm.Activity.ToList();
            Facts = (JsonObject)warm.Facts.DeepClone();
            Records = warm.Records.ToDictionary(k => k.Key, k => new Dictionary<string, JsonNode?>(k.Value));
            Unread = warm.Unread;
            Loaded = true;
        }
    }

    /// <summary>
    /// Created on first use of Coding or Connectors; Stop only stops the ones that exist.
    /// </summary>
    ProjectCoding? coding;
    ProjectConnectors? connectors;

    public ProjectCoding Coding => coding ??= new ProjectCoding(Project.Id);
    public ProjectConnectors Connectors => connectors ??= new ProjectConnectors(Project.Id);

    public Project Project { get; }
    public string MeId { get; }
    public string MeShort { get; }
    public string MeName { get; }
    public Dictionary<string, FileRow> Files { get; set; } = new();
    public Dictionary<string, List<Version>> Versions { get; set; } = new();
    public List<ChatMessage> Chat { get; set; } = new();
    /// <summary>
    /// Streaming reply frames keyed by message id. OnFrame keeps only the highest Seq, and OnChat
    /// drops the entry once the stored message stops streaming.
    /// </summary>
    public Dictionary<string, LiveFrame> Live { get; } = new();
    public List<Activity> Activity { get; set; } = new();
    public int Unread { get; set; }

    /// Bumps on anything the document views show, so the editor re-reads the
    /// store without taking the whole window with it.
    public int DocsStamp { get; private set; }
    /// <summary>
    /// Bumped by chat messages, the unread count, live frames and changes to the "upload" record
    /// collection, since upload cards show in the chat.
    /// </summary>
    public int ChatStamp { get; private set; }

    /// What the app knows only because of the work. None of this is on the web
    /// domain types, which is why the backlog, checklist and test cases live
    /// here as one Fact/record table apiece. snake_case keys, as on the wire.
    public JsonObject Facts { get; set; } = new();
    /// <summary>
    /// Collection name to record id to data node. The "activity" collection is never kept here:
    /// Load skips it and OnRecord routes it to Activity.
    /// </summary>
    public Dictionary<string, Dictionary<string, JsonNode?>> Records { get; set; } = new();

    public string? Compose { get; set; }
    /// <summary>
    /// True after a successful Load or a warm cache copy; Stop caches the model only when this is
    /// set.
    /// </summary>
    public bool Loaded { get; set; }
    /// <summary>
    /// Message of the last failed Load, cleared by the next successful one.
    /// </summary>
    public string? Error { get; private set; }

    /// Who is signed in obtains its access from this, so there is no right way
    /// to ask the server roles are held.
    public IReadOnlyList<Role> Roles => Project.Member(MeId)?.Roles ?? [];

    /// <summary>
    /// The project channel and the user's reply channel. A non-empty list makes Listen return at
    /// once.
    /// </summary>
    readonly List<Channel> channels = [];

    #region Reads

    public string Path(string id) => Tree.PathString(Files, id);

    /// <summary>
    /// Each list is kept ascending by VersionNumber, so the last entry is the newest.
    /// </summary>
    public Version? Latest(string fileId) =>
        Versions.TryGetValue(fileId, out var list) ? list.LastOrDefault() : null;

    /// <summary>
    /// Files whose newest version is a markdown draft with non-blank text; forMe further keeps only
    /// those the signed-in roles may approve. Sorted by date newest first, ties by file name
    /// descending.
    /// </summary>
    public List<(FileRow File, Version Draft)> Drafts(bool forMe) => Files.Values
        .Select(f => (File: f, Latest: Latest(f.Id)))
        .Where(x => x.Latest is { IsDraft: true } && x.File.Kind == "markdown"
            && Latest(x.File.Id)!.Text.Trim().Length > 0 && (!forMe || Roles_.CanApprove(Roles, x.File.DocRole)))
        .Select(x => (x.File, Latest: x.Latest!)).OrderByDescending(x => x.Latest.Date).ThenByDescending(x => x.File.Name).ToList();

    /// Documents the project is missing, in the order a person would write them.
    public List<FileRow> Unwritten {
        get {
            // A document counts as unwritten when it has no versions or every version is blank
            // after trimming; the result follows this order, so an empty brief and an empty prd
            // give [brief, prd].
            string[] order = ["brief", "prd", "ux", "architecture", "epics", "readiness"];
            return Files.Values.Where(f => f.Kind == "markdown" && order.Contains(f.DocRole ?? "")
                && (Versions.GetValueOrDefault(f.Id) ?? []).All(v => v.Text.Trim().Length == 0))
                .OrderBy(f => Array.IndexOf(order, f.DocRole ?? "")).ToList();
        }
    }

    #endregion

    #region Startup

    /// <summary>
    /// A failed join is swallowed, so Load always runs after it.
    /// </summary>
    public async Task Start()
    {
        // Joining before the load means changes made during the load are not missed. The load
        // then replaces state with a full read; a join that fails leaves the load to run as before.
        try { await Listen(); } catch { }
        await Load();
    }

    /// <summary>
    /// The cache is filled before the channels are dropped, and the list is cleared so a later
    /// Start can join again.
    /// </summary>
    public void Stop()
    {
        if (Loaded) ProjectCache.Keep(this);
        foreach (var c in channels) c.Unsubscribe();
        channels.Clear();
        connectors?.Stop();
        coding?.Stop();
    }

    /// Fills the cache for a project no window holds, so opening it is instant.
    /// A second request for the same project does nothing.
    public static void Prefetch(Project project, string meId)
    {
        // Fetching.Add returns false for a project already being fetched, which makes a second
        // request return here. The model gets blank short and display names.
        if (ProjectCache.Get(meId, project.Id) is not null || !ProjectCache.Fetching.Add(project.Id)) return;
        var model = new ProjectModel(project, meId, "", "");
        // Load catches its own exceptions, so the project is taken out of Fetching whether the
        // read succeeded or not; only a successful Load fills the cache.
        _ = Task.Run(async () => { await model.Load(); ProjectCache.Fetching.Remove(project.Id); });
    }

    /// <summary>
    /// All seven reads start at once and six are awaited together; only when every one succeeds is
    /// the state replaced, so a failure leaves the previous state in place with Error set. Notify
    /// runs on both paths.
    /// </summary>
    public async Task Load()
    {
        var db = Backend.Db;
        var id = Project.Id;
        try
        {
            var files = db.From("files").Select("id, parent_id, name, type, kind, doc_role, feeds, story, body, source").Eq("project_id", id).Order("id").All<FileRow>();
            // Ordered by file then version number, and sorted again after grouping, so each list
            // ends with the newest version.
            var versions = db.From("file_versions").Select("file_id, v, status, content, note, author, date, built_from").Eq("project_id", id).Order("file_id").Order("v").All<Version>();
            var chat = db.From("chat_messages").Select("id, owner_id, role, text, steps, blocks, cards, attachments, streaming, at").Eq("project_id", id).Eq("owner_id", MeId).Order("at").All<ChatMessage>();
            // Only the newest 60 activity rows, newest first, which is the order OnRecord keeps by
            // inserting at the front.
            var activity = db.From("project_records").Select("data").Eq("project_id", id).Eq("collection", "activity").Order("at", false).Limit(60).Get();
            var records = db.From("project_records").Select("collection, id, data").Eq("project_id", id).Neq("collection", "activity").Order("id").Get();
            var facts = db.From("projects").Select("facts").Eq("id", id).Get();
            var reads = db.From("chat_reads").Select("unread").Eq("project_id", id).Eq("user_id", MeId).Get();
            // The unread read is left out here and awaited separately below, so its failure cannot
            // fail the load.
            await Task.WhenAll(files, versions, chat, activity, records, facts);
            Files = files.Result.ToDictionary(f => f.Id);
            Versions = versions.Result.GroupBy(v => v.FileId).ToDictionary(g => g.Key, g => g.OrderBy(v => v.VersionNumber).ToList());
            Chat = chat.Result;
            Activity = activity.Result.Select(a => Json.Read<Activity>(a?["data"])).OfType<Activity>().ToList();
            // A project row without a facts object leaves Facts as an empty object.
            Facts = facts.Result.FirstOrDefault()?["facts"] is JsonObject f ? (JsonObject)f.DeepClone() : [];
            // Rows missing an id or data are dropped, and each data node is deep-cloned out of the
            // response.
            Records = records.Result.OfType<JsonObject>()
                .GroupBy(r => Json.Str(r, "collection") ?? "")
                .ToDictionary(g => g.Key, g => g.Where(r => Json.Str(r, "id") is not null && r["data"] is not null).ToDictionary(r => Json.Str(r, "id")!, r => r["data"]!.DeepClone()));
            // The unread count is optional; a failed read leaves it as it was.
            try { Unread = Json.Int((await reads).FirstOrDefault(), "unread") ?? 0; } catch { }
            Loaded = true;
            Error = null;
            // Both stamps move because every table was replaced.
            DocsStamp++;
            ChatStamp++;
            // Filling the cache here is what lets Prefetch warm a project no window holds.
            ProjectCache.Keep(this);
        }
        catch (Exception e) { Error = e.Message; DocsStamp++; }
        Notify();
    }

    #endregion

    #region Live updates

    /// <summary>
    /// Every table is filtered on project_id except projects, which is filtered on its own id and
    /// listens only for UPDATE.
    /// </summary>
    Task Listen()
    {
        if (channels.Count > 0) return Task.CompletedTask;
        var id = Project.Id;
        var f = "project_id=eq." + id;
        var channel = Backend.Realtime.Channel("win:project:" + id)
            .OnChange("files", f, c => OnMain(() => OnFile(c)))
            .OnChange("file_versions", f, c => OnMain(() => OnVersion(c)))
            .OnChange("chat_messages", f, c => OnMain(() => OnChat(c)))
            .OnChange("project_records", f, c => OnMain(() => OnRecord(c)))
            .OnChange("projects", "id=eq." + id, c => OnMain(() =>
            {
                // Facts is replaced whole, and only when the changed row carries a facts object.
                if (c.Record["facts"] is JsonObject fa) { Facts = (JsonObject)fa.DeepClone(); DocsStamp++; Notify(); }
            }), "UPDATE")
            // The unread count is written by whichever device reads last.
            .OnChange("chat_reads", f, c => OnMain(() =>
            {
                // Rows for other users are ignored.
                if (Json.Str(c.Record, "user_id") != MeId || Json.Int(c.Record, "unread") is not { } u) return;
                Unread = u; ChatStamp++; Notify();
            }));
        // A reconnect ends here with every view re-read.
        channel.Reconnected = () => OnMain(async () => await Load());
        // Live reply frames, broadcast to this user.
        var user = Backend.Realtime.Channel("reply:" + MeId, true)
            .OnBroadcast("reply", p => OnMain(() => OnFrame(p)));
        // Both channels are listed before Subscribe completes, so a second Listen returns even
        // while joining is pending or has failed.
        channels.Add(channel);
        channels.Add(user);
        return Task.WhenAll(channel.Subscribe(), user.Subscribe());
    }

    /// <summary>
    /// A DELETE removes the file and its versions; an insert or update replaces the whole row. A
    /// record that does not parse still bumps DocsStamp.
    /// </summary>
    void OnFile(Change c)
    {
        if (c.Type == "DELETE")
        {
            if (Json.Str(c.OldRecord, "id") is { } id) { Files.Remove(id); Versions.Remove(id); }
        }
        else if (Json.Read<FileRow>(c.Record, Json.Rows) is { } f)
        {
            Files[f.Id] = f;
        }
        DocsStamp++; Notify();
    }

    /// <summary>
    /// An upsert removes any entry with the same version number, adds the new one and re-sorts;
    /// with [v1, v2] and an update to v2 the list stays [v1, v2] holding the new v2. A DELETE
    /// removes the matching number.
    /// </summary>
    void OnVersion(Change c)
    {
        if (c.Type == "DELETE")
        {
            if (Json.Str(c.OldRecord, "file_id") is { } fid && Json.Int(c.OldRecord, "v") is { } n && Versions.TryGetValue(fid, out var l)) l.RemoveAll(v => v.VersionNumber == n);
        }
        else if (Json.Read<Version>(c.Record, Json.Rows) is { } v)
        {
            var list = Versions.GetValueOrDefault(v.FileId) ?? [];
            list.RemoveAll(x => x.VersionNumber == v.VersionNumber);
            list.Add(v);
            Versions[v.FileId] = list.OrderBy(x => x.VersionNumber).ToList();
        }
        DocsStamp++; Notify();
    }

    void OnChat(Change c)
    {
        // Bumped before any check, so it moves even for rows this handler then ignores.
        ChatStamp++;
        // Deletes are matched by id alone, without the owner check below.
        if (c.Type == "DELETE") { Chat.RemoveAll(m => m.Id == Json.Str(c.OldRecord, "id")); Notify(); return; }
        if (Json.Str(c.Record, "owner_id") != MeId || Json.Read<ChatMessage>(c.Record, Json.Rows) is not { } m) return;
        var i = Chat.FindIndex(x => x.Id == m.Id);
        // A known message is replaced in place; a new one is appended and the list re-sorted by
        // Date.
        if (i >= 0) Chat[i] = m; else { Chat.Add(m); Chat.Sort((a, b) => a.Date.CompareTo(b.Date)); }
        // Once the stored message stops streaming, its live frame is dropped so the stored text is
        // shown.
        if (!m.Streaming) Live.Remove(m.Id);
        Notify();
    }

    void OnRecord(Change c)
    {
        // A DELETE carries its values in OldRecord, so collection and id are read from there.
        var row = c.Type == "DELETE" ? c.OldRecord : c.Record;
        if (Json.Str(row, "collection") is not { } col || Json.Str(row, "id") is not { } id) return;
        if (c.Type == "DELETE")
        {
            if (col == "activity") Activity.RemoveAll(a => a.Id == id);
            else Records.GetValueOrDefault(col)?.Remove(id);
        }
        else if (row["data"] is { } data)
        {
            if (col == "activity")
            {
                // New activity goes to the front, matching the newest-first order Load reads; an
                // id already present is skipped.
                if (Json.Read<Activity>(data) is { } a && Activity.All(x => x.Id != a.Id)) Activity.Insert(0, a);
            }
            else (Records.TryGetValue(col, out var dict) ? dict : Records[col] = []) [id] = data.DeepClone();
        }
        // Upload records also feed chat cards, so they bump the chat stamp too.
        if (col == "upload") ChatStamp++;
        DocsStamp++;
        Notify();
    }

    void OnFrame(JsonObject payload)
    {
        if (Json.Read<LiveFrame>(payload) is not { } f) return;
        // Frames with a Seq no higher than the held one are dropped, so late broadcasts cannot
        // move the text back: holding Seq 5, Seq 4 is ignored and Seq 6 replaces it.
        if (Live.TryGetValue(f.Id, out var have) && have.Seq >= f.Seq) return;
        Live[f.Id] = f;
        ChatStamp++;
        Notify();
    }

    #endregion

    #region Asking the agent

    /// Writes the user's message and an empty streaming reply, queues an agent
    /// job and starts it. A failure shows in the reply.
    public async Task Ask(string text, string? focus = null, string? show = null, string kind = "chat", string? userMessageId = null)
    {
        // The reply is stamped one millisecond after the user's message, so sorting by Date keeps
        // it below.
        var now = DateTimeOffset.UtcNow;
        // A passed userMessageId means the user's row already exists, so it is neither added to
        // Chat nor written again.
        var userId = userMessageId ?? Ids.New("m");
        var replyId = Ids.New("m");
        var mine = new ChatMessage { Id = userId, OwnerId = MeId, Role = "user", Text = show ?? text, Timestamp = When.Iso(now) };
        var reply = new ChatMessage { Id = replyId, OwnerId = MeId, Role = "assistant", Text = "", Streaming = true, Timestamp = When.Iso(now.AddMilliseconds(1)) };
        if (userMessageId is null) Chat.Add(mine);
        Chat.Add(reply);
        ChatStamp++;
        Notify();
        try
        {
            var rows = new List<object>();
            if (userMessageId is null)
                rows.Add(new { project_id = Project.Id, id = userId, owner_id = MeId, role = "user", text = show ?? text, streaming = false, at = mine.Timestamp });
            rows.Add(new { project_id = Project.Id, id = replyId, owner_id = MeId, role = "assistant", text = "", streaming = true, at = reply.Timestamp });
            // Both rows go out in one upsert keyed on project_id and id.
            await Backend.Db.From("chat_messages").Upsert(rows, "project_id,id", true, false);
            // The job is inserted as queued with the message, both message ids and the focus file;
            // the returned row's id is then sent to api/agent.
            var job = await Backend.Db.From("agent_jobs").Insert(new
            {
                project_id = Project.Id, owner_id = MeId, kind, status = "queued",
                input = new JsonObject { ["message"] = text, ["replyMessageId"] = replyId, ["userMessageId"] = userId, ["focusFileId"] = focus },
            }, true) as JsonArray;
            var jobId = job is null ? null : Json.Str(job.FirstOrDefault(), "id");
            await Backend.Site.Call(HttpMethod.Post, "api/agent", new { jobId });
        }
        catch (Exception e)
        {
            // A failure in any of the three calls ends up as the reply's text.
            await ReportFailure("I couldn't start on that: " + e.Message);
        }

        // The reply is looked up by id because a realtime update may have replaced the object in
        // Chat; the local one is used when it is not there. A failed database update is ignored.
        async Task ReportFailure(string why)
        {
            var shown = Chat.FirstOrDefault(c => c.Id == replyId) ?? reply;
            shown.Text = why;
            shown.Streaming = false;
            ChatStamp++;
            Notify();
            try { await Backend.Db.From("chat_messages").Eq("project_id", Project.Id).Eq("id", replyId).Update(new { text = why, streaming = false }); }
            catch { }
        }
    }

    /// <summary>
    /// Unknown ids do nothing; the file becomes the focus, the chat shows only "Draft" and the file
    /// name, and the job kind is "draft".
    /// </summary>
    public Task Draft(string fileId)
    {
        if (!Files.TryGetValue(fileId, out var f)) return Task.CompletedTask;
        return Ask("Draft `" + Path(fileId) + "`. Build it from the docs before it in the chain and follow the matching playbook. Keep anything already written that still holds.",
            fileId, "Draft " + f.Name, "draft");
    }

    public async Task Approve(string fileId)
    {
        // Only a newest version that is still a draft can be approved.
        if (!Files.TryGetValue(fileId, out var f) || Latest(fileId) is not { IsDraft: true } v) return;
        // The status filter makes the update match nothing if the row was approved meanwhile. The
        // local version is not changed here; the realtime update brings the new status.
        await Backend.Db.From("file_versions").Eq("project_id", Project.Id).Eq("file_id", fileId).Eq("v", v.VersionNumber).Eq("status", "draft")
            .Update(new { status = "approved", date = When.Today() });
        await Writes.Log(Project.Id, MeShort, $"approved {f.Name} v{v.VersionNumber}", fileId);
    }

    public async Task MarkRead()
    {
        // Nothing is written when nothing is unread. The local count drops first, and a failed
        // write is ignored.
        if (Unread == 0) return;
        Unread = 0;
        ChatStamp++;
        Notify();
        try { await Backend.Db.From("chat_reads").Upsert(new { project_id = Project.Id, user_id = MeId, unread = 0 }, "project_id,user_id", false, false); }
        catch { }
    }

    #endregion

    #region Downloads

    /// A file's bytes on disk, for "Download" and for opening a document outside
    /// this app. The blob lives in storage.
    public async Task<string> Download(string fileId)
    {
        // Throws FileNotFoundException for an unknown file or one whose body has no blobKey.
        var f = Files.TryGetValue(fileId, out var row) && row.BodyString("blobKey") is { } key
            ? row : throw new FileNotFoundException();
        // The copy goes to the temp folder under Selvario, then project id, then file id, then the
        // file name.
        var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Selvario"));
        var dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, Project.Id, f.Id));
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, f.Name));
        // A name that resolves outside its folder is refused: "../x" resolves beside the file's
        // folder and throws.
        if (!IsUnder(dir, root) || !IsUnder(path, dir))
            throw new IOException("The file name is not valid: " + f.Name);
        // An existing copy is returned without downloading again.
        if (File.Exists(path)) return path;
        var bytes = await Backend.Storage.Download("project-files", key);
        Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// A separator is appended so "…/Selvario2" does not count as under "…/Selvario".
    /// </summary>
    static bool IsUnder(string full, string folder) =>
        full.StartsWith(System.IO.Path.TrimEndingDirectorySeparator(folder) + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal);

    /// Uploads files into a folder; returns one line per file that failed, or null.
    public async Task<string?> Upload(IEnumerable<string> paths, string? folderId)
    {
        // Each file's name is made unique against its siblings at that moment, and because Files
        // takes each new row, a second file with the same name in the same call also gets a unique
        // name.
        var failed = new List<string>();
        foreach (var p in paths)
        {
            var name = Writes.UniqueName(System.IO.Path.GetFileName(p), Tree.Children(Files, folderId).Select(f => f.Name));
            try
            {
                var row = await Writes.Upload(p, Project.Id, folderId, name, MeName);
                Files[row.Id] = row;
                await Writes.Log(Project.Id, MeShort, "uploaded " + name + " to " + (folderId == null ? "/" : Path(folderId) + "/"), row.Id);
                // After a markdown upload the whole project is reloaded, since only Files is
                // patched locally.
                if (row.Kind == "markdown") await Load();
            }
            catch (Exception e) { failed.Add(System.IO.Path.GetFileName(p) + ": " + e.Message); }
        }
        DocsStamp++;
        Notify();
        // Returns null when all went well, otherwise lines such as "a.pdf: message" joined with
        // newlines.
        return failed.Count == 0 ? null : string.Join("\n", failed);
    }

    #endregion

    /// <summary>
    /// Called after each local write so document and chat views both re-read.
    /// </summary>
    public void Changed_()
    {
        DocsStamp++;
        ChatStamp++;
        Notify();
    }

    #region Reading the work

    /// <summary>
    /// No published version gives Draft for a non-blank draft and Empty otherwise, an empty list
    /// included. With a published version, a newest draft gives Revising and no draft gives
    /// Approved: [v1 approved, v2 draft] is Revising.
    /// </summary>
    public DocState DocState(string id)
    {
        var list = Versions.GetValueOrDefault(id) ?? [];
        var draft = list.LastOrDefault() is { IsDraft: true } last ? last : null;
        if (!list.Any(v => !v.IsDraft))
            return draft is not null && draft.Text.Trim().Length != 0 ? Selvario.Core.DocState.Draft : Selvario.Core.DocState.Empty;
        return draft is null ? Selvario.Core.DocState.Approved : Selvario.Core.DocState.Revising;
    }

    /// The published version, or the first one while nothing is published.
    public Version? Current(string id) =>
        Versions.GetValueOrDefault(id) is { } list ? list.LastOrDefault(v => !v.IsDraft) ?? list.FirstOrDefault() : null;

    /// <summary>
    /// First the file whose id is the role itself ("arch" for architecture), accepted if its
    /// DocRole matches or it is markdown; otherwise the name-first markdown file with that role
    /// that is not a story.
    /// </summary>
    public FileRow? Doc(string role)
    {
        if (Files.GetValueOrDefault(role == "architecture" ? "arch" : role) is { } f && (f.DocRole == role || f.Kind == "markdown")) return f;
        return Files.Values.Where(x => x.DocRole == role && x.Story is null && x.Kind == "markdown")
            .OrderBy(x => x.Name, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>
    /// Markdown files whose role is in HomeData.DocOrder, in that order, then by name.
    /// </summary>
    public List<FileRow> LivingDocs => Files.Values
        .Where(f => f.Kind == "markdown" && HomeData.DocOrder.Contains(f.DocRole ?? ""))
        .OrderBy(f => Array.IndexOf(HomeData.DocOrder, f.DocRole ?? "")).ThenBy(f => f.Name, StringComparer.Ordinal).ToList();

    /// The board file, if the project has one.
    public string? BoardFileId => Files.Values.FirstOrDefault(f => f.Kind == "board")?.Id;

    /// <summary>
    /// Without an active sprint the stories of sprint 0 are used. Points are floored at 1 so the
    /// percent never divides by zero: 8 of 20 points done gives 40. Days left count to the end date
    /// when there is one, else to the last day of the sprint's day list, never below 0.
    /// </summary>
    public SprintStats SprintStats
    {
        get
        {
            var sprint = ActiveSprint;
            var list = Planning.Stories(Files, Versions, sprint?.Number ?? 0);
            var points = Math.Max(list.Sum(s => s.Meta.Points), 1);
            var done = list.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
            var left = 0;
            if (sprint is not null)
            {
                left = !string.IsNullOrEmpty(sprint.End)
                    ? Math.Max(0, Days.Between(Days.Today, sprint.End))
                    : Math.Max(0, sprint.Days.Count - 1 - sprint.Today);
            }
            return new(list, points, done, HomeData.Round((double)done / points * 100), left,
                list.Where(s => s.Meta.Status == "blocked").ToList(), list.Where(s => s.Meta.Status == "in_review").ToList());
        }
    }

    /// <summary>
    /// Clamped to the sprint's day range: a 10-day sprint that started 12 days ago gives 9.
    /// </summary>
    public int SprintToday
    {
        get
        {
            var sprint = ActiveSprint;
            if (sprint is null) return 0;
            return string.IsNullOrEmpty(sprint.Start)
                ? sprint.Today
                : Math.Max(0, Math.Min(sprint.Days.Count - 1, Days.Between(sprint.Start, Days.Today)));
        }
    }

    /// How far along the sprint is measured against how much of it has gone by.
    public SprintPace? SprintPace
    {
        get
        {
            var sprint = ActiveSprint;
            if (sprint is null) return null;
            var stats = SprintStats;
            if (stats.Stories.Count == 0) return null;
            // Percent of the sprint gone by; the gap against percent done picks the label: 30 done
            // at 50 elapsed is a gap of -20, at_risk; -30 would be behind; -10 or better is
            // on_track.
            var elapsed = HomeData.Round((double)SprintToday / Math.Max(1, sprint.Days.Count - 1) * 100);
            var gap = stats.Pct - elapsed;
            return new(elapsed, stats.Pct, gap >= -10 ? "on_track" : gap >= -25 ? "at_risk" : "behind");
        }
    }

    /// <summary>
    /// A closed sprint uses its recorded committed and completed points when present; open sprints
    /// use the live sums. The percent is 0 when nothing is committed.
    /// </summary>
    public List<SprintRowStats> SprintRows => SprintRecords.Select(sp =>
    {
        var list = Planning.Stories(Files, Versions, sp.Number);
        var points = list.Sum(s => s.Meta.Points);
        var done = list.Where(x => x.Meta.Status == "done").Sum(x => x.Meta.Points);
        var closed = sp.State == "closed";
        var committed = closed ? sp.Committed ?? points : points;
        var completed = closed ? sp.Completed ?? done : done;
        return new SprintRowStats(sp, list, committed, completed, committed > 0 ? HomeData.Round((double)completed / committed * 100) : 0);
    }).ToList();

    /// The product's release state: whether anything has shipped, whether
    /// sprints exist, the next planned release, the ones after it, and the
    /// released ones newest first.
    public Lifecycle Lifecycle
    {
        get
        {
            // Planned releases keep the order ReleasesOf returns, so the first is the next one.
            // Released ones sort by date as text, newest first, undated last.
            var list = Planning.ReleasesOf(Files, Versions, Facts).Item1;
            var planned = list.Where(r => r.Record.State != "released").ToList();
            var released = list.Where(r => r.Record.State == "released").OrderByDescending(r => r.Record.Date ?? "", StringComparer.Ordinal).ToList();
            return new(released.Count > 0, SprintRecords.Count > 0, planned.FirstOrDefault(), planned.Skip(1).ToList(), released);
        }
    }

    /// Points finished over points estimated. Without any estimates, fall back
    /// to the story count, so unsized work still shows progress.
    public BacklogProgress BacklogProgress
    {
        get
        {
            // Three unsized stories with one done gives the rounded 33.3, from the count instead
            // of points.
            var all = AllStories;
            var points = all.Sum(s => s.Meta.Points);
            var done = all.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
            var pct = points > 0 ? HomeData.Round((double)done / points * 100)
                : all.Count == 0 ? 0 : HomeData.Round((double)all.Count(s => s.Meta.Status == "done") / all.Count * 100);
            return new(all.Count, AllEpics.Count, points, done, pct);
        }
    }

    /// <summary>
    /// With v1 approved and v2 drafting, "PRD" becomes "PRD v1 → v2 draft"; an approved doc shows
    /// its newest published number; a missing file reads "not started".
    /// </summary>
    string DocLine(string label, FileRow? f)
    {
        if (f is null) return label + " not started";
        var list = Versions.GetValueOrDefault(f.Id) ?? [];
        var last = list.LastOrDefault()?.VersionNumber ?? 1;
        var pub = list.LastOrDefault(v => !v.IsDraft)?.VersionNumber ?? 1;
        return DocState(f.Id) switch
        {
            Selvario.Core.DocState.Empty => label + " empty",
            Selvario.Core.DocState.Draft => $"{label} v{last} draft",
            Selvario.Core.DocState.Revising => $"{label} v{pub} → v{last} draft",
            _ => label + " v" + pub,
        };
    }

    /// <summary>
    /// A missing file counts as the next phase to start.
    /// </summary>
    PhaseState PhaseOf(FileRow? f) => f is null ? PhaseState.Next : DocState(f.Id) switch
    {
        Selvario.Core.DocState.Empty => PhaseState.Next,
        Selvario.Core.DocState.Draft => PhaseState.Current,
        Selvario.Core.DocState.Approved => PhaseState.Done,
        _ => PhaseState.Revising,
    };

    public List<HomePhase> Phases
    {
        get
        {
            // Six phase rows come back in a fixed order: Idea, Specs, Design, Build, Test,
            // Release.
            var brief = Doc("brief"); var prd = Doc("prd"); var ux = Doc("ux"); var arch = Doc("architecture"); var research = Doc("research");
            var stats = SprintStats;
            var all = AllStories;
            var bl = BacklogProgress;
            // A research doc alone marks the idea as started.
            var idea = brief is not null ? PhaseOf(brief) : research is not null ? PhaseState.Started : PhaseState.Next;
            var specs = PhaseOf(prd);
            var designStates = new[] { ux, arch }.OfType<FileRow>().Select(PhaseOf).ToList();
            // Design merges UX and architecture: all Done gives Done; any Revising gives Revising
            // if the rest are Done or Revising, else Started; otherwise any Done or Current gives
            // Started. UX Done with architecture Revising is Revising; UX Current with
            // architecture Revising is Started.
            var design = designStates.Count == 0 ? PhaseState.Next
                : designStates.All(s => s == PhaseState.Done) ? PhaseState.Done
                : designStates.Contains(PhaseState.Revising) ? designStates.All(s => s is PhaseState.Done or PhaseState.Revising) ? PhaseState.Revising : PhaseState.Started
                : designStates.Any(s => s is PhaseState.Done or PhaseState.Current) ? PhaseState.Started : PhaseState.Next;
            var sprint = ActiveSprint;
            // Building has started once any story leaves "ready", or an active sprint has stories.
            var build = all.Any(s => s.Meta.Status != "ready") || sprint is not null && stats.Stories.Count > 0 ? PhaseState.Started : PhaseState.Next;
            var inReview = all.Count(s => s.Meta.Status is "in_review" or "done");
            var test = inReview > 0 ? PhaseState.Current : PhaseState.Next;
            var checklist = Checklist;
            var checkDone = checklist.Count(c => c.Done);
            var inProgress = (sprint is not null ? stats.Stories : all).Count(s => s.Meta.Status == "in_progress");
            // The release target is shown only when the next milestone's title matches the
            // release-words pattern.
            var target = NextMilestone is { } m && HomeData.ReleaseWordsRx().IsMatch(m.Title) ? m.Label : null;
            // Falls back to the whole backlog when the sprint has nothing in review.
            var inReviewCount = stats.InReview.Count == 0 ? all.Count(s => s.Meta.Status == "in_review") : stats.InReview.Count;
            var designLines = ux is not null || arch is not null
                ? new[] { ux is not null ? DocLine("UX", ux) : null, arch is not null ? DocLine("Arch", arch) : null }.OfType<string>().ToList()
                : new List<string> { "Not started" };
            List<string> buildLines = sprint is not null
                ? [$"{sprint.Name} · {stats.Pct}%", $"{inProgress} in progress"]
                : all.Count > 0 ? [$"Backlog · {bl.Pct}% done", $"{all.Count} {(all.Count == 1 ? "story" : "stories")}{(bl.Epics > 0 ? $" in {bl.Epics} {(bl.Epics == 1 ? "epic" : "epics")}" : "")}"]
                : ["No sprint yet"];
            // Each phase names the file it is about, so a row opens that doc.
            var designId = arch?.Id ?? ux?.Id ?? "";
            var researchLine = research is not null
                ? $"Research v{Versions.GetValueOrDefault(research.Id)?.LastOrDefault()?.VersionNumber ?? 1}"
                : "No research yet";
            return
            [
                new("Idea", idea, [researchLine, DocLine("Brief", brief)], brief?.Id ?? ""),
                new("Specs", specs, new[] { DocLine("PRD", prd), specs == PhaseState.Done ? "Approved" : "" }.Where(l => l.Length > 0).ToList(), prd?.Id ?? ""),
                new("Design", design, designLines, designId),
                new("Build", build, buildLines, sprint is null ? (all.Count == 0 ? "" : "backlog") : BoardFileId ?? "backlog"),
                new("Test", test, [$"{inReviewCount} in review", $"{all.Count(s => s.Meta.Status == "done")} verified"], all.FirstOrDefault(s => s.Meta.Status == "in_review")?.Id ?? ""),
                new("Release", PhaseState.Next, new[] { target ?? "Not planned", checklist.Count == 0 ? "" : $"{checkDone}/{checklist.Count} checks" }.Where(l => l.Length > 0).ToList(), ""),
            ];
        }
    }

    /// The one the window should show first.  Prefer a phase in progress,
    /// then a draft being revised, then the next thing to start, then the last.
    public HomePhase CurrentPhase
    {
        // Later Current phases win over earlier ones: with Specs and Design both Current, Design
        // is chosen. Phases always has six rows, so phases[^1] exists.
        get
        {
            var phases = Phases;
            return phases.LastOrDefault(x => x.State == PhaseState.Current)
                ?? phases.LastOrDefault(x => x.State is PhaseState.Revising or PhaseState.Started)
                ?? phases.FirstOrDefault(x => x.State == PhaseState.Next)
                ?? phases[^1];
        }
    }

    /// <summary>
    /// Counts criteria in the published version, or the first one while nothing is published.
    /// </summary>
    public int CriteriaCount(string id) => Stories.Criteria(Current(id)?.Text ?? "").Count;

    /// <summary>
    /// Needs are added in this order: unplaced uploads, approvals, story items, risks without
    /// owner, thin criteria, then one empty core document. Ids carry prefixes so one story can
    /// appear under several kinds.
    /// </summary>
    public List<HomeNeed> Needs(Person me)
    {
        var roles = Roles;
        var r = new List<HomeNeed>();
        bool HasRole(Role role) => roles.Contains(role);

        // Uploads Selvario read but could not place: the fix is picking a folder.
        if (HasRole(Role.Po))
            foreach (var u in (Records.GetValueOrDefault("upload") ?? [])
                .Values.Where(u => Json.Str(u, "status") == "ask").OrderBy(u => Json.Str(u, "name"), StringComparer.Ordinal))
                r.Add(new HomeNeed(Json.Str(u, "id") ?? "", HomeNeed.Kinds.File, "Choose a folder for " + Json.Str(u, "name"), "Selvario read it but isn't sure where it belongs.", null));

        foreach (var f in Files.Values.OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            // Plain documents are never asked for approval.
            if (f.Kind != "markdown" || f.DocRole == "doc") continue;
            var l = Versions.GetValueOrDefault(f.Id)?.LastOrDefault();
            if (l is not { IsDraft: true } || l.Text.Trim().Length == 0 || !Permissions.Can(roles, new Act.ApproveDoc(f.DocRole))) continue;
            // Only the first word of the author name is shown.
            var who = (l.Author ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? l.Author ?? "";
            r.Add(new HomeNeed(f.Id, HomeNeed.Kinds.Approve, $"Approve {f.Name} v{l.VersionNumber}", (string.IsNullOrEmpty(l.Note) ? "" : l.Note + " ") + "Drafted by " + who + ".", f.Id));
        }

        var all = AllStories;
        foreach (var s in all)
        {
            var mine = IsMine(s.Meta.Owner, me);
            if (s.Meta.Status == "blocked" && (HasRole(Role.Pm) || HasRole(Role.Po) || mine))
                r.Add(new HomeNeed("b-" + s.Id, HomeNeed.Kinds.Blocked, s.Meta.Key + " is blocked", s.Meta.Note ?? s.Title, s.Id));
            if (s.Meta.Note?.StartsWith("Changed") == true && mine)
                r.Add(new HomeNeed("c-" + s.Id, HomeNeed.Kinds.Changed, s.Meta.Key + " changed while you were on it", s.Meta.Note ?? "", s.Id));
            if (s.Meta.Status == "in_review" && HasRole(Role.Qa))
            {
                var tests = TestCases(s.Id);
                r.Add(new HomeNeed("r-" + s.Id, HomeNeed.Kinds.Verify, "Verify " + s.Meta.Key, $"{tests.Count(c => c.Status == "pass")} of {tests.Count} test cases pass.", s.Id));
            }
        }
        if (HasRole(Role.Pm))
            foreach (var x in Risks.Where(risk => string.IsNullOrEmpty(risk.Owner)))
                r.Add(new HomeNeed(x.Id, HomeNeed.Kinds.Assign, "Risk without an owner", x.Title, null));
        if (HasRole(Role.Ba) || HasRole(Role.Po))
        {
            // Stories without criteria are gathered into one need that opens the first of them.
            var th = all.Where(s => s.Meta.Status != "done" && CriteriaCount(s.Id) == 0).ToList();
            if (th.Count > 0) r.Add(new HomeNeed("criteria", HomeNeed.Kinds.Criteria, $"{th.Count} {(th.Count == 1 ? "story has" : "stories have")} no acceptance criteria", string.Join(", ", th.Select(s => s.Meta.Key)), th[0].Id));
        }
        // Only the first of brief, prd and architecture that is empty and approvable is listed;
        // the break stops after it.
        foreach (var k in new[] { "brief", "prd", "architecture" })
        {
            if (Doc(k) is { } f && DocState(f.Id) == Selvario.Core.DocState.Empty && Permissions.Can(roles, new Act.ApproveDoc(f.DocRole)))
            { r.Add(new HomeNeed("e-" + f.Id, HomeNeed.Kinds.Draft, "Write " + f.Name, "Empty. Selvario can draft it for you to edit.", f.Id)); break; }
        }
        return r;
    }

    /// <summary>
    /// Test cases without a story are dropped; each story's cases sort by criterion index, then id.
    /// </summary>
    public Dictionary<string, List<TestCase>> QaCases => Records.GetValueOrDefault("test_case") is { } bag
        ? bag.Values.Select(n => Json.Read<TestCase>(n)).OfType<TestCase>().Where(t => t.StoryId is not null)
            .GroupBy(t => t.StoryId!).ToDictionary(g => g.Key, g => g.OrderBy(t => t.Ac).ThenBy(t => t.Id, StringComparer.Ordinal).ToList()) : new Dictionary<string, List<TestCase>>();

    public Dictionary<string, List<string>> BaTrace =>
        Json.Read<Dictionary<string, List<string>>>(Facts["trace"]) ?? new();

    /// <summary>
    /// Open, non-BUG stories with fewer than two criteria in their published or first version,
    /// fewest first. A pending draft is attached only when there are several versions and the
    /// newest is a draft.
    /// </summary>
    public List<ThinStory> BaThinStories => AllStories
        .Where(s => s.Meta.Status != "done" && !s.Meta.Key.StartsWith("BUG"))
        .Select(s =>
        {
            var list = Versions.GetValueOrDefault(s.Id) ?? [];
            var pub = list.LastOrDefault(v => !v.IsDraft) ?? list.FirstOrDefault();
            return new ThinStory(s, pub is null ? 0 : Stories.Criteria(pub.Text).Count,
                list.Count > 1 && list[^1].IsDraft ? list[^1] : null);
        }).Where(t => t.Count < 2).OrderBy(t => t.Count).ToList();

    /// <summary>
    /// Non-folder files anywhere under the f-design folder, plus the file with id "ux".
    /// </summary>
    public List<string> DesignFileIds => Files.Values.Where(f => !f.IsFolder &&
        (IsInside(f.Id, "f-design") || f.Id == "ux")).Select(f => f.Id).OrderBy(i => i, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The log write is not awaited, so its failure is never seen here.
    /// </summary>
    public void Log(string text, string? fileId = null) => _ = Writes.Log(Project.Id, MeShort, text, fileId);

    /// The sprint the work is in, named as on the web.
    public ActiveSprint? ActiveSprint => Facts["sprint"] is JsonObject ? Json.Read<ActiveSprint>(Facts["sprint"]) : null;

    /// <summary>
    /// except keeps a renamed or moved file from colliding with its own name.
    /// </summary>
    List<string> Taken(string parentId, string? except = null) =>
        Tree.Children(Files, parentId).Where(f => f.Id != except).Select(f => f.Name).ToList();

    /// <summary>
    /// Maps a file row to the snake_case columns; null feeds is written as an empty array.
    /// </summary>
    static object FileWrite(string projectId, FileRow f) => new
    {
        project_id = projectId, id = f.Id, parent_id = f.ParentId, name = f.Name, type = f.Type,
        kind = f.Kind, doc_role = f.DocRole, feeds = f.Feeds ?? [], story = f.StoryJson, body = f.Body,
    };

    static object VersionWrite(string projectId, Version v) => new
    {
        project_id = projectId, file_id = v.FileId, v = v.VersionNumber, status = v.Status, content = v.Text,
        note = v.Note ?? "", author = v.Author ?? "", date = v.Date ?? When.Today(), built_from = v.BuiltFrom ?? new JsonArray(),
    };

    /// <summary>
    /// Reuses a folder with this name and parent or creates one. Unlike CreateFolder it neither
    /// calls Changed_ nor logs; callers do that after.
    /// </summary>
    async Task<string> Folder(string name, string? parentId)
    {
        if (Files.Values.FirstOrDefault(f => f.IsFolder && f.Name == name && f.ParentId == parentId) is { } existing) return existing.Id;
        var f = new FileRow { Id = Ids.New("f"), ParentId = parentId, Name = name, Type = "folder" };
        Files[f.Id] = f;
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, f));
        return f.Id;
    }

    public async Task<string> CreateFolder(string typed, string? parentId)
    {
        // A blank name becomes "new-folder", then is made unique among the siblings.
        var name = Writes.UniqueName(typed.Trim().Length == 0 ? "new-folder" : typed.Trim(), Taken(parentId));
        var f = new FileRow { Id = Ids.New("f"), ParentId = parentId, Name = name, Type = "folder" };
        Files[f.Id] = f;
        Changed_();
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, f));
        Log("created " + Path(f.Id) + "/");
        return f.Id;
    }

    public async Task<string> CreateFile(string typed, string? parentId)
    {
        // A blank name becomes "untitled.md". CSV files start with a "name,value" header, text
        // files empty, boards with an empty body, and markdown with an empty v1 draft as a plain
        // doc.
        var name = Writes.UniqueName(typed.Trim().Length == 0 ? "untitled.md" : NewFile.Name(typed.Trim()), Taken(parentId));
        var kind = NewFile.KindFor(name);
        var today = When.Today();
        var f = new FileRow
        {
            Id = Ids.New("n"), ParentId = parentId, Name = name, Type = "file", Kind = kind,
            DocRole = kind == "markdown" ? "doc" : null,
        };
        if (kind is "csv" or "text") f.Body = new JsonObject { ["text"] = kind == "csv" ? "name,value\n" : "", ["author"] = MeName, ["date"] = today };
        if (kind == "board") f.Body = new JsonObject();
        Files[f.Id] = f;
        var v = kind != "markdown" ? null : new Version { FileId = f.Id, VersionNumber = 1, Status = "draft", Content = "", Note = "Created.", Author = MeName, Date = today };
        if (v is not null) Versions[f.Id] = [v];
        Changed_();
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, f));
        // The file row is inserted before its version.
        if (v is not null) await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, v));
        Log("created " + Path(f.Id));
        return f.Id;
    }

    /// Creates a story or epic under planning/, with its first draft.
    public async Task<string> CreateStory(string kind, string typed, string? epic = null, int sprint = 0)
    {
        var title = typed.Trim().Length == 0 ? kind == "epic" ? "New epic" : "New story" : typed.Trim();
        // The key prefix is the project key, or "ST" without one, and the next key comes from
        // every story already in Files.
        var key = Stories.NextKey(string.IsNullOrEmpty(Project.Key) ? "ST" : Project.Key, Files.Values.Select(f => f.Story).OfType<StoryMeta>());
        // Stories go in planning/stories and epics in planning/epics, both created when missing.
        var planning = await Folder("planning", null);
        var dir = await Folder(kind == "epic" ? "epics" : "stories", planning);
        var (meta, content) = Stories.NewContent(kind, key, title);
        if (!string.IsNullOrEmpty(epic)) meta.Epic = epic;
        meta.Sprint = sprint;
        // The header the work and the markdown both read the status from.
        content = Stories.ReplaceStatusLine(content, Stories.StatusLine(meta, null));
        // Named key-slug.kind, e.g. a key, a slug of the title and ".story", made unique in the
        // folder.
        var f = new FileRow { Id = Ids.New("n"), ParentId = dir, Name = Writes.UniqueName($"{key}-{Stories.FileSlug(title, 5, 36)}.{kind}", Taken(dir)), Type = "file", Kind = "markdown", DocRole = "story", Story = meta };
        var v = new Version { FileId = f.Id, VersionNumber = 1, Status = "draft", Content = content, Note = "Created.", Author = MeName, Date = When.Today() };
        Files[f.Id] = f;
        Versions[f.Id] = [v];
        Changed_();
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, f));
        await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, v));
        Log("created " + Path(f.Id), f.Id);
        return f.Id;
    }

    public async Task<string?> BoardId()
    {
        // An existing board is returned to anyone; creating one needs edit rights, otherwise null.
        if (Files.Values.FirstOrDefault(f => f.Kind == "board") is { } b) return b.Id;
        if (!Roles_.CanEdit(Roles)) return null;
        var planning = await Folder("planning", null);
        var sprints = await Folder("sprints", planning);
        var f = new FileRow { Id = Ids.New("n"), ParentId = sprints, Name = Writes.UniqueName("Sprint board.board", Taken(sprints)), Type = "file", Kind = "board", Body = new JsonObject() };
        Files[f.Id] = f;
        Changed_();
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, f));
        return f.Id;
    }

    public async Task Rename(string id, string typed)
    {
        if (!Files.TryGetValue(id, out var f)) return;
        var s = typed.Trim();
        if (s.Length == 0) return;
        // A file name without a dot gets ".md" ("notes" becomes "notes.md"); folders keep the name
        // as typed.
        var name = Writes.UniqueName(f.IsFolder || s.Contains('.') ? s : s + ".md", Taken(f.ParentId, id));
        // An unchanged name writes and logs nothing.
        if (name == f.Name) return;
        var old = f.Name; f.Name = name; Changed_();
        await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", id).Update(new { name });
        Log("renamed " + old + " to " + name, f.IsFolder ? null : id);
    }

    public async Task Move(string id, string? folderId)
    {
        // Moving onto itself or into its current folder does nothing.
        if (!Files.TryGetValue(id, out var f) || id == folderId || f.ParentId == folderId) return;
        if (folderId is not null && IsInside(folderId, id)) return; // not into yourself
        // The name is made unique in the target folder, so a move may also rename.
        var name = Writes.UniqueName(f.Name, Taken(folderId, id));
        f.ParentId = folderId; f.Name = name; Changed_();
        await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", id).Update(new { parent_id = folderId, name });
        Log("moved " + name + " to " + (folderId == null ? "/" : Path(folderId) + "/"), f.IsFolder ? null : id);
    }

    /// A folder cannot be moved inside itself, but a load from storage can
    /// still contain a loop, so the walk stops at the first repeat.
    public bool IsInside(string id, string ancestor)
    {
        // Walks up the parent chain; the seen set ends the walk at the first repeated id, so a
        // loop a→b→a returns false instead of spinning.
        var at = Files.GetValueOrDefault(id)?.ParentId;
        for (var seen = new HashSet<string>(); at is not null && seen.Add(at); at = Files.GetValueOrDefault(at)?.ParentId)
            if (at == ancestor) return true;
        return false;
    }

    public async Task Delete(string id)
    {
        if (!Files.ContainsKey(id)) return;
        // The path is taken before the rows are removed, since Path needs them.
        var path = Path(id);
        // The item and every descendant; all file rows go in one delete call by id.
        var all = Files.Keys.Where(k => k == id || IsInside(k, id)).ToList();
        foreach (var k in all) { Files.Remove(k); Versions.Remove(k); }
        Changed_();
        await Backend.Db.From("files").Eq("project_id", Project.Id).In("id", all).Delete();
        Log("deleted " + path);
    }

    /// What a delete removes, kept so it can be undone.
    public Deleted Snapshot(string id)
    {
        // Must be taken before Delete, while the rows are still in Files. The rows are copied; the
        // version objects are shared.
        var all = Files.Keys.Where(k => k == id || IsInside(k, id)).ToList();
        return new(all.Select(k => Files[k].Copy()).ToList(), all.SelectMany(k => Versions.GetValueOrDefault(k) ?? []).ToList(), Files.GetValueOrDefault(id)?.Name ?? "");
    }

    public async Task Undo(Deleted d)
    {
        // Rows sort by depth within the snapshot, so a folder (depth 0) is inserted before its
        // files (depth 1).
        var rows = d.Rows.OrderBy(r =>
        {
            var d0 = 0; var p = r.ParentId;
            while (p is not null && d.Rows.FirstOrDefault(x => x.Id == p) is { } x) { d0++; p = x.ParentId; }
            return d0;
        }).ToList();
        foreach (var r in rows) Files[r.Id] = r;
        foreach (var g in d.Versions.GroupBy(v => v.FileId))
        {
            // Restored versions are merged with any the file already has and re-sorted by number.
            Versions[g.Key] = ((Versions.GetValueOrDefault(g.Key) ?? []).Concat(g)).OrderBy(v => v.VersionNumber).ToList();
        }
        Changed_();
        await Backend.Db.From("files").Insert(rows.Select(r => FileWrite(Project.Id, r)).ToList());
        if (d.Versions.Count > 0) await Backend.Db.From("file_versions").Insert(d.Versions.Select(v => VersionWrite(Project.Id, v)).ToList());
        Log("undid a delete");
    }

    #endregion
}
