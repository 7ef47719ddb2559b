/*
 * A static hub that builds the shared clients from one Config and session store; Start must run
 * before the client properties are used, since they are null until then. All clients share one
 * HttpClient with a 60 second timeout and one Auth. After each token refresh, Realtime is told
 * about the new token and the result of that task is ignored.
 */
namespace Selvario.Core;

using System.Net.Http.Headers;
using System.Text.Json.Nodes;

public static class Backend
{
	public static Config Config { get; private set; } = null!;
	public static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(60) };
	public static Auth Auth { get; private set; } = null!;
	public static Rest Db { get; private set; } = null!;
	public static Storage Storage { get; private set; } = null!;
	public static Realtime Realtime { get; private set; } = null!;
	public static Site Site { get; private set; } = null!;
	public const string Bucket = "project-files";


	public static void Start(Config config, ISessionStore store)
	{
		Config = config;
		Auth = new(config, Http, store);
		Db = new(config, Http, Auth);
		Storage = new(config, Http, Auth);
		Realtime = new(config, Auth);
		Site = new(config, Http, Auth);
		Auth.Changed += (ev, session) =>
		{
			if (ev == AuthEvent.TokenRefreshed) Realtime.TokenChanged().ContinueWith(_ => { });
		};
	}
	/// <summary>
	/// Returns null when called before Start, because Storage is still null.
	/// </summary>
	public static Uri? Image(string bucket, string path) => Storage?.PublicUrl(bucket, path);
}

public sealed record Config(string SupabaseUrl, string SupabaseKey, string Site)
{
	/// <summary>
	/// Trailing slashes are trimmed from the URLs so paths can be appended after a "/"; the site
	/// falls back to a fixed address when missing.
	/// </summary>
	public static Config Load(string path)
	{
		using var s = File.OpenRead(path);
		var d = System.Text.Json.JsonDocument.Parse(s).RootElement;
		return new(
			d.GetProperty("supabaseUrl").GetString()!.TrimEnd('/'),
			d.GetProperty("supabaseKey").GetString()!,
			d.TryGetProperty("site", out var t) ? t.GetString()!.TrimEnd('/') : "https://selvario.app");
	}
}
