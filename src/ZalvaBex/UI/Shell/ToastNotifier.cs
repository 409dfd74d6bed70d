using ZalvaBex.Agent;
using ZalvaBex.Workspace;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using System.Runtime.InteropServices;

namespace ZalvaBex.UI.Shell;

/// <summary>
/// Task-finished desktop notifications as WinRT toasts. The app ID is
/// registered as a per-user AppUserModelId registry key carrying the app's
/// display name and icon. Clicking a toast invokes the callback with the
/// finished thread's id.
/// </summary>
public sealed class ToastNotifier : IDesktopNotifier
{
    public const string AppId = "VeltaLor.ZalvaBex";
    /// <summary>
    /// Upper bound on toasts whose handlers stay referenced; older ones drop out first.
    /// </summary>
    private const int MaxTracked = 32;

    private readonly Windows.UI.Notifications.ToastNotifier _notifier;
    private readonly Action<string> _onThreadInvoked;
    private readonly Queue<ToastNotification> _live = new();

    private ToastNotifier(Windows.UI.Notifications.ToastNotifier notifier, Action<string> onThreadInvoked)
    {
        _notifier = notifier;
        _onThreadInvoked = onThreadInvoked;
    }

    /// <summary>Null when toasts are unavailable.</summary>
    public static ToastNotifier? TryCreate(string displayName, Action<string> onThreadInvoked)
    {
        try
        {
            // Writing the registry entry before creating the notifier makes the display name and
            // icon apply to toasts shown under AppId.
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{AppId}");
            key.SetValue("DisplayName", displayName);
            var icon = Path.Combine(HomePaths.ResolveSharedResourcesDir(), "assets", "icon.ico");
            // IconUri is only set when the file exists, so a missing asset leaves the toast
            // without an icon rather than failing.
            if (File.Exists(icon)) key.SetValue("IconUri", icon);

            return new ToastNotifier(ToastNotificationManager.CreateToastNotifier(AppId), onThreadInvoked);
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            JzTrace.Log($"toasts unavailable: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Toast XML built from the payload's plain text, each value escaped.
    /// </summary>
    public static string ToastXml(DesktopNotificationPayload p) =>
        $"<toast launch=\"{System.Security.SecurityElement.Escape(p.ThreadId)}\"><visual><binding template=\"ToastGeneric\">"
        + $"<text>{System.Security.SecurityElement.Escape(p.Title)}</text><text>{System.Security.SecurityElement.Escape(p.Body)}</text>"
        + $"</binding></visual></toast>";

    public void Post(DesktopNotificationPayload payload)
    {
        var dom = new XmlDocument();
        dom.LoadXml(ToastXml(payload));
        var toast = new ToastNotification(dom);
        var threadId = payload.ThreadId;
        // Copying the id into a local means the handler holds only the string, not the whole
        // payload.
        toast.Activated += (_, _) => _onThreadInvoked(threadId);
        toast.Failed += (_, e) => JzTrace.Log($"toast failed: 0x{e.ErrorCode.HResult:X8}");

        // Hold the handler roots for a bounded number of recent toasts.
        _live.Enqueue(toast);
        while (_live.Count > MaxTracked) _live.Dequeue();
        _notifier.Show(toast);
    }

    /// <summary>Dismisses our toasts from the notification center.</summary>
    public static void ClearAll()
    {
        // Clears only toasts posted under AppId; a COM failure is logged and otherwise ignored.
        try { ToastNotificationManager.History.Clear(AppId); }
        catch (COMException ex) { JzTrace.Log($"toast history clear failed: {ex.Message}"); }
    }
}
