/*
 * Builds a settings dialog card with three columns: a section rail, a thin divider, and a content
 * column holding a header row above a scrolled pane. The constructor lays out the fixed grid once
 * and then calls Render. Render is public and can run again to refresh; each call rebuilds the
 * rail and header and swaps the scroll viewer's content for the pane matching c.SettingsTab. Rail
 * picks, the account row and pane controls act through methods and properties on _ctx.C and
 * _ctx.Run rather than on local state. Between renders the view keeps only the last drawn tab and
 * instructions file plus the live editor, so an open instructions editor can be left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;

namespace ZalvaBex.UI.Settings;

/// <summary>Settings dialog: a section rail, a header and a scrollable content pane.</summary>
public sealed class SettingsModalView
{
    /// <summary>
    /// Rail entries in display order, each pairing a tab with an icon glyph and a text key for
    /// env.T. Account has no entry because it is reached through the rail's footer row.
    /// RenderHeader calls First on this array for every tab except Account, so a tab shown in the
    /// settings without an entry here would make First throw.
    /// </summary>
    static readonly (SettingsTab Tab, string Icon, string Key)[] Sections =
    {
        (SettingsTab.General, "\uE713", "settings_tabGeneral"),
        (SettingsTab.Billing, "\uE8C7", "settings_tabBilling"),
        (SettingsTab.Skills, "\uE734", "settings_tabSkills"),
        (SettingsTab.Instructions, "\uE8A5", "settings_tabInstructions"),
        (SettingsTab.Diagnostics, "\uE9D9", "settings_tabDiagnostics"),
    };

    readonly ShellContext _ctx;
    readonly Grid _card = new();
    readonly Border _railHost = new();
    readonly Border _headerHost = new();
    readonly ScrollViewer _contentScroll;
    /// <summary>
    /// Holds the editor only while the Instructions pane shows an existing file. InstructionsPane
    /// clears it at the start of every build, so any other pane, or a missing file, leaves it null.
    /// </summary>
    TextBox? _instructionsEditor;
    /// <summary>
    /// Stays null until the first full pane build finishes, so the first Render can never take the
    /// early return.
    /// </summary>
    SettingsTab? _renderedTab;
    /// <summary>
    /// The instructions file path that the current Instructions pane was built for. Render compares
    /// it with c.CurrentInstructionsFile to tell whether the editor still shows the right file.
    /// </summary>
    string? _renderedInstructionsFile;

    public SettingsModalView(ShellContext ctx)
    {
        _ctx = ctx;
        var t = ctx.Env.Theme;
        // The card has a fixed size taken from the theme layout and is centred in whatever hosts
        // Root.
        _card.Width = t.Layout.SettingsWidth;
        _card.Height = t.Layout.SettingsHeight;
        _card.HorizontalAlignment = HorizontalAlignment.Center;
        _card.VerticalAlignment = VerticalAlignment.Center;
        _card.CornerRadius = new CornerRadius(t.Radii.Xl);
        _card.BorderBrush = t.BorderDefault;
        _card.BorderThickness = new Thickness(1);
        _card.Background = t.BgCanvas;
        // A ThemeShadow only shows once the element is raised on Z, which is why the Translation
        // below lifts the card by 32.
        _card.Shadow = new ThemeShadow();
        _card.Translation = new Vector3(0, 0, 32);

        // Column 0 is the fixed-width rail, column 1 sizes to the divider rule, and column 2 takes
        // all remaining width for the header and content.
        _card.ColumnDefinitions.Add(new() { Width = new(t.Layout.SettingsRailWidth) });
        _card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _card.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        _railHost.Background = t.BgSidebar;
        _card.Children.Add(_railHost);                                        // Column 0
        var sep = Ui.Rule(t, t.BorderSidebar, vertical: true);
        Grid.SetColumn(sep, 1); _card.Children.Add(sep);                       // Column 1

        var contentGrid = new Grid();
        // The header row is the theme header height plus Xl spacing. The second row gives all
        // remaining height to the scrolled pane.
        contentGrid.RowDefinitions.Add(new() { Height = new(t.Layout.HeaderHeight + t.Spacing.Xl) });
        contentGrid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        contentGrid.Children.Add(_headerHost);                                 // Row 0
        // The empty Border is only a placeholder until Render assigns the real pane as the
        // content.
        _contentScroll = Ui.Scroll(new Border(), false);
        _contentScroll.Background = t.BgCanvas;
        Grid.SetRow(_contentScroll, 1); contentGrid.Children.Add(_contentScroll); // Row 1
        Grid.SetColumn(contentGrid, 2); _card.Children.Add(contentGrid);       // Column 2

        // Swallow taps so clicks inside the dialog never reach the scrim close.
        _card.Tapped += (_, e) => e.Handled = true;
        // Rendering here means Root already has a rail, header and pane before the caller first
        // shows it.
        Render();
    }

    public FrameworkElement Root => _card;

    /// <summary>
    /// Rebuilds the rail and header on every call, then replaces the content pane unless the open
    /// instructions editor can be kept. The rail and header are redrawn even on the early-return
    /// path.
    /// </summary>
    public void Render()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        RenderRail();
        RenderHeader();
        // The existing pane is kept only when all of these hold: the Instructions tab is both
        // requested and last drawn, an editor exists, it was built for the current file, and that
        // file still exists. Keeping it avoids replacing the TextBox mid-edit. If the scope
        // changes the file path, or the file disappears, the pane is rebuilt.
        if (c.SettingsTab == SettingsTab.Instructions && _renderedTab == SettingsTab.Instructions
            && _instructionsEditor != null && _renderedInstructionsFile == c.CurrentInstructionsFile
            && c.InstructionsExists) return;
        // The discard arm sends Diagnostics, and any tab value not listed, to DiagnosticsPane.
        FrameworkElement pane = c.SettingsTab switch
        {
            SettingsTab.General => GeneralPane(),
            SettingsTab.Billing => BillingPane(),
            SettingsTab.Account => AccountPane(),
            SettingsTab.Skills => SkillsPane(),
            SettingsTab.Instructions => InstructionsPane(),
            _ => DiagnosticsPane(),
        };
        pane.Margin = Ui.Pad(t.Spacing.Section, t.Spacing.Xl, t.Spacing.Section, t.Spacing.Section);
        _contentScroll.Content = pane;
        // Recorded only after a full build, so the early return above always compares against a
        // pane that was actually drawn.
        _renderedTab = c.SettingsTab;
    }

    /// <summary>
    /// Builds a fresh rail grid on every render with four rows: the title, a list that takes the
    /// spare height, a rule, and the account footer row.
    /// </summary>
    void RenderRail()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        var rail = new Grid();
        rail.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rail.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        rail.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rail.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var title = Ui.Text(env.T("settings_title"), t.Type.PageTitle, t.FgPrimary);
        title.Margin = Ui.Pad(t.Spacing.Xl, t.Spacing.Xl, t.Spacing.Xl, t.Spacing.Md);
        rail.Children.Add(title);                                              // Row 0

        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Padding = Ui.Pad(t.Spacing.Sm, 0) };
        // Each list item carries its SettingsTab in Tag so the selection handler can recover it.
        // The item for the current tab is selected while the list is filled, before the handler is
        // attached, so this initial selection does not call OpenSettings. When Account is current,
        // no list item is selected.
        foreach (var (tab, glyph, key) in Sections)
        {
            var item = new ListViewItem
            {
                Content = Ui.H(t.Spacing.MdPlus,
                    Ui.Icon(glyph, t.Type.Icon, t.FgMuted, 16),
                    Ui.Text(env.T(key), t.Type.Ui, t.FgPrimary)),
                Tag = tab, MinHeight = t.Layout.SidebarRowHeight,
            };
            // Gives each item an automation name matching its visible label, because the item
            // content is a composite of an icon and text.
            AutomationProperties.SetName(item, env.T(key));
            list.Items.Add(item);
            if (c.SettingsTab == tab) list.SelectedItem = item;
        }
        list.SelectionChanged += (_, _) =>
        {
            // Acts only on a real change of tab, so a selection matching c.SettingsTab does not
            // open the same tab again.
            if (list.SelectedItem is ListViewItem { Tag: SettingsTab tab } && tab != c.SettingsTab)
                c.OpenSettings(tab);
        };
        Grid.SetRow(list, 1); rail.Children.Add(list);                         // Row 1

        var footerRule = Ui.Rule(t, t.BorderSidebar);
        Grid.SetRow(footerRule, 2); rail.Children.Add(footerRule);             // Row 2

        // The footer row shows the account display name and counts as selected only while the
        // Account tab is open. Selecting it opens that tab.
        var account = Dorvorix.SidebarRow(env, c.AccountDisplayName, "\uE77B",
            selected: c.SettingsTab == SettingsTab.Account,
            onSelect: () => c.OpenSettings(SettingsTab.Account));
        var foot = new Border { Child = account, Padding = Ui.Pad(t.Spacing.Md) };
        Grid.SetRow(foot, 3); rail.Children.Add(foot);                         // Row 3

        _railHost.Child = rail;
    }

    void RenderHeader()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // Account gets its own key because it has no entry in Sections, where First would throw.
        var key = c.SettingsTab == SettingsTab.Account
            ? "settings_tabAccount"
            : Sections.First(s => s.Tab == c.SettingsTab).Key;
        var title = Ui.Text(env.T(key), t.Type.NavActive, t.FgPrimary);
        // The close button's label appends an " (Esc)" hint to the localized close text and calls
        // c.CloseSettings.
        var row = Ui.Row(t.Spacing.Md, Array.Empty<UIElement>(), title,
            [Dorvorix.Button(env, null, "\uE711", JzButtonVariant.Icon, c.CloseSettings, env.T("common_close") + " (Esc)")]);
        _headerHost.Child = new Border
        {
            Child = row,
            Padding = Ui.Pad(t.Spacing.Section, 0, t.Spacing.Xl, 0),
            BorderBrush = t.BorderSubtle, BorderThickness = new(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// Builds two groups stacked with Xl spacing: the preference rows, then the version and update
    /// row.
    /// </summary>
    FrameworkElement GeneralPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;

        // Each picker is 180 wide and receives its options, the current value from c.UiState and a
        // setter on c. The permission picker lists every ComposerPermissionMode value with the
        // label from its ShortKey. Its current value is parsed from the stored
        // DefaultPermissionMode string. The notification switch also receives the label text a
        // second time.
        var prefRows = Dorvorix.SettingsGroup(env, null,
            Dorvorix.SettingsRow(env, env.T("settings_languageLabel"), env.T("settings_languageDesc"),
                Dorvorix.Picker(env, new (SupportedLocale, string)[]
                {
                    (SupportedLocale.ZhCN, env.T("lang_zhCN")),
                    (SupportedLocale.En, env.T("lang_en")),
                }, c.UiState.Locale, c.SetLocale, width: 180)),
            Dorvorix.SettingsRow(env, env.T("settings_appearanceLabel"), env.T("settings_appearanceDesc"),
                Dorvorix.Picker(env, new (AppearancePreference, string)[]
                {
                    (AppearancePreference.System, env.T("theme_system")),
                    (AppearancePreference.Light, env.T("theme_light")),
                    (AppearancePreference.Dark, env.T("theme_dark")),
                }, c.UiState.Appearance, c.SetAppearance, width: 180)),
            Dorvorix.SettingsRow(env, env.T("settings_defaultPermLabel"), null,
                Dorvorix.Picker(env,
                    Enum.GetValues<ComposerPermissionMode>()
                        .Select(m => (m, env.T(m.ShortKey()))).ToList(),
                    ComposerPermissionModeExtensions.Parse(c.UiState.DefaultPermissionMode),
                    c.SetDefaultPermissionMode, width: 180)),
            Dorvorix.SettingsRow(env, env.T("settings_notificationsLabel"), env.T("settings_notificationsDesc"),
                Dorvorix.Switch(env, c.UiState.NotificationsEnabled, c.SetNotificationsEnabled,
                    env.T("settings_notificationsLabel"))));

        // The version string uses tabular digits so it lines up with other numeric text.
        var versionRow = Ui.H(t.Spacing.Md,
            Ui.Text(env.T("settings_versionLabel"), t.Type.Ui, t.FgPrimary),
            Ui.Text(c.CurrentAppVersion, t.Type.Micro with { Tabular = true }, t.FgMuted));
        versionRow.VerticalAlignment = VerticalAlignment.Center;
        // Lays out the version on the left and the update control on the right of a single row.
        var updateBlock = Dorvorix.SettingsBlock(env, Ui.Row(t.Spacing.Lg,
            [versionRow],
            null,
            [UpdateControl()]));
        var updateRows = Dorvorix.SettingsGroup(env, null, updateBlock);

        return Ui.V(t.Spacing.Xl, prefRows, updateRows);
    }

    FrameworkElement UpdateControl()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var t = env.Theme;
        // Chooses the update control from c.UpdateState; the states that carry a version read it
        // from the pattern variable. While downloading, Progress is scaled by 100 on both the
        // label and the bar. For example, Progress 0.456 shows "46" after rounding, and the bar
        // value is 45.6 of a maximum of 100. States with no arm here fall through to the plain
        // check button.
        return c.UpdateState switch
        {
            UpdateState.Checking => Ui.H(t.Spacing.Sm,
                Dorvorix.Spinner(env, 14), Ui.Text(env.T("update_checking"), t.Type.Caption, t.FgMuted)),
            UpdateState.UpToDate => Ui.H(t.Spacing.Md,
                Ui.Text(env.T("update_upToDate"), t.Type.Caption, t.FgMuted),
                CheckButton()),
            UpdateState.Downloading downloading => Ui.V(t.Spacing.Xs,
                Ui.Text(env.Loc.T("update_downloading",
                    new Dictionary<string, string> { ["version"] = downloading.Version, ["percent"] = ((int)Math.Round(downloading.Progress * 100)).ToString(global::System.Globalization.CultureInfo.InvariantCulture) }),
                    t.Type.Caption, t.FgMuted),
                new ProgressBar { Value = downloading.Progress * 100, Maximum = 100, Width = 180 }),
            UpdateState.Verifying verifying => Ui.H(t.Spacing.Sm,
                Dorvorix.Spinner(env, 14), Ui.Text(env.T("update_verifying", "version", verifying.Version), t.Type.Caption, t.FgMuted)),
            UpdateState.ReadyToRestart ready => Dorvorix.NativeButton(env, env.T("update_readyButton", "version", ready.Version), c.RequestRestartToUpdate, accent: true),
            UpdateState.Failed => Ui.H(t.Spacing.Md,
                Ui.Text(env.T("error_updateFailed"), t.Type.Caption, t.StatusDanger),
                CheckButton("common_retry")),
            _ => CheckButton(),
        };

        // A local helper shared by the UpToDate, Failed and default arms. Failed passes
        // "common_retry" as the label key. Each button starts c.CheckForUpdatesAsync with manual:
        // true through _ctx.Run.
        Button CheckButton(string key = "update_checkButton") =>
            Dorvorix.NativeButton(env, env.T(key), () => _ctx.Run(() => c.CheckForUpdatesAsync(manual: true)));
    }

    /// <summary>
    /// Stacks the balance group, an optional error banner, the usage/purchases selector and the
    /// chosen table.
    /// </summary>
    FrameworkElement BillingPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        var body = Ui.V(t.Spacing.Xl);

        // Shows "--" until c.AccountProfile is present. Otherwise the balance goes through
        // FormatCredits in tabular digits.
        var summaryLine = Ui.V(t.Spacing.Xxs,
            Ui.Text(c.AccountProfile is { } p ? FormatCredits(p.Bean) : "--", t.Type.PageTitle with { Tabular = true }, t.FgPrimary),
            Ui.Text(env.T("settings_usageDesc"), t.Type.Caption, t.FgMuted, maxLines: 0));
        // While billing data loads, a spinner takes the place of the Refresh button, so this pane
        // offers no second refresh until loading ends.
        var actions = Ui.H(t.Spacing.Sm,
            c.BillingLoading
                ? Dorvorix.Spinner(env) as FrameworkElement
                : Dorvorix.NativeButton(env, env.T("common_refresh"), () => _ctx.Run(c.RefreshBillingAsync), glyph: "\uE72C"),
            Dorvorix.NativeButton(env, env.T("settings_recharge"), c.OpenWebRecharge));
        body.Children.Add(Dorvorix.SettingsGroup(env, env.T("settings_accountBalance"),
            Dorvorix.SettingsBlock(env, Ui.Row(t.Spacing.Lg, Array.Empty<UIElement>(), summaryLine, [actions]))));

        // The banner appears only when c.BillingErrorMessage is non-null. The balance and tables
        // are still drawn below it.
        if (c.BillingErrorMessage is { } err)
            body.Children.Add(Dorvorix.Banner(env, err, BannerTone.Danger));

        // The selector writes c.BillingShowPurchases directly and then calls
        // c.Notify(ChangeArea.Settings). Which table is shown is decided from that flag when the
        // pane is built.
        body.Children.Add(Dorvorix.Selector(env, new (bool Value, string Label)[]
        {
            (false, env.T("settings_billingTabUsage")),
            (true, env.T("settings_billingTabPurchases")),
        }, c.BillingShowPurchases, purchases => { c.BillingShowPurchases = purchases; c.Notify(ChangeArea.Settings); }));

        body.Children.Add(c.BillingShowPurchases ? PurchasesTable() : UsageTable());
        return body;
    }

    FrameworkElement UsageTable()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // A width of -1 becomes a star column in TableRow, so time and credits stay fixed while
        // product and resource share the remaining width.
        double[] widths = { 130, -1, -1, 72 };
        var rows = new List<UIElement> { TableRow(env, new[]
        {
            env.T("settings_usageColTime"), env.T("settings_billingColProduct"),
            env.T("settings_billingColResource"), env.T("settings_billingColCreditsUsed"),
        }, widths, header: true) };
        // With no items, a single placeholder row shows loading or empty text. The header and
        // pager are still drawn.
        if (c.ExpenseItems.Count == 0)
            rows.Add(Dorvorix.SettingsBlock(env, Ui.Text(env.T(c.BillingLoading ? "common_loading" : "settings_usageEmpty"), t.Type.Ui, t.FgMuted)));
        foreach (var item in c.ExpenseItems)
        {
            // When ResourcesConsumed is null or empty, the column falls back to token counts. For
            // example, InputTokens 1200 and OutputTokens 350 give "1200 in / 350 out".
            var resource = string.IsNullOrEmpty(item.ResourcesConsumed)
                ? item.InputTokens.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " in / " + item.OutputTokens.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " out"
                : item.ResourcesConsumed!;
            // Consumed credits carry a leading minus sign; for example, 12.5 shows as "-12.5".
            rows.Add(TableRow(env, new[]
            {
                FormatTime(item.CreatedAt), item.ProductName, resource, "-" + FormatCredits(item.ConsumedBeans),
            }, widths));
        }
        // Each page change runs c.LoadExpensesAsync(p) through _ctx.Run.
        rows.Add(Pagination(c.ExpensesPage, c.ExpensesTotalPages, c.ExpensesTotal,
            p => _ctx.Run(() => c.LoadExpensesAsync(p))));
        return Dorvorix.SettingsGroup(env, null, rows.ToArray());
    }

    FrameworkElement PurchasesTable()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // Five columns: only the order number stretches, and the type, credits and amount columns
        // keep fixed widths.
        double[] widths = { 130, -1, 96, 64, 72 };
        var rows = new List<UIElement> { TableRow(env, new[]
        {
            env.T("settings_usageColTime"), env.T("settings_purchaseColOrder"),
            env.T("settings_purchaseColType"), env.T("settings_purchaseColCredits"),
            env.T("settings_purchaseColAmount"),
        }, widths, header: true) };
        if (c.PurchaseItems.Count == 0)
            rows.Add(Dorvorix.SettingsBlock(env, Ui.Text(env.T(c.BillingLoading ? "common_loading" : "settings_purchasesEmpty"), t.Type.Ui, t.FgMuted)));
        // The time falls back from TransactionTime to CreatedAt to "". An empty string fails to
        // parse in FormatTime and is shown as is. Rewards show "--" as the amount. Purchases show
        // two decimals, so 9.9 becomes "9.90". Credits carry a leading plus sign.
        foreach (var item in c.PurchaseItems)
            rows.Add(TableRow(env, new[]
            {
                FormatTime(item.TransactionTime ?? item.CreatedAt ?? ""), item.OrderNo,
                env.T(item.IsReward ? "settings_purchaseTypeReward" : "settings_purchaseTypeBuy"),
                "+" + FormatCredits(item.Bean),
                item.IsReward ? "--" : item.Amount.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture),
            }, widths));
        // Each page change runs c.LoadPurchasesAsync(p) through _ctx.Run.
        rows.Add(Pagination(c.PurchasesPage, c.PurchasesTotalPages, c.PurchasesTotal,
            p => _ctx.Run(() => c.LoadPurchasesAsync(p))));
        return Dorvorix.SettingsGroup(env, null, rows.ToArray());
    }

    /// <summary>
    /// Builds a row with Prev and Next buttons around a centred summary. The go callback receives
    /// page - 1 or page + 1.
    /// </summary>
    FrameworkElement Pagination(int page, int totalPages, long total, Action<int> go)
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // The summary shows at least one total page. With no results (page 1, totalPages 0, total
        // 0) it still reads as page 1 of 1.
        var summary = env.Loc.T("pagination_summary",
            new Dictionary<string, string>
            {
                ["page"] = page.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                ["totalPages"] = Math.Max(1, totalPages).ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                ["total"] = total.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            });
        var summaryText = Ui.Text(summary, t.Type.Caption with { Tabular = true }, t.FgMuted, 1, TextAlignment.Center);
        summaryText.HorizontalAlignment = HorizontalAlignment.Center;
        // Prev is given true only when page > 1 and nothing is loading, and Next only when page <
        // totalPages. With totalPages 0 or 1 on page 1, both are given false.
        return new Border
        {
            Child = Ui.Row(t.Spacing.Md,
                [Dorvorix.NativeButton(env, env.T("pagination_prev"), () => go(page - 1), false, null, page > 1 && !c.BillingLoading)],
                summaryText,
                [Dorvorix.NativeButton(env, env.T("pagination_next"), () => go(page + 1), false, null, page < totalPages && !c.BillingLoading)]),
            Padding = Ui.Pad(t.Spacing.Xl, t.Spacing.Md),
        };
    }

    /// <summary>
    /// Builds one table row as a grid with one column per cell. The widths array must have at least
    /// as many entries as there are cells, or the index throws. A negative width means a star
    /// column.
    /// </summary>
    static FrameworkElement TableRow(JzEnv env, string[] cells, double[] widths, bool header = false)
    {
        var t = env.Theme;
        var grid = new Grid { ColumnSpacing = t.Spacing.Md, Padding = Ui.Pad(t.Spacing.Xl, header ? t.Spacing.Md : t.Spacing.MdPlus) };
        for (var i = 0; i < cells.Length; i++)
        {
            grid.ColumnDefinitions.Add(new() { Width = widths[i] < 0 ? new(1, GridUnitType.Star) : new(widths[i]) });
            var last = i == cells.Length - 1;
            // Header cells all use the caption style. In body rows, column 1 is medium weight and
            // the other columns use tabular digits so numbers align between rows.
            var style = header ? t.Type.Caption : (i == 1 ? t.Type.UiMedium : t.Type.Ui with { Tabular = true });
            // Headers and body columns 0 and 2 are muted; the other body columns use the primary
            // colour.
            var color = header || i == 0 || i == 2 ? t.FgMuted : t.FgPrimary;
            var cell = Ui.Text(cells[i], style, color, 1, last ? TextAlignment.Right : TextAlignment.Left);
            // Cells are trimmed with an ellipsis, so the tooltip carries the full text. The last
            // column is right-aligned so amounts line up on their right edge.
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(cell, cells[i]);
            cell.HorizontalAlignment = last ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Values within 0.005 of a whole number print as that integer, so 12.004 gives "12" and -2.999
    /// gives "-3". Other values keep at most two decimals with no trailing zeros, so 12.5 gives
    /// "12.5" and 3.14159 gives "3.14". Invariant culture keeps the dot as the separator.
    /// </summary>
    static string FormatCredits(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.005
            ? Math.Round(v).ToString("0", global::System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture);

    static string FormatTime(string iso)
    {
        // Input that cannot be parsed is returned unchanged rather than raising. A parsed value is
        // converted to local time and shown to the minute.
        if (!DateTimeOffset.TryParse(iso, global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.None, out var dto))
            return iso;
        return dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm", global::System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stacks the identity and balance group above the API key group. A billing error banner is put
    /// first when present.
    /// </summary>
    FrameworkElement AccountPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // Prefers a non-empty profile email and otherwise falls back to the local account. When
        // both are missing, null goes in place of the email line.
        var email = c.AccountProfile?.Email is { Length: > 0 } profileEmail ? profileEmail : c.LocalAccount?.Email;
        var summary = Ui.V(t.Spacing.Xxs,
            Ui.Text(c.AccountDisplayName, t.Type.SectionTitle, t.FgPrimary),
            email is null ? null : Ui.Text(email, t.Type.Caption, t.FgMuted));
        summary.VerticalAlignment = VerticalAlignment.Center;
        var identity = Ui.Row(t.Spacing.Lg,
            [Ui.Icon("\uE77B", t.Type.IconLarge, t.FgMuted, 40)],
            summary,
            [
                Dorvorix.NativeButton(env, env.T("settings_recharge"), c.OpenWebRecharge),
                Dorvorix.NativeButton(env, env.T("auth_signOut"), () => _ctx.Run(c.SignOutAsync)),
            ]);
        // The spinner shows only while loading with no profile yet. Once a profile exists, its
        // balance stays visible during later refreshes.
        var credits = c.BillingLoading && c.AccountProfile is null
            ? Dorvorix.Spinner(env) as FrameworkElement
            : Ui.Text(c.AccountProfile is { } p ? FormatCredits(p.Bean) : "--", t.Type.SectionTitle with { Tabular = true }, t.FgPrimary);
        var accountGroup = Dorvorix.SettingsGroup(env, null,
            Dorvorix.SettingsBlock(env, identity),
            Dorvorix.SettingsRow(env, env.T("settings_accountBalance"), null, credits));
        // The key name falls back from a non-empty profile KeyName to the local KeyId, then to
        // "--". The expiry uses the same profile-then-local order. A null or empty expiry shows
        // the "never expires" text instead of going through FormatTime.
        var keyName = c.AccountProfile?.KeyName is { Length: > 0 } keyProfile ? keyProfile : (c.LocalAccount?.KeyId ?? "--");
        var expiresAt = c.AccountProfile?.KeyExpiresAt is { Length: > 0 } keyExpiry ? keyExpiry : c.LocalAccount?.ExpiresAt;
        var expires = string.IsNullOrEmpty(expiresAt) ? env.T("settings_accountNeverExpires") : FormatTime(expiresAt);
        var keyBlock = Ui.Row(t.Spacing.Lg, Array.Empty<UIElement>(),
            Ui.Text(keyName, t.Type.Code, t.FgPrimary),
            [Ui.Text(env.T("settings_accountExpiresLabel") + ": " + expires, t.Type.Caption with { Tabular = true }, t.FgMuted)]);
        var keyGroup = Dorvorix.SettingsGroup(env, env.T("settings_accountKeyLabel"), Dorvorix.SettingsBlock(env, keyBlock));
        var stack = Ui.V(t.Spacing.Xl, accountGroup, keyGroup);
        if (_ctx.C.BillingErrorMessage is { } err) stack.Children.Insert(0, Dorvorix.Banner(env, err, BannerTone.Danger));
        return stack;
    }

    /// <summary>
    /// Lists skills and MCP servers in two groups. Each skill row shows its glyph, display name, a
    /// description of up to two lines and its slash command.
    /// </summary>
    FrameworkElement SkillsPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        var skillRows = c.Skills.Select<SkillEntry, UIElement>(s => Dorvorix.SettingsBlock(env, Ui.Row(t.Spacing.Md,
            [Ui.Icon(JzConversation.SkillGlyph(s.Name), t.Type.Icon, t.FgMuted)],
            Ui.V(t.Spacing.Xxs,
                Ui.Text(env.Loc.SkillDisplayName(s), t.Type.UiMedium, t.FgPrimary),
                Ui.Text(env.Loc.SkillDescription(s), t.Type.Caption, t.FgMuted, maxLines: 2)),
            [Ui.Text("/" + s.Name, t.Type.Code, t.FgMuted)]))).ToArray();
        // Only the MCP group gets an empty-state row. An empty skill list yields a group with no
        // rows.
        UIElement[] mcpRows = c.McpServers.Count == 0
            ? new UIElement[] { Dorvorix.SettingsBlock(env, Ui.Text(env.T("settings_mcpEmpty"), t.Type.Ui, t.FgMuted)) }
            : c.McpServers.Select<McpServerStatusEntry, UIElement>(m => Dorvorix.SettingsRow(env, m.Name, null,
                Ui.Text(m.Status, t.Type.Micro, t.FgMuted))).ToArray();
        return Ui.V(t.Spacing.Xl, Dorvorix.SettingsGroup(env, env.T("settings_skillsTitle"), skillRows),
            Dorvorix.SettingsGroup(env, env.T("settings_mcpTitle"), mcpRows));
    }

    /// <summary>
    /// Builds the instructions pane for the current scope and file. Render uses the fields set here
    /// to decide whether it can keep the pane.
    /// </summary>
    FrameworkElement InstructionsPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // The editor is cleared and the file recorded before anything else. If the file turns out
        // to be missing, the editor stays null, so Render rebuilds this pane on every call until
        // the file exists.
        _instructionsEditor = null;
        _renderedInstructionsFile = c.CurrentInstructionsFile;
        var path = Ui.Text(c.CurrentInstructionsFile, t.Type.Code, t.FgMuted);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(path, c.CurrentInstructionsFile);
        var body = Ui.V(t.Spacing.Lg,
            Ui.Text(env.T("settings_instructionsDesc"), t.Type.Caption, t.FgMuted, maxLines: 0),
            Dorvorix.Selector(env, new (InstructionsScope Value, string Label)[]
            {
                (InstructionsScope.Project, env.T("settings_instructionsProject")),
                (InstructionsScope.Global, env.T("settings_instructionsGlobal")),
            }, c.InstructionsScope, c.SetInstructionsScope),
            path);
        if (!c.InstructionsExists)
        {
            // With no file, the pane offers a create action that calls the same
            // c.CreateOrSaveInstructions used by Save.
            body.Children.Add(Dorvorix.Unavailable(env, "\uE8A5", env.T("settings_instructionsMissing"),
                null, env.T("settings_instructionsCreateTemplate"), c.CreateOrSaveInstructions));
        }
        else
        {
            var editor = new TextBox { Text = c.InstructionsContent, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240 };
            Ui.ApplyFont(editor, t.Type.Code);
            ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Auto);
            // Every edit writes the normalized editor text back to c.InstructionsContent right
            // away. This is why keeping the editor across renders loses nothing, and why Save has
            // content to use.
            editor.TextChanged += (_, _) => c.InstructionsContent = Ui.NormalizedText(editor);
            _instructionsEditor = editor;
            body.Children.Add(editor);
            var saved = Ui.Text("", t.Type.Caption, t.FgMuted);
            saved.VerticalAlignment = VerticalAlignment.Center;
            body.Children.Add(Ui.H(t.Spacing.Md,
                Dorvorix.NativeButton(env, env.T("common_save"), () => { c.CreateOrSaveInstructions(); saved.Text = env.T("common_saved"); }, accent: true),
                saved));
        }
        return body;
    }

    FrameworkElement DiagnosticsPane()
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        // The status dot always receives SessionRunState.Idle and varies only by
        // c.IsDaemonRunning. The restart button runs c.RestartDaemonAsync through _ctx.Run.
        var statusRow = Ui.Row(t.Spacing.Md,
            [
                Dorvorix.StatusDot(env, SessionRunState.Idle, c.IsDaemonRunning),
                Ui.Text(env.T(c.IsDaemonRunning ? "settings_daemonRunning" : "settings_daemonStopped"), t.Type.UiMedium, t.FgPrimary),
                Ui.Text(c.AgentVersion, t.Type.Micro with { Tabular = true }, t.FgMuted),
            ],
            null,
            [Dorvorix.NativeButton(env, env.T("settings_daemonRestart"), () => _ctx.Run(c.RestartDaemonAsync))]);
        var paths = Ui.V(t.Spacing.Xs,
            Ui.Text("CODEX_HOME  " + c.Paths.AgentHome, t.Type.Code, t.FgMuted),
            Ui.Text("ZALVABEX_GUI_HOME  " + c.Paths.GuiHome, t.Type.Code, t.FgMuted));
        var binBox = new TextBox { Text = c.UiState.CustomJzBinaryPath ?? "", PlaceholderText = env.T("settings_agentPathPlaceholder") };
        Ui.ApplyFont(binBox, t.Type.Code);
        // The custom binary path is committed only when the box loses focus, not on each
        // keystroke. An empty box passes an empty string to the setter.
        binBox.LostFocus += (_, _) => c.SetCustomJzBinaryPath(binBox.Text);
        // Only the last 30 log lines are displayed, while the copy button joins every entry in
        // c.DaemonLogs.
        var combined = string.Join("\n", c.DaemonLogs.TakeLast(30));
        UIElement logBlock = c.DaemonLogs.Count == 0
            ? Ui.Text(env.T("settings_logsEmpty"), t.Type.Caption, t.FgMuted)
            : Ui.V(t.Spacing.Sm,
                Ui.Row(0, Array.Empty<UIElement>(), null,
                    [Dorvorix.NativeButton(env, env.T("common_copy"), () => Ui.CopyToClipboard(string.Join("\n", c.DaemonLogs)), glyph: "\uE8C8")]),
                Ui.Box(SelectableCode(t, combined), t.BgCodeBlock, t.Radii.Md, Ui.Pad(t.Spacing.Md)));
        return Ui.V(t.Spacing.Xl,
            Dorvorix.SettingsGroup(env, env.T("settings_daemonStatus"), Dorvorix.SettingsBlock(env, statusRow), Dorvorix.SettingsBlock(env, paths)),
            Dorvorix.SettingsGroup(env, env.T("settings_agentPathLabel"), Dorvorix.SettingsBlock(env, binBox)),
            Dorvorix.SettingsGroup(env, env.T("settings_logsLabel"), Dorvorix.SettingsBlock(env, logBlock)));
    }

    /// <summary>Selectable mono text block.</summary>
    static TextBlock SelectableCode(ZalvaBex.Theme.JzTheme t, string text)
    {
        var b = Ui.Text(text, t.Type.Code, t.FgSecondary, maxLines: 0);
        // Selection lets part of the log be copied, in addition to the copy-all button.
        b.IsTextSelectionEnabled = true;
        return b;
    }
}
