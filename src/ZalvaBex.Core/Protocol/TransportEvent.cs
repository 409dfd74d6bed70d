using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

// One thing the transport hands on: a notification the server pushed, a
// request the server made of us (which must be answered), or the connection
// ending.
public abstract record TransportEvent
{
    public sealed record Notification(string Method, JsonNode Params) : TransportEvent;
    public sealed record ServerRequest(RpcRequestId Id, string Method, JsonNode Params) : TransportEvent;
    /// <summary>
    /// Carries no data; it only marks that the connection has ended.
    /// </summary>
    public sealed record Disconnected() : TransportEvent;
}
