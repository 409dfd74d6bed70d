using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using ZalvaBex.Workspace;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI;
using WinRT.Interop;

namespace ZalvaBex.UI.Shell;

public sealed class MainWindow : Window
{
    private readonly AppShellView _shell;
    private bool _dragUpdateQueued;
    private bool _closed;

    [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    public MainWindow(AppCoordinator coordinator, bool snapshotMode = false)
    {
        Title = coordinator.Localizer.T("app_name");
        SnapshotMode = snapshotMode;
        Context = new ShellContext(coordinator, this);

        // SnapshotMode captures the content through RenderTargetBitmap, which does not draw
        // backdrop materials (see SnapshotRunner), so Mica is disabled
        // there unconditionally.
        MicaEnabled = !snapshotMode && MicaController.IsSupported();
        if (MicaEnabled)
        {
            SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base };
        }

        // Extend the title bar into the client area; the shell's top row doubles
        // as the drag region (WS_EX_TOPMOST-free, normal Win32 caption behavior).
        var titleBar = AppWindow.TitleBar;
        titleBar.ExtendsContentIntoTitleBar = true;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Standard;

        var iconPath = Path.Combine(HomePaths.ResolveSharedResourcesDir(), "assets", "icon.ico");
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        // The shell's logical size tokens are DIPs, but
        // AppWindow sizing is pixels — use the true per-monitor DPI. Opening at
        // a small, uniform default (Windows shrinks oversized windows) keeps
        // the split panes full-width from the first frame instead of starting
        // larger and visibly collapsing as the window recalculates.
        var t = JzTheme.Light;
        // Minimum size applies only with an overlapped presenter.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(t.Layout.WindowMinWidth * Scale);
            presenter.PreferredMinimumHeight = (int)(t.Layout.WindowMinHeight * Scale);
        }
        ResizeClient(
            t.Layout.WindowDefaultWidth,
            t.Layout.WindowDefaultHeight);

        _shell = new AppShellView(Context);
        Content = _shell.Root;

        // LayoutUpdated fires on every layout pass in the tree, which is why updates are
        // coalesced.
        _shell.Root.LayoutUpdated += (_, _) => QueueDragRegionUpdate();
        SizeChanged += (_, _) => QueueDragRegionUpdate();
        Closed += OnClosed;
    }

    public ShellContext Context { get; }
    public bool SnapshotMode { get; }
    public bool MicaEnabled { get; }
    public AppShellView Shell => _shell;
    /// <summary>
    /// Queried on every access, e.g. 144 DPI / 96 = 1.5.
    /// </summary>
    public double Scale => GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;

    /// <summary>
    /// Rounds to whole pixels, e.g. 1000 x 700 DIP at 1.25 becomes 1250 x 875.
    /// </summary>
    public void ResizeClient(double widthDip, double heightDip)
        => AppWindow.ResizeClient(new SizeInt32(
            (int)Math.Round(widthDip * Scale),
            (int)Math.Round(heightDip * Scale)));

    /// <summary>Shows or hides the native title bar caption buttons.</summary>
    public void SetCaptionButtonsVisible(bool visible)
    {
        if (_closed)
        {
            return;
        }
        AppWindow.TitleBar.PreferredHeightOption = visible
            ? TitleBarHeightOption.Standard : TitleBarHeightOption.Collapsed;
    }

    public void ApplyChrome(JzTheme t)
    {
        t.ApplyCaptionColors(AppWindow.TitleBar);
        if (Content is FrameworkElement fe)
        {
            fe.RequestedTheme = t.ElementTheme;
        }
    }

    /// <summary>
    /// Recomputes the caption drag rectangles from the transparent drag strips
    /// the views register; the rest of the client region, buttons and inputs
    /// included, takes clicks. Coalesced to one pass per dispatcher turn.
    /// </summary>
    private void QueueDragRegionUpdate()
    {
        if (_dragUpdateQueued || _closed)
        {
            return;
        }

        // Set before enqueueing so repeated LayoutUpdated or SizeChanged events before the
        // callback runs add nothing more to the queue.
        _dragUpdateQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Cleared before the update so layout raised by a later change can queue another pass.
            _dragUpdateQueued = false;
            UpdateDragRegions();
        });
    }

    private void UpdateDragRegions()
    {
        if (_closed)
        {
            return;
        }

        if (Content is not FrameworkElement root || root.XamlRoot is null)
        {
            return;
        }

        // Element sizes are in DIPs but drag rectangles are in pixels, e.g. at scale 1.5 a
        // 200-DIP-wide button becomes 300 px. Casts truncate toward zero.
        var scale = root.XamlRoot.RasterizationScale;
        var rects = new List<RectInt32>();

        // Iterate a copy so registrations added or removed during this pass don't invalidate the
        // enumeration.
        foreach (var region in Context.DragRegions.ToList())
        {
            // Detached, zero-width or non-visible elements contribute no rectangle; height is not
            // checked.
            if (region.XamlRoot is null || region.ActualWidth <= 0 ||
                region.Visibility != Visibility.Visible)
            {
                continue;
            }

            try
            {
                var origin = region.TransformToVisual(root).TransformPoint(new Point(0, 0));
                rects.Add(new RectInt32(
                    (int)(origin.X * scale),
                    (int)(origin.Y * scale),
                    (int)(region.ActualWidth * scale),
                    (int)(region.ActualHeight * scale)));
            }
            catch (ArgumentException)
            {
                // Detached from the visual tree between the snapshot above and
                // this call; skip it.
            }
        }

        if (rects.Count == 0)
        {
            // SetDragRectangles never gets an empty array: when no registered element qualifies, a
            // single 1x1 rectangle at the origin is passed instead.
            rects.Add(new RectInt32(0, 0, 1, 1));
        }

        AppWindow.TitleBar.SetDragRectangles(rects.ToArray());
    }

    private async void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so queued drag updates and caption changes that arrive after close return
        // early.
        _closed = true;
        // Best-effort daemon shutdown on window close.
        try
        {
            // Waits at most 2 seconds. Only a timeout is swallowed, and the stop task itself is
            // not cancelled by the wait.
            await Context.C.Daemon.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (TimeoutException)
        {
        }
    }

    public async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        // The folder picker needs at least one filter entry to open.
        picker.FileTypeFilter.Add("*");
        // A desktop app must give the picker an owner window handle before showing it.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // Null when the user cancels.
        return folder?.Path;
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        // Explicit wildcard filter = "All Files" on the system open dialog.
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var files = await picker.PickMultipleFilesAsync();
        // Cancelling yields an empty list, not null.
        return files.Select(f => f.Path).ToList();
    }

    public async Task<string?> PickSaveAsync(string suggestedName)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedName),
        };
        var ext = Path.GetExtension(suggestedName);
        // "report.pdf" gives label "PDF" with extension ".pdf" and suggested name "report".
        // Without an extension the choice is "*" with ".".
        picker.FileTypeChoices.Add(ext.Length > 0 ? ext.TrimStart('.').ToUpperInvariant() : "*", new List<string> { ext.Length > 0 ? ext : "." });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        return file?.Path;
    }
}

/// <summary>
/// Ambient UI context: the coordinator, the window and its dispatcher, an action
/// runner that turns failures into an error banner, modal confirmation, and the caption
/// drag-region registry. The native dialog helpers live on the window (they need the
/// window handle for picker initialization), reached via
/// <c>Window</c>.
/// </summary>
public sealed class ShellContext
{
    private bool _dialogOpen;

    public ShellContext(AppCoordinator coordinator, MainWindow window)
    {
        C = coordinator;
        Window = window;
        // Must be constructed on the UI thread; the queue is captured from the calling thread.
        Dispatcher = DispatcherQueue.GetForCurrentThread();
        DragRegions = new List<FrameworkElement>();
    }

    public AppCoordinator C { get; }
    public MainWindow Window { get; }
    public DispatcherQueue Dispatcher { get; }
    public JzEnv Env => new(JzTheme.For(C.EffectiveIsDark), C.Localizer);

    /// <summary>Fire-and-forget async UI actions with a single error path.</summary>
    public async Task Run(Func<Task> action)
    {
        try
        {
            // Any failure except out-of-memory becomes an error banner showing the exception
            // message, cancellations included.
            await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            C.ShowBanner(ex.Message, BannerTone.Danger);
        }
    }

    public async Task<bool> ConfirmAsync(
        string title, string message, string primary, bool destructive = false)
    {
        // Only one ContentDialog can be open at a time, so a second request, or one with no
        // XamlRoot yet, answers false like Cancel.
        if (_dialogOpen || Window.Content is not FrameworkElement host || host.XamlRoot is null)
        {
            return false;
        }

        var env = Env;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primary,
            CloseButtonText = env.T("common_cancel"),
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = host.XamlRoot,
            RequestedTheme = C.EffectiveIsDark ? ElementTheme.Dark : ElementTheme.Light,
        };
        _dialogOpen = true;
        try
        {
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            // Reset in finally so a failed ShowAsync doesn't block later dialogs.
            _dialogOpen = false;
        }
    }

    /// <summary>Read on a coalesced LayoutUpdated pass in MainWindow; only transparent drag strips register here.</summary>
    public List<FrameworkElement> DragRegions { get; }
}
