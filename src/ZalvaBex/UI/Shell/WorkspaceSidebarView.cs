/*
 * Builds the sidebar as a five-row grid: toolbar, a new-thread row, a scrolling list of project
 * groups with their threads, a divider and a settings footer. Render rebuilds the new-thread row,
 * the list and the footer from the coordinator's current state. Collapse and rename state live in
 * fields, so it survives each rebuild. Every local change, such as toggling a folder or starting
 * or finishing a rename, sets a field and calls Render instead of patching controls in place.
 * Section headers are made sticky by adjusting their translate transforms after each scroll and
 * layout pass.
 */
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using static ZalvaBex.UI.Components.Ui;
namespace ZalvaBex.UI.Shell;
public sealed class WorkspaceSidebarView
{
    private readonly ShellContext _ctx;
    private readonly Grid _root = new();
    private readonly Border _newThreadHost = new();
    private readonly StackPanel _lists;
    private readonly ScrollViewer _scroll;
    private readonly Border _footerHost = new();
    /// <summary>
    /// Only one thread and one project can be in inline-rename mode at a time, and null means none.
    /// Thread ids are compared with ordinal ==, while project folders are compared
    /// case-insensitively.
    /// </summary>
    private string? _renamingThreadId;
    private string? _renamingProject;
    // 折叠状态: 重新渲染时保留
    private readonly HashSet<string> _collapsedFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by AddSticky in render order and cleared at the start of each Render.
    /// UpdateStickyHeaders relies on this order to clamp each header against the one after it.
    /// </summary>
    private readonly List<FrameworkElement> _stickyHeaders = new();
    public WorkspaceSidebarView(ShellContext ctx)
    {
        _ctx = ctx;
        JzTheme t = ctx.Env.Theme;
        _root.Background = ctx.Window.MicaEnabled ? t.SidebarOverMica : t.BgSidebar;
        // row0 toolbar; row1 newThread; row2 scroll; row3 rule; row4 footer
        foreach (GridLength h in new[]
                 {
                     new GridLength(t.Layout.HeaderHeight), GridLength.Auto,
                     new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto
                 })
        {
            _root.RowDefinitions.Add(new RowDefinition { Height = h });
        }
        Add(Toolbar(ctx, "sidebar-drag"), 0);
        _newThreadHost.Margin = Pad(t.Spacing.Md, 0, t.Spacing.Md, t.Spacing.Md);
        Add(_newThreadHost, 1);
        _lists = V(0);
        _lists.Padding = Pad(t.Spacing.Md, 0, t.Spacing.Md, t.Spacing.Md);
        _scroll = Scroll(_lists);
        // Offsets are recomputed on layout changes as well as on scrolling, because collapsing or
        // expanding a group moves header slots without any scroll.
        _scroll.ViewChanged += (_, _) => UpdateStickyHeaders();
        _lists.LayoutUpdated += (_, _) => UpdateStickyHeaders();
        Add(_scroll, 2);
        Add(Rule(t, t.BorderSidebar), 3);
        Add(_footerHost, 4);
        // Builds the initial content; later rebuilds come from the handlers that change state.
        Render();
    }
    public FrameworkElement Root => _root;
    /// <summary>
    /// Static, so any caller with a ShellContext can build the same toolbar. dragTag identifies the
    /// transparent border registered as a window drag region.
    /// </summary>
    public static FrameworkElement Toolbar(ShellContext ctx, string dragTag)
    {
        JzTheme t = ctx.Env.Theme;
        FrameworkElement buttons = ToolbarButtons(ctx);
        // 真实 Border(Background Transparent) + 导出登记
        Border drag = new()
        {
            Background = t.Transparent,
            Tag = dragTag,
        };
        // Drops any earlier region with the same tag first, so building the toolbar again replaces
        // its border instead of piling stale ones into ctx.DragRegions.
        ctx.DragRegions.RemoveAll(e => e.Tag as string == dragTag);
        ctx.DragRegions.Add(drag);
        Grid row = Row(0, [buttons], drag);
        row.Padding = Pad(ToolbarLeading(t), 0, 0, 0);
        return row;
    }
    public static double ToolbarLeading(JzTheme t) => t.Spacing.Md;
    public static FrameworkElement ToolbarButtons(ShellContext ctx)
    {
        AppCoordinator c = ctx.C;
        JzEnv env = ctx.Env;
        // The first button flips the collapsed flag read from UiState. The second opens the search
        // palette.
        return H(env.Theme.Spacing.Xxs,
            Dorvorix.Button(env, null, "\uE8A0", JzButtonVariant.Icon,
                () => c.SetSidebarCollapsed(!c.UiState.SidebarCollapsed),
                env.T("sidebar_toggle") + " (Ctrl+B)"),
            Dorvorix.Button(env, null, "\uE721", JzButtonVariant.Icon,
                c.OpenSearchPalette, env.T("sidebar_searchThreads") + " (Ctrl+K)"));
    }
    private void Add(FrameworkElement el, int row)
    {
        Grid.SetRow(el, row);
        _root.Children.Add(el);
    }
    /// <summary>
    /// The new-thread row shows as selected only when no thread is active.
    /// </summary>
    public void Render()
    {
        AppCoordinator c = _ctx.C;
        JzEnv env = _ctx.Env;
        JzTheme t = env.Theme;
        _newThreadHost.Child = Dorvorix.SidebarRow(env, env.T("sidebar_newThread"),
            "\uE710", c.ActiveThreadId is null, () => c.StartNewDraftThread(),
            default, null, null, null, t.Type.NavActive);
        _lists.Children.Clear();
        // Sticky headers: 标题提升到 _lists 内, 用 Canvas.ZIndex=10 + TranslateTransform.Y 模拟。
        // 下一项标题自然流式接近时由 Canvas z 覆盖推动; 滚到尽头时最后一个 header 回到其 layout 位置, 跟随 content 自然离开。
        _stickyHeaders.Clear();
        // Runs the folder prompt through _ctx.Run, because PromptOpenFolderAsync is asynchronous.
        FrameworkElement addProjectAction = Dorvorix.Button(env, null, "\uE8F4", JzButtonVariant.Icon,
            () => _ctx.Run(c.PromptOpenFolderAsync), env.T("sidebar_addProjectTooltip"));
        AddSticky(SectionHeader(env.T("sidebar_projectsSection"), addProjectAction));
        StackPanel projects = V(t.Spacing.Xxs);
        // One group is created per folder, in the order AllSidebarProjectFolders yields them.
        foreach (string folder in c.AllSidebarProjectFolders)
        {
            projects.Children.Add(ProjectGroup(folder));
        }
        projects.Margin = Pad(0, 0, 0, t.Spacing.Lg);
        _lists.Children.Add(projects);
        RenderFooter();
    }
    private void RenderFooter()
    {
        AppCoordinator c = _ctx.C;
        JzEnv env = _ctx.Env;
        JzTheme t = env.Theme;
        Grid footer = Row(t.Spacing.Xs,
            [Dorvorix.Button(env, env.T("sidebar_settings"), "\uE713", JzButtonVariant.Ghost,
                () => c.OpenSettings(),
                env.T("sidebar_settings") + " (Ctrl+,)")], null);
        footer.Margin = Pad(t.Spacing.Md, t.Spacing.Xs, t.Spacing.Md + t.Spacing.Xs, t.Spacing.Md);
        _footerHost.Child = footer;
    }
    private FrameworkElement SectionHeader(string title, FrameworkElement trailing)
    {
        JzTheme t = _ctx.Env.Theme;
        TextBlock label = Text(title, t.Type.Micro, t.FgMuted, charSpacing: 1);
        Grid row = Row(0, [], label, trailing);
        // 背景 = BgSidebar, 不穿透 sticky 滚回来扫光
        return new Border
        {
            Child = row,
            Height = t.Layout.SidebarRowHeight,
            Padding = Pad(t.Spacing.MdPlus, 0, 0, 0),
            Background = t.BgSidebar,
        };
    }
    /// <summary>
    /// Gives the header a fresh TranslateTransform for UpdateStickyHeaders to move, and z-index 10
    /// so it draws over the list content it overlaps once shifted. It is added to both lists in the
    /// same order.
    /// </summary>
    private void AddSticky(FrameworkElement header)
    {
        header.RenderTransform = new TranslateTransform();
        Canvas.SetZIndex(header, 10);
        _stickyHeaders.Add(header);
        _lists.Children.Add(header);
    }

    /// <summary>
    /// Each header moves down by however far the scroll has passed its layout slot, so it stays
    /// pinned at the viewport top. It is capped so its bottom never passes the next header's slot.
    /// Example: slotY 0, height 32, next slot 300, scrollY 280 gives a raw 280, capped at 300-0-32
    /// = 268, so the next header pushes it out.
    /// </summary>
    private void UpdateStickyHeaders()
    {
        double scrollY = _scroll.VerticalOffset;
        for (int i = 0; i < _stickyHeaders.Count; i++)
        {
            FrameworkElement header = _stickyHeaders[i];
            // Skips any header whose transform was replaced by something other than a
            // TranslateTransform.
            if (header.RenderTransform is not TranslateTransform translate)
            {
                continue;
            }
            // The layout slot is relative to _lists, the scroll content, so it shares
            // VerticalOffset's coordinate space.
            double slotY = Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation.GetLayoutSlot(header).Y;
            double translateY = Math.Max(0, scrollY - slotY);
            if (i + 1 < _stickyHeaders.Count)
            {
                double nextSlotY = Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation.GetLayoutSlot(_stickyHeaders[i + 1]).Y;
                translateY = Math.Min(translateY, Math.Max(0, nextSlotY - slotY - header.ActualHeight));
            }
            // Writes only changes larger than half a pixel, so the frequent LayoutUpdated calls
            // don't keep reassigning an unchanged value.
            if (Math.Abs(translate.Y - translateY) > 0.5)
            {
                translate.Y = translateY;
            }
        }
    }
    /// <summary>
    /// Returns a header row followed, unless the folder is collapsed, by an indented list of that
    /// folder's threads.
    /// </summary>
    private FrameworkElement ProjectGroup(string folder)
    {
        AppCoordinator c = _ctx.C;
        JzEnv env = _ctx.Env;
        JzTheme t = env.Theme;
        bool collapsed = _collapsedFolders.Contains(folder);
        bool isNoProject = c.IsBuiltInNoProject(folder);
        string displayName = c.ProjectDisplayName(folder);
        FrameworkElement label;
        // The built-in no-project folder cannot be renamed, so it never shows the editor. A null
        // result from the editor means cancelled and leaves the alias unchanged.
        if (!isNoProject && StringComparer.OrdinalIgnoreCase.Equals(_renamingProject, folder))
        {
            label = InlineEditor(displayName, newName =>
            {
                _renamingProject = null;
                if (newName is not null)
                {
                    c.RenameProjectAlias(folder, newName);
                }
                Render();
            });
        }
        else
        {
            var folderButton = new Pressable(H(t.Spacing.Sm,
                Icon(collapsed ? "\uE76C" : "\uE70D",
                    t.Type.IconMicro, t.FgMuted, 12),
                Icon("\uE8B7", t.Type.Icon, t.FgMuted),
                Text(displayName, t.Type.UiMedium, t.FgPrimary, charSpacing: 1),
                c.IsProjectPinnedToTop(folder) ? Icon("\uE841", t.Type.IconMicro, t.FgMuted) : null),
                () =>
                {
                    // Toggles membership: Remove returns false when the folder was expanded, and
                    // then it is added. Either way Render redraws the chevron and the thread list.
                    if (!_collapsedFolders.Remove(folder)) _collapsedFolders.Add(folder);
                    Render();
                });
            Ui.Tooltip(folderButton, folder);
            label = folderButton;
        }
        // The click action is a no-op, and the menu is opened from Tapped instead. The button
        // stays invisible until the pointer enters the header row.
        FrameworkElement more = Dorvorix.Button(env, null, "\uE712", JzButtonVariant.Icon,
            () => { }, env.T("sidebar_projectMore"));
        more.Opacity = 0;
        more.Tapped += (_, e) =>
        {
            e.Handled = true;   // More 是子交互,不冒泡到行
            ProjectMenu(folder).ShowAt(more);
        };
        FrameworkElement newInFolder = Dorvorix.Button(env, null, "\uE710", JzButtonVariant.Icon,
            () => c.StartNewDraftThread(folder), env.T("sidebar_newThreadInFolder"));
        Grid header = Row(t.Spacing.Xxs, [], label, more, newInFolder);
        header.Height = t.Layout.SidebarRowHeight;
        header.Padding = Pad(t.Spacing.Sm, 0, 0, 0);
        header.Background = t.Transparent;
        header.PointerEntered += (_, _) => more.Opacity = 1;
        header.PointerExited += (_, _) => more.Opacity = 0;
        // A separate menu instance from the one the More button opens, and each is built by
        // ProjectMenu.
        header.ContextFlyout = ProjectMenu(folder);

        StackPanel section = V(t.Spacing.Xxs, header);
        if (!collapsed)
        {
            StackPanel list = V(t.Spacing.Xxs);
            list.Padding = Pad(t.Spacing.Md, 0, 0, 0);
            IReadOnlyList<ThreadSummaryRecord> threads = c.ThreadsInFolder(folder);
            // The empty-state text appears only under the built-in no-project folder, and only
            // when there are no threads at all.
            if (isNoProject && threads.Count == 0 && c.Threads.Count == 0)
            {
                TextBlock empty = Text(env.T("sidebar_emptyThreads"), t.Type.Caption, t.FgMuted, charSpacing: 1);
                empty.Margin = Pad(t.Spacing.MdPlus, t.Spacing.Xs);
                list.Children.Add(empty);
            }
            foreach (ThreadSummaryRecord thread in threads)
            {
                list.Children.Add(ThreadRow(thread));
            }
            section.Children.Add(list);
        }
        return section;
    }
    /// <summary>
    /// Built fresh each time it is called, so the pin label and glyph reflect the pinned state at
    /// build time.
    /// </summary>
    private MenuFlyout ProjectMenu(string folder)
    {
        AppCoordinator c = _ctx.C;
        JzEnv env = _ctx.Env;
        JzTheme t = env.Theme;
        bool isNoProject = c.IsBuiltInNoProject(folder);
        MenuFlyout menu = new();
        // Adds the item to the enclosing menu and returns it, so callers can tweak its resources.
        MenuFlyoutItem Item(string text, string glyph, Action onClick, Brush? fg = null)
        {
            var item = new MenuFlyoutItem
            {
                Text = text,
                Icon = new FontIcon { Glyph = glyph, FontFamily = JzTheme.IconFamily },
            };
            if (fg is not null)
            {
                item.Foreground = fg;
            }
            item.Click += (_, _) => onClick();
            menu.Items.Add(item);
            return item;
        }
        Item(env.T("sidebar_newThreadInFolder"), "\uE70F", () => c.StartNewDraftThread(folder));
        bool isPinned = c.IsProjectPinnedToTop(folder);
        Item(env.T(isPinned ? "sidebar_unpinProject" : "sidebar_pinProject"),
            isPinned ? "\uE77A" : "\uE718",
            () => c.TogglePinProjectToTop(folder));
        if (!isNoProject)
        {
            Item(env.T("sidebar_renameProject"), "\uE8AC", () =>
            {
                _renamingProject = folder;
                Render();
            });
        }
        Item(env.T("common_revealInExplorer"), "\uE8B7", () =>
        {
            if (isNoProject)
            {
                // The no-project folder may not exist on disk yet. CreateDirectory makes it, and
                // does nothing if it already exists.
                Directory.CreateDirectory(folder);
            }
            ZalvaBex.Workspace.PathOpener.RevealInExplorer(folder);
        });
        // The built-in folder gets no separator and no remove item.
        if (isNoProject)
        {
            return menu;
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        FrameworkElement remove = Item(env.T("sidebar_removeProject"), "\uE74D",
            () => c.RemoveProjectFolder(folder), t.StatusDanger);
        // Overrides the hover and pressed foregrounds so the danger color persists in every
        // pointer state.
        remove.Resources["MenuFlyoutItemForegroundPointerOver"] = t.StatusDanger;
        remove.Resources["MenuFlyoutItemForegroundPressed"] = t.StatusDanger;
        return menu;
    }
    private FrameworkElement ThreadRow(ThreadSummaryRecord thread)
    {
        AppCoordinator c = _ctx.C;
        JzEnv env = _ctx.Env;
        string title = c.TitleFor(thread);
        // An empty title falls back to the localized untitled text.
        if (title.Length == 0)
        {
            title = env.T("header_untitledThread");
        }
        if (_renamingThreadId == thread.Id)
        {
            return InlineEditor(title, newName =>
            {
                _renamingThreadId = null;
                if (newName is not null)
                {
                    // The rename runs asynchronously through _ctx.Run, while Render below runs at
                    // once and leaves edit mode.
                    _ctx.Run(() => c.RenameThreadAsync(thread.Id, newName));
                }
                Render();
            });
        }
        return Dorvorix.SidebarRow(env, title, glyph: null,
            selected: c.ActiveThreadId == thread.Id,
            onSelect: () => _ctx.Run(() => c.SelectThreadAsync(thread)),
            state: c.RunStateFor(thread),
            trailingTime: env.Loc.RelativeTime(thread.UpdatedAt ?? thread.CreatedAt),
            onRename: () =>
            {
                _renamingThreadId = thread.Id;
                Render();
            },
            onDelete: () => _ctx.Run(async () =>
            {
                if (await _ctx.ConfirmAsync(env.T("sidebar_deleteThreadTitle"), env.T("sidebar_deleteThreadDesc"),
                        env.T("common_delete"), destructive: true))
                {
                    await c.DeleteThreadAsync(thread.Id);
                }
            }));
    }
    private FrameworkElement InlineEditor(string initial, Action<string?> done)
    {
        JzTheme t = _ctx.Env.Theme;
        var box = new TextBox
        {
            Text = initial,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Ui.ApplyFont(box, t.Type.Ui);
        // Makes sure done runs once. Because done triggers Render, which removes this box, a later
        // LostFocus could otherwise report a second result.
        bool finished = false;
        void Finish(string? value)
        {
            if (finished)
            {
                return;
            }
            finished = true;
            done(value);
        }
        box.KeyDown += (_, e) =>
        {
            // Enter commits the current text. Escape cancels with null.
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                Finish(box.Text);
            }
            else if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                Finish(null);
            }
        };
        // Focus is set on Loaded, because the box has to be in the tree first. Selecting all lets
        // typing replace the old name.
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            box.SelectAll();
        };
        // Clicking or tabbing away cancels instead of committing.
        box.LostFocus += (_, _) => Finish(null);
        return new Border
        {
            Child = box,
            MinHeight = t.Layout.SidebarRowHeight,
            Padding = Pad(t.Spacing.Xs, 0),
        };
    }
}
