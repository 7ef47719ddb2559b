/*
 * Sends recorded audio as a multipart form to the backend's transcription endpoint and returns
 * either the trimmed text or a message for the user, with the other value null.
 */
using System.Text.Json;
using System.Net.Http.Headers;

namespace Selvario.Core;

public static class Voice
{
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);

    public static async Task<(string? Text, string? Error)> Transcribe(byte[] audio, string fileName, string mime, string? projectId)
    {
        // The boundary gets a fresh GUID for each request.
        using var form = new MultipartFormDataContent($"selvario-{Guid.NewGuid():N}");
        if (projectId != null) form.Add(new StringContent(projectId), "projectId");
        var what = new ByteArrayContent(audio);
        what.Headers.ContentType = new MediaTypeHeaderValue(mime);
        form.Add(what, "audio", fileName);
        // A BackendException passes its own message through, and any other failure gets a generic
        // retry message.
        try
        {
            using var doc = await Backend.Site.Post("api/transcribe", form);
            // A missing or null "text" counts as empty, so the reply falls to the "didn't catch"
            // message below.
            var text = (doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null) ?? "";
            return text.Trim().Length == 0
                ? (null, "Didn't catch anything. Try again a little closer.")
                : (text.Trim(), null);
        }
        catch (BackendException e) { return (null, e.Message); }
        catch { return (null, "Couldn't reach Selvario. Try again in a moment."); }
    }
}
