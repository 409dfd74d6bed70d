using System.Text.Json;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.Localization;

/// <summary>
/// UI copy loader — native locale files under <c>SharedResourcesDir/messages</c>. English is the
/// source of truth; a missing key in the active locale falls back to English.
/// </summary>
public sealed class JzLocalizer
{
    private readonly Dictionary<string, string> _active;
    private readonly Dictionary<string, string> _fallback;

    /// <summary>
    /// Shared by every instance and keyed by full path, so each file is read at most once per
    /// process; later edits to a file are not seen.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Cache = new();

    public SupportedLocale Locale { get; }

    /// <param name="sharedDir">Defaults to the resolved shared-resources directory.</param>
    public JzLocalizer(SupportedLocale locale = SupportedLocale.ZhCN, string? sharedDir = null)
    {
        Locale = locale;
        sharedDir ??= HomePaths.ResolveSharedResourcesDir(null);
        var dir = System.IO.Path.Combine(sharedDir, "messages");
        _fallback = LoadCatalog(System.IO.Path.Combine(dir, "en.json"));
        if (locale == SupportedLocale.En)
        {
            // English shares one dictionary for both roles, so the fallback lookup is a repeat of
            // the same miss.
            _active = _fallback;
            return;
        }
        var cat = LoadCatalog(System.IO.Path.Combine(dir, $"{locale.Code()}.json"));
        // A missing, unreadable or empty locale file makes the whole UI English rather than
        // showing raw keys.
        _active = cat.Count == 0 ? _fallback : cat;
    }

    /// <summary>Look up <paramref name="key"/>, substituting <c>{name}</c> placeholders from <paramref name="args"/>.</summary>
    public string T(string key, IReadOnlyDictionary<string, string>? args = null)
    {
        // Order is active, then English, then the key itself, so a missing string shows its key
        // instead of throwing.
        string s = _active.GetValueOrDefault(key) ?? _fallback.GetValueOrDefault(key) ?? key;
        if (args is not null)
            foreach (var (name, value) in args)
                s = s.Replace("{" + name + "}", value, StringComparison.Ordinal);
        return s;
    }

    public string T(string key, string argName, string argValue)
        => T(key, new Dictionary<string, string> { [argName] = argValue });

    /// <summary>True when the catalog has <paramref name="key"/> for the active locale or English.</summary>
    public bool Has(string key) => _active.ContainsKey(key) || _fallback.ContainsKey(key);

    /// <summary>User-visible skill name: <c>skill_&lt;stem&gt;_name</c>, else the frontmatter interface name.</summary>
    public string SkillDisplayName(SkillEntry skill)
    {
        var key = "skill_" + skill.LocalizationStem + "_name";
        // A catalog key wins over frontmatter; an empty interface name falls through to the skill
        // name.
        return Has(key) ? T(key) : (skill.Interface?.DisplayName is { Length: > 0 } d ? d : skill.Name);
    }

    /// <summary>User-visible skill description: <c>skill_&lt;stem&gt;_desc</c>, else the frontmatter short description.</summary>
    public string SkillDescription(SkillEntry skill)
    {
        var key = "skill_" + skill.LocalizationStem + "_desc";
        return Has(key) ? T(key) : (skill.Interface?.ShortDescription is { Length: > 0 } s ? s : skill.Description);
    }

    /// <summary>Localized working-verb rotation for the activity line.</summary>
    public IReadOnlyList<string> SpinnerVerbs =>
    [
        T("turn_spinnerThinking"),
        T("turn_spinnerOrganizing"),
        T("turn_spinnerWorking"),
        T("turn_spinnerChecking"),
    ];

    /// <summary>Coarse elapsed-time string; "" when <paramref name="epochSeconds"/> is null.</summary>
    public string RelativeTime(long? epochSeconds, DateTimeOffset? now = null)
    {
        if (epochSeconds is not { } then) return "";
        // Future timestamps clamp to zero and read as just now.
        var seconds = Math.Max(0L, (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() - then);
        if (seconds < 60) return T("time_justNow");
        // Whole units rounded down, e.g. 7199 seconds gives 1 hour; invariant digits keep the
        // number free of the current culture.
        if (seconds < 3600) return T("time_minutesAgo", "count", (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (seconds < 86400) return T("time_hoursAgo", "count", (seconds / 3600).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return T("time_daysAgo", "count", (seconds / 86400).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static Dictionary<string, string> LoadCatalog(string path)
    {
        // A single lock over the static cache lets localizers be built from any thread.
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            var catalog = new Dictionary<string, string>();
            try
            {
                if (File.Exists(path))
                    catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? catalog;
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
            Cache[path] = catalog;
            return catalog;
        }
    }
}
