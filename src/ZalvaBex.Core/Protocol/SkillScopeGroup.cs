/*
 * Pairs a working-directory string with a read-only list of skill entries.
 */
namespace ZalvaBex.Protocol;

public sealed record SkillScopeGroup(
	string Cwd,
	IReadOnlyList<SkillEntry> Skills);
