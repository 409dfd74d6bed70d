/*
 * Checks the shared resources folder against the code that reads it: the message catalogs, the
 * design tokens, and the locale and appearance settings on AppCoordinator. Two tests scan the C#
 * files under src with regular expressions to collect the copy keys and token names in use. A name
 * added to code but missing from either catalog or either palette fails here. The helpers read
 * catalogs from the messages folder and source files from the repository root that TestHost finds.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>zalvabex-shared as the program finds it: copy catalogs, design tokens, and what the code reads from them.</summary>
public class SharedResourcesTests
{
    private static string SharedDir => HomePaths.ResolveSharedResourcesDir();

    /// <summary>
    /// Each catalog is a flat JSON object from key to copy, in a file named after the locale, such
    /// as en or zh-CN.
    /// </summary>
    private static Dictionary<string, string> Catalog(string name) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(SharedDir, "messages", name + ".json")))!;

    private static IEnumerable<string> SourceFiles(string project) =>
        Directory.EnumerateFiles(Path.Combine(TestHost.RepoRoot, "src", project), "*.cs", SearchOption.AllDirectories);

    private static string AllSource(string project) => string.Join("\n", SourceFiles(project).Select(File.ReadAllText));

    [Fact]
    public void SwitchingLanguageChangesCopyAndFillsPlaceholders()
    {
        // Both coordinators share these homes, so the second one reads the locale the first one
        // saved.
        var paths = new HomePaths(TestHost.TempDir(), TestHost.TempDir());
        var c = TestHost.NewCoordinator(paths);
        var now = DateTimeOffset.UtcNow;
        // The keys match the placeholder names in the pagination copy, and T fills them in either
        // language.
        var args = new Dictionary<string, string> { ["page"] = "2", ["totalPages"] = "3", ["total"] = "41" };

        c.SetLocale(SupportedLocale.En);
        Assert.Equal("Settings", c.Localizer.T("settings_title"));
        // RelativeTime takes Unix seconds and an explicit now, so five minutes back gives the same
        // text on every run.
        Assert.Equal("5m ago", c.Localizer.RelativeTime(now.AddMinutes(-5).ToUnixTimeSeconds(), now));
        Assert.Equal("Page 2 of 3 · 41 items", c.Localizer.T("pagination_summary", args));
        // The choice is saved, so the next launch starts in English.
        Assert.Equal("Settings", TestHost.NewCoordinator(paths).Localizer.T("settings_title"));

        c.SetLocale(SupportedLocale.ZhCN);
        Assert.Equal("设置", c.Localizer.T("settings_title"));
        Assert.Equal("5 分钟前", c.Localizer.RelativeTime(now.AddMinutes(-5).ToUnixTimeSeconds(), now));
        Assert.Equal("第 2/3 页 · 共 41 条", c.Localizer.T("pagination_summary", args));
    }

    [Fact]
    public void BothCatalogsHoldEveryKeyTheCodeUses()
    {
        var source = AllSource("ZalvaBex") + "\n" + AllSource("ZalvaBex.Core");
        // Key families are the prefixes of literal T("...") calls; every literal of such a family
        // counts, so keys picked by a ternary or a switch arm are included.
        var prefixes = Regex.Matches(source, @"\bT\(""([a-z][A-Za-z]*)_[A-Za-z0-9]+""")
            .Select(m => m.Groups[1].Value).ToHashSet();
        // A literal followed by + is a stem joined to more text at run time, so it is not counted
        // as a key.
        var used = Regex.Matches(source, @"""([a-z][A-Za-z]*)_([A-Za-z0-9]+)""(?!\s*\+)")
            .Where(m => prefixes.Contains(m.Groups[1].Value)).Select(m => m.Value.Trim('"')).ToHashSet();
        // Keys built at run time.
        used.UnionWith(Enum.GetValues<SessionRunState>().Select(s => "statusBadge_" + s.Raw()));
        // Status badge and billing error keys are built at run time, so every enum value is added
        // rather than found by the scan.
        used.UnionWith(Enum.GetValues<BillingErrorKind>().Select(k => new BillingClientException(k).LocalizationKey));
        // A floor on the count guards the scan itself: if the pattern stopped matching, the set
        // would be near empty and the catalog checks would pass for nothing.
        Assert.True(used.Count > 200, $"only {used.Count} keys found in the source");

        var en = Catalog("en");
        var zh = Catalog("zh-CN");
        Assert.Empty(used.Except(en.Keys));
        Assert.Empty(used.Except(zh.Keys));
        // Both catalogs must hold the same key set, not just cover the keys in use.
        Assert.Equal(en.Keys.Order(), zh.Keys.Order());
        // A placeholder must survive translation, or T leaves it unfilled.
        var placeholders = (string s) => string.Join(",", Regex.Matches(s, @"\{\w+\}").Select(m => m.Value).Order());
        // For example, copy with {total} and {page} gives "{page},{total}". Sorting allows the
        // translation to reorder placeholders, but not to drop or rename one.
        Assert.All(en.Keys, k => Assert.Equal(placeholders(en[k]), placeholders(zh[k])));
    }

    [Fact]
    public void TokensCoverEveryNameTheThemeReadsAndAppearanceSwitches()
    {
        var doc = DesignTokensDocument.Load(SharedDir);
        var ui = AllSource("ZalvaBex");
        string[] Names(string pattern) => Regex.Matches(ui, pattern).Select(m => m.Groups[1].Value).Distinct().ToArray();

        // Colour names come from string indexers on this, t, a theme or a palette variable, and
        // from ColorOf calls.
        var colors = Names(@"(?:\bthis|\bt|[Tt]heme|palette)\[""([A-Za-z]+)""\]").Concat(Names(@"ColorOf\(""([A-Za-z]+)""\)")).Distinct().ToArray();
        Assert.True(colors.Length > 30, $"only {colors.Length} colour names found in the UI");
        foreach (var palette in new[] { doc.Colors.Light, doc.Colors.Dark })
        {
            // Each palette, light and dark, must define every colour name the UI reads.
            Assert.Empty(colors.Except(palette.Keys));
            // Every value parses as real hex; a bad length turns into the magenta sentinel.
            Assert.DoesNotContain(palette.Values.Select(TokenColor.Parse), p => p == new TokenColor(255, 255, 0, 255));
        }
        // Radius, spacing, layout metric and font names read by the UI must each exist in their
        // token group.
        Assert.Empty(Names(@"d\.Radius\(""(\w+)""").Except(doc.Radii.Keys));
        Assert.Empty(Names(@"d\.Space\(""(\w+)""").Except(doc.Spacing.Keys));
        Assert.Empty(Names(@"d\.Metric\(""(\w+)""").Except(doc.Layout.Keys));
        Assert.Empty(Names(@"\bfont\(""(\w+)""").Except(doc.Typography.Keys));

        var c = TestHost.NewCoordinator();
        // With the system set to dark, Light and Dark override it and System follows it.
        c.SystemIsDark = true;
        c.SetAppearance(AppearancePreference.Light);
        Assert.False(c.EffectiveIsDark);
        c.SetAppearance(AppearancePreference.Dark);
        Assert.True(c.EffectiveIsDark);
        c.SetAppearance(AppearancePreference.System);
        Assert.True(c.EffectiveIsDark);
    }
}
