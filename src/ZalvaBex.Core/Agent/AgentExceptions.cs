namespace ZalvaBex.Agent;

/// <summary>
/// No runnable <c>jz</c> agent binary could be located.
/// </summary>
public sealed class AgentBinaryNotFoundException(string hint)
    : Exception($"Bundled 'jz' agent binary was not found ({hint}).");

/// <summary>
/// A control operation was attempted without a running daemon connection.
/// </summary>
public sealed class AgentNotRunningException()
    : Exception("Agent app-server daemon is not running.");
