using System.Collections.Generic;

namespace ZalvaBex.Protocol;

/// <summary>
/// A reasoning-effort tier the server offers in its <c>model/list</c> reply.
/// </summary>
public sealed record ReasoningEffortOption(string ReasoningEffort, string Description);

/// <summary>
/// A <c>model/list</c> <c>data[]</c> entry. Optional fields stay nullable.
/// <see cref="Label"/> collapses an empty
/// <see cref="DisplayName"/> to the bare <see cref="Model"/> id.
/// </summary>
public sealed record AppModelInfo(
    string Id,
    string Model,
    string? DisplayName = null,
    string? Description = null,
    bool? Hidden = null,
    bool? IsDefault = null,
    string? DefaultReasoningEffort = null,
    IReadOnlyList<ReasoningEffortOption>? SupportedReasoningEfforts = null)
{
    /// <summary>The human-facing label: the server <c>displayName</c> when
    /// present, otherwise the bare model id.</summary>
    public string Label => string.IsNullOrEmpty(DisplayName) ? Model : DisplayName!;
}

/// <summary>
/// The optional <c>interface</c> sub-object of a <c>skills/list</c> entry
/// (display metadata for a skill).
/// </summary>
public sealed record SkillInterfaceMeta(string? DisplayName, string? ShortDescription, string? DefaultPrompt);
