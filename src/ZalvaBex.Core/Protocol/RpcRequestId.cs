/*
 * JSON-RPC request id that keeps the original JSON value for sending back, but compares and hashes
 * only by a type-prefixed string key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

public readonly record struct RpcRequestId(string Key, JsonNode Node)
{
    public static RpcRequestId FromInt(long n)
        => new($"i:{n}", JsonValue.Create(n)!);

    public static RpcRequestId FromString(string s)
        => new($"s:{s}", JsonValue.Create(s)!);

    /// <summary>
    /// Non-value nodes give null, and a whole-number double such as 3.0 becomes the integer id
    /// "i:3", while 3.5 or a boolean gives null.
    /// </summary>
    public static RpcRequestId? FromNode(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var i)) return FromInt(i);
        if (v.TryGetValue<int>(out var ii)) return FromInt(ii);
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d))
            return FromInt((long)d);
        if (v.TryGetValue<string>(out var s)) return FromString(s);
        return null;
    }

    /// <summary>
    /// Returns a deep copy so the caller can attach it to another JSON tree without detaching the
    /// stored node.
    /// </summary>
    public JsonNode ToNode() => Node.DeepClone();

    /// <summary>
    /// Drops the two-character prefix, so "s:abc" prints as abc.
    /// </summary>
    public override string ToString() => Key[2..];

    /// <summary>
    /// Ignores Node, so ids with the same key are equal even if they hold separate node instances.
    /// </summary>
    public bool Equals(RpcRequestId other) => Key == other.Key;

    public override int GetHashCode() => Key.GetHashCode(StringComparison.Ordinal);
}
