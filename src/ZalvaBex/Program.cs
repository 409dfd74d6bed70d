/*
 * Starts the WinUI app: loads the Windows App Runtime, sets up COM wrappers, reads snapshot
 * options from the arguments and, when ZALVABEX_DEBUG_LOG is set, appends each first-chance
 * exception with its stack to that file. Outside snapshot runs, a second process hands its
 * activation to the running instance and exits with 0.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
using ZalvaBex.UI.Snapshot;

namespace ZalvaBex;

/// <summary>The program entry point.</summary>
public static class Program
{
    /// <summary>The key that identifies the single running instance.</summary>
    public const string InstanceKey = "com.veltalor.jzcode.desk";

    /// <summary>Start the app.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The runtime has to be loaded before any WinRT type is touched; a failing HRESULT throws
        // here.
        Marshal.ThrowExceptionForHR(NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var snapshot = SnapshotOptions.TryParse(args);
        var debugLog = Environment.GetEnvironmentVariable("ZALVABEX_DEBUG_LOG");
        if (!string.IsNullOrEmpty(debugLog))
        {
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                try
                {
                    File.AppendAllText(debugLog,
                        $"[{DateTime.Now:O}] {e.Exception.GetType().Name}: {e.Exception.Message}\n{Environment.StackTrace}\n\n");
                }
                catch (IOException)
                {
                }
            };
        }
        // Snapshot runs skip the instance claim, so they can run beside an open app.
        if (snapshot is null && !ClaimSingleInstance()) return 0;
        Application.Start(_ =>
        {
            // Awaits in the app then resume on the UI thread's dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(snapshot);
        });
        return App.ExitCode;
    }

    /// <summary>Registers this process as the single instance, or hands the activation
    ///     over to the instance that already runs.</summary>
    private static bool ClaimSingleInstance()
    {
        var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (instance.IsCurrent)
        {
            instance.Activated += (_, _) => App.Current?.BringToFront();
            return true;
        }
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        // Waits at most five seconds for the handover before this process exits.
        instance.RedirectActivationToAsync(activation).AsTask().Wait(TimeSpan.FromSeconds(5));
        return false;
    }
}
