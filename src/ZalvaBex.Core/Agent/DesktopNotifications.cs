namespace ZalvaBex.Agent;

/// <summary>What one desktop notification shows, and the thread it opens when tapped.</summary>
public sealed record DesktopNotificationPayload(
    string ThreadId,
    DesktopNotificationCategory Category,
    string Title,
    string Body);

/// <summary>Posts nothing; the default until a shell supplies its platform notifier.</summary>
public sealed class NullDesktopNotifier : IDesktopNotifier
{
    public static readonly NullDesktopNotifier Instance = new();

    public void Post(DesktopNotificationPayload payload)
    {
    }
}

/// <summary>Shapes the text a desktop notification shows.</summary>
public static class DesktopNotificationFormatter
{
    /// <summary>
    /// Folds all whitespace runs into single spaces and cuts the text to at most
    /// <paramref name="maxChars"/> characters, ending a cut text with an ellipsis.
    /// </summary>
    public static string CompactPreview(string text, int maxChars)
    {
        var compact = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (compact.Length <= maxChars) return compact;
        return compact[..Math.Max(0, maxChars - 1)].TrimEnd() + "…";
    }
}
