using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;
using static ZalvaBex.Protocol.Json;

namespace ZalvaBex.Agent;

// Overall thread session state. Thread list sidebar display and context (other thread).
public sealed partial class ThreadSession
{
    // Hard limit on a single stored tool command/output string.
    // No need to archive Raw output indefinitely in memory.
    public const int MaxStoredToolOutputChars = 32_768;

    // Last error message for the turn.
    // Fetched from the turn/completed failed case or a standalone error response.
    public string? LastErrorMessage { get; set; }

    // Context window usage (0-100). Updated from thread/tokenUsage/updated.
    public int? ContextUsagePercent { get; set; }

    // Whether this thread's turns are currently being rehydrated from history.
    // Set true before hydration and false after commit. UI can show a "Loading..." caption.
    public bool IsLoadingHistory { get; set; }

    /// <summary>
    /// Title and Cwd can change later; ThreadId is fixed for the life of the session and is used to
    /// filter notifications.
    /// </summary>
    public ThreadSession(string threadId, string title, string cwd)
    {
        ThreadId = threadId;
        Title = title;
        Cwd = cwd;
    }

    public string ThreadId { get; }
    public string Title { get; set; }
    public string Cwd { get; set; }
    public SessionRunState RunState { get; set; } = SessionRunState.Idle;
    public string? ActiveTurnId { get; set; }
    public List<string> TurnIds { get; private set; } = [];
    public List<ConversationTurnModel> Turns { get; private set; } = [];
    public List<PendingInteractiveRequest> PendingRequests { get; } = [];
    public string LatestDiffText { get; set; } = "";

    // Aggregate the Attachments and GeneratedMediaPaths of all turns in the current Timeline,
    // deduplicate, and return only existing images/videos.
    // The API-end contract ("Timeline is one canonical list") remains unchanged.
    public IReadOnlyList<string> ConversationMediaPaths
    {
        get
        {
            // Paths are compared case-insensitively, so the same file referenced with different
            // casing is listed once, at its first position.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();
            foreach (var turn in Turns)
            {
                foreach (var path in turn.Attachments.Concat(turn.GeneratedMediaPaths))
                {
                    var extension = PathOpener.Ext(path);
                    bool isSupported = PathOpener.InlineImageExtensions.Contains(extension)
                        || PathOpener.InlineVideoExtensions.Contains(extension);
                    // File.Exists is checked on every read, so a media file deleted from disk
                    // drops out of the list without any explicit removal.
                    if (isSupported && File.Exists(path) && seen.Add(path))
                        ordered.Add(path);
                }
            }
            return ordered;
        }
    }

    // Called when the user sends a message: adds a user Turn to the tail of Turns and
    // switches the session to Running. The Pending Turn is given a dummy Id "pending-{GUID}",
    // and is later replaced with the real TurnId by the turn/started notification.
    // This is the "optimistic path" of Append-Only Timeline Tail Maintenance.
    public void AppendOptimisticUserTurn(string text, IEnumerable<string>? attachments = null)
    {
        LastErrorMessage = null;
        // The "pending-" prefix is what turn/started looks for on the tail turn to swap in the
        // real server TurnId.
        Turns.Add(new ConversationTurnModel($"pending-{Guid.NewGuid():N}", text)
        {
            Attachments = attachments?.ToList() ?? [],
        });
        // Clearing LastErrorMessage first keeps an earlier failure's banner from showing while the
        // new turn runs.
        RunState = SessionRunState.Running;
    }

    // When sending fails or an item/turn error occurs, processing of that Turn has stopped.
    // If left unchanged, the composer's IsWorking stays on
    // forever, continuing to count the elapsed timer and blocking further submission. Reset
    // ActiveTurnId to null and stop the Pending/streaming indicators so the UI unlocks.
    // LastErrorMessage and the error field of the latest Turn are left for the banner /
    // Timeline to display a "readable reason".
    public void MarkTurnFailed(string message)
    {
        // Clearing ActiveTurnId also stops MarkInteractiveResolved from moving the state back to
        // Running.
        ActiveTurnId = null;
        RunState = SessionRunState.Failed;
        LastErrorMessage = message;
        // With no turns, only the session-level error is recorded; nothing in the Timeline carries
        // the message.
        if (Turns.Count > 0)
        {
            Turns[^1].IsStreaming = false;
            Turns[^1].ErrorMessage = message;
        }
    }

    // Treats "rewind to this turn" as removing that turn and all subsequent Turns.
    public void RevertFromTurn(string targetTurnId)
    {
        var index = TurnIds.IndexOf(targetTurnId);
        // A negative index means the id is not a server turn, so only matching local turns are
        // removed and TurnIds is left unchanged.
        if (index < 0)
        {
            // The turn is only known locally (such as Pending Turn / Local Preview).
            Turns.RemoveAll(t => t.TurnId == targetTurnId || t.Id == targetTurnId);
        }
        else
        {
            // The local preview may have a different Id from the server TurnId, so
            // also delete Turns whose Id matches.
            var removed = Enumerable.Range(index, TurnIds.Count - index)
                .Select(i => TurnIds[i])
                .ToHashSet();
            // Example: with TurnIds [a,b,c] and target b, index is 1, so b and c are removed and
            // only a remains.
            TurnIds.RemoveRange(index, TurnIds.Count - index);
            Turns.RemoveAll(t => removed.Contains(t.TurnId) || removed.Contains(t.Id));
        }

        // Keep Failed only if the retained latest Turn still carries an error.
        // Otherwise drop back to Idle — otherwise the
        // stale Failed state reappears every time the history is re-hydrated (RevertFromTurn
        // runs again on thread/read), pinning the banner long after the threads list refreshed.
        var latestError = Turns.Count > 0 ? Turns[^1].ErrorMessage : null;
        if (!string.IsNullOrEmpty(latestError))
        {
            RunState = SessionRunState.Failed;
            LastErrorMessage = latestError;
        }
        else
        {
            RunState = SessionRunState.Idle;
            LastErrorMessage = null;
        }
    }

    // Replace the turn history with the one restored from daemon thread/read, which is
    // the canonical source.
    public void ReplaceHydratedTurns(List<ConversationTurnModel> hydrated, List<string> turnIds)
    {
        // The lists are adopted by reference, not copied, so the caller must not keep changing
        // them afterwards.
        TurnIds = turnIds;
        Turns = hydrated;
        // A turn that failed before — the daemon records the failure on the turn itself
        // (turn.Error) — must come back as Failed (keeping the message), not silently as
        // Completed, or the red banner disappears after any re-hydration.
        var latestError = hydrated.Count > 0 ? hydrated[^1].ErrorMessage : null;
        if (!string.IsNullOrEmpty(latestError))
        {
            RunState = SessionRunState.Failed;
            LastErrorMessage = latestError;
        }
        else
        {
            // LastErrorMessage is not cleared on this path, so an earlier session-level message
            // stays until something else resets it.
            RunState = SessionRunState.Completed;
        }
    }

    // Produces a message from the entire error text that was estimated to have a
    // "user-readable form". Internal snippets such as Go/libdns
    // ("libdns API error: > panic ... url: http://...") are truncated and trimmed as is on the UI.
    // The composer banner / Timeline AssistantMessage is displayed via this function.
    public static string ReadableErrorMessage(string raw, Func<string, string> t)
    {
        // Matching works on a lowercased copy, so the checks are case-insensitive, but the
        // fallback text keeps its original casing.
        var lower = raw.ToLowerInvariant();
        // These operation-guide messages are checked before HTML stripping and URL truncation,
        // preserving status numbers and common API error codes.
        if (lower.Contains("413")
            || lower.Contains("payload too large")
            || lower.Contains("request entity too large")
            || lower.Contains("request_too_large"))
        {
            return t("turn_errorPayloadTooLarge");
        }

        if (lower.Contains("insufficient_quota")
            || lower.Contains("insufficient_balance")
            || lower.Contains("insufficient balance"))
        {
            return t("turn_errorQuotaExceeded");
        }

        // Short authentication message.
        if (lower.Contains("invalid_api_key") || lower.Contains("status 401") || lower.Contains("unauthorized"))
        {
            return t("turn_errorAuthExpired");
        }

        // Concurrency limit / rate limit.
        if (lower.Contains("rate_limit") || lower.Contains("concurrency_limit_reached") || lower.Contains("status 429"))
        {
            return t("turn_errorRateLimited");
        }

        // HTML tags are replaced with spaces; whitespace is collapsed below.
        string stripped = raw.Contains('<') ? HtmlTag().Replace(raw, " ") : raw;

        // Go/libdns error messages often end with a trailing excerpt.
        // Cut off here.
        int urlIndex = stripped.IndexOf(", url: http", StringComparison.OrdinalIgnoreCase);
        // Everything from ", url: http" onward is dropped, along with the URL itself.
        if (urlIndex >= 0)
            stripped = stripped[..urlIndex];

        // Whitespace normalization
        var collapsed = string.Join(' ', stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // If the text is empty or whitespace after stripping, the localized generic message is
        // returned so the banner is never blank.
        return collapsed.Length > 0 ? collapsed : t("turn_errorGeneric");
    }

    /// <summary>
    /// Matches any angle-bracket run as a tag, so text such as "a&lt;b&gt;c" also loses
    /// "&lt;b&gt;".
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlTag();

    // Truncate overly long Raw output down to MaxStoredToolOutputChars (above).
    public static string TruncateToolOutput(string raw)
        => raw.Length > MaxStoredToolOutputChars
            ? raw[..MaxStoredToolOutputChars] + $"\n... [truncated {raw.Length - MaxStoredToolOutputChars} chars]"
            : raw;

    // Check whether a specific media extension appears somewhere in an agent message, as a guard
    static readonly string[] MediaExtensionNeedles =
        [".png", ".jpg", ".jpeg", ".webp", ".gif", ".svg", ".bmp", ".mp4", ".mov", ".m4v", ".webm"];
    /// <summary>
    /// This is a fast substring pre-check; a match only means a full path scan is worth doing.
    /// </summary>
    public static bool ContainsMediaExtension(string text) =>
        MediaExtensionNeedles.Any(n => text.Contains(n, StringComparison.OrdinalIgnoreCase));

    // Incrementally maintain this thread's Timeline from JSON-RPC notifications.
    // Only notifications whose ThreadId matches are handled; others are ignored.
    public void ApplyNotification(string method, JsonNode? p)
    {
        // Notifications with no thread id at all are applied to this session rather than ignored.
        string? threadId = Str(p, "threadId") ?? Str(p, "thread", "id");
        if (threadId is not null && threadId != ThreadId)
            return;

        switch (method)
        {
            case "turn/started":
                LastErrorMessage = null;
                // A turn/started without a turn id still sets Running but creates no turn.
                if (Str(p, "turn", "id") is { } turnId)
                {
                    ActiveTurnId = turnId;
                    if (!TurnIds.Contains(turnId))
                        TurnIds.Add(turnId);
                    // Replace Pending Turn ("pending-{GUID}") created by user's SendMessage
                    // (AppendOptimisticUserTurn above) with the real TurnId from the server.
                    // The UI has to show the turn
                    // from the time the user starts a new thread or sends a message ("Append-only
                    // Timeline tail maintenance"). The daemon waits until
                    // thread/started -> start thread -> turn/start -> turn/started
                    // arrives before issuing the TurnId, causing the screen to be empty while the
                    // request is flying.
                    if (Turns.Count > 0 && Turns[^1].TurnId.StartsWith("pending-", StringComparison.Ordinal))
                    {
                        // Only the tail turn is checked; an older pending turn that is no longer
                        // last is never renamed.
                        Turns[^1].TurnId = turnId;
                        Turns[^1].ErrorMessage = null;
                        Turns[^1].IsStreaming = true;
                    }
                    else if (Turns.Count == 0 || Turns[^1].TurnId != turnId)
                    {
                        // Regular path: attach an empty Turn to the tail if none exist or the TurnId differs.
                        Turns.Add(new ConversationTurnModel(turnId, ""));
                    }
                }

                RunState = SessionRunState.Running;
                break;

            case "error":
                // Retryable errors are skipped so a transient failure does not overwrite the
                // banner while the server tries again.
                if (Bool(p, "willRetry") == true)
                    break;

                var serverMessage = Str(p, "error", "message");
                if (string.IsNullOrEmpty(serverMessage))
                    break;

                // Only the message is recorded; RunState stays unchanged until turn/completed or
                // MarkTurnFailed.
                LastErrorMessage = serverMessage;
                if (Turns.Count > 0)
                    Turns[^1].ErrorMessage = serverMessage;

                break;

            case "item/agentMessage/delta":
                if (Str(p, "delta") is { } delta)
                {
                    EnsureCurrentTurn();
                    Turns[^1].AssistantText += delta;
                }

                break;

            case "item/reasoning/summaryTextDelta" or "item/reasoning/textDelta":
                if (Str(p, "delta") is { } reasoningDelta)
                {
                    EnsureCurrentTurn();
                    Turns[^1].ReasoningSummary += reasoningDelta;
                }

                break;

            case "item/started":
                if (p?["item"] is { } startedItem)
                    HandleItemStarted(startedItem);
                break;

            // Deltas for unknown item ids are dropped in AppendToolOutput, which only searches the
            // tail turn.
            case "item/commandExecution/outputDelta":
                if (Str(p, "itemId") is { } itemId && Str(p, "delta") is { } outputDelta)
                    AppendToolOutput(itemId, outputDelta);
                break;

            case "item/completed":
                if (p?["item"] is { } completedItem)
                    HandleItemCompleted(completedItem);
                break;

            case "turn/diff/updated":
                if (Str(p, "diff") is { } diff)
                    LatestDiffText = diff;
                break;

            // Update the latest turn token usage ratio based on thread/tokenUsage/updated notification.
            case "thread/tokenUsage/updated":
                if (Num(p, "tokenUsage", "last", "totalTokens") is { } total
                    && Num(p, "tokenUsage", "modelContextWindow") is { } contextWindow
                    && contextWindow > 0)
                {
                    // Total is divided before multiplying and the result is capped at 100.
                    // Example: 50,000 of 200,000 gives 25.
                    ContextUsagePercent = (int)Math.Min(100, (total / contextWindow) * 100);
                }
                break;

            case "turn/completed":
                ActiveTurnId = null;
                if (Turns.Count > 0)
                {
                    Turns[^1].IsStreaming = false;
                    // Media detection runs on the full assistant text at completion, so paths
                    // split across deltas are still found.
                    DetectGeneratedMedia(Turns[^1].AssistantText);
                }

                var status = Str(p, "turn", "status") ?? "completed";
                if (status == "failed")
                {
                    RunState = SessionRunState.Failed;
                    // If the server sends no failure message, an earlier error notification's
                    // message is kept before falling back to the fixed text.
                    var turnError = Str(p, "turn", "error", "message") ?? LastErrorMessage ?? "Turn failed";
                    LastErrorMessage = turnError;
                    if (Turns.Count > 0)
                        Turns[^1].ErrorMessage = turnError;
                }
                else if (status == "interrupted")
                {
                    // An interrupted turn keeps its existing error fields untouched.
                    RunState = SessionRunState.Stopped;
                }
                else
                {
                    // Any status other than failed or interrupted, including unknown ones, counts
                    // as completed and clears the errors.
                    RunState = SessionRunState.Completed;
                    LastErrorMessage = null;
                    if (Turns.Count > 0)
                        Turns[^1].ErrorMessage = null;
                }

                break;

            case "thread/name/updated":
                var name = Str(p, "threadName") ?? Str(p, "name");
                if (!string.IsNullOrEmpty(name))
                    Title = name;

                break;

            // Some daemons echo a thread/reverted notification after thread/revert.
            // Codex's own daemon may confirm with a response only, so the caller
            // also trims the history after the response — RevertFromTurn is idempotent.
            case "thread/reverted":
                // RevertFromTurn tolerates a turn id that is already gone, so a reverted echo
                // after the caller's own trim does no harm.
                if (Str(p, "turnId") is { } revertedTurnId)
                    RevertFromTurn(revertedTurnId);
                break;
        }
    }

    public void EnqueueInteractive(PendingInteractiveRequest req)
    {
        PendingRequests.Add(req);
        // Waiting overrides Running for as long as any interactive request is still queued.
        RunState = SessionRunState.Waiting;
    }

    public void MarkInteractiveResolved(RpcRequestId id)
    {
        // All requests with an equal RPC id are removed; if none match, only the state check below
        // runs.
        PendingRequests.RemoveAll(r => r.RpcId.Equals(id));
        // With no active turn, the state is left as-is, for example Completed or Failed.
        if (PendingRequests.Count == 0 && ActiveTurnId is not null)
            RunState = SessionRunState.Running;
    }

    // Create a dummy turn if turn/started notification is lost for some reason.
    // Having a Turn be sure to exist on the tail is an important prerequisite for the subsequent Timeline handling.
    // use this to safely apply the message + tool updates.
    private void EnsureCurrentTurn()
    {
        // This only guarantees that some turn exists; it does not create a new turn when the tail
        // belongs to an earlier one.
        if (Turns.Count == 0)
            Turns.Add(new ConversationTurnModel(ActiveTurnId ?? $"turn-{Guid.NewGuid():N}", ""));
    }

    // item/started: Add a new tool entry when a new tool call( commandExecution, fileChange  ) begins.
    private void HandleItemStarted(JsonNode item)
    {
        var type = Str(item, "type");
        var toolId = Str(item, "id");
        // Items without a type or id cannot be matched on completion, so they are not tracked at
        // all.
        if (type is null || toolId is null) return;

        if (type == "commandExecution") {
            EnsureCurrentTurn();
            Turns[^1].Tools.Add(new ToolActivityItem(
                toolId,
                "command",
                CommandText(item),
                "",
                null,
                false,
                false));
            return;
        }

        if (type == "fileChange") {
            EnsureCurrentTurn();
            Turns[^1].Tools.Add(new ToolActivityItem(
                toolId,
                "fileChange",
                "",
                "",
                null,
                false,
                false));
        }
    }

    // Convert Codex commands of variable types into human-readable strings.
    // The daemon's item/started command may arrive as an array instead of a string.
    // If Str("command") is null, concatenate the command array with a space to restore it to a readable state in the UI.
    // (So the tool entry's title does not become a JSON object dump.)
    public static string CommandText(JsonNode item)
    {
        string? direct = Str(item, "command");
        if (direct is not null)
            return direct;

        // Each non-string element falls back to its JSON text; a missing array gives an empty
        // string.
        return string.Join(' ',
            Arr(item, "command")?.Select(n => Str(n) ?? n?.ToString() ?? "") ?? []);
    }

    // item/completed: Finalize the tool entry with the result: exit code, failure decision, file change list.
    private void HandleItemCompleted(JsonNode item)
    {
        var type = Str(item, "type");
        if (type == "agentMessage")
        {
            // If Codex sends the entire completed message at once without streaming deltas,
            // item/completed.agentMessage.text may be the only source for the content.
            // Some adapters do not send item/started, but deltas still update the same shared Item.
            // the second OpenCode turn had thinking/text parts before item/started, so the UI
            // remained empty forever even after the daemon's thread/read snapshot contained the message.
            if (Str(item, "text") is { } completedText)
            {
                EnsureCurrentTurn();
                // Streamed deltas take precedence; the completed text is used only when nothing
                // was streamed.
                if (Turns[^1].AssistantText.Length == 0)
                    Turns[^1].AssistantText = completedText;
                DetectGeneratedMedia(completedText);
            }
        }

        var itemId = Str(item, "id");
        // Only tools on the tail turn are matched, so a completion arriving after a new turn has
        // started is ignored.
        if (itemId is null || Turns.Count == 0) return;
        var tool = Turns[^1].Tools.FirstOrDefault(t => t.Id == itemId);
        if (tool is null) return;

        if (type == "commandExecution")
        {
            // Codex only fires outputDelta for live-streamed tools (PTY).
            // Apply the final output from item/completed to tools whose output has not yet been filled.
            if (Str(item, "aggregatedOutput") is { } aggregated && tool.OutputText.Length == 0)
                tool.OutputText = TruncateToolOutput(aggregated);
            // A missing exit code counts as 0, so only an explicit failed status marks such a tool
            // as failed.
            var exitCode = Num(item, "exitCode") ?? 0;
            tool.IsCompleted = true;
            tool.IsFailed = exitCode != 0 || Str(item, "status") == "failed";
            DetectGeneratedMedia(tool.OutputText);
        }
        else if (type == "fileChange")
        {
            var changes = Arr(item, "changes") ?? [];
            var typedChanges = changes
                .Select(CodexFileChange.FromNode)
                .OfType<CodexFileChange>()
                .ToList();
            tool.FileChanges = typedChanges;
            tool.DisplayTitle = ToolActivityItem.CleanCommandHeader(tool.RawTitle, typedChanges);
            tool.IsCompleted = true;
        }
    }

    // Delta (stdout fragment) of a command tool while it is running. aggregatedOutput is
    // usually returned in bulk on completion, but this is used to display it in real time
    // during execution; cap at MaxStoredToolOutputChars.
    private void AppendToolOutput(string itemId, string delta)
    {
        if (Turns.Count == 0) return;
        var tool = Turns[^1].Tools.FirstOrDefault(t => t.Id == itemId);
        if (tool is null) return;
        // Once the cap is reached, further deltas are dropped, which keeps the truncation marker
        // from being appended repeatedly.
        if (tool.OutputText.Length >= MaxStoredToolOutputChars) return;
        // Adding the marker can push the stored length past the cap, but the check above still
        // stops further growth.
        tool.OutputText = TruncateToolOutput(tool.OutputText + delta);
    }

    // Detection of image/video paths in agent message and tool output text.
    // Avoids adding the exact same file multiple times to the latest turn.
    public void DetectGeneratedMedia(string text)
    {
        if (Turns.Count == 0) return;
        foreach (var path in ExtractMediaPaths(text, Cwd))
        {
            // Deduplication is only within the latest turn; the same file can appear in more than
            // one turn.
            if (!Turns[^1].GeneratedMediaPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                Turns[^1].GeneratedMediaPaths.Add(path);
        }
    }

    static readonly char[] Delimiters = [' ', '\t', '\r', '\n', '`', '"', '\'', '(', ')', '[', ']', '<', '>'];

    // Enumerates existing file paths inside the workspace in text that end in an image/video extension.
    // Lines starting with "uploaded:" are skipped.
    public static IEnumerable<string> ExtractMediaPaths(string text, string? workspaceRoot)
    {
        // Text with no media extension skips the line split and tokenizing entirely.
        if (!ContainsMediaExtension(text))
            yield break;

        foreach (var line in text.Split('\n'))
        {
            // The match is case-sensitive, so "Uploaded:" lines are still scanned.
            if (line.TrimStart().StartsWith("uploaded:", StringComparison.Ordinal))
                continue;

            foreach (var token in line.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trailing sentence punctuation, including full-width CJK forms, is removed so
                // "out.png." resolves to "out.png".
                var trimmed = token.TrimEnd('.', ',', ';', ':', '!', '?', '。', '，');
                if (trimmed.Length == 0) continue;
                var ext = PathOpener.Ext(trimmed);
                bool relevant = PathOpener.InlineImageExtensions.Contains(ext)
                    || PathOpener.InlineVideoExtensions.Contains(ext);
                if (!relevant) continue;

                var reference = PathOpener.ParseReference(trimmed, workspaceRoot);
                // A path is returned only if it resolves, exists on disk and lies inside the
                // workspace root.
                if (reference is not null
                    && File.Exists(reference.ResolvedPath)
                    && PathOpener.IsInsideWorkspace(reference.ResolvedPath, workspaceRoot))
                {
                    yield return reference.ResolvedPath;
                }
            }
        }
    }
}
