// Stand-in for the hosted backend: sign-in (/auth/v1). Users come from seed.json; access and refresh
// tokens are opaque random strings held in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selvario.Stub;

/// <summary>
/// Holds the seeded users and two in-memory token tables. A password sign-in issues an access token
/// and a refresh token under a new session id. Each refresh token can be spent once and reissues
/// both tokens under the same session. Caller checks the bearer header against the access table,
/// and logout drops every token of that session.
/// </summary>
public sealed record User(string Id, string Email, string Password)
{
	public string Domain => Email[(Email.IndexOf('@') + 1)..].ToLowerInvariant();
}

public sealed class Users(IEnumerable<User> users, int tokenSeconds)
{
	readonly List<User> all = users.ToList();
	readonly Dictionary<string, (User User, long ExpiresAt, string Session)> access = [];
	readonly Dictionary<string, (User User, string Session)> refresh = [];

	public int TokenSeconds { get; } = tokenSeconds;

	public User? ById(string? id) => all.FirstOrDefault(u => u.Id == id);
	public User? ByEmail(string? email) =>
		all.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

	public static string Random(int bytes = 24) =>
		Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	/// <summary>The signed-in user of a request, or null for the anon key (any unknown bearer).
	/// A known token past its expiry is refused with 401.</summary>
	public User? Caller(HttpContext ctx)
	{
		var h = ctx.Request.Headers.Authorization.ToString();
		var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
		lock (access)
		{
			if (!access.TryGetValue(token, out var a)) return null;
			if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= a.ExpiresAt) throw new StubError(401, "JWT expired");
			return a.User;
		}
	}

	public User Require(HttpContext ctx) => Caller(ctx) ?? throw new StubError(401, "Sign in first.");

	JsonObject Issue(User u, string session)
	{
		var token = Random();
		var refreshToken = Random(18);
		var expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenSeconds;
		lock (access)
		{
			access[token] = (u, expiresAt, session);
			refresh[refreshToken] = (u, session);
		}
		return new JsonObject
		{
			["access_token"] = token,
			["token_type"] = "bearer",
			["expires_in"] = TokenSeconds,
			["expires_at"] = expiresAt,
			["refresh_token"] = refreshToken,
			["user"] = UserJson(u),
		};
	}

	static JsonObject UserJson(User u) => new() { ["id"] = u.Id, ["email"] = u.Email, ["aud"] = "authenticated", ["role"] = "authenticated" };

	static StubError Refused(string code, string text) => new(400, text, code);

	public void Map(WebApplication app)
	{
		app.MapPost("/auth/v1/token", async (HttpContext ctx) =>
		{
			var body = await Http.Body(ctx);
			switch (ctx.Request.Query["grant_type"].ToString())
			{
				case "password":
					var u = ByEmail(Pg.Text(body["email"]));
					if (u is null || u.Password != Pg.Text(body["password"]))
						throw Refused("invalid_grant", "Invalid login credentials");
					return Http.Json(Issue(u, Guid.NewGuid().ToString()));
				case "refresh_token":
					var rt = Pg.Text(body["refresh_token"]) ?? "";
					(User User, string Session) r;
					lock (access)
						if (!refresh.Remove(rt, out r)) throw Refused("invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
					return Http.Json(Issue(r.User, r.Session));
				default:
					throw Refused("unsupported_grant_type", "grant_type must be password or refresh_token");
			}
		});

		app.MapGet("/auth/v1/user", (HttpContext ctx) =>
		{
			var u = Caller(ctx) ?? throw new StubError(401, "invalid JWT: unable to parse or verify signature", "bad_jwt");
			return Http.Json(UserJson(u));
		});

		// scope=local ends the session this token belongs to: its access and refresh tokens.
		app.MapPost("/auth/v1/logout", (HttpContext ctx) =>
		{
			var h = ctx.Request.Headers.Authorization.ToString();
			var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
			lock (access)
			{
				if (access.TryGetValue(token, out var a))
				{
					foreach (var k in access.Where(x => x.Value.Session == a.Session).Select(x => x.Key).ToList()) access.Remove(k);
					foreach (var k in refresh.Where(x => x.Value.Session == a.Session).Select(x => x.Key).ToList()) refresh.Remove(k);
				}
			}
			return Results.NoContent();
		});
	}
}
