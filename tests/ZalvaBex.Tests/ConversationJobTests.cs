/*
 * Drives an AppCoordinator and its daemon through whole conversations: start-up and catalog
 * loading from the agent home, sending a draft, tools, approvals, questions, interruption, retry
 * and rewind. Each test builds fresh homes and writes any config, skill or thread files into the
 * agent home before the coordinator starts. Each test stops the daemon in a finally block, so a
 * failed assertion does not leave the process running. Prompts carry prefixes such as run:,
 * write:, see:, grant:, elicit:, ask:, wait: and fail:. The assertions show what each one
 * produces: a command, a file change, media, an approval, a question, a long-running turn or a
 * failed turn. The helpers below turn a prompt into a finished turn, or into the pending request
 * it blocks on.
 */
using System.Text.Json.Nodes;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Issue 3 jobs 1-7 (start, send, tools, approvals, questions, stop, retry and rewind) through AppCoordinator.</summary>
public class ConversationJobTests
{
    /// <summary>
    /// Both directories are new temporary folders, so no test sees another test's config, skills or
    /// stored threads.
    /// </summary>
    private static HomePaths NewPaths() => new(TestHost.TempDir(), TestHost.TempDir());

    /// <summary>
    /// Creates the parent folders first, so nested paths such as skills/notes/SKILL.md work. A file
    /// written after start only shows up after a restart, as the lint skill in the first test
    /// shows.
    /// </summary>
    private static void WriteAgentFile(HomePaths paths, string relative, string text)
    {
        var file = Path.Combine(paths.AgentHome, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>Waits for the interactive request the turn is blocked on, as the approval/question card shows it.</summary>
    private static async Task<PendingInteractiveRequest> PendingAsync(ThreadSession s, InteractiveRequestKind kind)
    {
        // Waits until the session is Waiting and the list is non-empty. Assert.Single then fails
        // the test if more than one request is pending, so each caller expects exactly one blocked
        // request of the given kind.
        await TestHost.WaitUntil(() => s.RunState == SessionRunState.Waiting && s.PendingRequests.Count > 0);
        var req = Assert.Single(s.PendingRequests);
        Assert.Equal(kind, req.Kind);
        return req;
    }

    /// <summary>
    /// Sends the prompt, waits for the given end state and returns the newest turn. Callers pass
    /// Failed for turns that are meant to fail.
    /// </summary>
    private static async Task<ConversationTurnModel> TurnAsync(AppCoordinator c, string prompt, SessionRunState end = SessionRunState.Completed)
    {
        var s = await AgentSession.SendAsync(c, prompt);
        await AgentSession.WaitForEnd(s, end);
        return s.Turns[^1];
    }

    /// <summary>
    /// Reads the turn count back from the daemon through thread/read rather than from the session,
    /// so retry and rewind are checked against what is stored. A missing thread or field throws at
    /// the indexer.
    /// </summary>
    private static async Task<int> StoredTurnCount(AppCoordinator c, string threadId)
        => (await c.Daemon.ReadThreadAsync(threadId))!["thread"]!["turns"]!.AsArray().Count;

    /// <summary>
    /// Config sets the model, the effort and one MCP server. A skill file gives its name and
    /// description through front matter. A malformed thread file must only produce a daemon log
    /// line, not a listed thread.
    /// </summary>
    [Fact]
    public async Task StartLoadsCatalogsFromAgentHomeAndRestartUsesCustomBinary()
    {
        var paths = NewPaths();
        WriteAgentFile(paths, "config.json", """
            {"model": "zeta-coder", "model_reasoning_effort": "high",
             "mcp_servers": {"docs": {"url": "http://127.0.0.1:9/mcp"}}}
            """);
        WriteAgentFile(paths, "skills/notes/SKILL.md", "---\nname: release-notes\ndescription: Drafts release notes\n---\nBody\n");
        WriteAgentFile(paths, "threads/broken.json", "{ not json");
        var c = await AgentSession.StartedAsync(paths);
        try
        {
            Assert.True(c.IsDaemonRunning);
            Assert.StartsWith($"jz/{c.AgentVersion} ", c.Daemon.CurrentInitializeInfo!.UserAgent);
            Assert.Contains(c.Models, m => m.Model == "zeta-coder");
            Assert.Equal(("zeta-coder", "high"), (c.SelectedModel, c.SelectedEffort));
            var skill = Assert.Single(c.Skills);
            Assert.Equal(("release-notes", "Drafts release notes"), (skill.Name, skill.Description));
            Assert.Equal("docs", Assert.Single(c.McpServers).Name);
            Assert.Contains("127.0.0.1:9", c.McpServers[0].Status);
            Assert.Empty(c.Threads);
            Assert.Contains(c.DaemonLogs, l => l.Contains("broken.json"));

            // Settings > Diagnostics: a custom binary path, then restart; the new skill shows the refresh ran again.
            c.EnvironmentOverrides.Remove("JZ_BINARY_PATH");
            // The environment override from TestHost was just removed, so the path resolved next
            // can only come from this setting.
            c.SetCustomJzBinaryPath(TestHost.JzPath);
            Assert.Equal(TestHost.JzPath, c.ResolveJzBinary());
            // Written after the first start, this skill is only listed if the restart runs the
            // refresh again. The sorted names check that both skills are present.
            WriteAgentFile(paths, "skills/lint/SKILL.md", "---\nname: lint\ndescription: Lints\n---\n");
            await c.RestartDaemonAsync();
            Assert.True(c.IsDaemonRunning && c.Daemon.IsRunning);
            Assert.Null(c.BannerMessage);
            Assert.Equal(["lint", "release-notes"], c.Skills.Select(s => s.Name).Order());
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task StartWithMissingBinaryThrowsAgentBinaryNotFound()
    {
        var c = AgentSession.SignedIn();
        // The override names a file in a new empty folder, so no binary exists at that path.
        c.EnvironmentOverrides["JZ_BINARY_PATH"] = Path.Combine(TestHost.TempDir(), "jz");

        // Start must throw without leaving anything running: both the coordinator's flag and the
        // daemon's own state stay false.
        await Assert.ThrowsAsync<AgentBinaryNotFoundException>(c.StartDaemonAndRefreshAsync);
        Assert.False(c.IsDaemonRunning || c.Daemon.IsRunning);
    }

    [Fact]
    public async Task SendPromptStartsThreadStreamsReplyAndSurvivesRestart()
    {
        var paths = NewPaths();
        // A 100-token context window, so even this short exchange gives a usage percentage above
        // zero.
        WriteAgentFile(paths, "config.json", """{"model_context_window": 100}""");
        var c = await AgentSession.StartedAsync(paths);
        try
        {
            var s = await AgentSession.SendAsync(c, "Hello there");
            // Sending clears the draft, and the new thread is listed first.
            Assert.Equal("", c.DraftText);
            Assert.Equal(s.ThreadId, c.Threads[0].Id);
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            var turn = Assert.Single(s.Turns);
            Assert.Equal("Hello there", turn.UserText);
            // The reply quotes the prompt after "> ", which shows the streamed text reached the
            // turn.
            Assert.Contains("> Hello there", turn.AssistantText);
            Assert.NotEmpty(turn.ReasoningSummary);
            Assert.False(turn.IsStreaming);
            Assert.True(s.ContextUsagePercent > 0);

            // After a restart the thread is still listed, with its first prompt as preview.
            await c.RestartDaemonAsync();
            Assert.Equal("Hello there", Assert.Single(c.Threads, t => t.Id == s.ThreadId).Preview);
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task EmptyDraftIsNotSent()
    {
        var c = await AgentSession.StartedAsync();
        try
        {
            // Whitespace only: sending must create no active thread, no local session and no
            // thread on the daemon.
            c.DraftText = "   ";
            await c.SendCurrentDraftAsync();
            Assert.Null(c.ActiveThreadId);
            Assert.Empty(c.Sessions);
            Assert.Empty(await c.Daemon.ListThreadsAsync());
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task ToolsInTurnShowCommandFileChangeDiffAndMedia()
    {
        var c = await AgentSession.StartedAsync();
        try
        {
            // Full access lets the command and the write below run without an approval card. The
            // approval test relies on the default Ask mode instead.
            c.SetDefaultPermissionMode(ComposerPermissionMode.FullAccess);

            // The command prints and then exits with 3, so its tool shows the output and is both
            // completed and failed.
            var run = Assert.Single((await TurnAsync(c, "run: echo tool-out && exit 3")).Tools);
            Assert.Equal("command", run.Kind);
            Assert.Contains("tool-out", run.OutputText);
            Assert.True(run.IsCompleted && run.IsFailed);

            // The path is on the first line of the prompt and the content on the lines after it.
            // The written file ends with a newline, and the diff view shows the added line.
            var write = Assert.Single((await TurnAsync(c, "write: notes/out.txt\nline one\nline two")).Tools);
            var change = Assert.Single(write.FileChanges);
            Assert.Equal(("notes/out.txt", "add"), (change.Path, change.Kind.Type));
            Assert.Equal("line one\nline two\n", File.ReadAllText(Path.Combine(c.ActiveWorkspace, "notes", "out.txt")));
            Assert.Contains("+line two", c.CurrentDiffText);

            // The picture is created in the workspace before the prompt names it, and the
            // session's media list holds its full path.
            var picture = Path.Combine(c.ActiveWorkspace, "shot.png");
            File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47]);
            await TurnAsync(c, "see shot.png");
            Assert.Equal([picture], c.ActiveSession!.ConversationMediaPaths);
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task ApprovalsWaitForAnswerAndEachKindGetsItsShape()
    {
        var paths = NewPaths();
        // One MCP server is configured so the elicitation below has a server to name in the reply.
        WriteAgentFile(paths, "config.json", """{"mcp_servers": {"tracker": {"command": "tracker-mcp"}}}""");
        var c = await AgentSession.StartedAsync(paths);
        try
        {
            // No mode was set, so Ask is the default and each command waits for an answer.
            Assert.Equal(ComposerPermissionMode.Ask, c.PermissionMode);
            var s = await AgentSession.SendAsync(c, "run: echo approved-run");
            await c.RespondApprovalAsync(await PendingAsync(s, InteractiveRequestKind.CommandApproval), true);
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            var ran = Assert.Single(s.Turns[^1].Tools);
            Assert.Contains("approved-run", ran.OutputText);
            Assert.False(ran.IsFailed);

            await AgentSession.SendAsync(c, "run: echo never-run");
            // Declining means the command never runs: its tool is failed with empty output, yet
            // the turn still completes.
            await c.RespondApprovalAsync(await PendingAsync(s, InteractiveRequestKind.CommandApproval), false);
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            var declined = Assert.Single(s.Turns[^1].Tools);
            Assert.True(declined.IsFailed);
            Assert.Equal("", declined.OutputText);

            await AgentSession.SendAsync(c, "grant: fetch the network docs");
            await c.RespondApprovalAsync(await PendingAsync(s, InteractiveRequestKind.PermissionsApproval), true);
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            Assert.Contains("\"network\":{\"enabled\":true}", s.Turns[^1].AssistantText);
            // The workspace path is compared in its JSON-encoded form, because the reply embeds it
            // as JSON and characters such as backslashes are escaped there.
            Assert.Contains(JsonValue.Create(c.ActiveWorkspace)!.ToJsonString(), s.Turns[^1].AssistantText);

            await AgentSession.SendAsync(c, "elicit: Pick a ticket");
            // Declining an elicitation still completes the turn. The reply names the server, the
            // question and the decline.
            await c.RespondApprovalAsync(await PendingAsync(s, InteractiveRequestKind.McpElicitation), false);
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            Assert.Contains("The tracker server asked \"Pick a ticket\"; the answer was decline.", s.Turns[^1].AssistantText);
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task QuestionWaitsAndAgentGetsTheAnswer()
    {
        var c = await AgentSession.StartedAsync();
        try
        {
            // Pipes separate the question from its options.
            var s = await AgentSession.SendAsync(c, "ask: Which color? | Red | Blue");
            var req = await PendingAsync(s, InteractiveRequestKind.UserInputQuestions);
            // ParseList reads the questions array from the request params and yields the question
            // id that keys the answer below.
            var question = Assert.Single(UserQuestionPrompt.ParseList(req.Params["questions"]));
            Assert.Equal(["Red", "Blue"], question.Options!.Select(o => o.Label));

            // Answers map each question id to the chosen option labels; here one label is picked.
            await c.RespondQuestionsAsync(req, new Dictionary<string, IReadOnlyList<string>> { [question.Id] = ["Blue"] });
            await AgentSession.WaitForEnd(s, SessionRunState.Completed);
            Assert.Empty(s.PendingRequests);
            Assert.Contains("You answered \"Blue\" to \"Which color?\".", s.Turns[^1].AssistantText);
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task StopInterruptsWaitingTurn()
    {
        var c = await AgentSession.StartedAsync();
        try
        {
            // Interrupt targets the active turn, so the test waits until a turn id is set and the
            // session is Running before stopping it.
            var s = await AgentSession.SendAsync(c, "wait: 30");
            await TestHost.WaitUntil(() => s.ActiveTurnId is not null && s.RunState == SessionRunState.Running);

            await c.InterruptActiveTurnAsync();
            // An interrupted turn ends as Stopped, not Failed, with streaming off and no error
            // message.
            await AgentSession.WaitForEnd(s, SessionRunState.Stopped);
            Assert.False(s.Turns[^1].IsStreaming);
            Assert.Null(s.Turns[^1].ErrorMessage);
        }
        finally { await c.Daemon.StopAsync(); }
    }

    [Fact]
    public async Task FailedTurnShowsErrorRetryResendsAndRewindDropsTurns()
    {
        var c = await AgentSession.StartedAsync();
        try
        {
            await TurnAsync(c, "first question");
            // The text after fail: becomes the turn's error message, and the turn ends as Failed.
            var failed = await TurnAsync(c, "fail: status 429 rate_limit hit", SessionRunState.Failed);
            var s = c.ActiveSession!;
            Assert.Equal("status 429 rate_limit hit", failed.ErrorMessage);
            // ReadableErrorMessage maps this raw message to the rate-limited copy, looked up
            // through the localizer callback.
            Assert.Equal(c.Localizer.T("turn_errorRateLimited"), ThreadSession.ReadableErrorMessage(s.LastErrorMessage!, k => c.Localizer.T(k)));

            // Retry replaces the failed turn instead of adding one. Two turns remain, the last has
            // the same prompt and a new id, and the daemon also stores two.
            await c.RetryTurnAsync(failed);
            await AgentSession.WaitForEnd(s, SessionRunState.Failed);
            Assert.Equal(2, s.Turns.Count);
            Assert.Equal("fail: status 429 rate_limit hit", s.Turns[^1].UserText);
            Assert.NotEqual(failed.TurnId, s.Turns[^1].TurnId);
            Assert.Equal(s.TurnIds, [s.Turns[0].TurnId, s.Turns[1].TurnId]);
            Assert.Equal(2, await StoredTurnCount(c, s.ThreadId));

            // Rewinding to the last turn removes it, leaving only the first. The session returns
            // to Idle, and the stored thread drops to one turn.
            await c.RewindToTurnAsync(s.Turns[^1].TurnId);
            Assert.Equal("first question", Assert.Single(s.Turns).UserText);
            Assert.Equal(SessionRunState.Idle, s.RunState);
            Assert.Equal(1, await StoredTurnCount(c, s.ThreadId));
        }
        finally { await c.Daemon.StopAsync(); }
    }
}
