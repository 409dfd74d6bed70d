/*
 * Turns the design-token document into one cached theme per mode. The constructor reads the light
 * or dark palette, parses each hex value into a SolidColorBrush keyed by token name, and wraps
 * radii, spacing, layout and typography in their own objects. It also derives a few brushes by
 * adding opacity to palette colors. Callers reach brushes through the string indexer or the named
 * properties, which all go through that indexer. ApplyCaptionColors copies the same colors onto a
 * window's caption buttons. The font families and the hit-test brush are static, so both modes
 * share them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ZalvaBex.Theme;

/// The single runtime theme object built from the design-token document. `JzTheme.Light` and
/// `JzTheme.Dark` are cached once each; WinUI widgets receive these brushes explicitly.
public sealed class JzTheme
{
    /// <summary>
    /// These are filled lazily on first access through Light, Dark or HitTestTransparent, and the
    /// ??= is not locked. The brushes are therefore created on whichever thread first reads them.
    /// </summary>
    private static JzTheme? _light, _dark;
    private static SolidColorBrush? _hitTest;
    public static JzTheme Light => _light ??= new JzTheme(false);
    public static JzTheme Dark => _dark ??= new JzTheme(true);
    public static JzTheme For(bool isDark) => isDark ? Dark : Light;

    /// <summary>
    /// Keys are the palette's token names exactly as written in the document, compared with the
    /// default case-sensitive comparer.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> _brushes = [];

    private JzTheme(bool isDark)
    {
        IsDark = isDark;
        // Because each mode is cached, the document is loaded at most once per mode.
        var doc = DesignTokensDocument.Load();
        var palette = isDark ? doc.Colors.Dark : doc.Colors.Light;
        foreach (var (name, hex) in palette)
            _brushes[name] = MakeBrush(TokenColor.Parse(hex));
        Radii = new JzRadii(doc);
        Spacing = new JzSpacing(doc);
        Layout = new JzLayout(doc);
        Type = new JzTypography(doc);
        Transparent = MakeBrush(new TokenColor(0, 0, 0, 0));
        // Direct palette lookups here throw KeyNotFoundException if the palette lacks bgSidebar,
        // fgPrimary or actionPrimaryFg, unlike the forgiving indexer. Dark mode uses the sidebar
        // color at 72% opacity as its scrim, and light mode uses the primary foreground at 28%.
        var scrimBase = TokenColor.Parse(isDark ? palette["bgSidebar"] : palette["fgPrimary"]);
        Scrim = MakeBrush(scrimBase.WithOpacity(isDark ? 0.72 : 0.28));
        SidebarOverMica = MakeBrush(TokenColor.Parse(palette["bgSidebar"]).WithOpacity(0.86));
        ActionPrimaryFgSoft = MakeBrush(TokenColor.Parse(palette["actionPrimaryFg"]).WithOpacity(0.75));
        // This stays a TokenColor rather than a brush. It is fully transparent in dark mode.
        ComposerShadow = TokenColor.Parse(isDark ? "#00000000" : "#0000000D");
        // When the document has no ANSI palette for this mode, Ansi is left as an empty dictionary
        // instead of null.
        Ansi = (isDark ? doc.Colors.Ansi?.Dark : doc.Colors.Ansi?.Light)?
            .ToDictionary(kv => kv.Key, kv => MakeBrush(TokenColor.Parse(kv.Value)))
            ?? [];
    }

    public bool IsDark { get; }

    public ElementTheme ElementTheme => IsDark ? ElementTheme.Dark : ElementTheme.Light;

    public JzRadii Radii { get; }
    public JzSpacing Spacing { get; }
    public JzLayout Layout { get; }
    public JzTypography Type { get; }
    public static readonly Microsoft.UI.Xaml.Media.FontFamily UiFamily =
        new("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
    public static readonly Microsoft.UI.Xaml.Media.FontFamily DisplayFamily =
        new("Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI");
    public static readonly Microsoft.UI.Xaml.Media.FontFamily MonoFamily =
        new("Cascadia Mono, Consolas, Microsoft YaHei UI");
    public static readonly Microsoft.UI.Xaml.Media.FontFamily IconFamily =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public IReadOnlyDictionary<string, SolidColorBrush> Ansi { get; }
    public SolidColorBrush Transparent { get; }
    public SolidColorBrush Scrim { get; }
    public SolidColorBrush SidebarOverMica { get; }
    public SolidColorBrush ActionPrimaryFgSoft { get; }
    public TokenColor ComposerShadow { get; }

    /// <summary>
    /// An unknown token falls back to the fgPrimary brush instead of throwing. For example,
    /// this["bgCanvass"] returns the same object as FgPrimary. It throws only if the palette itself
    /// lacks fgPrimary.
    /// </summary>
    public SolidColorBrush this[string token] => _brushes.TryGetValue(token, out var b) ? b : _brushes["fgPrimary"];

    // Convenience accessors for the most-used tokens.
    public SolidColorBrush BgCanvas => this["bgCanvas"];
    public SolidColorBrush BgSidebar => this["bgSidebar"];
    public SolidColorBrush BgSurface => this["bgSurface"];
    public SolidColorBrush BgElevated => this["bgElevated"];
    public SolidColorBrush BgHover => this["bgHover"];
    public SolidColorBrush BgSidebarHover => this["bgSidebarHover"];
    public SolidColorBrush BgSidebarActive => this["bgSidebarActive"];
    public SolidColorBrush BgSubtle => this["bgSubtle"];
    public SolidColorBrush BgCodeBlock => this["bgCodeBlock"];
    public SolidColorBrush FgPrimary => this["fgPrimary"];
    public SolidColorBrush FgSecondary => this["fgSecondary"];
    public SolidColorBrush FgMuted => this["fgMuted"];
    public SolidColorBrush FgSubtle => this["fgSubtle"];
    public SolidColorBrush ActionPrimaryBg => this["actionPrimaryBg"];
    public SolidColorBrush ActionPrimaryHoverBg => this["actionPrimaryHoverBg"];
    public SolidColorBrush ActionPrimaryFg => this["actionPrimaryFg"];
    public SolidColorBrush ActionDisabledBg => this["actionDisabledBg"];
    public SolidColorBrush ActionDisabledFg => this["actionDisabledFg"];
    public SolidColorBrush BorderDefault => this["borderDefault"];
    public SolidColorBrush BorderSubtle => this["borderSubtle"];
    public SolidColorBrush BorderSidebar => this["borderSidebar"];
    public SolidColorBrush BorderInput => this["borderInput"];
    public SolidColorBrush BorderFocus => this["borderFocus"];
    public SolidColorBrush StatusLive => this["statusLive"];
    public SolidColorBrush StatusLiveSubtle => this["statusLiveSubtle"];
    public SolidColorBrush StatusWarning => this["statusWarning"];
    public SolidColorBrush StatusWarningDot => this["statusWarningDot"];
    public SolidColorBrush StatusWarningSubtle => this["statusWarningSubtle"];
    public SolidColorBrush StatusDanger => this["statusDanger"];
    public SolidColorBrush StatusDangerDot => this["statusDangerDot"];
    public SolidColorBrush StatusDangerSubtle => this["statusDangerSubtle"];
    public SolidColorBrush BgBackdrop => this["bgBackdrop"];
    public SolidColorBrush StatusUpdateBg => this["statusUpdateBg"];
    public SolidColorBrush StatusUpdateHoverBg => this["statusUpdateHoverBg"];
    public SolidColorBrush StatusUpdateFg => this["statusUpdateFg"];
    /// Shared all-enclosing hit transparency for Grid-based interactive widgets.
    public static SolidColorBrush HitTestTransparent => _hitTest ??= MakeBrush(new TokenColor(0, 0, 0, 0));

    // --- color conversions -----------------------------

    public static Windows.UI.Color ToColor(TokenColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

    /// <summary>
    /// This goes through the indexer, so an unknown token yields fgPrimary's color.
    /// </summary>
    public Windows.UI.Color ColorOf(string token) => this[token].Color;

    /// <summary>
    /// Every brush in the theme comes from here, and each call creates a new brush. So Transparent
    /// and HitTestTransparent are separate objects even though their colors are equal.
    /// </summary>
    private static SolidColorBrush MakeBrush(TokenColor c) => new(ToColor(c));

    /// <summary>
    /// This copies color values, not brushes, onto the title bar. After switching mode it must be
    /// called again with the other theme. Button backgrounds are transparent so the title bar's own
    /// background shows through; hover and pressed states take bgHover and bgSidebarActive.
    /// </summary>
    public void ApplyCaptionColors(Microsoft.UI.Windowing.AppWindowTitleBar bar)
    {
        var transparent = ToColor(new TokenColor(0, 0, 0, 0));
        bar.ButtonBackgroundColor = transparent;
        bar.ButtonInactiveBackgroundColor = transparent;
        bar.ButtonForegroundColor = ColorOf("fgPrimary");
        bar.ButtonInactiveForegroundColor = ColorOf("fgMuted");
        bar.ButtonHoverBackgroundColor = ColorOf("bgHover");
        bar.ButtonHoverForegroundColor = ColorOf("fgPrimary");
        bar.ButtonPressedBackgroundColor = ColorOf("bgSidebarActive");
        bar.ButtonPressedForegroundColor = ColorOf("fgPrimary");
    }
}
