/*
 * Carries a thread's optional environment identifier and working directory, and either one may be
 * null.
 */
namespace ZalvaBex.Protocol;

public sealed record ThreadEnvironmentInfo(string? EnvironmentId, string? Cwd);
