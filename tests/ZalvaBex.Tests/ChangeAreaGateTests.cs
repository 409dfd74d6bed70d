using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Each view re-renders only on its ChangeArea gate (AppShellView: sidebar and palette on Threads,
/// inspector on Inspector, media viewer on MediaViewer); the coordinator must raise that area for each change the view shows.</summary>
public class ChangeAreaGateTests
{
    [Fact]
    public async Task CoordinatorRaisesTheAreaEachViewWaitsFor()
    {
        var paths = new HomePaths(TestHost.TempDir(), TestHost.TempDir());
        var first = await AgentSession.StartedAsync(paths);
        await AgentSession.SendAsync(first, "Hello there");
        await first.Daemon.StopAsync();

        var c = AgentSession.SignedIn(paths);
        var raised = 0;
        c.Changed += a => Interlocked.Or(ref raised, (int)a);
        // Runs the call the view's handler makes, then waits for the condition and the gate's area.
        async Task Raises(ChangeArea gate, Func<Task> act, Func<bool>? done = null)
        {
            Volatile.Write(ref raised, 0);
            await act();
            await TestHost.WaitUntil(() => (done?.Invoke() ?? true) && (Volatile.Read(ref raised) & (int)gate) != 0);
        }
        Task Does(ChangeArea gate, Action act) => Raises(gate, () => { act(); return Task.CompletedTask; });
        try
        {
            // Sidebar: threads listed at start, new, renamed and deleted threads, pins, aliases, removed folders.
            await Raises(ChangeArea.Threads, c.StartDaemonAndRefreshAsync, () => c.Threads.Count == 1);
            // Opening a thread whose history is not loaded yet: its dot repaints once the run state changed.
            var hello = c.Threads[0];
            var dotRepainted = false;
            void OnChanged(ChangeArea a) => dotRepainted |= (a & ChangeArea.Threads) != 0 && c.Sessions[hello.Id].RunState == SessionRunState.Completed;
            c.Changed += OnChanged;
            await c.SelectThreadAsync(hello);
            c.Changed -= OnChanged;
            Assert.True(dotRepainted);
            c.SetDefaultPermissionMode(ComposerPermissionMode.FullAccess);
            await Does(ChangeArea.Threads, () => c.StartNewDraftThread());
            await Raises(ChangeArea.Threads, () => AgentSession.SendAsync(c, "write: notes.txt\nline"), () => c.Threads.Count == 2);
            var id = c.ActiveThreadId!;
            await Raises(ChangeArea.Threads, () => c.RenameThreadAsync(id, "Renamed"), () => c.TitleFor(c.Threads.First(t => t.Id == id)) == "Renamed");
            var folder = TestHost.TempDir();
            c.AddProjectFolder(folder);
            await Does(ChangeArea.Threads, () => c.TogglePinProjectToTop(folder));
            await Does(ChangeArea.Threads, () => c.RenameProjectAlias(folder, "Alias"));
            await Does(ChangeArea.Threads, () => c.RemoveProjectFolder(folder));
            await Does(ChangeArea.Threads, () => c.SetSearchQuery("Renamed"));
            await Raises(ChangeArea.Threads, () => c.DeleteThreadAsync(id), () => c.Threads.All(t => t.Id != id));

            // Inspector: tab switch, the diff of a turn, terminal output.
            await Does(ChangeArea.Inspector, () => c.SetInspector(true, InspectorTab.Terminal));
            await Raises(ChangeArea.Inspector, () => AgentSession.SendAsync(c, "write: more.txt\nplus"), () => c.CurrentDiffText.Contains("+plus"));
            await Raises(ChangeArea.Inspector, () => c.SendTerminalLineAsync("echo term-out"), () => c.TerminalOutput.Contains("term-out"));

            // Media viewer: open, step, close.
            foreach (var name in new[] { "a.png", "b.png" }) File.WriteAllBytes(Path.Combine(c.ActiveWorkspace, name), [0x89, 0x50, 0x4E, 0x47]);
            var s = await AgentSession.SendAsync(c, "see a.png b.png");
            await TestHost.WaitUntil(() => s.ConversationMediaPaths.Count == 2);
            await Does(ChangeArea.MediaViewer, () => c.OpenMediaViewer(s.ConversationMediaPaths[0]));
            await Does(ChangeArea.MediaViewer, () => c.StepMediaViewer(1));
            Assert.Equal(1, c.MediaViewerIndex);
            await Does(ChangeArea.MediaViewer, c.CloseMediaViewer);
            Assert.False(c.MediaViewerOpen);
        }
        finally { await c.Daemon.StopAsync(); }
    }
}
