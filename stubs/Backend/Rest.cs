// Stand-in for the hosted backend: the database API (/rest/v1, PostgREST shape) and its rpc functions.
using System.Text.Json.Nodes;
using static Selvario.Stub.Store;

namespace Selvario.Stub;

/// <summary>
/// Serves table reads and writes and a fixed set of rpc functions from the in-memory Store instead
/// of running database queries. Pg parses the query filters, ordering and column selection. For
/// reads, which rows a caller sees comes from the table switch in Scope, not from row policies in a
/// database. Writes are not scoped at all.
/// </summary>
public sealed class Rest(Store db, Users users)
{
	static readonly HashSet<string> Reserved = ["select", "order", "limit", "offset", "on_conflict"];

	public void Map(WebApplication app)
	{
		app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], Table);
		app.MapPost("/rest/v1/rpc/{fn}", Rpc);
	}

	async Task<IResult> Table(HttpContext ctx, string table)
	{
		var me = users.Caller(ctx);
		var q = ctx.Request.Query;
		var select = q["select"].FirstOrDefault();
		var prefer = ctx.Request.Headers["Prefer"].ToString();
		var back = prefer.Contains("return=representation");
		var where = Pg.Where(q.Where(p => !Reserved.Contains(p.Key))
			.SelectMany(p => p.Value.Select(v => new KeyValuePair<string, string>(p.Key, v ?? ""))));
		JsonArray Shape(IEnumerable<JsonObject> rows) => [.. rows.Select(r => (JsonNode)Pg.Project(r, select, table, db))];

		switch (ctx.Request.Method)
		{
			case "GET":
				// A caller who is not signed in gets no scope, so a GET returns every row that
				// passes the query filters. Tables outside Scope's switch are also unfiltered for
				// a signed-in caller.
				var scope = me is null ? null : Scope(table, me.Id);
				IEnumerable<JsonObject> rows = Pg.Order(db.Rows(table, r => where(r) && (scope?.Invoke(r) ?? true)), q["order"].FirstOrDefault());
				if (int.TryParse(q["offset"].FirstOrDefault(), out var off)) rows = rows.Skip(off);
				if (int.TryParse(q["limit"].FirstOrDefault(), out var lim)) rows = rows.Take(lim);
				return Http.Json(Shape(rows));
			case "POST":
				List<JsonObject> list = await Http.Node(ctx) switch
				{
					JsonArray a => [.. a.OfType<JsonObject>()],
					JsonObject o => [o],
					_ => throw new StubError(400, "The body must be a JSON object or array."),
				};
				var mode = prefer.Contains("resolution=merge-duplicates") ? "merge" : prefer.Contains("resolution=ignore-duplicates") ? "ignore" : null;
				var onConflict = q["on_conflict"].FirstOrDefault()?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
				var made = list.Select(r => db.Insert(table, r, onConflict, mode)).OfType<JsonObject>().ToList();
				return back ? Http.Json(Shape(made), 201) : Results.StatusCode(201);
			case "PATCH":
				var patch = await Http.Node(ctx) as JsonObject ?? throw new StubError(400, "The body must be a JSON object.");
				var changed = db.Update(table, where, patch);
				return back ? Http.Json(Shape(changed)) : Results.NoContent();
			default:
				var gone = db.Delete(table, where);
				return back ? Http.Json(Shape(gone)) : Results.NoContent();
		}
	}

	/// <summary>What a signed-in user sees of the tables the app reads without a user filter.</summary>
	Func<JsonObject, bool>? Scope(string table, string uid)
	{
		// The tuple names the membership table, that table's column holding the parent id, and the
		// column of the read table compared with it. For files, for example, a row shows only when
		// its project_id is among the caller's project_members project ids.
		var (via, col, key) = table switch
		{
			"projects" => ("project_members", "project_id", "id"),
			"files" or "file_versions" => ("project_members", "project_id", "project_id"),
			"workspaces" => ("workspace_members", "workspace_id", "id"),
			"workspace_members" => ("workspace_members", "workspace_id", "workspace_id"),
			_ => ("", "", ""),
		};
		if (via == "") return null;
		var mine = db.Rows(via, Is("user_id", uid)).Select(r => r.S(col)).ToHashSet();
		return r => mine.Contains(r.S(key));
	}

	// ── rpc ──────────────────────────────────────────────────────────────

	async Task<IResult> Rpc(HttpContext ctx, string fn)
	{
		var me = users.Caller(ctx);
		var a = await Http.Node(ctx) as JsonObject ?? [];
		User Me() => me ?? throw new StubError(401, "Sign in first.");
		return fn switch
		{
			"create_workspace" => Http.Json(CreateWorkspace(Me(), a.S("p_name") ?? "", a.S("p_by_domain") == "true")),
			"invite_people" => Http.Json(Invite(Me(), a)),
			"invite_preview" => Http.Json(Preview(a.S("tok"))),
			"accept_invite" => Http.Json(Accept(Me(), a.S("tok"))),
			"joinable_workspaces" => Http.Json(new JsonArray([.. Joinable(Me()).Select(j => (JsonNode)j.Row)])),
			"join_workspace" => Join(Me(), a.S("ws")),
			_ => throw new StubError(404, $"Could not find the function public.{fn} in the schema cache"),
		};
	}

	public static string Slug(string name)
	{
		var s = System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "-").Trim('-');
		return s.Length == 0 ? "untitled" : s;
	}

	JsonValue CreateWorkspace(User me, string name, bool byDomain)
	{
		name = name.Trim();
		if (name.Length == 0) throw new StubError(400, "A workspace needs a name.");
		var slug = Slug(name);
		for (var n = 2; db.Find("workspaces", Is("slug", slug)) is not null; n++) slug = Slug(name) + "-" + n;
		var id = db.Insert("workspaces", new JsonObject
		{
			["name"] = name, ["slug"] = slug, ["color"] = "bg-brand", ["logo_path"] = null,
			["allowed_domain"] = byDomain ? me.Domain : null, ["created_by"] = me.Id,
		})!.S("id")!;
		db.Insert("workspace_members", new JsonObject { ["workspace_id"] = id, ["user_id"] = me.Id, ["role"] = "admin" });
		return JsonValue.Create(id);
	}

	bool InWorkspace(string? ws, string uid) => db.Find("workspace_members", Is("workspace_id", ws, "user_id", uid)) is not null;

	void AddToWorkspace(string ws, string uid, string role)
	{
		if (!InWorkspace(ws, uid))
			db.Insert("workspace_members", new JsonObject { ["workspace_id"] = ws, ["user_id"] = uid, ["role"] = role });
	}

	void AddToProject(string project, string uid, JsonNode? roles, bool replaceRoles)
	{
		var match = Is("project_id", project, "user_id", uid);
		if (db.Find("project_members", match) is null)
			db.Insert("project_members", new JsonObject { ["project_id"] = project, ["user_id"] = uid, ["roles"] = roles?.DeepClone() ?? new JsonArray(), ["is_admin"] = false });
		else if (replaceRoles && roles is not null)
			db.Update("project_members", match, new JsonObject { ["roles"] = roles.DeepClone() });
	}

	/// <summary>Known people are added at once (to the workspace alone, one already in it is a
	/// member); anyone else gets an invite row with a token (an open invite to the same address is reused).</summary>
	JsonArray Invite(User me, JsonObject a)
	{
		var ws = a.S("ws");
		if (db.Find("workspaces", Is("id", ws)) is null) throw new StubError(404, "No such workspace.");
		if (!InWorkspace(ws, me.Id)) throw new StubError(403, "Only members of a workspace can invite to it.");
		var project = a.S("project");
		if (project is not null && db.Find("projects", Is("id", project, "workspace_id", ws)) is null)
			throw new StubError(400, "That project isn't in this workspace.");
		var role = a.S("role") == "admin" ? "admin" : "member";
		var roles = a["roles"] as JsonArray;
		var outp = new JsonArray();
		foreach (var raw in (a["emails"] as JsonArray ?? []).Select(Pg.Text).OfType<string>())
		{
			var email = raw.Trim().ToLowerInvariant();
			if (!Http.IsEmail(email)) continue;
			if (users.ByEmail(email) is { } known)
			{
				var member = project is null && InWorkspace(ws, known.Id);
				AddToWorkspace(ws!, known.Id, role);
				if (project is not null) AddToProject(project, known.Id, roles, true);
				outp.Add(new JsonObject { ["email"] = email, ["status"] = member ? "member" : "added" });
				continue;
			}
			var fields = new JsonObject { ["role"] = role, ["project_id"] = project, ["roles"] = roles?.DeepClone(), ["invited_by"] = me.Id };
			var row = db.Find("workspace_invites", r => r.S("workspace_id") == ws && r.S("email") == email && r["accepted_at"] is null) is { } had
				? db.Update("workspace_invites", Is("id", had.S("id")), fields)[0]
				: db.Insert("workspace_invites", new JsonObject
				{
					["workspace_id"] = ws, ["email"] = email, ["token"] = Users.Random(16), ["invited_by"] = me.Id, ["role"] = role,
					["project_id"] = project, ["roles"] = roles?.DeepClone(), ["created_at"] = Now(), ["accepted_at"] = null,
				})!;
			outp.Add(new JsonObject { ["email"] = email, ["token"] = row.S("token"), ["status"] = "invited" });
		}
		return outp;
	}

	int Members(string? ws) => db.Rows("workspace_members", Is("workspace_id", ws)).Count;
	string? NameOf(string? uid) => db.Find("profiles", Is("id", uid)).S("name");
	JsonObject? InviteBy(string? tok) => tok is null ? null : db.Find("workspace_invites", Is("token", tok));

	JsonArray Preview(string? tok)
	{
		var inv = InviteBy(tok);
		if (inv is null || db.Find("workspaces", Is("id", inv.S("workspace_id"))) is not { } ws) return [];
		return [new JsonObject
		{
			["workspace_name"] = ws.S("name"), ["color"] = ws.S("color"), ["logo_path"] = ws.S("logo_path"), ["email"] = inv.S("email"),
			["invited_by"] = NameOf(inv.S("invited_by")), ["accepted"] = inv["accepted_at"] is not null, ["members"] = Members(ws.S("id")),
		}];
	}

	/// <summary>Puts the caller in the invite's workspace (and project) and marks it used.</summary>
	void Use(User me, JsonObject inv)
	{
		AddToWorkspace(inv.S("workspace_id")!, me.Id, inv.S("role") == "admin" ? "admin" : "member");
		if (inv.S("project_id") is { } project && db.Find("projects", Is("id", project)) is not null)
			AddToProject(project, me.Id, inv["roles"], false);
		db.Update("workspace_invites", Is("id", inv.S("id")), new JsonObject { ["accepted_at"] = Now(), ["accepted_by"] = me.Id });
	}

	JsonValue Accept(User me, string? tok)
	{
		var inv = InviteBy(tok) ?? throw new StubError(400, "This invite link isn't valid.");
		var ws = inv.S("workspace_id")!;
		if (inv["accepted_at"] is null) Use(me, inv);
		else if (!InWorkspace(ws, me.Id)) throw new StubError(400, "This invite has already been used.");
		return JsonValue.Create(ws);
	}

	List<(string Ws, JsonObject? Invite, JsonObject Row)> Joinable(User me)
	{
		var found = new List<(string, JsonObject?, JsonObject)>();
		foreach (var ws in db.Rows("workspaces"))
		{
			var id = ws.S("id")!;
			if (InWorkspace(id, me.Id)) continue;
			var inv = db.Find("workspace_invites", r => r.S("workspace_id") == id && r["accepted_at"] is null
				&& string.Equals(r.S("email"), me.Email, StringComparison.OrdinalIgnoreCase));
			if (inv is null && !string.Equals(ws.S("allowed_domain"), me.Domain, StringComparison.OrdinalIgnoreCase)) continue;
			found.Add((id, inv, new JsonObject
			{
				["workspace_id"] = id, ["name"] = ws.S("name"), ["color"] = ws.S("color"), ["logo_path"] = ws.S("logo_path"),
				["via"] = inv is null ? "domain" : "invite", ["members"] = Members(id), ["invited_by"] = inv is null ? null : NameOf(inv.S("invited_by")),
			}));
		}
		return found;
	}

	IResult Join(User me, string? ws)
	{
		if (InWorkspace(ws, me.Id)) return Results.NoContent();
		var j = Joinable(me).FirstOrDefault(x => x.Ws == ws);
		if (j.Row is null) throw new StubError(403, "You can't join that workspace.");
		if (j.Invite is { } inv) Use(me, inv);
		else AddToWorkspace(ws!, me.Id, "member");
		return Results.NoContent();
	}
}
