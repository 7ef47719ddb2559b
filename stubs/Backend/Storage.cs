// Stand-in for the hosted backend: file storage (/storage/v1). Objects are bytes plus a content type,
// held in memory under "<bucket>/<path>".
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Selvario.Stub;

/// <summary>
/// Keeps objects in process memory and checks only that a caller is signed in, never per-bucket
/// rules.
/// </summary>
public sealed class Storage(Users users)
{
	readonly ConcurrentDictionary<string, (byte[] Data, string Type)> objects = new();

	/// <summary>Removes every object of a bucket under a folder, e.g. a deleted project's files.</summary>
	public void RemoveUnder(string bucket, string folder)
	{
		foreach (var k in objects.Keys.Where(k => k.StartsWith(bucket + "/" + folder + "/"))) objects.TryRemove(k, out _);
	}

	public void Map(WebApplication app)
	{
		app.MapPost("/storage/v1/object/{bucket}/{**path}", async (HttpContext ctx, string bucket, string path) =>
		{
			users.Require(ctx);
			var key = bucket + "/" + path;
			var upsert = ctx.Request.Headers["x-upsert"].ToString() == "true";
			using var ms = new MemoryStream();
			await ctx.Request.Body.CopyToAsync(ms);
			var type = ctx.Request.ContentType ?? "application/octet-stream";
			var item = (ms.ToArray(), type);
			if (upsert) objects[key] = item;
			else if (!objects.TryAdd(key, item))
				return Http.Json(new JsonObject { ["statusCode"] = "409", ["error"] = "Duplicate", ["message"] = "The resource already exists" }, 409);
			return Http.Json(new JsonObject { ["Key"] = key, ["Id"] = Guid.NewGuid().ToString() });
		});

		app.MapGet("/storage/v1/object/authenticated/{bucket}/{**path}", (HttpContext ctx, string bucket, string path) =>
		{
			users.Require(ctx);
			return Read(bucket, path);
		});
		// Any bucket can be read here without sign-in, whereas the hosted service allows this
		// route only for public buckets.
		app.MapGet("/storage/v1/object/public/{bucket}/{**path}", (string bucket, string path) => Read(bucket, path));

		app.MapDelete("/storage/v1/object/{bucket}", async (HttpContext ctx, string bucket) =>
		{
			users.Require(ctx);
			var body = await Http.Body(ctx);
			var gone = new JsonArray();
			foreach (var p in (body["prefixes"] as JsonArray ?? []).Select(Pg.Text).OfType<string>())
				if (objects.TryRemove(bucket + "/" + p, out _))
					gone.Add(new JsonObject { ["bucket_id"] = bucket, ["name"] = p });
			return Http.Json(gone);
		});
	}

	IResult Read(string bucket, string path) =>
		objects.TryGetValue(bucket + "/" + path, out var o)
			? Results.Bytes(o.Data, o.Type)
			: Http.Json(new JsonObject { ["statusCode"] = "404", ["error"] = "not_found", ["message"] = "Object not found" }, 404);
}
