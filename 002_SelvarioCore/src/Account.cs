/*
 * Keeps the signed-in user's identity and the loaded people, workspaces, memberships and projects,
 * and calls Notify after each change so observers can redraw. Watch subscribes to auth changes
 * before restoring the stored session, and each event is handled through OnMain. Enter records the
 * user and loads data when the user changed or nothing has loaded yet. Leave disconnects realtime
 * and empties every collection. Load gives LoadOnce a second try after a failure, and the helpers
 * at the end only read the loaded collections without fetching anything.
 */
namespace Selvario.Core;

using System.Threading.Tasks;

// The user's account
public sealed class Account : Observable
{
	public string MeId { get; set; } = "";
	public string Email { get; set; } = "";

	public Dictionary<string, Person> People { get; set; } = [];

	public List<Workspace> Workspaces { get; set; } = [];

	public List<WorkspaceMember> WorkspaceMembers { get; set; } = [];

	public List<Project> Projects { get; set; } = [];
	/// <summary>
	/// Null while MeId is empty or when the user's own profile is not among the loaded people.
	/// </summary>
	public Person? Me => People.GetValueOrDefault(MeId);

	public static Action<string>? Trace { get; set; }

	public enum Phases { Starting, SignedOut, SignedIn }
	public Phases Phase { get; set; } = Phases.Starting;

	public bool Loading { get; private set; } = false;

	public bool Loaded { get; set; } = false;

	public string? Error { get; private set; }

	public async Task Watch()
	{
		// The handler is registered before Restore is awaited, otherwise the InitialSession event
		// that Restore raises would have no listener.
		Backend.Auth.Changed += (ev, session) => OnMain(async () =>
		{
			// A non-null session with any other event, such as SignedOut, does nothing here; a
			// null session leads to Leave whatever the event.
			if (session != null && ev is AuthEvent.SignedIn or AuthEvent.InitialSession or AuthEvent.TokenRefreshed)
				await Enter(session);

			else if (session == null)
				Leave();
		});

		await Backend.Auth.Restore();
	}

	async Task Enter(Session s)
	{
		// Lowercased before being compared with the previous MeId, so the same id in a different
		// case does not count as a new user.
		string id = s.User.Id.ToLowerInvariant();

		// A different person from the last is rare but it is possible.
		bool changed = MeId != id;

		Trace?.Invoke($"enter {(changed ? "fresh" : "again")} loaded={Loaded} thread={Environment.CurrentManagedThreadId}");
		MeId = id;
		Email = s.User.Email ?? "";

		if (changed)
		{
			Loaded = false;
		}

		Phase = Phases.SignedIn;
		Notify();

		// A token refresh for the same user with data already loaded skips the reload; an earlier
		// failed load is retried here.
		if (changed || !Loaded)
		{
			await Load();
		}
	}


	void Leave()
	{
		Trace?.Invoke($"leave thread={Environment.CurrentManagedThreadId}");
		Backend.Realtime.Disconnect();
		MeId = "";
		People = [];
		Workspaces = [];
		WorkspaceMembers = [];
		Projects = [];
		Loaded = false;
		Error = null;
		Phase = Phases.SignedOut;
		Notify();
	}

	public Task SignIn(string email, string password) => Backend.Auth.SignIn(email, password);

	public Task SignOut() => Backend.Auth.SignOut();
	public async Task Load()
	{
		Trace?.Invoke($"load start thread={Environment.CurrentManagedThreadId}");
		Loading = true;
		Notify(); // so that `Loading` is displayed

		// At most two attempts, 1.5 seconds apart; if both fail, Error keeps the last message and
		// Loaded stays as it was before.
		for (int attempt = 0; attempt < 2; attempt++)
		{
			if (attempt > 0) await Task.Delay(1500);
			if (await LoadOnce()) break;
		}

		Loading = false;
		Trace?.Invoke($"load end loaded={Loaded} error={Error} thread={Environment.CurrentManagedThreadId}");
		Notify();
	}

	async Task<bool> LoadOnce()
	{
		try
		{
			Rest Db = Backend.Db;
			// four requests side by side (concurrently).
			var people = Db.From("profiles").Select("id, name, short, initials, tint, title, avatar_path").Get<Person>();
			var projects = Db.From("projects").Select("id, slug, name, description, key, color, logo_path, workspace_id, created_at, project_members(user_id, roles, is_admin)").Order("created_at", false).Get<Project>();
			var workspaces = Db.From("workspaces").Select("id, name, slug, color, logo_path, allowed_domain").Order("created_at", true).Get<Workspace>();
			var members = Db.From("workspace_members").Select("workspace_id, user_id, role").Get<WorkspaceMember>();

			// The collections are replaced only after all four requests finish; if any request
			// throws, WhenAll throws and none of them is replaced.
			await Task.WhenAll(people, projects, workspaces, members);
			WorkspaceMembers = members.Result;

			// Dedupe by id, as ToDictionary throws on duplicate keys.
			People = people.Result.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
			Workspaces = workspaces.Result;
			Projects = projects.Result;
			Loaded = true;
			Error = null;

			// When the user's own profile is missing, the server is asked about the user, and only
			// a null answer signs out; if that call throws, this attempt counts as failed even
			// though the data was already stored.
			if (!People.ContainsKey(MeId) && await Backend.Auth.User() is null)
			{
				await SignOut();
			}
			return true;
		}
		catch (Exception e)
		{
			Error = e.Message;
			return false;
		}
	}

	/// <summary>
	/// Groups the user's projects by workspace, in Workspaces order, and drops workspaces with none
	/// of them; projects whose workspace is not loaded go in a last group with a null workspace.
	/// Example: A and B in w1, C in an unknown workspace gives [(w1,[A,B]), (null,[C])].
	/// </summary>
	public List<(Workspace? w, List<Project> ps)> Mine
	{
		get
		{
			List<Project> mine = Projects.Where(p => p.Member(MeId) is not null).ToList();
			List<(Workspace? w, List<Project> ps)> groups = Workspaces.Select(w => (w, mine.Where(p => p.WorkspaceId == w.Id).ToList())).Where(x => x.Item2.Count > 0).ToList();
			List<Project> loose = mine.Where(p => !Workspaces.Any(w => w.Id == p.WorkspaceId)).ToList();
			if (loose.Count > 0) groups.Add((null, loose));
			return groups;
		}
	}

	public Workspace? WorkspaceOf(Project p)
		=> Workspaces.FirstOrDefault(w => w.Id == p.WorkspaceId);
	public bool IsAdmin(Workspace w)
		=> WorkspaceMembers.Any(m => m.WorkspaceId == w.Id && m.UserId == MeId && m.Role == "admin");
	public int MemberCount(Workspace w)
		=> WorkspaceMembers.Count(m => m.WorkspaceId == w.Id);
	/// <summary>
	/// False until a load succeeds, so an empty membership list during startup is not taken to mean
	/// no workspace.
	/// </summary>
	public bool InNoWorkspace
		=> Loaded && WorkspaceMembers.FirstOrDefault(m => m.UserId == MeId) is null;
	/// <summary>
	/// The project slug is matched together with the slug of the project's workspace.
	/// </summary>
	public Project? ProjectFor(ProjectLink link)
		=> Projects.FirstOrDefault(p => p.Slug == link.Project && WorkspaceOf(p)?.Slug == link.Workspace);
	public ProjectLink? LinkFor(Project p, IReadOnlyList<string>? path = null)
	{
		var w = WorkspaceOf(p);
		// Null when the project's workspace is not loaded.
		return w is null ? null : new(w.Slug, p.Slug, path ?? []);
	}

	/// <summary>
	/// Lets outside code raise Notify after changing the collections in place.
	/// </summary>
	public void Changed_() => Notify();
}
