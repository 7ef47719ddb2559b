// Stand-in for the hosted backend: the program and its wiring. One app serves auth, database,
// storage, realtime and the site routes, all held in memory. The port comes from --urls or
// ASPNETCORE_URLS (default http://127.0.0.1:54321).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

Selvario.Stub.StubServer.Build(args).Run();

namespace Selvario.Stub
{
	public static class StubServer
	{
		/// <summary>Builds the stand-in with fresh in-memory data. Call <c>Run()</c>, or <c>StartAsync()</c>
		/// in a test; with <c>--urls http://127.0.0.1:0</c> the bound address is in <c>app.Urls</c> once started.
		/// Option (command line or environment): STUB_TOKEN_SECONDS (access token lifetime, default 3600).</summary>
		public static WebApplication Build(string[] args)
		{
			var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args });
			if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:54321");
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			var seconds = int.TryParse(builder.Configuration["STUB_TOKEN_SECONDS"], out var n) && n > 0 ? n : 3600;

			var app = builder.Build();
			var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonObject ?? [];
			var db = new Store();
			var people = new List<User>();
			foreach (var u in (seed["users"] as JsonArray ?? []).OfType<JsonObject>())
			{
				var user = new User(Pg.Text(u["id"])!, Pg.Text(u["email"])!, Pg.Text(u["password"]) ?? "");
				people.Add(user);
				var profile = u["profile"] is JsonObject pr ? Store.Copy(pr) : [];
				profile["id"] = user.Id;
				db.Insert("profiles", profile);
			}

			var users = new Users(people, seconds);
			var realtime = new Realtime();
			var storage = new Storage(users);
			db.Changed += realtime.OnChange;

			app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
			app.Use(Http.Errors);
			users.Map(app);
			new Rest(db, users).Map(app);
			storage.Map(app);
			realtime.Map(app);
			new Site(db, users, realtime, storage).Map(app);
			app.MapFallback((HttpContext ctx) => Http.Json(new JsonObject { ["message"] = $"No route for {ctx.Request.Method} {ctx.Request.Path}" }, 404));

			app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Stub backend listening on " + string.Join(", ", app.Urls)));
			return app;
		}
	}

	/// <summary>JSON in and out, and errors as JSON.</summary>
	public static partial class Http
	{
		public static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		public static IResult Json(JsonNode? node, int status = 200) =>
			Results.Text(node?.ToJsonString(Out) ?? "null", "application/json", Encoding.UTF8, status);

		public static async Task Write(HttpContext ctx, JsonNode node, int status = 200)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json; charset=utf-8";
			await ctx.Response.WriteAsync(node.ToJsonString(Out));
		}

		/// <summary>The request body as JSON; an empty body is null.</summary>
		public static async Task<JsonNode?> Node(HttpContext ctx)
		{
			var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
			if (string.IsNullOrWhiteSpace(text)) return null;
			try { return JsonNode.Parse(text); }
			catch (JsonException e) { throw new StubError(400, "The body isn't valid JSON: " + e.Message); }
		}

		public static async Task<JsonObject> Body(HttpContext ctx) => await Node(ctx) as JsonObject ?? [];

		public static bool IsEmail(string s) => EmailRx().IsMatch(s);
		[GeneratedRegex(@"^[^\s@<>,;""']+@[^\s@<>,;""']+\.[^\s@<>,;""']+$")] private static partial Regex EmailRx();

		public static async Task Errors(HttpContext ctx, RequestDelegate next)
		{
			try { await next(ctx); }
			catch (Exception e) when (!ctx.Response.HasStarted)
			{
				var (status, body) = e switch
				{
					StubError { Code: { } code } s => (s.Status, new JsonObject { ["error"] = code, ["error_description"] = s.Message }),
					StubError s => (s.Status, new JsonObject { ["message"] = s.Message }),
					BadHttpRequestException b => (b.StatusCode, new JsonObject { ["message"] = b.Message }),
					_ => (500, new JsonObject { ["message"] = e.Message }),
				};
				ctx.Response.Clear();
				await Write(ctx, body, status);
			}
		}
	}
}
