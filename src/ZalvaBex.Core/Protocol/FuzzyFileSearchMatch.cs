using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalvaBex.Protocol;

/// <summary>
/// A single fuzzy filesystem-search match. A relative path lives under
/// the match's own root: root + path is the file a user actually means
/// to reference.
/// </summary>
public sealed record FuzzyFileSearchMatch(string Root, string Path, string? FileName)
{
    /// <summary>
    /// The snake_case file_name field.
    /// </summary>
    [JsonPropertyName("file_name")]
    public string? FileName { get; init; } = FileName;

    /// <summary>
    /// An absolute path is used as is and Root ignored; otherwise GetFullPath collapses segments,
    /// e.g. root "/a/b" and path "../c.txt" give "/a/c.txt".
    /// </summary>
    public string ResolvedPath => System.IO.Path.IsPathRooted(Path) ? Path : System.IO.Path.GetFullPath(System.IO.Path.Combine(Root, Path));

    /// <summary>
    /// Falls back to the last segment of Path only when file_name was absent.
    /// </summary>
    public string DisplayName => FileName ?? System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Lenient by design: a match missing its root or path is skipped
    /// (null) rather than failing the whole result set.
    /// </summary>
    public static FuzzyFileSearchMatch? FromNode(JsonNode? node)
    {
        var root = Json.Str(node, "root");
        var path = Json.Str(node, "path");
        // An empty string still counts as present; only a missing or non-string field drops the
        // match.
        if (root == null || path == null) return null;
        return new FuzzyFileSearchMatch(
            Root: root,
            Path: path,
            FileName: Json.Str(node, "file_name")
        );
    }
}
