using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Conversation;
using ZalvaBex.UI.Inspector;
using ZalvaBex.UI.Onboarding;
using ZalvaBex.UI.Settings;
using ZalvaBex.UI.Workspace;
using ZalvaBex.Workspace;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace ZalvaBex.UI.Shell;

// The workspace shell. Drives its whole surface from AppCoordinator.Changed,
// coalesced into one Flush per dispatcher turn: the sidebar repaints on
// Threads, the stage on every flush,
// the inspector on its own areas; palette/settings overlays slot in.
public sealed class AppShellView
{
    private readonly ShellContext _ctx;
    private readonly Grid _root = new();
    private readonly Grid _workspace = new();
    private readonly Border _sidebarHost = new(), _sidebarRule = new() { Width = 1 }, _stageHost = new(), _inspectorRule = new() { Width = 1 }, _inspectorHost = new();
    private readonly Grid _overlayHost = new() { Visibility = Visibility.Collapsed }, _paletteHost = new() { Visibility = Visibility.Collapsed }, _viewerHost = new() { Visibility = Visibility.Collapsed };
    private readonly Border _signInHost = new();
    private WorkspaceSidebarView? _sidebar; private ConversationStageView? _stage; private RightInspectorView? _inspector; private SettingsModalView? _settings; private ThreadSearchPaletteView? _palette;
    private ConversationMediaViewer? _viewer;
    private ChangeArea _pending;
    private bool _queued;
    private (bool Dark, SupportedLocale Locale, Type? Auth)? _builtFor;

    public AppShellView(ShellContext ctx)
    {
        _ctx = ctx;
        foreach (var g in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            _workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = g });
        Place(_sidebarHost, 0); Place(_sidebarRule, 1); Place(_stageHost, 2); Place(_inspectorRule, 3); Place(_inspectorHost, 4);
        _root.Children.Add(_workspace); _root.Children.Add(_signInHost);
        _root.Children.Add(_overlayHost); _root.Children.Add(_paletteHost); _root.Children.Add(_viewerHost);
        AddAccelerator(VirtualKey.N, () => ctx.C.StartNewDraftThread(null));
        AddAccelerator(VirtualKey.B, () => ctx.C.SetSidebarCollapsed(!ctx.C.UiState.SidebarCollapsed));
        // VK 188 is the comma key, which makes this accelerator Ctrl+,.
        AddAccelerator((VirtualKey)188, () => ctx.C.OpenSettings(SettingsTab.Account));
        AddAccelerator(VirtualKey.K, () => ctx.C.OpenSearchPalette());
        _root.KeyDown += (_, e) =>
        {
            // Media-viewer keys first so Escape closes the viewer, not the
            // modal/palette behind it.
            if (ctx.C.MediaViewerOpen)
            {
                switch (e.Key)
                {
                    case VirtualKey.Escape: ctx.C.CloseMediaViewer(); e.Handled = true; return;
                    case VirtualKey.Left: ctx.C.StepMediaViewer(-1); e.Handled = true; return;
                    case VirtualKey.Right: ctx.C.StepMediaViewer(1); e.Handled = true; return;
                    case VirtualKey.Space: _viewer?.TogglePlayback(); e.Handled = true; return;
                    // Any other key is swallowed while the viewer is open, so, for example, Escape
                    // never reaches the palette or settings handling below.
                    default: return;
                }
            }
            // Otherwise Escape closes the search palette, then the settings modal.
            if (e.Key != VirtualKey.Escape) return;
            if (ctx.C.SearchPaletteOpen) { ctx.C.CloseSearchPalette(); e.Handled = true; }
            else if (ctx.C.SettingsOpen) { ctx.C.CloseSettings(); e.Handled = true; }
        };
        ctx.C.Changed += area =>
        {
            _pending |= area;
            // Any number of Changed events before the dispatcher runs collapse into one queued
            // Flush. Their areas are OR-ed together so none is dropped.
            if (_queued) return;
            _queued = true;
            ctx.Dispatcher.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, Flush);
        };
        Render(ChangeArea.All);
    }

    public FrameworkElement Root => _root;
    public ConversationStageView? Stage => _stage;


    private void Place(FrameworkElement el, int col) { Grid.SetColumn(el, col); _workspace.Children.Add(el); }

    // Accelerators live on the root and stay armed while the sign-in screen
    // shows, so they are gated on AuthState; otherwise e.g. Ctrl+, would open
    // the settings modal over the sign-in screen.
    private void AddAccelerator(VirtualKey key, Action action)
    {
        var acc = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
        acc.Invoked += (_, e) =>
        {
            if (_ctx.C.AuthState is not AuthState.SignedIn) return;
            e.Handled = true;
            action();
        };
        _root.KeyboardAccelerators.Add(acc);
    }

    public void Flush()
    {
        _queued = false;
        // The pending mask is taken and reset before rendering. A Changed raised during Render
        // therefore lands in a fresh mask and queues its own Flush instead of being lost.
        var area = _pending; _pending = 0;
        // A flush whose mask is empty does nothing. This happens when Flush is called directly and
        // the queued call then finds the mask already drained.
        if (area == 0) return;
        Render(area);
    }

    private void Render(ChangeArea area)
    {
        var c = _ctx.C; var env = _ctx.Env; var t = env.Theme;
        var key = (t.IsDark, c.UiState.Locale, c.AuthState is AuthState.SignedIn ? typeof(AuthState.SignedIn) : null);
        // Rebuild compares the theme's darkness, the locale and only whether the user is signed
        // in. Auth states other than SignedIn all map to null, so moving between them never
        // triggers a rebuild; they are handled by the sign-in branch below.
        bool rebuilt = _builtFor is null || _builtFor != key;
        if (rebuilt)
        {
            // A theme, locale or sign-in flip rebuilds every view from scratch.
            _builtFor = key;
            _ctx.Window.ApplyChrome(t);
            _ctx.Window.Title = env.T("app_name");
            _ctx.DragRegions.Clear();
            // Dropping the view references is the whole rebuild. Each section below sees null and
            // constructs a fresh view, and those constructions replace the host children.
            _sidebar = null; _stage = null; _inspector = null; _settings = null; _palette = null;
            _paletteHost.Children.Clear();
            CloseViewer();
        }
        bool signedIn = c.AuthState is AuthState.SignedIn;
        _root.RequestedTheme = t.ElementTheme;
        _root.Background = _ctx.Window.MicaEnabled ? t.Transparent : t.BgCanvas;
        _signInHost.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        _workspace.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!signedIn)
        {
            // While auth is bootstrapping, a plain canvas is shown instead of the sign-in form, so
            // the form is not displayed before the auth state is known.
            _signInHost.Child = c.IsBootstrappingAuth ? new Border { Background = t.BgCanvas } : SignInView.Build(_ctx);
            // Leaving the workspace closes the media viewer and hides the modal hosts, so none of
            // them stays layered over the sign-in screen.
            CloseViewer();
            _overlayHost.Visibility = _paletteHost.Visibility = Visibility.Collapsed;
            return;
        }
        _signInHost.Child = null;
        bool collapsed = c.UiState.SidebarCollapsed;
        _sidebarHost.Visibility = _sidebarRule.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // The stored width is clamped to the theme's limits on every render. An out-of-range saved
        // width therefore never reaches layout; the stored value itself is not changed.
        _sidebarHost.Width = Math.Clamp(c.UiState.SidebarWidth, t.Layout.SidebarMinWidth, t.Layout.SidebarMaxWidth);
        _sidebarRule.Background = t.BorderSidebar;
        _inspectorHost.Visibility = _inspectorRule.Visibility = c.InspectorOpen ? Visibility.Visible : Visibility.Collapsed;
        _inspectorHost.Width = t.Layout.InspectorWidth;
        _inspectorRule.Background = t.BorderSubtle;
        _stageHost.Background = _inspectorHost.Background = t.BgCanvas;

        // Sidebar repaints on Threads, which the core raises for a listing, a new, renamed or
        // deleted thread, a pin, alias or folder change, the search query and a run-state
        // change; an agent token stream raises only Session and never repaints it.
        if (_sidebar is null) { _sidebar = new WorkspaceSidebarView(_ctx); _sidebarHost.Child = _sidebar.Root; }
        else if ((area & ChangeArea.Threads) != 0) { using var _t = RenderProbe.Time("sidebar"); _sidebar.Render(); }
        if (_stage is null) { _stage = new ConversationStageView(_ctx); _stageHost.Child = _stage.Root; }
        else { using var _t = RenderProbe.Time("stage"); _stage.Render(area); }
        if (c.InspectorOpen)
        {
            if (_inspector is null) { _inspector = new RightInspectorView(_ctx); _inspectorHost.Child = _inspector.Root; }
            else if ((area & ChangeArea.Inspector) != 0) _inspector.Render();
        }
        if (c.SettingsOpen)
        {
            if (_settings is null) { _settings = new SettingsModalView(_ctx); _overlayHost.Children.Clear(); _overlayHost.Children.Add(Scrim(t)); _overlayHost.Children.Add(_settings.Root); }
            else if ((area & (ChangeArea.Settings | ChangeArea.Daemon)) != 0) _settings.Render();
            _overlayHost.Visibility = Visibility.Visible;
        }
        else { _settings = null; _overlayHost.Children.Clear(); _overlayHost.Visibility = Visibility.Collapsed; }
        // The thread-search palette repaints on Threads (the query and the listing raise it)
        // and stays cheap; the scrim tap dismisses it like the settings modal.
        if (c.SearchPaletteOpen)
        {
            if (_palette is null)
            {
                _palette = new ThreadSearchPaletteView(_ctx);
                _paletteHost.Children.Clear();
                _paletteHost.Children.Add(Scrim(t, c.CloseSearchPalette));
                _paletteHost.Children.Add(_palette.Root);
            }
            else if ((area & ChangeArea.Threads) != 0) _palette.Render();
            _paletteHost.Visibility = Visibility.Visible;
        }
        else { _palette = null; _paletteHost.Children.Clear(); _paletteHost.Visibility = Visibility.Collapsed; }
        // The viewer is refreshed only on a MediaViewer change or after a rebuild. The rebuild has
        // already closed any viewer, so reopening it here restores an open viewer under the new
        // theme or locale.
        if ((area & ChangeArea.MediaViewer) != 0 || rebuilt) RenderViewer();
    }

    private void RenderViewer()
    {
        // Opening the viewer hides the caption buttons exactly once, when the viewer is created;
        // Render on an existing viewer leaves them alone.
        if (!_ctx.C.MediaViewerOpen) { CloseViewer(); return; }
        if (_viewer is null)
        {
            _viewer = new ConversationMediaViewer(_ctx);
            _viewerHost.Children.Clear(); _viewerHost.Children.Add(_viewer.Root);
            _ctx.Window.SetCaptionButtonsVisible(false);
        }
        else _viewer.Render();
        _viewerHost.Visibility = Visibility.Visible;
    }

    private void CloseViewer()
    {
        // The caption buttons are hidden only while the viewer is open; restore
        // them on close so the header band stays clickable. Only an open viewer
        // restores them, so closing with no viewer never toggles them.
        if (_viewer is not null) _ctx.Window.SetCaptionButtonsVisible(true);
        _viewer?.StopVideo(); _viewer = null;
        _viewerHost.Children.Clear(); _viewerHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The single-argument overload is the settings scrim, whose tap closes settings.
    /// </summary>
    private FrameworkElement Scrim(JzTheme t) => Scrim(t, _ctx.C.CloseSettings);

    // Shared backdrop for the modal hosts: a full-size wash that swallows taps
    // instead of passing them to the workspace underneath, and dismisses the
    // modal.
    private static FrameworkElement Scrim(JzTheme t, Action onDismiss)
    {
        // The Tapped handler marks the event handled before dismissing, so the tap does not also
        // reach the workspace beneath the overlay.
        var s = new Border { Background = t.Scrim };
        s.Tapped += (_, e) => { e.Handled = true; onDismiss(); };
        return s;
    }
}
