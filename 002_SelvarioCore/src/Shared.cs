/*
 * Treats a flat map of file rows, keyed by id, as a tree: it lists a folder's children, builds the
 * name chain from the root down to a row, and resolves a name path back to a file. Child listings
 * are sorted with NaturalOrder, which compares digit runs as numbers and other characters
 * case-insensitively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

public static class Tree
{
    public static List<FileRow> Children(IReadOnlyDictionary<string, FileRow> files, string parentId)
    {
        // Folders first, then files, each group in natural order.
        return files.Values
            .Where(f => f.ParentId == parentId)
            .OrderBy(f => f.IsFolder ? 0 : 1)
            .ThenBy(f => f.Name, NaturalOrder.Instance)
            .ToList();
    }

    public static List<string> Path(IReadOnlyDictionary<string, FileRow> files, string id)
    {
        var parts = new List<string>();
        var seen = new HashSet<string>();
        FileRow? node = files.TryGetValue(id, out var f) ? f : null;
        // seen.Add fails on a repeated id, so a loop in the parent links ends the walk. A missing
        // parent ends it at that row, and an unknown id gives an empty list.
        while (node is not null && seen.Add(node.Id))
        {
            parts.Insert(0, node.Name);
            var parentId = node.ParentId;
            node = parentId is not null && files.TryGetValue(parentId, out var p) ? p : null;
        }
        return parts;
    }

    public static string PathString(IReadOnlyDictionary<string, FileRow> files, string id)
        => string.Join("/", Path(files, id));

    /// <summary>The file at a /-separated path (case preserved), or null.</summary>
    public static FileRow? FileAt(IReadOnlyDictionary<string, FileRow> files, IEnumerable<string> path)
    {
        // The first name can only match a row whose ParentId is null, so every path starts from
        // the top level.
        string? parent = null;
        FileRow? file = null;
        foreach (var name in path)
        {
            file = files.Values.FirstOrDefault(f => f.ParentId == parent && f.Name == name);
            if (file is null) return null;
            parent = file.Id;
        }
        // An empty path, or one that ends on a folder, gives null.
        return file is { IsFolder: false } ? file : null;
    }
}

// ════════════════════════════════════════════════════════════════════════════
// Natural ordering — "2" before "10", with numbers read as numbers and text
// compared without regard to case.
// ════════════════════════════════════════════════════════════════════════════

public sealed class NaturalOrder : IComparer<string?>
{
    public static readonly NaturalOrder Instance = new();

    public int Compare(string? a, string? b)
    {
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int startA = i, startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Compare the digits as numbers, ignoring leading zeros.
                var da = a[startA..i].TrimStart('0');
                var db = b[startB..j].TrimStart('0');
                // After leading zeros are trimmed, a shorter run is a smaller number: "file2"
                // against "file10" compares lengths 1 and 2 and returns -1. "007" and "7" tie, and
                // the comparison carries on.
                if (da.Length != db.Length) return da.Length.CompareTo(db.Length);
                int ord = string.CompareOrdinal(da, db);
                if (ord != 0) return ord;
            }
            else
            {
                int ord = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (ord != 0) return ord;
                i++; j++;
            }
        }
        // Once either string runs out, the one with fewer characters left sorts first, so "ab"
        // comes before "abc".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
