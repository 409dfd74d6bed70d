namespace ZalvaBex.Protocol;

/// <summary>
/// A single MCP server's name and its status.
/// </summary>
public sealed record McpServerStatusEntry(string Name, string Status);
