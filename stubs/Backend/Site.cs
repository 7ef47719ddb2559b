// Stand-in for the hosted backend: the site's JSON routes (/api/...). Projects, invites mail, code
// sessions and connectors write the same rows the real site does; the assistant, classifier,
// transcriber and third-party sign-in are plain stand-ins that compute their answer from the request.
using System.Text.Json.Nodes;
using static Selvario.Stub.Store;

namespace Selvario.Stub;

public sealed class Site(Store db, Users users, Realtime realtime, Storage storage)
{
	static string Host(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

	JsonObject? Member(string? project, string uid) => db.Find("project_members", Is("project_id", project, "user_id", uid));

	void RequireMember(string? project, User me)
	{
		if (db.Find("projects", Is("id", project)) is null) throw new StubError(404, "No such project.");
		if (Member(project, me.Id) is null) throw new StubError(403, "You're not on this project.");
	}

	/// <summary>A signed-in JSON route: the handler gets the request, the caller and the JSON body.</summary>
	void Route(WebApplication app, string method, string pattern, Func<HttpContext, User, JsonObject, JsonObject> f) =>
		app.MapMethods(pattern, [method], async (HttpContext ctx) =>
		{
			var me = users.Require(ctx);
			await Http.Write(ctx, f(ctx, me, await Http.Body(ctx)));
		});

	static string Id(HttpContext ctx) => ctx.GetRouteValue("id")?.ToString() ?? "";

	public void Map(WebApplication app)
	{
		Route(app, "POST", "/api/projects", (c, me, b) => CreateProject(me, b));
		Route(app, "DELETE", "/api/projects/{id}", (c, me, b) => DeleteProject(me, Id(c)));
		Route(app, "POST", "/api/invites/email", (c, me, b) => Mail(b));
		Route(app, "POST", "/api/agent", (c, me, b) => Agent(me, b.S("jobId")));
		Route(app, "POST", "/api/classify", (c, me, b) => Classify(b));
		Route(app, "POST", "/api/code/sessions", (c, me, b) => StartSession(me, b));
		Route(app, "POST", "/api/code/sessions/{id}", (c, me, b) => Say(me, Id(c), b));
		Route(app, "POST", "/api/code/settings", (c, me, b) => Settings(me, b));
		Route(app, "GET", "/api/code/repos", (c, me, b) => Repos(me, c.Request.Query["connector"].ToString()));
		Route(app, "POST", "/api/connectors", (c, me, b) => AddConnector(me, b, Host(c)));
		Route(app, "POST", "/api/connectors/{id}", (c, me, b) => Connector(me, Id(c), b, Host(c)));
		Route(app, "DELETE", "/api/connectors/{id}", (c, me, b) => RemoveConnector(me, Id(c)));
		app.MapPost("/api/transcribe", Transcribe);
		app.MapGet("/stub/authorize", Authorize);
	}

	// ── projects ────────────────────────────────────────────────────────

	static string KeyFor(string name)
	{
		var words = System.Text.RegularExpressions.Regex.Split(name, @"[^\p{L}]+").Where(w => w.Length > 0).ToList();
		var key = words.Count >= 2 ? string.Concat(words.Take(4).Select(w => w[0])) : words.FirstOrDefault() is { } w1 ? w1[..Math.Min(3, w1.Length)] : "";
		key = key.ToUpperInvariant();
		return key.Length >= 2 ? key : (key + "PR")[..2];
	}

	JsonObject CreateProject(User me, JsonObject b)
	{
		var name = (b.S("name") ?? "").Trim();
		if (name.Length == 0) throw new StubError(400, "A project needs a name.");
		var ws = b.S("workspaceId");
		if (ws is not null && db.Find("workspace_members", Is("workspace_id", ws, "user_id", me.Id)) is null)
			throw new StubError(403, "You're not in that workspace.");
		var slug = Rest.Slug(name);
		for (var n = 2; db.Find("projects", Is("workspace_id", ws, "slug", slug)) is not null; n++)
			slug = Rest.Slug(name) + "-" + n;
		var id = Guid.NewGuid().ToString();
		db.Insert("projects", new JsonObject
		{
			["id"] = id, ["slug"] = slug, ["name"] = name, ["description"] = b.S("description") ?? "", ["key"] = KeyFor(name),
			["color"] = null, ["logo_path"] = null, ["workspace_id"] = ws, ["facts"] = new JsonObject(), ["created_by"] = me.Id,
		});
		foreach (var m in (b["members"] as JsonArray ?? []).OfType<JsonObject>())
		{
			var person = m.S("personId");
			if (person is null || users.ById(person) is null || Member(id, person) is not null) continue;
			db.Insert("project_members", new JsonObject
			{
				["project_id"] = id, ["user_id"] = person, ["roles"] = m["roles"]?.DeepClone() ?? new JsonArray(),
				["is_admin"] = m.S("admin") == "true",
			});
		}
		if (Member(id, me.Id) is null)
			db.Insert("project_members", new JsonObject { ["project_id"] = id, ["user_id"] = me.Id, ["roles"] = new JsonArray("po"), ["is_admin"] = true });

		// The seeds the new-project sheet offers, with the ids the app reads the docs and design/ by.
		void Add(string fid, string? parent, string fname, string? role = null, string content = "", string status = "draft")
		{
			db.Insert("files", new JsonObject
			{
				["project_id"] = id, ["id"] = fid, ["parent_id"] = parent, ["name"] = fname, ["type"] = role is null ? "folder" : "file",
				["kind"] = role is null ? null : "markdown", ["doc_role"] = role, ["feeds"] = new JsonArray(), ["story"] = null, ["body"] = null, ["source"] = null,
			});
			if (role is not null) db.Insert("file_versions", new JsonObject
			{
				["project_id"] = id, ["file_id"] = fid, ["v"] = 1, ["status"] = status, ["content"] = content,
				["note"] = "Created.", ["author"] = "Selvario", ["date"] = DateTime.Now.ToString("yyyy-MM-dd"), ["built_from"] = new JsonArray(),
			});
		}
		var seed = b.S("seed");
		if (seed == "starter")
		{
			Add("f-docs", null, "docs");
			foreach (var (fid, role) in new[] { ("brief", "brief"), ("prd", "prd"), ("arch", "architecture") }) Add(fid, "f-docs", role + ".md", role);
			foreach (var folder in new[] { "research", "design", "stories" }) Add("f-" + folder, null, folder);
		}
		else if (seed == "blank") Add("readme", null, "README.md", "doc", ("# " + name + "\n\n" + b.S("description")).Trim() + "\n", "approved");
		return new JsonObject { ["dbId"] = id };
	}

	JsonObject DeleteProject(User me, string id)
	{
		if (db.Find("projects", Is("id", id)) is null) throw new StubError(404, "No such project.");
		if (Member(id, me.Id) is not { } m || m.S("is_admin") != "true")
			throw new StubError(403, "Only a project admin can delete it.");
		foreach (var t in db.TableNames().Where(t => t != "projects")) db.Delete(t, Is("project_id", id));
		db.Delete("projects", Is("id", id));
		storage.RemoveUnder("project-files", id);
		return new JsonObject { ["ok"] = true };
	}

	JsonObject Mail(JsonObject b)
	{
		var sent = new JsonArray();
		foreach (var inv in (b["invites"] as JsonArray ?? []).OfType<JsonObject>())
		{
			if (inv.S("email") is not { } email || !Http.IsEmail(email.Trim())) continue;
			sent.Add(email.Trim());
		}
		return new JsonObject { ["emailed"] = sent };
	}

	// ── the assistant, classifier and transcriber (stand-ins) ───────────

	JsonObject Agent(User me, string? jobId)
	{
		var job = db.Find("agent_jobs", Is("id", jobId)) ?? throw new StubError(404, "No such job.");
		var owner = job.S("owner_id");
		if (owner != me.Id) throw new StubError(403, "That job isn't yours.");
		var input = job["input"] as JsonObject ?? [];
		var asked = input.S("message") ?? "";
		var text = "Stand-in assistant: you asked: " + (asked.Length > 200 ? asked[..200] : asked);
		var steps = new JsonArray("Read the project");
		var replyId = input.S("replyMessageId");
		db.Update("agent_jobs", Is("id", jobId), new JsonObject { ["status"] = "running" });
		if (replyId is not null)
		{
			// The reply is streamed in exactly two realtime frames. The first carries half the
			// text; the second carries the whole text with done set.
			var half = text[..(text.Length / 2)];
			JsonObject Frame(int seq, string t, bool done) => new()
			{
				["id"] = replyId, ["seq"] = seq, ["text"] = t, ["steps"] = steps.DeepClone(),
				["blocks"] = new JsonArray(new JsonObject { ["k"] = "text", ["t"] = t }), ["done"] = done,
			};
			realtime.Broadcast("reply:" + owner, "reply", Frame(1, half, false));
			realtime.Broadcast("reply:" + owner, "reply", Frame(2, text, true));
			db.Update("chat_messages", Is("project_id", job.S("project_id"), "id", replyId), new JsonObject
			{
				["text"] = text, ["streaming"] = false, ["steps"] = steps.DeepClone(),
				["blocks"] = new JsonArray(new JsonObject { ["k"] = "text", ["t"] = text }),
			});
		}
		db.Update("agent_jobs", Is("id", jobId), new JsonObject { ["status"] = "done", ["finished_at"] = Now() });
		return new JsonObject { ["ok"] = true };
	}

	static JsonObject Classify(JsonObject b)
	{
		var name = b.S("name") ?? "";
		var mime = b.S("mime") ?? "";
		var folders = (b["folders"] as JsonArray ?? []).Select(Pg.Text).OfType<string>().ToList();
		static string Bare(string f) => f.Trim('/').Split('/').Last().ToLowerInvariant();
		static string One(string w) => w.EndsWith('s') ? w[..^1] : w;
		var words = System.Text.RegularExpressions.Regex.Split(
			(Path.GetFileNameWithoutExtension(name) + " " + (b.S("sample") ?? "")).ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3).Select(One).ToHashSet();
		var hit = folders.FirstOrDefault(f => Bare(f).Length > 0 && words.Contains(One(Bare(f))));
		var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
		var guess = mime.StartsWith("image/") || ext is "png" or "jpg" or "jpeg" or "gif" or "webp" or "svg" ? "images/"
			: mime.StartsWith("audio/") ? "audio/" : mime.StartsWith("video/") ? "video/"
			: ext is "md" or "mdx" or "txt" or "pdf" or "doc" or "docx" or "rtf" ? "docs/"
			: ext is "csv" or "json" or "xlsx" or "xls" or "xml" or "yaml" or "yml" ? "data/"
			: ext.Length > 0 ? ext + "/" : "files/";
		var existing = folders.FirstOrDefault(f => Bare(f) == guess.TrimEnd('/'));
		var path = hit ?? existing ?? guess;
		var suggestion = new JsonObject { ["path"] = path, ["isNew"] = hit is null && existing is null };
		var options = new JsonArray(suggestion.DeepClone());
		foreach (var f in folders.Where(f => f != path).Take(2)) options.Add(new JsonObject { ["path"] = f, ["isNew"] = false });
		var size = b.S("size") ?? "0";
		return new JsonObject
		{
			["confident"] = hit is not null,
			["summary"] = hit is not null
				? $"{name} ({size} bytes) names \"{Bare(hit)}\", so it belongs in {hit}."
				: $"{name} ({size} bytes) matches no folder by name; filed by its type under {path}.",
			["suggestion"] = suggestion, ["options"] = options,
		};
	}

	async Task Transcribe(HttpContext ctx)
	{
		users.Require(ctx);
		if (!ctx.Request.HasFormContentType) throw new StubError(400, "Send the audio as multipart form data.");
		var form = await ctx.Request.ReadFormAsync();
		var audio = form.Files["audio"];
		var text = audio is null || audio.Length == 0 ? ""
			: $"(stand-in transcript of {audio.Length} bytes of {audio.ContentType ?? "audio"})";
		await Http.Write(ctx, new JsonObject { ["text"] = text });
	}

	// ── coding ───────────────────────────────────────────────────────────

	JsonObject StartSession(User me, JsonObject b)
	{
		var project = b.S("projectId");
		RequireMember(project, me);
		var key = b.S("storyKey") ?? "";
		var title = b.S("title") ?? "";
		var code = db.Find("project_code", Is("project_id", project));
		var row = db.Insert("code_sessions", new JsonObject
		{
			["project_id"] = project, ["file_id"] = b.S("fileId"), ["story_key"] = key, ["title"] = title,
			["branch"] = $"selvario/{key}-{Rest.Slug(title)}", ["repo"] = code.S("repo"),
			["status"] = "queued", ["steps"] = new JsonArray(), ["question"] = null, ["summary"] = null, ["pr_url"] = null,
			["pr_number"] = null, ["cap_credits"] = b["capCredits"]?.DeepClone() ?? 0, ["spent_credits"] = 0,
			["created_at"] = Now(), ["error"] = null, ["requested_by"] = me.Id, ["finished_at"] = null,
		})!;
		return new JsonObject { ["session"] = row };
	}

	JsonObject Say(User me, string id, JsonObject b)
	{
		var s = db.Find("code_sessions", Is("id", id)) ?? throw new StubError(404, "No such session.");
		RequireMember(s.S("project_id"), me);
		var kind = b.S("kind");
		var steps = s["steps"] as JsonArray ?? [];
		steps.Add(new JsonObject { ["t"] = kind, ["at"] = Now(), ["text"] = b.S("text") ?? "" });
		var patch = kind switch
		{
			"instruction" => new JsonObject { ["status"] = "working" },
			"answer" => new JsonObject { ["status"] = "working", ["question"] = null },
			"stop" => new JsonObject { ["status"] = "stopped", ["finished_at"] = Now() },
			_ => throw new StubError(400, "kind must be instruction, answer or stop."),
		};
		patch["steps"] = steps.DeepClone();
		return new JsonObject { ["session"] = db.Update("code_sessions", Is("id", id), patch)[0] };
	}

	JsonObject Settings(User me, JsonObject b)
	{
		var project = b.S("projectId");
		RequireMember(project, me);
		var row = db.Insert("project_code", new JsonObject
		{
			["project_id"] = project, ["enabled"] = b.S("enabled") == "true", ["connector_id"] = b.S("connectorId"),
			["repo"] = b.S("repo"), ["base_branch"] = b.S("baseBranch"), ["box_size"] = b.S("boxSize") ?? "small",
			["updated_by"] = me.Id, ["updated_at"] = Now(),
		}, ["project_id"], "merge");
		return new JsonObject { ["settings"] = row };
	}

	JsonObject Repos(User me, string connector)
	{
		var c = db.Find("project_connectors", Is("id", connector)) ?? throw new StubError(404, "No such connector.");
		RequireMember(c.S("project_id"), me);
		var repos = (c["settings"].S("repos") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
		return new JsonObject { ["repos"] = new JsonArray([.. repos.Select(r => (JsonNode)r)]) };
	}

	// ── connectors ───────────────────────────────────────────────────────

	static readonly Dictionary<string, string> Names = new()
	{
		["atlassian"] = "Jira & Confluence", ["figma"] = "Figma", ["figma-edit"] = "Figma editing", ["linear"] = "Linear",
		["notion"] = "Notion", ["sentry"] = "Sentry", ["github"] = "GitHub", ["azdo"] = "Azure DevOps", ["gitlab"] = "GitLab",
	};

	static readonly HashSet<string> CodeHosts = ["github", "gitlab", "azdo"];

	static string AuthorizeUrl(string host, string id) => $"{host}/stub/authorize?connector={Uri.EscapeDataString(id)}";

	/// <summary>What signing a connector in sets: its tools, and for a code host the account and the
	/// repositories the sign-in grants (the GitLab or Azure DevOps place given, else the signer's own
	/// account with a repository named after the project).</summary>
	JsonObject SignedIn(JsonObject c)
	{
		var patch = new JsonObject
		{
			["status"] = "connected", ["error"] = null,
			["tools"] = new JsonArray(
				new JsonObject { ["name"] = "search_items", ["annotations"] = new JsonObject { ["readOnlyHint"] = true } },
				new JsonObject { ["name"] = "create_item" }),
		};
		if (!CodeHosts.Contains(c.S("provider") ?? "")) return patch;
		var settings = c["settings"]?.DeepClone() as JsonObject ?? [];
		var place = settings.S("gitlabPlace") ?? settings.S("azdoProject");
		var path = (Uri.TryCreate(place, UriKind.Absolute, out var u) ? u.AbsolutePath : place ?? "").Trim('/');
		var account = path.Length > 0 ? path.Split('/')[0] : users.ById(c.S("created_by"))?.Email.Split('@')[0];
		settings["account"] = account;
		settings["repos"] = path.Contains('/') ? path : account + "/" + db.Find("projects", Is("id", c.S("project_id"))).S("slug");
		patch["settings"] = settings;
		return patch;
	}

	JsonObject AddConnector(User me, JsonObject b, string host)
	{
		var project = b.S("projectId");
		RequireMember(project, me);
		var provider = b.S("provider") is { Length: > 0 } p ? p : throw new StubError(400, "Say which provider to connect.");
		// The token is used to connect and never kept in the row; the rest of the form is the provider's settings.
		var settings = new JsonObject();
		foreach (var (k, v) in b)
			if (k is not ("projectId" or "provider" or "returnTo" or "token" or "auth" or "name" or "serverUrl")) settings[k] = v?.DeepClone();
		var token = b.S("token") is { Length: > 0 };
		var auth = b.S("auth") ?? (CodeHosts.Contains(provider) ? "app" : token ? "token" : "oauth");
		// Figma editing is the one personal provider: it belongs to whoever adds it, every other one to the team.
		var row = new JsonObject
		{
			["project_id"] = project, ["provider"] = provider, ["name"] = b.S("name") ?? Names.GetValueOrDefault(provider, provider),
			["server_url"] = b.S("serverUrl") ?? $"https://mcp.{provider}.example/", ["auth"] = auth, ["status"] = "needs_auth", ["error"] = null,
			["settings"] = settings, ["tools"] = new JsonArray(), ["created_by"] = me.Id, ["owner_id"] = provider == "figma-edit" ? me.Id : null,
			["sync_enabled"] = false, ["sync_status"] = "idle", ["sync_error"] = null, ["synced_at"] = null,
		};
		// A token is only checked for being non-empty. With a token, or with auth set to none, the
		// connector is marked connected at once and no authorize link is returned.
		var now = token || auth == "none";
		if (now) foreach (var (k, v) in SignedIn(row)) row[k] = v?.DeepClone();
		var id = db.Insert("project_connectors", row)!.S("id")!;
		return new JsonObject { ["id"] = id, ["authorizeUrl"] = now ? null : AuthorizeUrl(host, id), ["tools"] = (row["tools"] as JsonArray)!.Count };
	}

	JsonObject Connector(User me, string id, JsonObject b, string host)
	{
		var c = db.Find("project_connectors", Is("id", id)) ?? throw new StubError(404, "No such connector.");
		RequireMember(c.S("project_id"), me);
		var ok = c.S("status") == "connected";
		return b.S("action") switch
		{
			"check" => new JsonObject { ["ok"] = ok, ["tools"] = (c["tools"] as JsonArray)?.Count ?? 0, ["error"] = ok ? null : "Not signed in yet." },
			"reconnect" => new JsonObject { ["authorizeUrl"] = AuthorizeUrl(host, id) },
			_ => throw new StubError(400, "action must be check or reconnect."),
		};
	}

	JsonObject RemoveConnector(User me, string id)
	{
		var c = db.Find("project_connectors", Is("id", id)) ?? throw new StubError(404, "No such connector.");
		if (c.S("created_by") is { } by && by != me.Id) throw new StubError(403, "Only the person who connected it can remove it.");
		db.Delete("project_connectors", Is("id", id));
		return new JsonObject { ["ok"] = true };
	}

	/// <summary>Stands in for the provider's sign-in page: it signs the connector in and says so.</summary>
	IResult Authorize(string? connector)
	{
		var c = db.Find("project_connectors", Is("id", connector)) ?? throw new StubError(404, "No such connector.");
		db.Update("project_connectors", Is("id", connector), SignedIn(c));
		return Results.Text("Connected. You can close this page.");
	}
}
