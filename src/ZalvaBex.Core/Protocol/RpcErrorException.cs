/*
 * Exception carrying a JSON-RPC error's code, message and optional data, with the message also
 * used as the exception message.
 */
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

public sealed class RpcErrorException(int code, string? message, JsonNode? data) : Exception(message)
{
    public int Code { get; } = code;
    public string? RpcMessage { get; } = message;
    public JsonNode? ErrorData { get; } = data;
}
