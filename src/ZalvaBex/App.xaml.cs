using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.IO;
using Windows.Storage;
using Windows.Storage.AccessCache;
using ZalvaBex.Agent;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using ZalvaBex.UI.Snapshot;

namespace ZalvaBex;

/// <summary>The app class.</summary>
public sealed partial class App : Microsoft.UI.Xaml.Application,
    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private readonly SnapshotOptions? _snapshot;
    private MainWindow? _window;
    private FileStream? _instanceLock;
    private Windows.UI.ViewManagement.UISettings? _uiSettings;
    private TrayIcon? _tray;
    private volatile bool _windowActive = true;

    public App(SnapshotOptions? snapshot)
    {
        _snapshot = snapshot;
        Current = this;
        this.InitializeComponent();
        UnhandledException += (_, e) =>
        {
            e.Handled = true;
            _window?.Context.C.ShowBanner(e.Message, Agent.BannerTone.Danger);
        };
    }

    /// <summary>The current app.</summary>
    public static App Current { get; private set; } = null!;
    /// <summary>The exit code.</summary>
    public static int ExitCode { get; set; }
    /// <summary>Runs the requested snapshot, or opens the main window, toasts and tray icon and bootstraps the coordinator.</summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (_snapshot is not null)
        {
            SnapshotRunner.Run(_snapshot);
            return;
        }
        var coordinator = new AppCoordinator();
        AcquireInstanceLock(coordinator.Paths);
        _uiSettings = new Windows.UI.ViewManagement.UISettings();
        coordinator.SystemIsDark = IsSystemDark(_uiSettings);
        _uiSettings.ColorValuesChanged += (s, _) =>
        {
            var dark = IsSystemDark(s);
            _window?.DispatcherQueue.TryEnqueue(() =>
            {
                coordinator.SystemIsDark = dark;
                coordinator.Notify(ChangeArea.Appearance);
            });
        };
        _window = new MainWindow(coordinator);
        _window.Activated += (_, e) => _windowActive =
            e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated;
        coordinator.IsAppActive = () => _windowActive;
        var window = _window;
        var toast = ToastNotifier.TryCreate(
            coordinator.Localizer.T("app_name"),
            id => window.DispatcherQueue.TryEnqueue(() =>
            {
                BringToFront();
                _ = window.Context.Run(() => coordinator.SelectThreadByIdAsync(id));
            }));
        if (toast is not null) coordinator.Notifier = toast;
        coordinator.PickFolderAsync = _window.PickFolderAsync;
        coordinator.PickFilesAsync = _window.PickFilesAsync;
        coordinator.ExitRequested += () => _window.DispatcherQueue.TryEnqueue(() =>
        {
            _window.Close();
            Exit();
        });
        _window.Activate();
        _tray = new TrayIcon(WinRT.Interop.WindowNative.GetWindowHandle(_window),
            coordinator, BringToFront, () => { _window.Close(); Exit(); });
        _window.Closed += (_, _) =>
        {
            if (coordinator.Notifier is ToastNotifier) ToastNotifier.ClearAll();
            _tray?.Dispose();
            _tray = null;
        };
        _ = _window.Context.Run(() => coordinator.BootstrapAsync());
    }

    /// <summary>Restores the main window if minimized and activates it.</summary>
    public void BringToFront()
    {
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            if (_window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter
                {
                    State: Microsoft.UI.Windowing.OverlappedPresenterState.Minimized
                } p)
                p.Restore();
            _window.Activate();
        });
    }

    /// <summary>Whether the system background colour is dark.</summary>
    public static bool IsSystemDark(Windows.UI.ViewManagement.UISettings s)
    {
        var c = s.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
        return c.R + c.G + c.B < 384;
    }

    /// <summary>The single instance guard: only one desktop app owns a workspace at a time.
    ///     The lock rides on a file stream with <see cref="FileOptions.DeleteOnClose"/>
    ///     so a crashed owner can never strand it; wherever the OS refuses to hand over
    ///     the file at all, the app simply opens without the guard. Snapshot captures do
    ///     not take the lock.</summary>
    private void AcquireInstanceLock(HomePaths paths)
    {
        try
        {
            Directory.CreateDirectory(paths.GuiHome);
            _instanceLock = new FileStream(paths.InstanceLockFile, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _controlsProvider;
    private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider ControlsProvider => _controlsProvider ??= new();

    /// <summary>Loads the WinUI control resources, as App.xaml would.</summary>
    private void InitializeComponent() =>
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());

    /// <summary>Looks up the XAML type of a .NET type in the WinUI controls' metadata.</summary>
    public IXamlType GetXamlType(Type type) => ControlsProvider.GetXamlType(type);
    /// <summary>Looks up a XAML type by its full name in the WinUI controls' metadata.</summary>
    public IXamlType GetXamlType(string fullName) => ControlsProvider.GetXamlType(fullName);
    /// <summary>The XML namespace definitions of the WinUI controls.</summary>
    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsProvider.GetXmlnsDefinitions();
}
