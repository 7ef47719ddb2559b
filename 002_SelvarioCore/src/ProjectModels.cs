/*
 * Adds draft editing, version restore, story and planning writes, and the readers and writers of
 * the record tables and Facts. Each write changes the in-memory state, calls Changed_, writes the
 * database, then logs. Draft and restore writes match only rows still in draft and, when nothing
 * matches, re-read the server row and build a new draft on top. Facts is changed only through
 * UpdateFacts, which swaps in an edited copy and writes it whole; sprint and release operations
 * read their lists from Facts, change them, write them back and update any story rows they touch.
 */
using System.Text.Json.Nodes;

namespace Selvario.Core;

public sealed partial class ProjectModel
{
    /// What the classify service read an uploaded file as, and where it
    /// suggests filing it.
    public sealed record Classified(bool Confident, string Summary, Classified.Place Suggestion, List<Classified.Place> Options)
    {
        /// <summary>
        /// Target treats IsNew true, or a path with no existing folder, as a new top-level folder.
        /// </summary>
        public sealed record Place(string Path, bool? IsNew);
    }

    /// A story with fewer than two acceptance criteria, and its pending draft.
    public sealed record ThinStory(StoryRow Row, int Count, Version? Draft);

    /// Files and versions a delete removed, kept for undo.
    public sealed record Deleted(List<FileRow> Rows, List<Version> Versions, string Name);

    /// <summary>
    /// The public save allows one retry after a draft turned out approved elsewhere.
    /// </summary>
    public async Task SaveDraft(string id, string content)
    {
        await SaveDraft(id, content, retry: true);
    }

    async Task SaveDraft(string id, string content, bool retry)
    {
        // Nothing happens for unknown files, files without versions, or unchanged text.
        if (!Versions.TryGetValue(id, out var list) || list.LastOrDefault() is not { } last || last.Text == content) return;
        if (last.IsDraft)
        {
            // The newest version is a draft, so it is edited in place, and only while the server
            // row is still a draft.
            last.Content = content;
            Changed_();
            // A draft may have been approved from another window, and
            // overwriting that would lose the approval.
            if (await Backend.Db.From("file_versions").Eq("project_id", Project.Id).Eq("file_id", id).Eq("v", last.VersionNumber).Eq("status", "draft")
                .Update(new { content }, true) is JsonArray a && a.Count > 0) { LogEdit(id, last.VersionNumber); return; }
            // No row matched, so the newest server version is read to see what happened.
            var now = await Backend.Db.From("file_versions").Select("v, status, content").Eq("project_id", Project.Id).Eq("file_id", id).Order("v", false).Limit(1).Get();
            var row = now.FirstOrDefault();
            // A newest row still in draft, or a second failure, throws so the edit is not silently
            // lost.
            if (!retry || Json.Str(row, "status") == "draft") throw new BackendException("The draft changed while you were editing. Open the doc again and redo your edit.");
            // If the same version was approved, the local copy takes the server status and
            // content; otherwise it is dropped. The retry then builds a new draft: local v3 draft
            // approved elsewhere becomes v3 approved plus a new v4 draft.
            if (Json.Int(row, "v") == last.VersionNumber) { last.Status = Json.Str(row, "status") ?? "approved"; last.Content = Json.Str(row, "content"); }
            else list.Remove(last);
            Changed_();
            await SaveDraft(id, content, retry: false);
        }
        else
        {
            // A published version is never edited; the next draft is built on it.
            var v = new Version { FileId = id, VersionNumber = last.VersionNumber + 1, Status = "draft", Content = content, Note = "Edited by " + MeShort + ".", Author = MeName, Date = When.Today(), BuiltFrom = last.BuiltFrom?.DeepClone() };
            // A new draft numbered one past the published version, carrying its BuiltFrom.
            list.Add(v);
            Changed_();
            // A recorded row that never reached the server would read as saved.
            try { await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, v)); }
            catch { list.Remove(v); Changed_(); throw; }
            LogEdit(id, v.VersionNumber);
        }
    }

    /// A run of saves to the same draft is logged once.
    void LogEdit(string id, int v)
    {
        // Repeated saves of the same draft by the same person log once: the entry is skipped when
        // the newest activity already has this text and author.
        var text = $"edited {Files.GetValueOrDefault(id)?.Name} (v{v} draft)";
        if (Activity.FirstOrDefault() is { } a && a.Who == MeShort && a.Text == text) return;
        Log(text, id);
    }

    public async Task Restore(string id, int v)
    {
        // Nothing happens unless the file has the requested version and at least one version.
        if (!Versions.TryGetValue(id, out var list) || list.FirstOrDefault(x => x.VersionNumber == v) is not { } from || list.LastOrDefault() is not { } last) return;
        // The restored text becomes a draft: it replaces a newest draft under the same number,
        // else takes the next number.
        var d = new Version
        {
            FileId = id, VersionNumber = last.IsDraft ? last.VersionNumber : last.VersionNumber + 1, Status = "draft", Content = from.Content,
            Note = $"Restored from v{v}.", Author = MeName, Date = When.Today(), BuiltFrom = from.BuiltFrom?.DeepClone(),
        };
        if (last.IsDraft)
        {
            list[^1] = d; Changed_();
            // Only a row still in draft is overwritten, so an approval made elsewhere is not
            // touched; the draft then comes back as the server holds it and the restore follows it.
            if (await Backend.Db.From("file_versions").Eq("project_id", Project.Id).Eq("file_id", id).Eq("v", last.VersionNumber).Eq("status", "draft")
                .Update(new { content = d.Text, note = d.Note, author = d.Author, date = d.Date }, true) is not JsonArray { Count: > 0 })
            {
                // The draft had been approved elsewhere: that row is read back and kept, and the
                // restore becomes the next version. With v2 drafting locally but approved on the
                // server, v2 stays approved and v3 is inserted.
                var row = (await Backend.Db.From("file_versions").Select("status, content").Eq("project_id", Project.Id).Eq("file_id", id).Eq("v", last.VersionNumber).Get()).FirstOrDefault();
                last.Status = Json.Str(row, "status") ?? "approved"; last.Content = Json.Str(row, "content") ?? last.Content;
                d.VersionNumber++; list[^1] = last; list.Add(d); Changed_();
                await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, d));
            }
        }
        else
        {
            list.Add(d); Changed_();
            await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, d));
        }
        Log($"restored {Files.GetValueOrDefault(id)?.Name} from v{v}", id);
    }

    /// acknowledgeStoryChange: clears the note so the card stops saying so.
    public async Task DevAcknowledgeChange(string id)
    { if (Files.TryGetValue(id, out var f) && f.Story is { } m) { m.Note = null; f.Story = m; Changed_(); await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", id).Update(new { story = f.StoryJson }); Log("acknowledged the change to " + m.Key, id); } }

    /// Adds drafted acceptance criteria to the latest version: in place on a
    /// draft, otherwise as a new draft.
    public async Task BaDraftCriteria(string id, IEnumerable<string> more)
    {
        // Only stories with a key and at least one version are changed.
        if (!Versions.TryGetValue(id, out var list) || list.LastOrDefault() is not { } last || Files.GetValueOrDefault(id)?.Story?.Key is not { } key) return;
        var content = HomeData.AddingCriteria(last.Text, more);
        var v = last.VersionNumber;
        // A draft is updated in place and only while still in draft; a published version gets a
        // new draft authored as Selvario.
        if (last.IsDraft) { last.Content = content; Changed_(); await Backend.Db.From("file_versions").Eq("project_id", Project.Id).Eq("file_id", id).Eq("v", last.VersionNumber).Eq("status", "draft").Update(new { content }); }
        else
        {
            var d = new Version { FileId = id, VersionNumber = last.VersionNumber + 1, Status = "draft", Content = content, Note = "Acceptance criteria drafted for " + MeShort + ".", Author = "Selvario", Date = When.Today(), BuiltFrom = last.BuiltFrom?.DeepClone() };
            list.Add(d); v = d.VersionNumber; Changed_();
            await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, d));
        }
        // The log names the version that now holds the criteria.
        await Writes.Log(Project.Id, "Selvario", $"drafted acceptance criteria for {key} (v{v} draft)", id);
    }

    #region Verification records (RIS)

    /// <summary>
    /// Nodes that do not parse as T are dropped.
    /// </summary>
    List<T> RecordsOf<T>(string collection) =>
        Records.GetValueOrDefault(collection)?.Values.Select(n => Json.Read<T>(n)).OfType<T>().ToList() ?? [];

    /// <summary>
    /// Anything other than high or medium, null included, ranks last.
    /// </summary>
    static int SeverityRank(string? s) => s switch { "high" => 0, "medium" => 1, _ => 2 };

    public List<Risk> Risks => RecordsOf<Risk>("risk")
        .OrderBy(r => SeverityRank(r.Severity)).ThenBy(r => r.Title, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Newest first.
    /// </summary>
    public List<NoteComment> Comments => RecordsOf<NoteComment>("comment").OrderByDescending(c => c.At).ToList();

    public List<ChecklistItem> Checklist => RecordsOf<ChecklistItem>("checklist")
        .OrderBy(c => c.Id, StringComparer.Ordinal).ToList();

    public List<TestCase> TestCases(string storyId) => RecordsOf<TestCase>("test_case")
        .Where(t => t.StoryId == storyId).OrderBy(t => t.Ac).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();

    #endregion

    #region Planning (Facts)

    /// <summary>
    /// Reads one Facts key as T.
    /// </summary>
    T? Fact<T>(string key) => Json.Read<T>(Facts[key]);

    public List<Question> Questions => Fact<List<Question>>("questions") ?? [];
    public List<Milestone> Milestones => Fact<List<Milestone>>("milestones") ?? [];
    public List<DesignNeed> DesignNeeds => Fact<List<DesignNeed>>("designNeeds") ?? [];
    public List<DeployEnvironment> Environments => Fact<List<DeployEnvironment>>("environments") ?? [];

    /// The sprints the plan holds, in the order the web keeps.
    public List<SprintRecord> SprintRecords => Planning.Sprints(Facts);

    /// <summary>
    /// A milestone needs a title; missing date and label become empty strings.
    /// </summary>
    public NextMilestoneFact? NextMilestone => Facts["nextMilestone"] is JsonObject j && Json.Str(j, "title") is { } t
        ? new NextMilestoneFact(t, Json.Str(j, "date") ?? "", Json.Str(j, "label") ?? "") : null;

    /// Every story in the project, wherever it sits.
    public List<StoryRow> AllStories => Planning.Stories(Files, Versions);

    public List<EpicRow> AllEpics => Planning.Epics(Files, Versions);

    /// <summary>
    /// Empty owners give "". An id found in people gives that name; otherwise the owner is matched
    /// case-insensitively against project members' names and short names, and if none match it
    /// comes back as typed.
    /// </summary>
    public string OwnerName(string owner, IReadOnlyDictionary<string, Person> people)
    {
        if (owner.Length == 0) return "";
        if (people.TryGetValue(owner, out var p)) return p.Name;
        // An owner written as a name, kept from a hand-typed status line.
        return Project.Members.Select(m => people.GetValueOrDefault(m.PersonId))
            .OfType<Person>().FirstOrDefault(x => string.Equals(x.Name, owner, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Short, owner, StringComparison.OrdinalIgnoreCase))?.Name ?? owner;
    }

    /// <summary>
    /// True when the owner is the person's id, or their name or short name ignoring case.
    /// </summary>
    public bool IsMine(string owner, Person me) =>
        owner.Length > 0 && me is not null && (owner == me.Id || string.Equals(owner, me.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(owner, me.Short, StringComparison.OrdinalIgnoreCase));

    #endregion

    #region Verification writes

    /// <summary>
    /// The record is stored locally before the upsert, keyed on project, collection and id.
    /// Comments are stamped now unless given a time; other records use the Unix epoch.
    /// </summary>
    public async Task PutRecord<T>(string collection, string id, T value, DateTimeOffset? at = null)
    {
        var node = Json.Node(value)!;
        (Records.TryGetValue(collection, out var bag) ? bag : Records[collection] = [])[id] = node;
        Changed_();
        var moment = at ?? (collection == "comment" ? DateTimeOffset.UtcNow : DateTimeOffset.UnixEpoch);
        await Backend.Db.From("project_records").Upsert(new
        { project_id = Project.Id, collection, id, data = node.DeepClone(), at = When.Iso(moment) },
            onConflict: "project_id,collection,id");
    }

    public async Task DeleteRecord(string collection, string id)
    {
        // Removed locally first; an unknown collection or id leaves Records as is.
        Records.GetValueOrDefault(collection)?.Remove(id);
        Changed_();
        await Backend.Db.From("project_records").Eq("project_id", Project.Id).Eq("collection", collection).Eq("id", id).Delete();
    }

    /// <summary>
    /// Blank text is ignored; the log quotes at most the first 60 characters.
    /// </summary>
    public async Task AddComment(string text, string? fileId)
    {
        var t = text.Trim();
        if (t.Length == 0) return;
        var at = DateTimeOffset.UtcNow;
        var c = new NoteComment
        { Id = Ids.New("c"), FileId = fileId, Author = MeName, Role = string.Join(" · ", Roles.Select(Roles_.Label)), Text = t, At = When.Millis(at) };
        await PutRecord("comment", c.Id, c, at);
        var on = fileId is not null && Files.GetValueOrDefault(fileId) is { } f ? " on " + f.Name : "";
        Log($"commented{on}: “{(t.Length > 60 ? t[..60] : t)}”", fileId);
    }

    /// <summary>
    /// A copy is written, so the passed item keeps its old state, and the log wording comes from
    /// that old state.
    /// </summary>
    public async Task ToggleChecklist(ChecklistItem item)
    {
        var next = item.Copy();
        next.Done = !item.Done;
        await PutRecord("checklist", item.Id, next);
        Log((item.Done ? "reopened" : "checked off") + " “" + item.Text + "”");
    }

    public async Task AddChecklistItem(string text, string? owner)
    {
        var t = text.Trim();
        if (t.Length == 0) return;
        var c = new ChecklistItem { Id = Ids.New("ck"), Text = t, Done = false, Owner = owner };
        await PutRecord("checklist", c.Id, c);
        Log("added “" + t + "” to the release checklist");
    }

    public async Task AssignRisk(Risk risk, string? owner)
    {
        var next = risk.Copy();
        next.Owner = owner;
        // A review date a week from today is set only when the risk has none.
        next.Review ??= Days.Short(Days.Add(Days.Today, 7));
        await PutRecord("risk", risk.Id, next);
        // The log names only the first word of the owner.
        Log("assigned the risk “" + risk.Title + "” to " + (owner?.Split(' ', StringSplitOptions.None).FirstOrDefault(w => w.Length > 0) ?? owner));
    }

    public async Task AddRisk(string title, string? severity, string? mitigation)
    {
        var t = title.Trim();
        if (t.Length == 0) return;
        var rec = new Risk { Id = Ids.New("r"), Title = t, Severity = severity, Source = "human", Mitigation = string.IsNullOrEmpty(mitigation) ? null : mitigation };
        await PutRecord("risk", rec.Id, rec);
        Log("logged a " + severity + " risk: " + t);
    }

    /// <summary>
    /// Runs only when the story has no test cases and a version exists: one untested case per
    /// criterion, indexed by position; "Given x" becomes "Check: given x". Record ids join story id
    /// and case id.
    /// </summary>
    public async Task EnsureTestCases(string storyId)
    {
        if (TestCases(storyId).Count > 0 || Latest(storyId) is not { } v) return;
        foreach (var (a, i) in Stories.Criteria(v.Text).Select((a, i) => (a, i)))
        {
            var text = a.StartsWith("Given ") ? "given " + a[6..] : a;
            var tc = new TestCase { Id = Ids.New("tc"), Ac = i, Text = "Check: " + text, Status = "untested", StoryId = storyId };
            await PutRecord("test_case", storyId + ":" + tc.Id, tc);
        }
    }

    public async Task SetTestCase(TestCase t, string status)
    {
        var next = t.Copy();
        next.Status = status;
        await PutRecord("test_case", t.StoryId + ":" + t.Id, next);
    }

    /// Sends the full list back, as the web does: Facts is tiny and read-modify-
    /// write keeps one code path for every entity the team can change.
    public async Task Answer(Question q, string text)
    {
        var list = Questions;
        var i = list.FindIndex(x => x.Id == q.Id);
        // An unknown question changes nothing.
        if (i < 0) return;
        list[i].Status = "answered"; list[i].Answer = text;
        // The whole question list is written back into Facts.
        await UpdateFacts(f => f["questions"] = Json.Node(list));
        Log("answered “" + (q.Text.Length > 60 ? q.Text[..60] : q.Text) + "”", q.FileId);
    }

    #endregion

    #region File writes (optimistic, realtime arrives with the same rows)

    /// Saves the text of a file whose content lives on its row.
    public async Task SaveText(string id, string text)
    {
        // Only files whose body is an object holding text; unchanged text writes nothing. The body
        // is cloned so the old object is not edited.
        if (!Files.TryGetValue(id, out var f) || f.Body is not JsonObject b || Json.Str(b, "text") == text) return;
        var next = (JsonObject)b.DeepClone();
        next["text"] = text;
        f.Body = next;
        Changed_();
        await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", id).Update(new { body = next.DeepClone() });
    }

    /// <summary>
    /// Unknown ids do nothing. The story fields go on the file row, and the newest version's status
    /// line is rewritten to match.
    /// </summary>
    async Task WriteStory(string id, StoryMeta meta, IReadOnlyDictionary<string, Person> people)
    {
        if (!Files.TryGetValue(id, out var f)) return;
        f.Story = meta;
        // The status line is kept in step with the fields, so the document
        // columns edited all give the same result.
        var last = Latest(id);
        string? content = null;
        if (last is not null)
        {
            var next = Stories.ReplaceStatusLine(last.Text, Stories.StatusLine(meta, OwnerName(meta.Owner, people)));
            // The version row is written only when its text changed.
            if (next != last.Text) content = last.Content = next;
        }
        Changed_();
        await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", id).Update(new { story = f.StoryJson });
        if (last is not null && content is not null)
            await Backend.Db.From("file_versions").Eq("project_id", Project.Id).Eq("file_id", id).Eq("v", last.VersionNumber).Update(new { content });
    }

    public async Task SetStatus(string id, string status, IReadOnlyDictionary<string, Person> people, string? note = null)
    {
        // The same status without a note writes nothing.
        if (Files.GetValueOrDefault(id)?.Story is not { } meta || (meta.Status == status && note is null)) return;
        meta.Status = status;
        // A given note wins; without one, blocked keeps the old note and any other status clears
        // it.
        meta.Note = note ?? (status == "blocked" ? meta.Note : null);
        await WriteStory(id, meta, people);
        Log($"moved {meta.Key} to {StoryStatus.Label(status)}{(note is null ? "" : ": " + note)}", id);
    }

    public async Task SetStory(string id, IReadOnlyDictionary<string, Person> people,
        string? owner = null, int? points = null, int? sprint = null, string? epic = null, string? release = null)
    {
        if (Files.GetValueOrDefault(id)?.Story is not { } current) return;
        // Works on a copy so nothing changes if the result equals the current story.
        var meta = current.Copy();
        var what = new List<string>();
        if (owner is not null)
        {
            meta.Owner = owner.Trim();
            var ownerName = OwnerName(meta.Owner, people);
            what.Add("owner of " + meta.Key + " to " + (ownerName.Length == 0 ? "none" : ownerName));
        }
        // Points are clamped to 0..100 (150 becomes 100); a negative sprint becomes 0, meaning
        // none.
        if (points is { } p) { meta.Points = Math.Clamp(p, 0, 100); what.Add($"points of {meta.Key} to {meta.Points}"); }
        if (sprint is { } s) { meta.Sprint = Math.Max(0, s); what.Add("sprint of " + meta.Key + " to " + (meta.Sprint == 0 ? "none" : $"{meta.Sprint}")); }
        // Empty epic or release text clears the field.
        if (epic is not null) { meta.Epic = epic.Length == 0 ? null : epic; what.Add("epic of " + meta.Key + " to " + (epic.Length == 0 ? "none" : epic)); }
        if (release is not null) { meta.Release = release.Length == 0 ? null : release; what.Add("release of " + meta.Key + " to " + (release.Length == 0 ? "none" : release)); }
        // Compared as JSON; an unchanged story writes and logs nothing.
        if (Json.Node(meta)!.ToJsonString() == Json.Node(current)!.ToJsonString()) return;
        await WriteStory(id, meta, people);
        Log("set the " + string.Join(", ", what), id);
    }

    public async Task UpdateFacts(Action<JsonObject> change)
    {
        // The change runs on a copy, so one that throws leaves Facts as it was; the whole object
        // is then written.
        var f = (JsonObject)Facts.DeepClone();
        change(f);
        Facts = f;
        Changed_();
        await Backend.Db.From("projects").Eq("id", Project.Id).Update(new { facts = f.DeepClone() });
    }

    public async Task PlanSprint(string name, string goal, string start, string end)
    {
        var list = SprintRecords;
        var rec = SprintPlan.Next(list, name, goal, start, end);
        list.Add(rec);
        await UpdateFacts(f => SprintPlan.Write(f, list, null));
        Log("planned " + rec.Name);
    }

    /// <summary>
    /// Returns null on success or when the sprint is missing or not planned, and a message when
    /// another sprint is active. Committed is the points of the sprint's stories at start.
    /// </summary>
    public async Task<string?> StartSprint(int number)
    {
        var list = SprintRecords;
        if (list.FirstOrDefault(s => s.Number == number) is not { State: "planned" } rec) return null;
        if (list.Any(s => s.State == "active")) return "Complete the running sprint before starting another.";
        rec.State = "active";
        rec.Committed = Planning.Stories(Files, Versions, number).Sum(s => s.Meta.Points);
        await UpdateFacts(f => SprintPlan.Write(f, list, Days.ActiveFact(rec)));
        Log($"started {rec.Name} with {rec.Committed} points");
        return null;
    }

    public async Task CompleteSprint(int number, bool toNext, IReadOnlyDictionary<string, Person> people)
    {
        var list = SprintRecords;
        if (list.FirstOrDefault(s => s.Number == number) is not { State: "active" } rec) return;
        var close = SprintPlan.Close(rec, Planning.Stories(Files, Versions, number), list, toNext);
        // Leftover stories move to the target Close picks, one story write each.
        foreach (var s in close.Left) await SetStory(s.Id, people, sprint: close.Target);
        // The last argument tells Write whether the active sprint fact is this sprint.
        await UpdateFacts(f => SprintPlan.Write(f, list, null, f["sprint"] is JsonObject && Json.Read<ActiveSprint>(f["sprint"])?.Number == number));
        var moved = close.Left.Count > 0 ? $", {close.Left.Count} {(close.Left.Count == 1 ? "story" : "stories")} moved to {(close.Target > 0 ? close.Next?.Name ?? "the next sprint" : "the backlog")}" : "";
        Log($"completed {rec.Name}: {rec.Completed} of {rec.Committed} points done{moved}");
    }

    public async Task DeleteSprint(int number, IReadOnlyDictionary<string, Person> people)
    {
        var list = SprintRecords;
        // Only planned sprints can be removed; their stories go back to sprint 0.
        if (list.FirstOrDefault(s => s.Number == number) is not { State: "planned" } rec) return;
        foreach (var s in Planning.Stories(Files, Versions, number)) await SetStory(s.Id, people, sprint: 0);
        await UpdateFacts(f => SprintPlan.Write(f, list.Where(s => s.Number != number).ToList(), null));
        Log("removed " + rec.Name);
    }

    public async Task UpdateRelease(string name, string? rename = null, string? date = null, string? state = null, string? note = null)
    {
        var list = Planning.Releases(Facts);
        // Releases match by lowercased name; an unknown one is added as planned.
        var i = list.FindIndex(r => r.Id == name.ToLowerInvariant());
        var rec = i < 0 ? new ReleaseRecord { Name = name, State = "planned" } : list[i];
        var newName = rename?.Trim() is { Length: > 0 } nn ? nn : rec.Name;
        // The log says released only when the state changes to released.
        var released = state == "released" && rec.State != "released";
        rec.Name = newName;
        if (date is not null) rec.Date = date.Length == 0 ? null : date;
        if (state is not null) rec.State = state;
        if (note is not null) rec.Note = note.Length == 0 ? null : note;
        if (i < 0) list.Add(rec);
        // A rename that differs beyond case carries every story tagged with the old name.
        var renamed = newName.ToLowerInvariant() != name.ToLowerInvariant() ? CarryRelease(name, newName) : [];
        await UpdateFacts(f => f["releases"] = Json.Node(list));
        // Story rows are written after Facts.
        foreach (var s in renamed) await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", s.Id).Update(new { story = s.StoryJson });
        Log(released ? "marked " + newName + " as released" : "updated the release " + newName);
    }

    /// A release builds over the stories it is planned with, so a rename that
    /// left those behind would stop the build finding any of them.
    public async Task DeleteRelease(string name)
    {
        // Stories tagged with this release lose the tag before the release is removed.
        var cleared = CarryRelease(name, null);
        var list = Planning.Releases(Facts).Where(r => r.Id != name.ToLowerInvariant()).ToList();
        await UpdateFacts(f => f["releases"] = Json.Node(list));
        foreach (var s in cleared) await Backend.Db.From("files").Eq("project_id", Project.Id).Eq("id", s.Id).Update(new { story = s.StoryJson });
        Log("removed the release " + name);
    }

    /// <summary>
    /// Matches release names ignoring case and changes the stories in memory, returning the rows so
    /// the caller writes them: renaming "v1" to "v2" retags every "v1" or "V1" story.
    /// </summary>
    List<FileRow> CarryRelease(string from, string? to)
    {
        var moved = new List<FileRow>();
        foreach (var f in Files.Values)
        {
            if (f.Story is not { } s || !string.Equals(s.Release, from, StringComparison.OrdinalIgnoreCase)) continue;
            s.Release = to;
            f.Story = s;
            moved.Add(f);
        }
        return moved;
    }

    #endregion
}
