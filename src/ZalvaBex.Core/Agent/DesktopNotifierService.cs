namespace ZalvaBex.Agent;

// Fired in the 4 cases listed in Avalonia spec §2.7.7. The OS-level notification
// ( libnotify / UserNotifications / BalloonTip ) is monitored
// by INotificationService.
public enum DesktopNotificationCategory
{
    /// <summary>
    /// Each member names one situation in which the agent may post a desktop notification; delivery
    /// is left to the platform implementation.
    /// </summary>
    ApprovalNeeded,
    InputNeeded,
    TurnCompleted,
    TurnFailed,
}

// Sampled from the spec; the agent decides based on preferences + focus state whether
// to issue a notification. This interface is OS-independent; implementations are
// supplied by shells or platform adapters.
public interface IDesktopNotifier
{
    void Post(DesktopNotificationPayload payload);
}
