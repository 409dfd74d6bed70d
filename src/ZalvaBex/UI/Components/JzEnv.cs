using ZalvaBex.Localization;
using ZalvaBex.Theme;

namespace ZalvaBex.UI.Components;

/// <summary>
/// Immutable environment passed to a view at build time — bundles the active
/// <see cref="JzTheme"/> and <see cref="JzLocalizer"/> so components don't
/// need to wire two separate parameters everywhere.
/// </summary>
public sealed record JzEnv(JzTheme Theme, JzLocalizer Loc)
{
    /// <summary>Shorthand for <c>Loc.T(key)</c> — most call sites use this.</summary>
    public string T(string key) => Loc.T(key, null);

    /// <summary>Shorthand for <c>Loc.T(key, name, value)</c> — single-placeholder variant.</summary>
    public string T(string key, string name, string value) => Loc.T(key, name, value);
}
