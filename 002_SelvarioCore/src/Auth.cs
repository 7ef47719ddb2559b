/*
 * Holds the current auth session, saves it as JSON through an ISessionStore and reports each
 * change through the Changed event. Sign-in and refresh both post to the token endpoint, turn the
 * reply into a Session with Read and save it with Keep; Clear drops the session and raises
 * SignedOut. AccessToken refreshes an expiring session before handing out its token, and a
 * semaphore lets only one refresh run at a time. User asks the server for the current user and
 * returns null only when the token is refused.
 */
namespace Selvario.Core;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;



public sealed class Session
{
	[JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
	[JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
	[JsonPropertyName("expires_at")] public long ExpiresAt { get; set; } // unixTime
	[JsonPropertyName("user")] public SessionUser User { get; set; } = new();
	/// <summary>
	/// Counts as expired 60 seconds early, so a token about to lapse is not sent. Example:
	/// ExpiresAt 1000 is expired from second 1001 - 60 = 941 on.
	/// </summary>
	public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ExpiresAt - 60;
}

public sealed class SessionUser
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("email")] public string? Email { get; set; }
}

/// <summary>
/// Holds the session only for the life of the process.
/// </summary>
public sealed class MemoryStore : ISessionStore
{
	string? value;
	public string? Load() => value;
	public void Save(string? json) => value = json;
}


public sealed class Auth(Config config, HttpClient http, ISessionStore store)
{
	readonly Config cfg = config;
	readonly HttpClient http = http;
	readonly ISessionStore store = store;
	readonly SemaphoreSlim refreshing = new(1, 1);

	public Session? Session { get; private set; }
	public event Action<AuthEvent, Session?>? Changed;

	public async Task Restore()
	{
		var json = store.Load();
		Session = json is null ? null : JsonSerializer.Deserialize<Session>(json);
		// An expired stored session is refreshed before InitialSession, so listeners get a usable
		// session or null. A refresh that fails for a passing reason keeps the stored session for a
		// later start; a refused one is cleared by Refresh.
		if (Session is { Expired: true })
		{
			try { await Refresh(); }
			catch { Session = null; }
		}
		// Raised even with a null session, so listeners learn the result of startup either way.
		Changed?.Invoke(AuthEvent.InitialSession, Session);
	}

	public async Task SignIn(string email, string password)
	{
		// The email is trimmed; on a failing reply Read throws BackendException before Keep runs,
		// so no session is saved and no event is raised.
		Keep(await Read(await Send(HttpMethod.Post, "token?grant_type=password", new { email = email.Trim(), password })));
		Changed?.Invoke(AuthEvent.SignedIn, Session);
	}


	public async Task<string?> AccessToken()
	{
		if (Session == null) return null;
		if (Session.Expired) await Refresh();
		// Null-conditional because a refused refresh clears the session.
		return Session?.AccessToken;
	}

	// Only one refresh runs at a time, so two callers do not both spend the same refresh token.
	public async Task Refresh()
	{
		await refreshing.WaitAsync();
		try
		{
			// Checked again inside the lock: a caller that waited finds the session already
			// refreshed and returns without sending a second request.
			if (Session == null || !Session.Expired) return;
			var res = await Send(HttpMethod.Post, "token?grant_type=refresh_token", new { refresh_token = Session.RefreshToken });
			// Other failing statuses go on to Read, which throws and leaves the stored session in
			// place.
			if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.BadRequest)
			{
				Clear(); // The refresh token was revoked or rejected.
				return;
			}
			Keep(await Read(res));
			Changed?.Invoke(AuthEvent.TokenRefreshed, Session);
		}
		finally { refreshing.Release(); }
	}


	/// <summary>
	/// Errors from the logout request are ignored; the local session is cleared in every case.
	/// </summary>
	public async Task SignOut()
	{
		var s = Session;
		if (s != null)
		{
			try
			{
				using var req = new HttpRequestMessage(HttpMethod.Post, cfg.SupabaseUrl + "/auth/v1/logout?scope=local");
				req.Headers.Add("apikey", cfg.SupabaseKey);
				req.Headers.Authorization = new("Bearer", s.AccessToken);
				await http.SendAsync(req);
			}
			catch { }
		}
		Clear();
	}

	public async Task<SessionUser?> User()
	{
		var token = await AccessToken();
		if (token == null) return null;

		using var req = new HttpRequestMessage(HttpMethod.Get, cfg.SupabaseUrl + "/auth/v1/user");

		req.Headers.Add("apikey", cfg.SupabaseKey);
		req.Headers.Authorization = new("Bearer", token);
		var res = await http.SendAsync(req);
		if (res.IsSuccessStatusCode) return await res.Content.ReadFromJsonAsync<SessionUser>();
		// Only a refused token means the server no longer knows the user; other failures throw.
		if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound) return null;
		throw new BackendException(ErrorText(await res.Content.ReadAsStringAsync(), (int)res.StatusCode));
	}

	void Clear()
	{
		Session = null;
		store.Save(null);
		Changed?.Invoke(AuthEvent.SignedOut, null);
	}

	void Keep(Session s)
	{
		Session = s;
		store.Save(JsonSerializer.Serialize(s));
	}

	Task<HttpResponseMessage> Send(HttpMethod method, string path, object body)
	{
		// Only the apikey header is added; these token requests carry no bearer token.
		var req = new HttpRequestMessage(method, cfg.SupabaseUrl + "/auth/v1/" + path) { Content = JsonContent.Create(body) };
		req.Headers.Add("apikey", cfg.SupabaseKey);
		return http.SendAsync(req);
	}

	static async Task<Session> Read(HttpResponseMessage res)
	{
		var body = await res.Content.ReadAsStringAsync();
		if (!res.IsSuccessStatusCode) throw new BackendException(ErrorText(body, (int)res.StatusCode));
		var s = JsonSerializer.Deserialize<Session>(body)!;

		// When the reply lacks expires_at, the expiry is derived from expires_in: at 1000 with
		// expires_in 3600 it becomes 4600.
		if (s.ExpiresAt == 0 && JsonDocument.Parse(body).RootElement.TryGetProperty("expires_in", out var e))
		{
			s.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + e.GetInt64();
		}

		return s;
	}


	/// <summary>
	/// Returns the first of four known fields that holds a string; a body that is not JSON, or has
	/// none of them, yields the generic status text.
	/// </summary>
	internal static string ErrorText(string body, int status)
	{
		try
		{
			var o = JsonDocument.Parse(body).RootElement;
			foreach (var k in new[] { "error_description", "msg", "message", "error" })
				if (o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
					return v.GetString()!;
		}
		catch (JsonException) { }
		return $"The server said {status}.";
	}
}
public sealed class BackendException(string message) : Exception(message);
