/*
 * Exercises the workspace-facing parts of AppCoordinator against a real agent daemon started
 * through AgentSession: reopening threads after a relaunch, sidebar titles and folders, composer
 * options, the inspector, desktop notifications and instruction files. Most tests start a
 * coordinator and send prompts such as wait:, run:, fail: and ask:, which the agent acts on. They
 * wait for the session's run state, then assert on both the coordinator's state and what the
 * daemon returns from ListThreadsAsync. Each daemon test stops the daemon at its end; the
 * instructions test uses a bare coordinator and never starts one.
 */
using System.Diagnostics;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Issue 3 jobs 8 to 13 (threads, sidebar, composer, inspector, notifications, instructions) through AppCoordinator.</summary>
public class WorkspaceJobTests
{
    /// <summary>
    /// Stands in for the desktop notifier and records every payload; Posts is locked both when a
    /// payload is added and when the notifications test copies it, so the copy never overlaps a
    /// write.
    /// </summary>
    private sealed class RecordingNotifier : IDesktopNotifier
    {
        public List<DesktopNotificationPayload> Posts { get; } = [];
        public void Post(DesktopNotificationPayload payload) { lock (Posts) Posts.Add(payload); }
    }

    /// <summary>
    /// Sends the prompt through AgentSession and waits for Completed, returning the session so its
    /// thread id and turns can be checked.
    /// </summary>
    private static async Task<ThreadSession> SendAndCompleteAsync(AppCoordinator c, string prompt)
    {
        var s = await AgentSession.SendAsync(c, prompt);
        await AgentSession.WaitForEnd(s, SessionRunState.Completed);
        return s;
    }

    /// <summary>
    /// Runs git synchronously in dir and fails the test on any nonzero exit code.
    /// </summary>
    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var git = Process.Start(psi)!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }

    [Fact]
    public async Task OpenThread_AfterRelaunch_HydratesHistoryAndSwitchesToItsFolder()
    {
        // The first coordinator records a thread in a project folder, then stops its daemon to
        // stand for quitting the app.
        var first = await AgentSession.StartedAsync();
        var folder = TestHost.TempDir();
        first.AddProjectFolder(folder);
        var sent = await SendAndCompleteAsync(first, "hello from the first run");
        await first.Daemon.StopAsync();

        // A second coordinator on the same HomePaths plays the relaunch; switching to the general
        // workspace first shows that selecting the thread moves the active workspace back to its
        // folder.
        var c = await AgentSession.StartedAsync(first.Paths);
        c.UseGeneralWorkspace();
        await c.SelectThreadByIdAsync(sent.ThreadId);

        Assert.Equal(sent.ThreadId, c.ActiveThreadId);
        // Compared in normalized form, the form the coordinator's ActiveWorkspace is expected to
        // hold.
        Assert.Equal(AppCoordinator.NormalizePath(folder), c.ActiveWorkspace);
        var turn = Assert.Single(c.ActiveSession!.Turns);
        // The history comes back from the daemon: one turn with the same user and assistant text
        // as in the first run.
        Assert.Equal(("hello from the first run", sent.Turns[0].AssistantText), (turn.UserText, turn.AssistantText));
        Assert.Equal(SessionRunState.Completed, c.ActiveSession.RunState);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task UnknownThreadIdSelectsNothing()
    {
        var c = await AgentSession.StartedAsync();

        // An unknown id leaves no active thread, opens no session and raises no banner.
        await c.SelectThreadByIdAsync("no-such-thread");

        Assert.Null(c.ActiveThreadId);
        Assert.Empty(c.Sessions);
        Assert.Null(c.BannerMessage);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task Sidebar_AutoTitleStickyRenameSearchFoldersAndDelete()
    {
        var c = await AgentSession.StartedAsync();
        var alpha = TestHost.TempDir();
        c.AddProjectFolder(alpha);
        var titled = await SendAndCompleteAsync(c, "please explain how rainbows form in the sky");
        // Auto-titling starts in the background after the first turn; waiting until AutoTitleTask
        // is replaced avoids awaiting the already completed placeholder.
        await TestHost.WaitUntil(() => c.AutoTitleTask != Task.CompletedTask);
        await c.AutoTitleTask;
        // The prompt comes back capitalized and shortened: "please explain how rainbows form in
        // the sky" becomes "Please explain how rainbows form in", both locally and as the daemon's
        // stored name.
        Assert.Equal("Please explain how rainbows form in", c.TitleFor(c.Threads.Single(t => t.Id == titled.ThreadId)));
        Assert.Equal("Please explain how rainbows form in", (await c.Daemon.ListThreadsAsync()).Single(t => t.Id == titled.ThreadId).Name);

        // Renamed by hand while its first turn runs: the automatic title never replaces it.
        c.StartNewDraftThread(c.GeneralProjectPath);
        // Keeping the current AutoTitleTask lets the test prove that no new title job starts for
        // the renamed thread.
        var before = c.AutoTitleTask;
        // "wait: 1" keeps the first turn running long enough for the rename to happen before the
        // turn completes.
        var renamed = await AgentSession.SendAsync(c, "wait: 1");
        await c.RenameThreadAsync(renamed.ThreadId, "My own name");
        await AgentSession.WaitForEnd(renamed, SessionRunState.Completed);
        // The agent holds the name; its reply also comes after the turn's completion was handled.
        Assert.Equal("My own name", (await c.Daemon.ListThreadsAsync()).Single(t => t.Id == renamed.ThreadId).Name);
        // The same task instance means no automatic title was attempted for this thread.
        Assert.Same(before, c.AutoTitleTask);
        Assert.Equal("My own name", c.TitleFor(c.Threads.Single(t => t.Id == renamed.ThreadId)));

        // Search is trimmed and case-insensitive: "  OWN name " matches "My own name" and not the
        // rainbow title.
        c.SetSearchQuery("  OWN name ");
        Assert.Equal([renamed.ThreadId], c.FilteredThreads.Select(t => t.Id));
        c.SetSearchQuery("");
        // The titled thread belongs to alpha, while the renamed one was started in the general
        // project.
        Assert.Equal([titled.ThreadId], c.ThreadsInFolder(alpha).Select(t => t.Id));
        Assert.Equal([renamed.ThreadId], c.GeneralThreads.Select(t => t.Id));

        var beta = TestHost.TempDir();
        c.AddProjectFolder(beta);
        // The pinned folder sorts ahead of the earlier-added alpha; the alias changes only alpha's
        // display name.
        c.TogglePinProjectToTop(beta);
        c.RenameProjectAlias(alpha, "Alpha");
        Assert.Equal([AppCoordinator.NormalizePath(beta), AppCoordinator.NormalizePath(alpha)], c.SortedProjectFolders);
        Assert.Equal("Alpha", c.ProjectDisplayName(alpha));
        // Removing a folder drops it from the sorted list and moves its thread into the general
        // list, which then holds both threads.
        c.RemoveProjectFolder(alpha);
        Assert.Equal([AppCoordinator.NormalizePath(beta)], c.SortedProjectFolders);
        Assert.Equal(2, c.GeneralThreads.Count);

        // Deletion must remove the thread both from the coordinator and from the daemon.
        await c.DeleteThreadAsync(renamed.ThreadId);
        Assert.DoesNotContain(c.Threads, t => t.Id == renamed.ThreadId);
        Assert.DoesNotContain(await c.Daemon.ListThreadsAsync(), t => t.Id == renamed.ThreadId);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task Composer_AttachmentsSearchModelAndPermissionModeGoWithTheTurn()
    {
        // Separate temporary homes for the agent and the GUI; the SKILL.md front matter under
        // AgentHome/skills is what the single expected entry in Skills comes from.
        var paths = new HomePaths(TestHost.TempDir(), TestHost.TempDir());
        var skillDir = Path.Combine(paths.AgentHome, "skills", "tidy");
        Directory.CreateDirectory(skillDir);
        File.WriteAllText(Path.Combine(skillDir, "SKILL.md"), "---\nname: tidy\ndescription: Tidies code\n---\n");
        var ws = TestHost.TempDir();
        var file = Path.Combine(ws, "src", "alpha.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Two lines, which the reply reports as "2 line(s)".
        File.WriteAllText(file, "a\nb\n");
        File.WriteAllText(Path.Combine(ws, "readme.md"), "x");
        var c = await AgentSession.StartedAsync(paths);
        c.AddProjectFolder(ws);

        // The fuzzy query "alp" matches only src/alpha.txt, not readme.md.
        await c.UpdateFuzzyFileSearchAsync("alp");
        Assert.Equal(file, Assert.Single(c.FileSearchMatches).ResolvedPath);

        // Chosen in the composer of a new draft, before the first send.
        var model = c.Models[0].Model;
        // Model, effort and permission mode chosen on the draft must carry over to the thread the
        // send creates.
        c.SelectModel(model, "high");
        c.SetPermissionMode(ComposerPermissionMode.FullAccess);
        c.AttachFile(file);
        c.AttachSkill(Assert.Single(c.Skills));
        var s = await SendAndCompleteAsync(c, "look at these");
        // The reply names the attached skill and file, and the attachments are cleared once the
        // turn has been sent.
        Assert.Contains("Skill: tidy", s.Turns[0].AssistantText);
        Assert.Contains($"File: {file} (2 line(s))", s.Turns[0].AssistantText);
        Assert.Empty(c.AttachedFiles);
        var agentThread = (await c.Daemon.ListThreadsAsync()).Single(t => t.Id == s.ThreadId);
        Assert.Equal((model, "high"), (agentThread.Model, agentThread.ReasoningEffort));
        // The choices are also persisted: the selected model, the effort per model, and the
        // permission mode keyed by the new thread id and stored as fullAccess.
        var saved = UIStateRecord.Load(c.Paths.UiStateFile);
        Assert.Equal((model, "high", "fullAccess"), (saved.SelectedModel, saved.ModelReasoningEfforts[model], saved.ThreadPermissionModes[s.ThreadId]));

        // Full access goes as approval policy "never": the command runs without asking.
        await AgentSession.SendAsync(c, "run: echo composer-ok");
        // Stops waiting on either an approval request (Waiting) or a finished turn with no active
        // turn id, so the test cannot hang if approval is asked; the next line then requires that
        // it completed without asking.
        await TestHost.WaitUntil(() => s.RunState == SessionRunState.Waiting || (s.RunState == SessionRunState.Completed && s.ActiveTurnId is null));
        Assert.Equal(SessionRunState.Completed, s.RunState);
        Assert.Contains("composer-ok", s.Turns[1].Tools.Single().OutputText);

        // Changing the default leaves the current thread's mode alone; only a new draft picks up
        // AutoEdit.
        c.SetDefaultPermissionMode(ComposerPermissionMode.AutoEdit);
        Assert.Equal(ComposerPermissionMode.FullAccess, c.PermissionMode);
        c.StartNewDraftThread();
        Assert.Equal(ComposerPermissionMode.AutoEdit, c.PermissionMode);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task Inspector_GitDiffPreviewNoticesMediaViewerAndTerminal()
    {
        // A one-commit repository whose a.txt is then changed, so the working tree diff has one
        // replaced line; name and email are passed with -c so the commit works without any global
        // git setup.
        var repo = TestHost.TempDir();
        Git(repo, "init", "-q");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one\n");
        Git(repo, "add", ".");
        Git(repo, "-c", "user.name=t", "-c", "user.email=t@example.invalid", "commit", "-qm", "init");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "two\n");
        // tool.exe exists so a chat link to it can be classified as launchable.
        File.WriteAllBytes(Path.Combine(repo, "tool.exe"), [(byte)'M', (byte)'Z', 0, 0]);
        string[] shots = [Path.Combine(repo, "one.png"), Path.Combine(repo, "two.png")];
        // Two small image files for the media viewer; only their presence and order matter.
        foreach (var shot in shots) File.WriteAllBytes(shot, [0x89, 0x50]);
        var c = await AgentSession.StartedAsync();
        var external = new List<PathOpenDisposition>();
        c.OnExternalPathDisposition = external.Add;
        c.AddProjectFolder(repo);

        // Opening the changes inspector loads the working tree diff, which is also the diff
        // currently shown.
        await c.OpenTurnChangesInspectorAsync();
        Assert.Equal((true, InspectorTab.Changes), (c.InspectorOpen, c.InspectorTab));
        Assert.Contains("-one\n+two\n", c.WorkingTreeDiff);
        Assert.Equal(c.WorkingTreeDiff, c.CurrentDiffText);

        // Previewing a file switches to the Files tab and loads its current text.
        c.SelectWorkspaceFileForPreview(Path.Combine(repo, "a.txt"));
        Assert.Equal((InspectorTab.Files, "two\n"), (c.InspectorTab, c.PreviewTextContent));
        // A link to an executable is not run: a notice key is set and the external handler
        // receives exactly one RevealedInsteadOfExecuting disposition.
        c.HandleChatFileLink("tool.exe");
        Assert.Equal("inspector_execBlockedNotice", c.PreviewNoticeKey);
        Assert.IsType<PathOpenDisposition.RevealedInsteadOfExecuting>(Assert.Single(external));
        // A link to a missing file is reported through the banner, naming the file.
        c.HandleChatFileLink("gone.txt");
        Assert.Contains("gone.txt", c.BannerMessage);

        // After both images go out as attachments, a link to the second opens the viewer on both
        // items at index 1.
        foreach (var shot in shots) c.AttachFile(shot);
        await SendAndCompleteAsync(c, "look at these shots");
        c.HandleChatFileLink("two.png");
        Assert.Equal(shots, c.MediaViewerItems);
        Assert.Equal(1, c.MediaViewerIndex);
        // Stepping back twice from index 1 stops at 0 instead of wrapping to the last item.
        c.StepMediaViewer(-1);
        c.StepMediaViewer(-1);
        Assert.Equal(0, c.MediaViewerIndex);
        c.CloseMediaViewer();
        Assert.False(c.MediaViewerOpen);

        await c.StartWorkspaceTerminalAsync();
        Assert.True(c.TerminalRunning);
        // Shell arithmetic makes the output "term-42" differ from the typed line, so finding it
        // proves the command ran rather than that the input was echoed.
        await c.SendTerminalLineAsync("echo term-$((40+2))");
        await TestHost.WaitUntil(() => c.TerminalOutput.Contains("term-42"));
        await c.StopWorkspaceTerminalAsync();
        Assert.False(c.TerminalRunning);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task Notifications_PostCompletedFailedQuestionAndApprovalWhileInactive()
    {
        // The app is reported inactive and notifications are enabled, so each event in this run is
        // expected to post.
        var c = await AgentSession.StartedAsync();
        var notes = new RecordingNotifier();
        c.Notifier = notes;
        c.IsAppActive = () => false;
        c.SetNotificationsEnabled(true);

        var s = await SendAndCompleteAsync(c, "hello there");
        await AgentSession.SendAsync(c, "fail: disk is full");
        await AgentSession.WaitForEnd(s, SessionRunState.Failed);
        // The ask: prompt raises one pending question; the answer is keyed by the id read from the
        // first entry of the request's questions parameter.
        await AgentSession.SendAsync(c, "ask: Which color? | red | blue");
        await TestHost.WaitUntil(() => s.PendingRequests.Count == 1);
        var question = s.PendingRequests[0];
        await c.RespondQuestionsAsync(question, new Dictionary<string, IReadOnlyList<string>>
        {
            [Json.Str(question.Params["questions"]![0], "id")!] = ["red"],
        });
        await AgentSession.WaitForEnd(s, SessionRunState.Completed);
        // Here run: waits for approval, which arrives as a pending request and is granted.
        await AgentSession.SendAsync(c, "run: echo ok");
        await TestHost.WaitUntil(() => s.PendingRequests.Count == 1);
        await c.RespondApprovalAsync(s.PendingRequests[0], true);
        await AgentSession.WaitForEnd(s, SessionRunState.Completed);

        DesktopNotificationPayload[] posts;
        lock (notes.Posts) posts = [.. notes.Posts];
        // Six posts in event order: each completed turn, the failure, the question and the
        // approval, all for the same thread.
        Assert.Equal(
        [
            DesktopNotificationCategory.TurnCompleted, DesktopNotificationCategory.TurnFailed,
            DesktopNotificationCategory.InputNeeded, DesktopNotificationCategory.TurnCompleted,
            DesktopNotificationCategory.ApprovalNeeded, DesktopNotificationCategory.TurnCompleted,
        ], posts.Select(p => p.Category));
        Assert.All(posts, p => Assert.Equal(s.ThreadId, p.ThreadId));
        // A completed turn's body contains the prompt text, while a failure's body is exactly its
        // failure message.
        Assert.Contains("hello there", posts[0].Body);
        Assert.Equal("disk is full", posts[1].Body);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public void Instructions_ProjectScopeFollowsTheActiveFolder_GlobalScopeWritesTheAgentHome()
    {
        // A coordinator without a daemon is enough, since instructions are read and written as
        // files.
        var c = TestHost.NewCoordinator();
        var project = TestHost.TempDir();
        File.WriteAllText(Path.Combine(project, "AGENTS.md"), "# Rules\n");
        c.AddProjectFolder(project);
        c.OpenSettings(SettingsTab.Instructions);

        // Project scope reads AGENTS.md from the active folder, and saving writes the edited text
        // back.
        c.SetInstructionsScope(InstructionsScope.Project);
        Assert.Equal((true, "# Rules\n"), (c.InstructionsExists, c.InstructionsContent));
        c.InstructionsContent += "Use tabs.\n";
        c.CreateOrSaveInstructions();
        Assert.Equal("# Rules\nUse tabs.\n", File.ReadAllText(Path.Combine(project, "AGENTS.md")));

        // The newly added folder becomes the active one; it has no AGENTS.md, so the editor is
        // empty and reports no file.
        c.AddProjectFolder(TestHost.TempDir());
        Assert.Equal((false, false, ""), (c.InstructionsExists, c.CurrentFolderHasAgentsMd, c.InstructionsContent));

        // Global scope writes the agent home's AGENTS.md, creating it with a default heading when
        // it does not exist.
        c.SetInstructionsScope(InstructionsScope.Global);
        c.CreateOrSaveInstructions();
        Assert.Equal("# Project Instructions\n\n", File.ReadAllText(c.Paths.GlobalAgentsMdFile));
        Assert.True(c.InstructionsExists);
    }
}
