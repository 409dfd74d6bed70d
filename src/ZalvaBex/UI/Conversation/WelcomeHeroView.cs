using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.Protocol;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZalvaBex.UI.Conversation;

/// <summary>
/// The empty-state hero: a vertically centred launchpad with the composer docked at a reading
/// measure, an explicit folder picker above it, and a continue-last-thread shortcut. The composer
/// element itself lives in <see cref="ComposerContainer"/>; this view only lays out its wrapper.
/// </summary>
public static class WelcomeHeroView
{
    public static FrameworkElement Build(ShellContext ctx, Border composerWrap)
    {
        var c = ctx.C;
        var env = ctx.Env;
        var t = env.Theme;

        var title = Ui.Text(env.T("welcome_heading"), t.Type.HeroTitle, t.FgPrimary, 1, TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;

        // One folder picker (its label is the folder name or "General workspace") + a continue button.
        var current = c.IsUsingGeneralWorkspace ? env.T("welcome_generalWorkspace") : c.ProjectDisplayName(c.ActiveWorkspace);
        var folderFlyout = new MenuFlyout();
        var openItem = new MenuFlyoutItem { Text = env.T("welcome_pickFolder") };
        openItem.Click += (_, _) => ctx.Run(c.PromptOpenFolderAsync);
        folderFlyout.Items.Add(openItem);
        var generalItem = new MenuFlyoutItem { Text = env.T("welcome_generalWorkspace") };
        generalItem.Click += (_, _) => c.UseGeneralWorkspace();
        folderFlyout.Items.Add(generalItem);
        // The separator depends on pinned folders, while the items below come from
        // SortedProjectFolders.
        if (c.UiState.PinnedFolders.Count > 0) folderFlyout.Items.Add(new MenuFlyoutSeparator());
        foreach (var f in c.SortedProjectFolders)
        {
            var folder = f;
            var item = new MenuFlyoutItem { Text = c.ProjectDisplayName(folder) };
            item.Click += (_, _) => c.SelectWorkspaceFolder(folder);
            // The tooltip shows the full folder path behind the display name.
            ToolTipService.SetToolTip(item, folder);
            folderFlyout.Items.Add(item);
        }

        // Declared before assignment so the click lambda can anchor the flyout on the chip itself.
        FrameworkElement? folderChip = null;
        folderChip = Dorvorix.Chip(env, current, c.IsUsingGeneralWorkspace ? "\uE8F1" : "\uE8B7",
            onClick: () => folderFlyout.ShowAt(folderChip),
            chevron: true, outlined: true, tooltip: c.ActiveWorkspace);

        // The first listed thread, to surface the "continue last" shortcut.
        var latest = c.Threads.FirstOrDefault();

        // With no threads the continue chip is null and only the folder chip appears.
        var pillRow = Ui.H(t.Spacing.Md,
            folderChip,
            latest is not null ? Dorvorix.Chip(env, env.T("welcome_continueLast"), "\uE72C", () => ctx.Run(() => c.SelectThreadAsync(latest)), outlined: true) : null);
        pillRow.HorizontalAlignment = HorizontalAlignment.Center;

        // Flat hero stack: title, folder picker.
        var main = Ui.V(t.Spacing.Xl, title, pillRow);

        // No AGENTS.md in this folder → a gentle, clickable prompt (the icon + text brighten on hover).
        if (!c.CurrentFolderHasAgentsMd)
        {
            var hintText = Ui.Text(env.T("welcome_initAgentsHint"), t.Type.Caption, t.FgMuted, 1, TextAlignment.Left);
            var hintIcon = Ui.Icon("\uE8E5", t.Type.IconSmall, t.FgMuted);
            // Clicking sends "/init" as a turn right away, replacing any draft, instead of only
            // filling the composer.
            var hint = new Pressable(Ui.H(t.Spacing.Xs, hintIcon, hintText), () => { c.DraftText = "/init"; ctx.Run(c.SendCurrentDraftAsync); },
                (_, hovering) => { hintText.Foreground = hovering ? t.FgPrimary : t.FgMuted; hintIcon.Foreground = hovering ? t.FgPrimary : t.FgMuted; })
                { HorizontalAlignment = HorizontalAlignment.Center };
            main.Children.Add(hint);
        }

        // Dock the composer at the reading measure; MaxWidth caps it, and the SizeChanged below
        // shrinks it under the column gutter in a narrow window.
        composerWrap.MaxWidth = t.Layout.ReadingColumnMaxWidth;
        main.Children.Add(composerWrap);

        // Signed-in account, quietly beneath the composer.
        if (c.AuthState is AuthState.SignedIn signed)
        {
            // The account name fills the "account" placeholder of the localized footnote.
            var account = Ui.Text(env.T("welcome_accountFootnote", "account", signed.AccountName), t.Type.Micro, t.FgMuted, 1, TextAlignment.Center);
            account.HorizontalAlignment = HorizontalAlignment.Center;
            main.Children.Add(account);
        }

        // Gutter on the sides only; the stack centres vertically and stretches across.
        main.Padding = Ui.Pad(t.Spacing.Section, 0);
        main.VerticalAlignment = VerticalAlignment.Center;
        main.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Responsive: in a narrow window cap the column at the available width
        // rather than at the fixed reading measure.
        var layout = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        layout.Children.Add(main);
        // Width follows the grid minus a Section gutter on each side, with ReadingColumnMaxWidth
        // as the upper bound and 0 as the lower. For example, with a 600 px grid, a 48 px gutter
        // and a 720 px measure, the width is min(720, 600 − 96) = 504.
        layout.SizeChanged += (_, e) => composerWrap.Width =
            Math.Min(t.Layout.ReadingColumnMaxWidth, Math.Max(0, e.NewSize.Width - 2 * t.Spacing.Section));
        return layout;
    }
}
