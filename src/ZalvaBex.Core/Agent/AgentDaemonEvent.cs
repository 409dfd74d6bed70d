using System.Text.Json.Nodes;
using ZalvaBex.Protocol;

namespace ZalvaBex.Agent;

/// <summary>Events a running agent daemon raises for its consumer.</summary>
public abstract record AgentDaemonEvent
{
    /// <summary>The daemon started and completed its handshake.</summary>
    public sealed record Started(InitializeResponse Info) : AgentDaemonEvent;

    /// <summary>A non-interactive JSON-RPC notification from the agent.</summary>
    public sealed record Notification(string Method, JsonNode? Params) : AgentDaemonEvent;

    /// <summary>An agent-initiated request that needs a human decision.</summary>
    public sealed record Interactive(PendingInteractiveRequest Request) : AgentDaemonEvent;

    /// <summary>The connection ended.</summary>
    public sealed record Stopped : AgentDaemonEvent;
}
