using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalvaBex.Protocol;

/// <summary>
/// JSON helpers for the jz-agent protocol.
/// </summary>
public static class Json
{
    /// <summary>camelCase, write-indented.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Index a dotted path like ("params", "delta") into a JsonNode, returning null if absent.</summary>
    public static string? Str(JsonNode? node, params string[] path)
        => Walk(node, path) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Tries double first; a JSON number from parsed text converts to it, while long and int cover
    /// values built in code.
    /// </summary>
    public static double? Num(JsonNode? node, params string[] path)
    {
        if (Walk(node, path) is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        // A long beyond 2^53 loses precision as a double.
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return null;
    }

    public static bool? Bool(JsonNode? node, params string[] path)
        => Walk(node, path) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static JsonArray? Arr(JsonNode? node, params string[] path)
        => Walk(node, path) as JsonArray;

    /// <summary>
    /// An empty path returns the node itself; any non-object step or missing key returns null.
    /// </summary>
    public static JsonNode? Walk(JsonNode? node, params string[] path)
    {
        var cur = node;
        foreach (var key in path)
        {
            // A property present with JSON null yields null, the same as absent.
            if (cur is not JsonObject o || !o.TryGetPropertyValue(key, out cur)) return null;
        }
        return cur;
    }

    /// <summary>Deserialize a <c>node["params"]</c> (or other) sub-tree into a typed payload.</summary>
    public static T? As<T>(this JsonNode? node)
        => node is null ? default : node.Deserialize<T>(Options);
}
