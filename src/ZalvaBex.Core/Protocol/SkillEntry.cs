/*
 * Holds one skill's description and path, with default scope and enabled flag, and derives a
 * localization stem from its name.
 */
namespace ZalvaBex.Protocol;

public sealed record SkillEntry(
	string Name,
	string Description,
	string Path,
	string Scope = "system",
	bool Enabled = true,
	SkillInterfaceMeta? Interface = null)
{
	public bool IsInternalSkill => Name is "review-agent" or "skill-creator" or "skill-installer";

	public string LocalizationStem
	{
		get
		{
			var parts = Name.Split('-', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
				return Name;
			// Hyphen-separated parts are joined in camel case, so "skill-creator" gives
			// "skillCreator".
			return parts[0] + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
		}
	}
}
