/*
 * Builds the window, sidebar, inspector and control dimensions from a design-token document,
 * passing a fallback number with each token key, then sets the remaining sizes as fixed constants.
 * Every value is set once in the constructor and exposed through a get-only property, so an
 * instance cannot change after it is built. Callers read these doubles to size and place UI
 * elements.
 */
namespace ZalvaBex.Theme;

public sealed class JzLayout
{
    /// <summary>
    /// The constructor reads d for the first fourteen properties, so d must be non-null. Changing a
    /// token key string here changes which document entry is read, without changing the property
    /// name.
    /// </summary>
    public JzLayout(DesignTokensDocument d)
    {
        WindowDefaultWidth = d.Metric("windowDefaultWidth", 1280);
        WindowDefaultHeight = d.Metric("windowDefaultHeight", 800);
        WindowMinWidth = d.Metric("windowMinWidth", 900);
        WindowMinHeight = d.Metric("windowMinHeight", 600);
        SidebarDefaultWidth = d.Metric("sidebarDefaultWidth", 260);
        SidebarMinWidth = d.Metric("sidebarMinWidth", 220);
        SidebarMaxWidth = d.Metric("sidebarMaxWidth", 360);
        // The token key is inspectorDefaultWidth, while the property is named InspectorWidth, so a
        // search for the property name will not find the token.
        InspectorWidth = d.Metric("inspectorDefaultWidth", 420);
        HeaderHeight = d.Metric("headerHeight", 48);
        SidebarRowHeight = d.Metric("sidebarRowHeight", 34);
        IconButtonSize = d.Metric("iconButtonSize", 32);
        ComposerMinHeight = d.Metric("composerMinHeight", 44);
        ReadingColumnMaxWidth = d.Metric("readingColumnMaxWidth", 816);
        // Here, too, the key winCaptionTrailingClearance differs from the property name; its
        // fallback is 138.
        WindowsCaptionTrailingClearance = d.Metric("winCaptionTrailingClearance", 138);

        // The values from here on are never read from the document, so they can only be changed by
        // editing this code.
        StatusDot = 7;
        ApprovalDot = 8;
        RowActionSize = 22;
        TurnFooterHeight = 28;
        SignInCardWidth = 380;
        SettingsWidth = 820;
        SettingsHeight = 520;
        SettingsRailWidth = 210;
        PopoverWidth = 340;
        CompletionCardWidth = 420;
        SearchPaletteWidth = 560;
        SearchPaletteTop = 88;
        InspectorFileListHeight = 180;
        MediaMaxWidth = 544;
        MediaImageMaxHeight = 220;
        MediaVideoHeight = 300;
        ComposerMaxEditorHeight = 160;
        BrandMarkSmall = 24;
        BrandMarkLarge = 52;
    }

    /// <summary>
    /// These fourteen properties hold values that come from the token document or from their
    /// fallback.
    /// </summary>
    public double WindowDefaultWidth { get; }
    public double WindowDefaultHeight { get; }
    public double WindowMinWidth { get; }
    public double WindowMinHeight { get; }
    public double SidebarDefaultWidth { get; }
    public double SidebarMinWidth { get; }
    public double SidebarMaxWidth { get; }
    public double InspectorWidth { get; }
    public double HeaderHeight { get; }
    public double SidebarRowHeight { get; }
    public double IconButtonSize { get; }
    public double ComposerMinHeight { get; }
    public double ReadingColumnMaxWidth { get; }
    public double WindowsCaptionTrailingClearance { get; }

    /// <summary>
    /// These properties hold the fixed constants set in the second half of the constructor.
    /// </summary>
    public double StatusDot { get; }
    public double ApprovalDot { get; }
    public double RowActionSize { get; }
    public double TurnFooterHeight { get; }
    public double SignInCardWidth { get; }
    public double SettingsWidth { get; }
    public double SettingsHeight { get; }
    public double SettingsRailWidth { get; }
    public double PopoverWidth { get; }
    public double CompletionCardWidth { get; }
    public double SearchPaletteWidth { get; }
    public double SearchPaletteTop { get; }
    public double InspectorFileListHeight { get; }
    public double MediaMaxWidth { get; }
    public double MediaImageMaxHeight { get; }
    public double MediaVideoHeight { get; }
    public double ComposerMaxEditorHeight { get; }
    public double BrandMarkSmall { get; }
    public double BrandMarkLarge { get; }
}
