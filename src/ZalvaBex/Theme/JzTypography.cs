/*
 * Builds the app's text styles as JzFont values from the Typography entries of a design-token
 * document. A local function looks up each key, takes size, weight and line height from the entry
 * or from defaults, and pairs them with a font family from JzTheme. The four icon styles are then
 * copied from text styles with a with-expression that swaps in the icon family at normal weight.
 * Those copy lines depend on the text styles already being set, so they must stay after them.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;

namespace ZalvaBex.Theme;

public sealed class JzTypography
{
    public JzTypography(DesignTokensDocument d)
    {
        HeroTitle = font("heroTitle", 24, JzTheme.DisplayFamily);
        PageTitle = font("pageTitle", 20, JzTheme.DisplayFamily);
        SectionTitle = font("sectionTitle", 16, JzTheme.UiFamily);
        Prose = font("prose", 15, JzTheme.UiFamily);
        Nav = font("nav", 14, JzTheme.UiFamily);
        NavActive = font("navActive", 14, JzTheme.UiFamily);
        Ui = font("ui", 13, JzTheme.UiFamily);
        UiMedium = font("uiMedium", 13, JzTheme.UiFamily);
        Caption = font("caption", 12, JzTheme.UiFamily);
        CaptionMedium = font("captionMedium", 12, JzTheme.UiFamily);
        // Micro is the only style built with tabular set to true, and IconMicro carries that flag
        // over when it copies Micro.
        Micro = font("micro", 11, JzTheme.UiFamily, tabular: true);
        Code = font("code", 12.5, JzTheme.MonoFamily);
        IconSmall = Caption with { Family = JzTheme.IconFamily, Weight = FontWeights.Normal };
        Icon = Ui with { Family = JzTheme.IconFamily, Weight = FontWeights.Normal };
        IconLarge = HeroTitle with { Family = JzTheme.IconFamily, Weight = FontWeights.Normal };
        IconMicro = Micro with { Family = JzTheme.IconFamily, Weight = FontWeights.Normal };

        JzFont font(string key, double fallback, FontFamily family, bool tabular = false)
        {
            // spec is null when the key is missing, and the null-conditional reads below then fall
            // back: the size to the given fallback, the weight to Normal and the line height to 0.
            var spec = d.Typography.GetValueOrDefault(key);
            var size = spec?.Size ?? fallback;
            // The match is case-sensitive and exact, so "SemiBold", a null value or any unlisted
            // string yields FontWeights.Normal.
            var weight = spec?.Weight switch
            {
                "semibold" => FontWeights.SemiBold,
                "bold" => FontWeights.Bold,
                "medium" => FontWeights.Medium,
                _ => FontWeights.Normal,
            };
            // A missing or null line height becomes 0, for example for a key that sets only size
            // and weight.
            return new JzFont(size, weight, family, spec?.LineHeight ?? 0, tabular);
        }
    }

    public JzFont HeroTitle { get; }
    public JzFont PageTitle { get; }
    public JzFont SectionTitle { get; }
    public JzFont Prose { get; }
    public JzFont Nav { get; }
    public JzFont NavActive { get; }
    public JzFont Ui { get; }
    public JzFont UiMedium { get; }
    public JzFont Caption { get; }
    public JzFont CaptionMedium { get; }
    public JzFont Micro { get; }
    public JzFont Code { get; }
    public JzFont IconSmall { get; }
    public JzFont Icon { get; }
    public JzFont IconLarge { get; }
    public JzFont IconMicro { get; }
}
