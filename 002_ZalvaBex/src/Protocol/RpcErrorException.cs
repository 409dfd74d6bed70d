using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

/// <summary>
/// Carries the JSON-RPC error object's code, message and data.
/// </summary>
public sealed class RpcErrorException : Exception
{
    public int Code { get; }
    public string? RpcMessage { get; }
    public JsonNode? ErrorData { get; }
}
