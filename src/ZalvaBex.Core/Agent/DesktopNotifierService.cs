namespace ZalvaBex.Agent;

/// <summary>
/// Each member names one situation in which the app may post a desktop notification; delivery
/// is left to the platform implementation.
/// </summary>
public enum DesktopNotificationCategory
{
    ApprovalNeeded,
    InputNeeded,
    TurnCompleted,
    TurnFailed,
}

// The coordinator decides based on preferences + focus state whether
// to issue a notification. This interface is OS-independent; implementations are
// supplied by shells or platform adapters.
public interface IDesktopNotifier
{
    void Post(DesktopNotificationPayload payload);
}
