using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selvario.Core;

public sealed partial class ProjectModel
{
    /// Every upload the project holds, by id.
    public Dictionary<string, ChatUpload> Uploads =>
        (Records.GetValueOrDefault("upload") ?? [])
            .Values.Select(ChatUpload.From).OfType<ChatUpload>()
            .GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());

    public ChatUpload? UploadOf(string id) =>
        ChatUpload.From(Records.GetValueOrDefault("upload")?.GetValueOrDefault(id));

    /// The folder a document view prepends: where the file lives, "/" at root.
    public string FolderPath(string id) =>
        id is not null && Files.ContainsKey(id) ? Path(id) + "/" : "/";

    /// The folder a typed path names, creating nothing. An empty path is the
    /// project's root folder.
    public (bool Exists, string? Id) FolderAt(string path)
    {
        // Leading and trailing slashes are dropped first, so "/docs/", "docs/" and "docs" all name
        // the same folder, and "/" alone means the root.
        var clean = path.Trim('/');
        if (clean.Length == 0) return (true, null);
        // Only a folder matches. A file whose path equals the typed text is not taken as its
        // target.
        var folder = Files.Values.FirstOrDefault(f => f.IsFolder && Path(f.Id) == clean);
        return (folder is not null, folder?.Id);
    }

    /// <summary>
    /// A suggestion marked new, or one naming a folder that does not exist, becomes a new root
    /// folder called after the last path segment. "specs/api/" gives "api", and a path with no
    /// segments falls back to "uploads".
    /// </summary>
    UploadTarget Target(string path, bool? isNew) =>
        isNew == true || FolderAt(path) is (false, _)
            ? UploadTarget.Make(path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() is { Length: > 0 } l ? l : "uploads")
            : UploadTarget.In(FolderAt(path).Id!);

    /// <summary>
    /// A new-folder target reuses a root folder of the same name, so filing several uploads to one
    /// suggestion creates that folder once. A folder id that is no longer in the tree resolves to
    /// null, which is the root.
    /// </summary>
    async Task<string?> Resolve(UploadTarget t)
    {
        if (t.NewFolder is { } name)
        {
            // Only root-level folders are matched, because Target builds new-folder targets from
            // the last segment alone and always puts them at the root.
            var existing = Files.Values.FirstOrDefault(f => f.IsFolder && f.ParentId is null && f.Name == name);
            return existing?.Id ?? await CreateFolder(name, null);
        }
        return t.FolderId is { } id && Files.ContainsKey(id) ? id : null;
    }

    // ---- Taking files in ----------------------------------------------------

    /// Uploads land the moment they are dropped; attaching one to a message is
    /// separate.

    static object UploadRow(string projectId, ChatUpload u) => new
    {
        project_id = projectId, collection = "upload", id = u.Id,
        data = u.ToJson(), at = "1970-01-01T00:00:00.000Z",
    };

    /// <summary>
    /// The local bag is updated before the upsert, so the card changes at once. If the upsert
    /// throws, the local change stays.
    /// </summary>
    async Task PutUploads(IReadOnlyList<ChatUpload> list)
    {
        // Each upload is stored as raw JSON under the "upload" collection. It is created here on
        // first use because a project may have none yet.
        if (!Records.TryGetValue("upload", out var bag)) Records["upload"] = bag = [];
        foreach (var u in list) bag[u.Id] = u.ToJson();
        Changed_();
        await Backend.Db.From("project_records").Upsert(
            list.Select(u => UploadRow(Project.Id, u)).ToList(), onConflict: "project_id,collection,id");
    }

    /// <summary>
    /// Reads a fresh copy from Records, changes it and writes it back. Returns null when the upload
    /// is gone, for example after a realtime delete.
    /// </summary>
    async Task<ChatUpload?> PatchUpload(string id, Action<ChatUpload> change)
    {
        var u = UploadOf(id);
        if (u is null) return null;
        change(u);
        // A failed write is swallowed so reading and filing go on. The local record was already
        // changed by PutUploads before it threw.
        try { await PutUploads([u]); } catch { }
        return u;
    }

    /// Files dropped into the chat: each gets an upload card at once, is read
    /// and classified, and with a message the agent is asked about them.
    public async Task SendFromChat(IReadOnlyList<string> paths, string message = "", string? focus = null)
    {
        // With no paths there is nothing to show and no message is posted, even when text was
        // typed.
        if (paths.Count == 0) return;
        var now = DateTimeOffset.UtcNow;
        var made = paths.Select(p =>
        {
            var nm = System.IO.Path.GetFileName(p);
            // An unreadable file still gets a card, with size 0. Read later fails on it and offers
            // the root.
            long size; try { size = new FileInfo(p).Length; } catch { size = 0; }
            return new ChatUpload { Id = Ids.New("up"), Name = nm, Size = size, Mime = Mime.Of(System.IO.Path.GetExtension(nm)), Status = "reading" };
        }).ToList();
        // Rows go out in order, so the user's row is always written before any
        // card the upload message turns out to attach to.
        var userId = Ids.New("m");
        // The user message lists every upload as an attachment. Each upload then gets its own
        // assistant row carrying an "upload" card.
        var rows = new List<JsonObject> { new() {
            ["project_id"] = Project.Id, ["id"] = userId, ["owner_id"] = MeId,
            ["role"] = "user", ["text"] = message, ["streaming"] = false, ["at"] = When.Iso(now),
            ["attachments"] = new JsonArray(made.Select(u => (JsonNode)new JsonObject { ["uploadId"] = u.Id }).ToArray()),
            ["cards"] = null,
        } };
        // Each card row is stamped 1 ms after the previous one, starting 1 ms after the user
        // message. With three files they sort at now+1, now+2 and now+3 ms, so cards stay in drop
        // order after the Chat sort on time.
        rows.AddRange(made.Select((u, i) => new JsonObject
        {
            ["project_id"] = Project.Id, ["id"] = Ids.New("m"), ["owner_id"] = MeId,
            ["role"] = "assistant", ["text"] = "", ["streaming"] = false,
            ["at"] = When.Iso(now.AddMilliseconds(i + 1)), ["attachments"] = null,
            ["cards"] = new JsonArray(new JsonObject { ["type"] = "upload", ["uploadId"] = u.Id }),
        }));
        // Adds only ids not already shown, so a realtime echo that arrived first is not doubled.
        foreach (var row in rows) if (Json.Read<ChatMessage>(row, Json.Rows) is { } m &&
            Chat.All(c => c.Id != m.Id)) Chat.Add(m);
        // Both writes are best effort: the cards are already on screen, and a failed write leaves
        // them local only.
        try { await PutUploads(made); } catch { }
        try { await Backend.Db.From("chat_messages").Upsert(new JsonArray(rows.ToArray()), "project_id,id", true, false); } catch { }

        // The classifier gets every folder as "path/" strings, the same form FolderPath shows.
        var folders = Files.Values.Where(f => f.IsFolder).Select(f => FolderPath(f.Id)).ToList();
        // All files are read and classified in parallel. paths[i] lines up with made[i] because
        // both keep input order.
        await Task.WhenAll(made.Select((u, i) => Read(u, paths[i], folders, message)));

        // When the user's own words said where it goes, the agent gets the
        // message and the answer shows where the files now are.
        if (message.Length == 0) return;
        // Only uploads that ended up filed and whose file still exists are named to the agent.
        var where = made.Select(u => UploadOf(u.Id)?.NodeId).OfType<string>().Where(Files.ContainsKey).Select(id => "`" + Path(id) + "`").ToList();
        await Ask(where.Count == 0 ? message
            : message + "\n\n(Attached, now at " + string.Join(", ", where) + ".)", focus, kind: "chat", userMessageId: userId);
    }

    /// <summary>
    /// Two stages: store the bytes, then classify. Classification only runs when storing succeeded.
    /// Either failure lands in the "couldn't read" card.
    /// </summary>
    async Task Read(ChatUpload made, string path, List<string> folders, string message)
    {
        string? sample = null;
        bool stored = false;
        try
        {
            var data = await File.ReadAllBytesAsync(path);
            string? text = null, key = null;
            // Text files are kept whole on the upload, and only the first 2000 characters go to
            // the classifier as a sample. Anything else goes to blob storage instead.
            if (ChatUpload.IsText(made.Name, made.Mime, data.Length)) sample = (text = System.Text.Encoding.UTF8.GetString(data))[..Math.Min(2000, text.Length)];
            else key = await PutBlob(Project.Id, made.Name, data, made.Mime);
            await PatchUpload(made.Id, u => { u.Text = text; u.BlobKey = key; u.Size = data.Length; });
            stored = true;
        }
        catch { }

        try
        {
            // Jumps straight to the fallback card when the bytes could not be stored.
            if (!stored) throw new IOException();
            var c = await Classify(made.Name, made.Mime, made.Size, sample, folders);
            // The top suggestion is resolved once and used as both Suggestion and Picked, so
            // "Choose" without a pick files it there.
            var suggestion = Target(c.Suggestion.Path, c.Suggestion.IsNew);
            await PatchUpload(made.Id, u =>
            {
                u.Status = "ask"; u.Summary = c.Summary;
                u.Suggestion = suggestion;
                // A backend that only sends the suggestion still shows one option.
                u.Options = (c.Options is { Count: > 0 } ? c.Options : [c.Suggestion])
                    .Select(p => Target(p.Path, p.IsNew)).ToList();
                // Options keep the classifier's order. The suggestion may appear in both
                // Suggestion and Options.
                u.Picked = suggestion;
            });
            // A message with the files is enough to file them: filed files are
            // what the agent carries as context.
            if (c.Confident || message.Length > 0) await FileUpload(made.Id, suggestion, auto: true);
        }
        catch
        {
            await PatchUpload(made.Id, u =>
            {
                // The fallback offers only the root folder.
                u.Status = "ask"; u.Summary = "I couldn't read this file."; u.Options = [UploadTarget.Root]; u.Picked = UploadTarget.Root;
            });
            // Auto-filing to root happens only if the bytes were stored. Without text or a blob
            // key, FileUpload would return without filing.
            if (stored && message.Length > 0) await FileUpload(made.Id, UploadTarget.Root, auto: true);
        }
    }

    /// <summary>
    /// Anything other than word characters, dots, hyphens and spaces is collapsed to "_" in the
    /// storage key.
    /// </summary>
    [GeneratedRegex(@"[^\w.\- ]+")]
    private static partial Regex UnsafeName();

    static async Task<string> PutBlob(string projectId, string name, byte[] data, string mime)
    {
        // Keys look like "<project>/<blob id>/<name>", so two uploads with the same name never
        // collide.
        var key = $"{projectId}/{Ids.New("blob")}/{UnsafeName().Replace(name, "_")}";
        await Backend.Storage.Upload("project-files", key, data, mime, "3600", false);
        return key;
    }

    /// <summary>
    /// A null deserialisation becomes a BackendException, which Read treats like any other classify
    /// failure.
    /// </summary>
    static async Task<Classified> Classify(string name, string mime, long size, string? sample, List<string> folders) =>
        JsonSerializer.Deserialize<Classified>((await Backend.Site.Call(HttpMethod.Post, "api/classify", new { name, mime, size, sample, folders })).RootElement, Json.Data)
            ?? throw new BackendException("No answer.");

    /// The "Choose" button: Selvario stores the file at that location.
    public async Task FileUpload(string uploadId, UploadTarget? target = null, bool auto = false)
    {
        var u = UploadOf(uploadId);
        if (u is null) return;
        // The target is chosen in this order: an explicit target, the user's pick, the suggestion,
        // then the root.
        var t = target ?? u.Picked ?? u.Suggestion ?? UploadTarget.Root;
        try
        {
            // Resolve returns null for the root. Move and FileFrom both accept a null folder id as
            // root, despite the `!`.
            var folder = (await Resolve(t))!;
            string? node;
            // An upload that was already filed is moved rather than copied, so re-choosing never
            // makes a second file.
            if (u.NodeId is { } existing && Files.ContainsKey(existing))
            {
                await Move(existing, folder);
                node = existing;
            }
            else if (u.Text is not null || u.BlobKey is not null)
            {
                node = await FileFrom(u, folder);
            }
            else return; // nothing upstream could carry this file
            // Picked is set to the target actually used, so the card shows where the file went.
            await PatchUpload(uploadId, x => { x.Status = "filed"; x.NodeId = node; x.Picked = t; x.Auto = auto; });
            if (Files.TryGetValue(node, out var f))
                await Writes.Log(Project.Id, auto ? "Selvario" : MeShort, "filed " + f.Name + " in " + FolderPath(folder), node);
        }
        catch { await PatchUpload(uploadId, x => x.Status = "ask"); }
    }

    /// <summary>
    /// When removing is false the file stays where it is and only the card reopens. When true the
    /// file is deleted too and the link is cleared; a delete that fails throws and leaves both.
    /// </summary>
    public async Task UnfileUpload(string uploadId, bool removing)
    {
        var u = UploadOf(uploadId);
        if (u is null) return;
        if (removing && u.NodeId is { } id && Files.ContainsKey(id))
            await Delete(id);
        await PatchUpload(uploadId, x => { if (removing) x.NodeId = null; x.Status = removing ? "removed" : "ask"; x.Auto = false; });
    }

    public Task PickUpload(string uploadId, UploadTarget t)
        => PatchUpload(uploadId, x => x.Picked = t);

    /// Stores an upload as a new file in the folder: markdown as an approved
    /// first version, other text on the row, anything else as a blob.
    async Task<string> FileFrom(ChatUpload u, string folder)
    {
        // Name collisions in the target folder get a unique name rather than overwriting.
        var name = Writes.UniqueName(u.Name, Taken(folder));
        var kind = System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var today = When.Today();
        var row = new FileRow { Id = Ids.New("u"), ParentId = folder, Name = name, Type = "file" };
        Version? version = null;
        // Only .md and .mdx text becomes a versioned document. Its first version is "approved", so
        // it reads as published rather than as a draft.
        if (u.Text is { } txt && kind is "md" or "mdx")
        {
            row.Kind = "markdown";
            row.DocRole = "doc";
            version = new Version { FileId = row.Id, VersionNumber = 1, Status = "approved", Content = txt, Note = "Uploaded.", Author = MeName, Date = today };
        }
        else if (u.Text is { } t)
        {
            row.Kind = kind == "csv" ? "csv" : "text";
            row.Body = new JsonObject { ["text"] = t, ["author"] = MeName, ["date"] = today };
        }
        else
        {
            row.Kind = "blob";
            // A blob row keeps mime and size on the body, so Download can find it by blobKey.
            row.Body = new JsonObject { ["blobKey"] = u.BlobKey ?? "", ["mime"] = u.Mime, ["size"] = u.Size, ["author"] = MeName, ["date"] = today };
        }
        // The file is added locally before the inserts, and the version insert follows the file
        // row it refers to.
        Files[row.Id] = row;
        if (version is not null) Versions[row.Id] = [version];
        Changed_();
        await Backend.Db.From("files").Insert(FileWrite(Project.Id, row));
        if (version is not null) await Backend.Db.From("file_versions").Insert(VersionWrite(Project.Id, version));
        return row.Id;
    }
}
