namespace ZalvaBex.Protocol;

/// <summary>
/// The <c>initialize</c> reply: the server's user-agent, the resolved
/// <c>CODEX_HOME</c> path and the host platform it reports.
/// </summary>
public sealed record InitializeResponse(
    string UserAgent,
    string CodexHome,
    string PlatformFamily,
    string PlatformOs);
