/*
 * Parses a file change entry from JSON. It returns null when there is no path string and uses an
 * empty diff when none is given.
 */
using System.Text.Json.Nodes;
using ZalvaBex.Protocol;

namespace ZalvaBex.Protocol;

public sealed record FileChangeKind(string Type);

/// <summary>Single file change entry (path + kind; optional diff).</summary>
public sealed record CodexFileChange(string Path, FileChangeKind Kind, string Diff)
{
    public static CodexFileChange? FromNode(JsonNode? node)
    {
        var path = Json.Str(node, "path");
        if (path is null)
            return null;
        // Tries the kind-then-type lookup first, then kind alone, and falls back to update when
        // both give null.
        var kind = Json.Str(node, "kind", "type") ?? Json.Str(node, "kind") ?? "update";
        return new CodexFileChange(path, new FileChangeKind(kind), Json.Str(node, "diff") ?? "");
    }
}
