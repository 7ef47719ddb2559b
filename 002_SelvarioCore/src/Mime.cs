/*
 * Turns a file extension into a content type by looking it up in one fixed table, after dropping
 * leading dots and lower-casing it. Any extension not in the table, the empty one included, falls
 * back to application/octet-stream.
 */
namespace Selvario.Core;

/// <summary>The content type a file's extension stands for.</summary>
public static class Mime
{
    /// <summary>
    /// Keys are bare lower-case extensions because Of normalizes before the lookup, so "..PDF",
    /// ".pdf" and "pdf" all find application/pdf. Here ts gives text/plain, and webm always gives
    /// video/webm.
    /// </summary>
    static readonly Dictionary<string, string> Types = new()
    {
        ["md"] = "text/markdown", ["mdx"] = "text/markdown", ["txt"] = "text/plain", ["log"] = "text/plain",
        ["csv"] = "text/csv", ["json"] = "application/json", ["yml"] = "application/yaml", ["yaml"] = "application/yaml",
        ["xml"] = "application/xml", ["html"] = "text/html", ["htm"] = "text/html", ["css"] = "text/css",
        ["js"] = "text/javascript", ["ts"] = "text/plain", ["pdf"] = "application/pdf",
        ["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["gif"] = "image/gif",
        ["webp"] = "image/webp", ["svg"] = "image/svg+xml", ["bmp"] = "image/bmp", ["ico"] = "image/x-icon",
        ["mp3"] = "audio/mpeg", ["wav"] = "audio/wav", ["m4a"] = "audio/mp4", ["ogg"] = "audio/ogg", ["webm"] = "video/webm",
        ["mp4"] = "video/mp4", ["mov"] = "video/quicktime", ["zip"] = "application/zip",
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };

    /// <summary>Takes "pdf" or ".pdf" in any case; unknown extensions are plain bytes.</summary>
    public static string Of(string ext) =>
        Types.GetValueOrDefault(ext.TrimStart('.').ToLowerInvariant()) ?? "application/octet-stream";
}
