/*
 * Builds a static gallery page that shows sample instances of the shared UI components, using the
 * theme, localized strings and relative-time formatting taken from the environment. Every handler
 * is a shared no-op, so the page only displays each component's look and never changes state. The
 * result is a grid with a fixed-height header row above a scrolling body. The body splits into two
 * equal columns: the left one holds buttons, state indicators, the sidebar next to a selector and
 * banners, and two composer cards; the right one holds conversation, tool, approval and settings
 * samples.
 */
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZalvaBex.UI.Components;

public static class JzComponentShowcaseView
{
    /// <summary>
    /// Returns the root grid; captionClearance becomes the header's right padding, so the header
    /// content stops that far from the right edge.
    /// </summary>
    public static FrameworkElement Build(JzEnv env, double captionClearance)
    {
        // Every button, chip, row and card callback uses this empty method, so clicks have no
        // effect.
        void Noop() { }
        var t = env.Theme;

        var header = Ui.Row(t.Spacing.Md,
            [Dorvorix.BrandMark(env, t.Layout.BrandMarkSmall),
            Ui.Text(env.T("app_name"), t.Type.SectionTitle, t.FgPrimary)],
            null);
        // The fixed height is what sizes the root's Auto header row.
        header.Height = t.Layout.HeaderHeight;
        header.Padding = new Thickness(t.Spacing.Xl, 0, captionClearance, 0);

        var buttons = Ui.H(t.Spacing.Md,
            Dorvorix.Button(env, env.T("approval_allow"), null, JzButtonVariant.Primary, Noop),
            Dorvorix.Button(env, env.T("common_cancel"), null, JzButtonVariant.Secondary, Noop),
            Dorvorix.Button(env, env.T("sidebar_settings"), "\uE713", JzButtonVariant.Ghost, Noop),
            Dorvorix.Button(env, null, "\uE90D", JzButtonVariant.Icon, Noop, env.T("header_toggleInspector")),
            Dorvorix.Button(env, null, "\uE710", JzButtonVariant.CircleIcon, Noop, env.T("composer_attach")),
            Dorvorix.Button(env, null, "\uE74A", JzButtonVariant.CirclePrimary, Noop, env.T("composer_send")),
            Dorvorix.Button(env, env.T("common_delete"), "\uE74D", JzButtonVariant.DestructiveGhost, Noop),
            Dorvorix.Button(env, env.T("composer_send"), null, JzButtonVariant.Primary, Noop, fullWidth: true));

        var states = Ui.H(t.Spacing.Md,
            Dorvorix.RowStateIndicator(env, SessionRunState.Running),
            Dorvorix.RowStateIndicator(env, SessionRunState.Completed),
            Dorvorix.RowStateIndicator(env, SessionRunState.Waiting),
            Dorvorix.Chip(env, env.T("welcome_generalWorkspace"), "\uE8F1", Noop, outlined: true),
            Dorvorix.Chip(env, env.T("welcome_continueLast"), "\uE72C", Noop));

        // Captured once in Unix seconds so both sample rows share one reference point: now - 180
        // is three minutes ago and now - 3700 is just over an hour ago, which shows RelativeTime
        // output in two different ranges.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sidebar = Ui.Box(Ui.V(t.Spacing.Xxs,
            Dorvorix.SidebarRow(env, env.T("sidebar_newThread"), "\uE70F", true, Noop),
            Dorvorix.SidebarRow(env, "Refactor tokens", null, false, Noop, SessionRunState.Running, env.Loc.RelativeTime(now - 180), Noop, Noop),
            Dorvorix.SidebarRow(env, "Generate poster", null, false, Noop, SessionRunState.Completed, env.Loc.RelativeTime(now - 3700), Noop, Noop),
            Dorvorix.SidebarRow(env, env.T("sidebar_addFolder"), "\uE710", false, Noop)),
            t.BgSidebar, t.Radii.Xl, Ui.Pad(t.Spacing.Md),
            t.BorderSidebar, strokeThickness: 1);
        // SideBySide gives its left column Auto width, so this fixed width decides how wide the
        // sidebar is and the star column takes the rest.
        sidebar.Width = t.Layout.SidebarDefaultWidth;

        // Empty composer and a populated one in full-access mode.
        var emptyCard = new JzComposerCard(env);
        // Each card is a separate instance whose Update call sets one display state, and its Root
        // is added to the content column further down.
        emptyCard.Update("", ComposerPermissionMode.Ask, false, null);
        var dangerousCard = new JzComposerCard(env);
        dangerousCard.Update("rm -rf build", ComposerPermissionMode.FullAccess, true, null);

        // Sample tool activity with fixed text, passed to ToolCard in the right column.
        var tool = new ToolActivityItem("t1", "command",
            "powershell.exe -NoProfile -Command \"dotnet test\"",
            "Passed!  - Failed: 0, Passed: 20", null, true, false);
        // AssistantText and IsStreaming are set in the initializer, so TurnView receives the
        // finished text with streaming already switched off.
        var turn = new ConversationTurnModel("turn", "Inspect `Theme/JzTheme.cs`")
        { AssistantText = "All **20** tests passed.", IsStreaming = false };

        var content = Ui.V(t.Spacing.Xl,
            buttons,
            states,
            SideBySide(t, sidebar, Ui.V(t.Spacing.Md,
                Dorvorix.Selector<int>(env, [(0, env.T("inspector_tabChanges")), (1, env.T("inspector_tabFiles")), (2, env.T("inspector_tabTerminal"))], 0, _ => { }),
                Dorvorix.Banner(env, env.T("auth_expiredBanner"), BannerTone.Warning),
                Dorvorix.Banner(env, env.T("error_billingUnreachable"), BannerTone.Danger),
                Dorvorix.Banner(env, env.T("inspector_emptyChanges"), BannerTone.Neutral))),
            emptyCard.Root, dangerousCard.Root);

        // Right column: conversation turn, tool card, approval card and settings group.
        var right = Ui.V(t.Spacing.Xl,
            JzConversation.TurnView(env, turn, "12:00", Noop),
            JzConversation.ToolCard(env, tool, true),
            JzConversation.ApprovalCard(env, env.T("approval_commandTitle"), "git push origin main", Noop, Noop),
            Dorvorix.SettingsGroup(env, env.T("settings_tabGeneral"),
                Dorvorix.SettingsRow(env, env.T("settings_languageLabel"), env.T("settings_languageDesc"),
                    Dorvorix.Picker(env, [(0, env.T("lang_zhCN")), (1, env.T("lang_en"))], 0, _ => { }, 180)),
                Dorvorix.SettingsRow(env, env.T("settings_appearanceLabel"), null,
                    Dorvorix.Picker(env, [(0, env.T("theme_system")), (1, env.T("theme_light")), (2, env.T("theme_dark"))], 0, _ => { }, 180))));

        // Two equal star columns split the width evenly; content stays in the default column 0 and
        // only right is moved to column 1.
        var body = new Grid { ColumnSpacing = t.Spacing.Section, Padding = Ui.Pad(t.Spacing.Section) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(content);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        var root = new Grid();
        root.Background = t.BgCanvas;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        // Only the body sits inside the scroller, so the header in row 0 stays in place while the
        // body scrolls in the star row.
        var scroll = Ui.Scroll(body);
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        return root;
    }

    /// <summary>
    /// Lays out two elements in a row: the left column is sized to its content and the right column
    /// fills the remaining width, with Xl spacing between them.
    /// </summary>
    private static Grid SideBySide(JzTheme t, FrameworkElement left, FrameworkElement right)
    {
        var grid = new Grid { ColumnSpacing = t.Spacing.Xl };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }
}
