/*
 * Sends requests to the site's endpoints under the configured Site base URL, with the current
 * access token as a bearer header. Call serializes an optional body as JSON, and Post sends
 * caller-built content. A non-success status throws BackendException with text from
 * Auth.ErrorText. A blank success body is parsed as "{}". The caller owns the returned
 * JsonDocument and must dispose it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Selvario.Core;

/// <summary>
/// Calls the site's JSON endpoints with the signed-in user's Supabase session.
/// </summary>
public sealed class Site(Config config, HttpClient http, Auth auth)
{
    public Uri Url(string path = "") => new(config.Site + "/" + path.TrimStart('/'));

    public async Task<JsonDocument> Call(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, Url(path));
        // When there is no token, the header is still sent, with an empty credential.
        req.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", await auth.AccessToken() ?? "");
        if (body is not null)
            req.Content = new StringContent(
                JsonSerializer.Serialize(body, Json.Data), Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new BackendException(Auth.ErrorText(text, (int)res.StatusCode));
        // A blank body becomes an empty object, so callers never receive a parse failure for a
        // 204-style reply.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    /// <summary>
    /// The intermediate JsonDocument is disposed here; a "{}" body yields a default-constructed
    /// or empty T.
    /// </summary>
    public async Task<T?> Call<T>(HttpMethod method, string path, object? body = null)
    {
        using var doc = await Call(method, path, body);
        return doc.RootElement.Deserialize<T>(Json.Data);
    }

    /// <summary>
    /// The request owns the content and disposes it together with itself.
    /// </summary>
    public async Task<JsonDocument> Post(string path, HttpContent content)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", await auth.AccessToken() ?? "");
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new BackendException(Auth.ErrorText(text, (int)res.StatusCode));
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }
}
