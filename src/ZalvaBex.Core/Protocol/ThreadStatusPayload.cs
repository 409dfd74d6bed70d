/*
 * Carries a thread status whose only field, a type string, may be null.
 */
namespace ZalvaBex.Protocol;

public sealed record ThreadStatusPayload(string? Type);
