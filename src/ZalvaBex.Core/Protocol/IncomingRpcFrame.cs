using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

// Wire frames read off the connection: responses to our calls, error
// responses, server-initiated requests (which have an id and need answering)
// and notifications (which have no id).
//
// A frame carrying a "method" is a request or a notification; otherwise an
// "error" object makes it an error response, and an "id" alone a response.
public abstract record IncomingRpcFrame
{
    public sealed record Response(RpcRequestId Id, JsonNode? Result) : IncomingRpcFrame;
    public sealed record ErrorResponse(RpcRequestId? Id, int Code, string Message) : IncomingRpcFrame;
    public sealed record ServerRequest(RpcRequestId Id, string Method, JsonNode Params) : IncomingRpcFrame;
    public sealed record Notification(string Method, JsonNode Params) : IncomingRpcFrame;

    // Parses one received line into one of the frame shapes, or null when the
    // line is not a JSON object or matches none of them.
    public static IncomingRpcFrame? Parse(string line)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(line); }
        catch (System.Text.Json.JsonException) { return null; }
        if (node is not JsonObject obj) return null;

        // Null when the id is absent or not a valid request id.
        RpcRequestId? id = RpcRequestId.FromNode(obj["id"]);

        // A method decides the kind before error or result are looked at, so a frame carrying both
        // method and error is read as a request or notification.
        if (obj["method"] is JsonValue m && m.TryGetValue<string>(out string? method))
        {
            // The clone detaches params from the parsed document so the frame owns it; a missing
            // or null params becomes an empty object, never null.
            JsonNode paramsNode = obj["params"]?.DeepClone() ?? new JsonObject();
            if (id is { } reqId) return new ServerRequest(reqId, method, paramsNode);
            return new Notification(method, paramsNode);
        }

        if (obj["error"] is JsonObject err)
        {
            // A missing code falls back to -32603 and a missing message to "unknown error"; a code
            // or message of the wrong JSON type throws instead.
            int code = err["code"]?.GetValue<int>() ?? -32603;
            string message = err["message"]?.GetValue<string>() ?? "unknown error";
            return new ErrorResponse(id, code, message);
        }

        // A frame with an id but no result still yields a Response, whose Result is then null.
        if (id is { } resId) return new Response(resId, obj["result"]?.DeepClone());
        return null;
    }
}
