/*
 * Builds and refreshes the inspector panel: a header strip (tab selector, drag filler, close
 * button) above a divider and a body host whose content follows the controller's selected tab.
 * Render is the entry point, run once by the constructor and again by callers. Each call rebuilds
 * the header and refills the body through one of three tab renderers. The diff and file previews
 * each reuse a lazily created web-editor instance, with plain fallbacks when the WebView2 runtime
 * is absent. The terminal renderer remembers what it last drew, so repeated renders while output
 * streams only swap the text.
 */
using System.IO;
using ZalvaBex.Agent;
using ZalvaBex.UI;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;

namespace ZalvaBex.UI.Inspector;

/// <summary>A persistent inspector workspace (Changes diff / Files / Terminal)
/// with a dedicated tab strip.</summary>
public sealed class RightInspectorView
{
    /// <summary>
    /// Opened by the download action of the missing-runtime view.
    /// </summary>
    public const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Supplies the controller (C), the environment (theme and translated strings), the shared
    /// drag-region list and Run for async actions.
    /// </summary>
    private readonly ShellContext _ctx;
    /// <summary>
    /// Three rows: the fixed-height header holding _tabsHost, a divider, and _bodyHost filling the
    /// rest.
    /// </summary>
    private readonly Grid _root = new();
    private readonly Border _tabsHost = new();
    private readonly Border _bodyHost = new();
    /// <summary>
    /// Both web views are created on first use and kept for the view's lifetime, so later renders
    /// only send them new payloads.
    /// </summary>
    private JzCodeDiffWebView? _diffWeb;
    private JzCodeDiffWebView? _fileWeb;

    /// <summary>
    /// Set only at the end of Render, after the body renderer ran, so RenderTerminal still sees the
    /// previously drawn tab and builds the full panel on a first visit.
    /// </summary>
    private InspectorTab? _renderedTab;
    /// <summary>
    /// A change in running state forces a terminal rebuild, because the Stop button exists only
    /// while running.
    /// </summary>
    private bool _renderedTerminalRunning;
    private TextBox? _terminalInput;
    private ScrollViewer? _terminalScroll;
    /// <summary>
    /// Null while the empty-terminal placeholder is shown, which also disables the streaming fast
    /// path.
    /// </summary>
    private TextBlock? _terminalText;
    /// <summary>
    /// Zero until the first RenderFiles; afterwards it holds the default or the last dragged
    /// height.
    /// </summary>
    private double _fileListHeight;

    public RightInspectorView(ShellContext ctx)
    {
        _ctx = ctx;
        var theme = ctx.Env.Theme;
        _root.Background = theme.BgCanvas;
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(theme.Layout.HeaderHeight) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_tabsHost);
        var divider = Ui.Rule(theme, theme.BorderSubtle);
        Grid.SetRow(divider, 1);
        _root.Children.Add(divider);
        Grid.SetRow(_bodyHost, 2);
        _root.Children.Add(_bodyHost);
        Render();
    }

    public FrameworkElement Root => _root;

    public void Render()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var theme = env.Theme;
        // The transparent caption-drag filler is a child of the tab strip so it
        // shares the SAME row height as the buttons (the shared header row).
        var drag = new Border { Background = theme.Transparent, Tag = "inspector-drag", MinWidth = theme.Spacing.Md };
        // Drops the filler added by the previous render before adding the new one, so repeated
        // renders do not pile up stale drag regions.
        _ctx.DragRegions.RemoveAll(e => (e.Tag as string) == "inspector-drag");
        _ctx.DragRegions.Add(drag);
        // Picking a tab keeps the inspector open (SetInspector(true, t)); the close button calls
        // SetInspector(false).
        var tabs = Dorvorix.Selector(env, new[]
        {
            (InspectorTab.Changes, env.T("inspector_tabChanges")),
            (InspectorTab.Files, env.T("inspector_tabFiles")),
            (InspectorTab.Terminal, env.T("inspector_tabTerminal")),
        }, c.InspectorTab, t => c.SetInspector(true, t));
        var strip = Ui.Row(theme.Spacing.Sm, tabs, drag, Dorvorix.Button(env, null, "\uE711",
            JzButtonVariant.Icon, () => c.SetInspector(false), env.T("common_close")));
        // The trailing padding adds the caption clearance so the close button stays clear of the
        // window's caption buttons.
        strip.Padding = new Thickness(theme.Spacing.Lg, 0, theme.Layout.WindowsCaptionTrailingClearance + theme.Spacing.Md, 0);
        _tabsHost.Child = strip;
        // Any tab other than Changes and Files falls through to the terminal.
        switch (c.InspectorTab)
        {
            case InspectorTab.Changes:
                RenderChanges();
                break;
            case InspectorTab.Files:
                RenderFiles();
                break;
            default:
                RenderTerminal();
                break;
        }
        _renderedTab = c.InspectorTab;
    }

    private void RenderChanges()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var diff = c.CurrentDiffText;
        // A whitespace-only diff counts as empty.
        if (diff.Trim().Length == 0)
        {
            _bodyHost.Child = Dorvorix.Unavailable(env, "\uE8AB", env.T("inspector_emptyChanges"));
            return;
        }
        // The diff renders in the shared web editor, the same renderer as the
        // file tab.
        if (JzCodeDiffWebView.RuntimeVersion() is null)
        {
            _bodyHost.Child = WebView2Missing();
            return;
        }
        _diffWeb ??= new JzCodeDiffWebView(c.HandleChatFileLink, env.Theme.BgCanvas);
        // The child is reassigned only when it differs, so the web view stays attached across
        // renders and just receives the new diff.
        if (_bodyHost.Child != _diffWeb.Root)
        {
            _bodyHost.Child = _diffWeb.Root;
        }
        // The title is the last path segment of the workspace; for "C:\src\app" it is "app".
        _diffWeb.Show(env.Theme.IsDark,
            new InspectorWebPayload.Diff(Path.GetFileName(c.ActiveWorkspace), diff));
    }

    private FrameworkElement WebView2Missing()
    {
        var env = _ctx.Env;
        return Dorvorix.Unavailable(env, "\uE774", env.T("inspector_webview2MissingTitle"),
            env.T("inspector_webview2MissingDesc"),
            env.T("inspector_webview2Download"), () => _ctx.C.OpenUrl(WebView2DownloadUrl));
    }

    private void RenderFiles()
    {
        var c = _ctx.C;
        var theme = _ctx.Env.Theme;
        // The first call takes the theme default; later calls keep the splitter's height, even
        // across tab switches.
        _fileListHeight = _fileListHeight > 0 ? _fileListHeight : theme.Layout.InspectorFileListHeight;
        // The file list is capped to its own resizable band AND scrolls
        // internally; the preview stage is a sibling that never shares its
        // scroll viewport -- so a long list can't squeeze the preview and a
        // tall preview can't be pushed off screen.
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Padding = Ui.Pad(theme.Spacing.Xs, theme.Spacing.Sm) };
        foreach (var file in c.WorkspaceFiles)
        {
            // Directories get a folder icon and are disabled, so only files can be selected.
            var isDir = Directory.Exists(file);
            var item = new ListViewItem
            {
                Content = Ui.H(theme.Spacing.MdPlus,
                    Ui.Icon(isDir ? "\uE8B7" : "\uE8A5", theme.Type.Icon, theme.FgMuted, 16),
                    Ui.Text(Path.GetFileName(file), theme.Type.Ui, theme.FgPrimary, 1, TextAlignment.Left)),
                Tag = file,
                MinHeight = theme.Layout.SidebarRowHeight,
                IsEnabled = !isDir
            };
            AutomationProperties.SetName(item, Path.GetFileName(file));
            list.Items.Add(item);
            // The current preview is preselected, matched case-insensitively. This happens before
            // the handler below is attached, so it does not call the controller.
            if (c.SelectedPreview is { } selected && string.Equals(selected.ResolvedPath, file, StringComparison.OrdinalIgnoreCase))
            {
                list.SelectedItem = item;
            }
        }
        list.SelectionChanged += (_, _) =>
        {
            // The controller is asked to load a file only when it differs from the current
            // preview. Reselecting the same path does not reload it.
            if (list.SelectedItem is ListViewItem { Tag: string path } && (c.SelectedPreview is not { } cur
                                                                           || !string.Equals(cur.ResolvedPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                c.SelectWorkspaceFileForPreview(path);
            }
        };
        var grid = new Grid();
        // The list band has a fixed pixel height. The splitter row sizes to its content, and the
        // preview takes the remaining star space.
        var listRow = new RowDefinition { Height = new GridLength(_fileListHeight) };
        grid.RowDefinitions.Add(listRow);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(list);
        var splitter = Splitter(grid, listRow);
        Grid.SetRow(splitter, 1);
        grid.Children.Add(splitter);
        var stage = PreviewStage();
        Grid.SetRow(stage, 2);
        grid.Children.Add(stage);
        _bodyHost.Child = grid;
    }

    /// <summary>A 7px drag splitter that resizes the file-list band above the
    /// preview stage.</summary>
    private FrameworkElement Splitter(Grid grid, RowDefinition listRow)
    {
        // The closures below share the drag state. Start is null when no drag is in progress.
        var theme = _ctx.Env.Theme;
        var line = Ui.Rule(theme, theme.BorderSubtle);
        line.VerticalAlignment = VerticalAlignment.Center;
        // A native PointerPressed/Moved/Released splitter: capture the pointer,
        // compute the new list-band height from the delta, release on drop.
        // The resize cursor + clickable strip.
        var handle = new CursorGrid(InputSystemCursorShape.SizeNorthSouth) { Height = 7, Background = Theme.JzTheme.HitTestTransparent, Children = { line } };
        double? start = null;
        var startHeight = 0d;
        handle.PointerPressed += (_, e) =>
        {
            // Positions are taken relative to the grid, not the handle, so the delta stays correct
            // while the handle itself moves.
            start = e.GetCurrentPoint(grid).Position.Y;
            startHeight = listRow.ActualHeight;
            handle.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (start is not { } origin)
            {
                return;
            }
            // The height is clamped between 72 and the larger of 96 and (grid height minus 120).
            // For example, with a 500 grid, a 200 start and a +400 drag, 600 is clamped to 380.
            // With a 150 grid the ceiling is 96.
            var height = Math.Clamp(startHeight + e.GetCurrentPoint(grid).Position.Y - origin, 72,
                Math.Max(96, grid.ActualHeight - 120));
            listRow.Height = new GridLength(height);
            // Stored so the next RenderFiles rebuild keeps the dragged height.
            _fileListHeight = height;
        };
        handle.PointerReleased += (_, e) =>
        {
            start = null;
            handle.ReleasePointerCapture(e.Pointer);
        };
        // Losing capture without a release also ends the drag, so later moves are ignored.
        handle.PointerCaptureLost += (_, _) => { start = null; };
        return handle;
    }

    private FrameworkElement PreviewStage()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var theme = env.Theme;
        var sel = c.SelectedPreview;
        if (sel is null)
        {
            return Dorvorix.Unavailable(env, "\uE721", env.T("inspector_emptyPreview"));
        }
        var reveal = Dorvorix.NativeButton(env, env.T("common_revealInExplorer"), () => c.RevealInExplorer(sel.ResolvedPath), false, "\uE8B7", true);
        // A notice key means the preview is blocked: a danger banner, the path and a reveal button
        // replace the content.
        if (c.PreviewNoticeKey is { } notice)
        {
            var path = Ui.Text(sel.ResolvedPath, theme.Type.Code, theme.FgMuted, 2, TextAlignment.Left);
            var blocked = Ui.V(theme.Spacing.Lg, Dorvorix.Banner(env, env.T(notice), BannerTone.Danger), path, reveal);
            blocked.Padding = Ui.Pad(theme.Spacing.Xl);
            return blocked;
        }
        // Checks run in this order: image, video, loaded text, then the binary fallback.
        var ext = PathOpener.Ext(sel.ResolvedPath);
        if (PathOpener.InlineImageExtensions.Contains(ext))
        {
            return Ui.Scroll(new Image
            {
                Source = JzConversation.MediaImageSource(sel.ResolvedPath),
                Stretch = Stretch.Uniform,
                Margin = Ui.Pad(theme.Spacing.Lg)
            });
        }
        if (PathOpener.InlineVideoExtensions.Contains(ext))
        {
            return new MediaPlayerElement
            {
                Source = MediaSource.CreateFromUri(new Uri(sel.ResolvedPath)),
                AreTransportControlsEnabled = true,
                Margin = Ui.Pad(theme.Spacing.Md)
            };
        }
        // Non-null text means the controller loaded the file as text.
        if (c.PreviewTextContent is { } text)
        {
            // Without the runtime, a selectable plain text block stands in for the editor.
            if (JzCodeDiffWebView.RuntimeVersion() is null)
            {
                var code = Ui.Text(text, theme.Type.Code, theme.FgPrimary, 0, TextAlignment.Left);
                code.IsTextSelectionEnabled = true;
                code.Padding = Ui.Pad(theme.Spacing.Lg);
                return Ui.Scroll(code);
            }
            _fileWeb ??= new JzCodeDiffWebView(c.HandleChatFileLink, env.Theme.BgCanvas);
            _fileWeb.Show(env.Theme.IsDark, new InspectorWebPayload.File(sel.ResolvedPath, text, sel.Line));
            // The single file web view may still be parented to the grid built by an earlier
            // Render; detach it first, because an element can have only one parent.
            if (_fileWeb.Root.Parent is Panel previousHost)
            {
                previousHost.Children.Remove(_fileWeb.Root);
            }
            return _fileWeb.Root;
        }
        // Shown for files that are neither inline media nor text, with open-in-default-app and
        // reveal actions.
        var fallback = Ui.V(theme.Spacing.Md, Ui.Text(env.T("inspector_binaryNotice"), theme.Type.Ui, theme.FgMuted, 0, TextAlignment.Left),
            Ui.H(theme.Spacing.Md, Dorvorix.NativeButton(env, env.T("common_openDefaultApp"), c.OpenPreviewInDefaultApp), reveal));
        fallback.Padding = Ui.Pad(theme.Spacing.Xl);
        return fallback;
    }

    private void RenderTerminal()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var theme = env.Theme;
        // Streaming updates push only the output text instead of rebuilding
        // and re-laying-out the whole panel.
        if (_renderedTab == InspectorTab.Terminal && _terminalText is not null
            && _renderedTerminalRunning == c.TerminalRunning && _bodyHost.Child is Grid)
        {
            if (_terminalText.Text != c.TerminalOutput)
            {
                _terminalText.Text = c.TerminalOutput;
                // Layout is updated first so ScrollableHeight reflects the new text before
                // scrolling to the bottom.
                _terminalScroll!.UpdateLayout();
                _terminalScroll.ChangeView(null, _terminalScroll.ScrollableHeight, null, true);
            }
            return;
        }
        _renderedTerminalRunning = c.TerminalRunning;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // No output and no running process shows a start prompt instead of the output area.
        if (c.TerminalOutput.Length == 0 && !c.TerminalRunning)
        {
            grid.Children.Add(Dorvorix.Unavailable(env, "\uE756", env.T("inspector_terminalEmpty"),
                null, env.T("inspector_terminalStart"), () => _ctx.Run(c.StartWorkspaceTerminalAsync)));
            // Cleared so the next render rebuilds instead of updating a block that is no longer
            // shown.
            _terminalText = null;
        }
        else
        {
            _terminalText = Ui.Text(c.TerminalOutput, theme.Type.Code, theme.FgPrimary, 0, TextAlignment.Left);
            _terminalText.IsTextSelectionEnabled = true;
            _terminalText.Padding = Ui.Pad(theme.Spacing.Lg);
            _terminalScroll = Ui.Scroll(_terminalText);
            // The active terminal uses the code-block surface.
            _terminalScroll.Background = theme.BgCodeBlock;
            grid.Children.Add(_terminalScroll);
            // Keep the newest output in view on first display.
            _terminalScroll.Loaded += (_, _) => _terminalScroll.ChangeView(null, _terminalScroll.ScrollableHeight, null, true);
        }
        var divider = Ui.Rule(theme, theme.BorderSubtle);
        Grid.SetRow(divider, 1);
        grid.Children.Add(divider);
        _terminalInput = new TextBox { PlaceholderText = env.T("inspector_terminalPlaceholder") };
        Ui.ApplyFont(_terminalInput, theme.Type.Code);
        // A local copy, so this handler keeps using its own box even after a later render replaces
        // the field.
        var input = _terminalInput;
        input.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }
            // The text is cleared before the async send. An empty line is still sent.
            e.Handled = true;
            var cmd = input.Text;
            input.Text = "";
            _ctx.Run(() => c.SendTerminalLineAsync(cmd));
        };
        var bar = new Border
        {
            Child = Ui.Row(theme.Spacing.Sm, Ui.Text(">", theme.Type.Code, theme.FgMuted, 1, TextAlignment.Left), input,
                c.TerminalRunning ? Dorvorix.NativeButton(env, env.T("inspector_terminalStop"), () => _ctx.Run(c.StopWorkspaceTerminalAsync)) : null),
            Padding = Ui.Pad(theme.Spacing.Lg, theme.Spacing.Md),
            Background = theme.BgSurface
        };
        Grid.SetRow(bar, 2);
        grid.Children.Add(bar);
        // Replacing the body discards the previous grid, so the fast path must see this new Grid
        // on the next render.
        _bodyHost.Child = grid;
    }
}
