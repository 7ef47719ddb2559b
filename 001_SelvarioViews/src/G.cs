/*
 * Picks a glyph string for a workspace file from a fixed set of named constants, which are plain
 * strings usable wherever text is shown. Of checks its input in a fixed order: null, then folder,
 * then the story and epic markers, then the file's Kind and lowercased extension. That order sets
 * precedence. A story or epic marker wins over kind and extension, and the kinds "board" and
 * "markdown" win over any extension.
 */
using System.IO;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Segoe MDL2 / Fluent glyph codepoints. Fluent "white" icons, so they follow
/// the active theme's text colour — no emoji, no per-theme swap.</summary>
public static class G
{
    public const string Home       = "\uE80F";
    public const string Folder     = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string NewFolder  = "\uE8F4";
    public const string Doc        = "\uE8A5";
    public const string Page       = "\uE7C3";
    public const string Checklist  = "\uE9D5";
    public const string Flag       = "\uE7C1";
    public const string Calendar   = "\uE787";
    public const string List       = "\uE8FD";
    public const string Code       = "\uE943";
    public const string Grid       = "\uE8A9";
    public const string Image      = "\uE8B9";
    public const string Video      = "\uE714";
    public const string Audio      = "\uE8D6";
    public const string Globe      = "\uE774";
    public const string Table      = "\uE80A";
    public const string Chart      = "\uE9D2";
    public const string Window     = "\uE7F4";
    public const string Search     = "\uE721";
    public const string Add        = "\uE710";
    public const string Close      = "\uE711";
    public const string Settings   = "\uE713";
    public const string People     = "\uE716";
    public const string AddPerson  = "\uE8FA";
    public const string Person     = "\uE77B";
    public const string ArrowRight = "\uE72A";
    public const string ArrowLeft  = "\uE72B";
    public const string ArrowUp    = "\uE74A";
    public const string Down       = "\uE70D";
    public const string Right      = "\uE76C";
    public const string Up         = "\uE70E";
    public const string Left       = "\uE76B";
    public const string Chat       = "\uE8BD";
    public const string Link       = "\uE71B";
    public const string Sparkle    = "\uF4A5";
    public const string Mic        = "\uE720";
    public const string Send       = "\uE724";
    public const string Attach     = "\uE723";
    public const string Copy       = "\uE8C8";
    public const string Delete     = "\uE74D";
    public const string Rename     = "\uE8AC";
    public const string Download   = "\uE896";
    public const string Upload     = "\uE898";
    public const string External   = "\uE8A7";
    public const string History    = "\uE81C";
    public const string Warning    = "\uE7BA";
    public const string Info       = "\uE946";
    public const string Check      = "\uE73E";
    public const string Pin        = "\uE718";
    public const string Collapse   = "\uE92C";
    public const string More       = "\uE712";
    public const string Edit       = "\uE70F";
    public const string Refresh    = "\uE72C";
    public const string Sync       = "\uE895";
    public const string Lock       = "\uE72E";
    public const string Mail       = "\uE715";
    public const string Clock      = "\uE823";
    public const string Wrench     = "\uE90F";
    public const string Branch     = "\uF003";
    public const string Stop       = "\uE71A";
    public const string Play       = "\uE768";
    public const string Pause      = "\uE769";
    public const string Compare    = "\uE8AB";
    public const string Plug       = "\uEA86";
    public const string Sliders    = "\uE9E9";
    public const string Eye        = "\uE7B3";
    public const string ThumbUp    = "\uE8E1";
    public const string ThumbDown  = "\uE8E0";
    public const string Circle     = "\uEA3A";
    public const string Archive    = "\uE7B8";
    public const string Bug        = "\uEBE8";
    public const string Undo       = "\uE7A7";

    /// <summary>Icon for a workspace file.</summary>
    public static string Of(FileRow f)
    {
        // A null row falls back to the generic document glyph instead of throwing, so callers can
        // pass a missing row straight through.
        if (f is null) return Doc;
        // Folders are decided before any extension is parsed, so a folder named "notes.pdf" still
        // gets the folder glyph.
        if (f.IsFolder) return G.Folder;
        // The extension is lowercased and its leading dot removed, so "Plan.PDF" gives "pdf". A
        // name with no extension matches no listed extension and ends at the default arm below.
        var ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
        // A story file, or an epic file, gets the story/epic icon regardless of its type.
        if (f.Story?.Type == "epic" || ext == "epic") return Flag;
        // The epic test runs first, so a story whose Type is "epic" gets Flag. Any other non-null
        // Story gets Checklist even when its extension is, for example, "png".
        if (f.Story is not null || ext == "story") return Checklist;
        // Arms are tried from top to bottom, and the kind arms come first, so a "markdown" file
        // named "x.json" gets Doc, not Code. Unlisted extensions such as "txt" fall through to
        // Page, the same glyph as "pdf".
        return (f.Kind, ext) switch
        {
            ("board", _) => Grid,
            ("markdown", _) => Doc,
            (_, "pdf" or "doc" or "docx" or "pages") => Page,
            (_, "xls" or "xlsx" or "csv" or "ods" or "numbers") => Table,
            (_, "ppt" or "pptx" or "key") => Chart,
            (_, "png" or "jpg" or "jpeg" or "gif" or "heic" or "webp" or "svg") => Image,
            (_, "mp4" or "mov" or "m4v" or "webm") => Video,
            (_, "mp3" or "m4a" or "wav") => Audio,
            (_, "html" or "htm") => Window,
            (_, "zip") => Archive,
            (_, "js" or "ts" or "tsx" or "sql" or "swift" or "cs" or "py" or "json" or "yml" or "yaml") => Code,
            _ => Page,
        };
    }
}
