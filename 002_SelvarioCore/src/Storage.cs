/*
 * Talks to the Supabase storage REST API under config.SupabaseUrl. PublicUrl only builds a link
 * and sends nothing. Upload, Download and Remove build their request through Request, which adds
 * the apikey header and a bearer token. Request falls back to the project key when no session
 * token exists. Upload and Remove check the status in Send, and Download does its own check before
 * it reads the bytes. A non-success status throws BackendException.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Selvario.Core;

/// <summary>
/// Supabase storage client scoped to the signed-in user. Public buckets embed a
/// plain URL; private ones go through an authenticated object request.
/// </summary>
public sealed class Storage(Config config, HttpClient http, Auth auth)
{
    /// <summary>
    /// Returns null for a null or empty path. Unlike the other methods, this one does not escape
    /// the path.
    /// </summary>
    public Uri? PublicUrl(string bucket, string? path) =>
        string.IsNullOrEmpty(path) ? null : new Uri($"{config.SupabaseUrl}/storage/v1/object/public/{bucket}/{path}");

    /// <summary>Stores a file; with upsert, re-uploading the same path replaces it.</summary>
    public async Task Upload(string bucket, string path, byte[] data, string contentType,
        string cacheControl = "3600", bool upsert = false)
    {
        using var req = await Request(HttpMethod.Post, "object/" + bucket + "/" + Escape(path));
        req.Content = new ByteArrayContent(data);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // cacheControl is a number of seconds, so "3600" becomes "max-age=3600".
        req.Headers.Add("cache-control", "max-age=" + cacheControl);
        req.Headers.Add("x-upsert", upsert ? "true" : "false");
        await Send(req);
    }

    public async Task<byte[]> Download(string bucket, string path)
    {
        using var req = await Request(
            HttpMethod.Get, "object/authenticated/" + bucket + "/" + Escape(path));
        using var res = await http.SendAsync(req);
        if (!res.IsSuccessStatusCode)
            throw new BackendException(
                Auth.ErrorText(await res.Content.ReadAsStringAsync(), (int)res.StatusCode));
        return await res.Content.ReadAsByteArrayAsync();
    }

    public async Task Remove(string bucket, params string[] paths)
    {
        // A single DELETE with a JSON body such as {"prefixes":["a.png","b/c.png"]} removes all
        // the given paths.
        using var req = await Request(HttpMethod.Delete, "object/" + bucket);
        req.Content = new StringContent(
            JsonSerializer.Serialize(new { prefixes = paths }), Encoding.UTF8,
            "application/json");
        await Send(req);
    }

    /// <summary>
    /// Each segment is escaped separately so that slashes stay separators, for example "my dir/a
    /// b.png" becomes "my%20dir/a%20b.png".
    /// </summary>
    private static string Escape(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Returns an undisposed request, and each caller wraps it in using.
    /// </summary>
    private async Task<HttpRequestMessage> Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, config.SupabaseUrl + "/storage/v1/" + path);
        req.Headers.Add("apikey", config.SupabaseKey);
        req.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", await auth.AccessToken() ?? config.SupabaseKey);
        return req;
    }

    private async Task Send(HttpRequestMessage req)
    {
        using var res = await http.SendAsync(req);
        if (!res.IsSuccessStatusCode)
            throw new BackendException(
                Auth.ErrorText(await res.Content.ReadAsStringAsync(), (int)res.StatusCode));
    }
}
