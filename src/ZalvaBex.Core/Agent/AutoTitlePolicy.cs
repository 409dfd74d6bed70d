namespace ZalvaBex.Agent;

/// <summary>
/// When a thread gets an automatic title, the prompt sent to the title helper, and which of its
/// replies is accepted as a title.
/// </summary>
public static class AutoTitlePolicy
{
    public const int MaxTitleChars = 60;
    private const int MaxPromptTurns = 3;
    private const int MaxPromptCharsPerText = 400;

    /// <summary>
    /// A title is generated once, after the first completed turn, for a thread the user has not
    /// renamed and whose title is still empty or only the first prompt's preview.
    /// </summary>
    public static bool ShouldGenerateTitle(int completedTurns, string firstUserText, string currentTitle,
        bool isManuallyRenamed, int previousPasses)
    {
        if (isManuallyRenamed || previousPasses > 0 || completedTurns < 1) return false;
        var first = firstUserText.Trim();
        if (first.Length == 0) return false;
        var title = currentTitle.Trim().TrimEnd('…');
        return title.Length == 0 || first.StartsWith(title, StringComparison.Ordinal);
    }

    public static string BuildPrompt(List<ConversationTurnModel> turns)
    {
        var lines = new List<string>
        {
            "Write a short title, at most six words, for the conversation below.",
            "Reply with the title only: no quotes, no trailing punctuation.",
            "",
        };
        foreach (var turn in turns.Take(MaxPromptTurns))
        {
            lines.Add("User: " + Clip(turn.UserText));
            if (turn.AssistantText.Trim().Length > 0) lines.Add("Assistant: " + Clip(turn.AssistantText));
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The first non-empty line, without a "Title:" label, surrounding quotes or a trailing
    /// period. Null when nothing is left or the text is too long to be a title.
    /// </summary>
    public static string? SanitizeTitle(string raw)
    {
        var line = raw.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        if (line.StartsWith("title:", StringComparison.OrdinalIgnoreCase)) line = line[6..].Trim();
        line = line.Trim('"', '\'', '`', '“', '”', '*', ' ').TrimEnd('.', '。');
        return line.Length == 0 || line.Length > MaxTitleChars ? null : line;
    }

    private static string Clip(string text) => DesktopNotificationFormatter.CompactPreview(text, MaxPromptCharsPerText);
}
