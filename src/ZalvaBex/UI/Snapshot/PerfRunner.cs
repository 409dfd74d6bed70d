using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using ZalvaBex.Agent;
using ZalvaBex.Diagnostics;
using ZalvaBex.Protocol;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using Microsoft.UI.Xaml;

namespace ZalvaBex.UI.Snapshot;

/// <summary>
/// <c>--snapshot perf</c>: opens the window over a large synthetic thread, then times two
/// phases with <see cref="RenderProbe"/> on: a full re-render of the loaded thread, and a
/// reply streamed into it delta by delta. The report (wall time per phase, then each probe's
/// total milliseconds and count) is written as text to <c>--out</c>.
/// </summary>
public static class PerfRunner
{
    private const int Turns = 100, Images = 8, Videos = 2, ReplyChunks = 200;

    public static void Run(SnapshotOptions o)
    {
        // A throwaway home, as for the picture scenes.
        var tmp = Path.Combine(Path.GetTempPath(), "zalvabex-snapshot", Guid.NewGuid().ToString("N"));
        var home = new HomePaths(Path.Combine(tmp, "agent-home"), Path.Combine(tmp, "gui-home"));
        Directory.CreateDirectory(home.AgentHome); Directory.CreateDirectory(home.GuiHome);
        new UIStateRecord { Appearance = o.Dark ? AppearancePreference.Dark :
            AppearancePreference.Light, Locale = o.Locale }.Save(home.UiStateFile);
        var coordinator = new AppCoordinator(home)
        {
            OnExternalPathDisposition = _ => { },
            OpenUrl = _ => true,
        };
        coordinator.AuthState = new AuthState.SignedIn("perf@example.invalid");

        // The thread is loaded the way thread/read fills a selected thread.
        var workspace = Path.Combine(tmp, "workspace");
        var media = SyntheticThread.WriteMedia(workspace, Images, Videos);
        const string threadId = "th-perf";
        var frame = JsonNode.Parse(SyntheticThread.BuildThreadReadFrame(threadId, workspace, Turns, media))!;
        var name = Json.Str(frame, "result", "thread", "name") ?? threadId;
        var session = new ThreadSession(threadId, name, workspace);
        AppCoordinator.HydrateTurns(session, frame["result"]);
        coordinator.Sessions[threadId] = session;
        coordinator.Threads = [new ThreadSummaryRecord(threadId, name, Cwd: workspace,
            UpdatedAt: DateTimeOffset.UtcNow.ToUnixTimeSeconds())];
        coordinator.ActiveThreadId = threadId;

        var window = new MainWindow(coordinator, true);
        window.ResizeClient(o.Width, o.Height);
        window.Activate();
        _ = MeasureAsync(window, coordinator, session, o, tmp);
    }

    private static async Task MeasureAsync(MainWindow window, AppCoordinator c, ThreadSession session,
        SnapshotOptions o, string tempRoot)
    {
        var report = new StringBuilder();
        try
        {
            // The same settle time as a picture capture before anything is timed.
            await Task.Delay(1800);
            if (window.Content is not FrameworkElement content) throw new InvalidOperationException("no content");
            RenderProbe.Enabled = true;
            RenderProbe.TakeAndReset();

            var clock = Stopwatch.StartNew();
            c.Notify(ChangeArea.All);
            window.Shell.Flush();
            content.UpdateLayout();
            Report(report, "thread", clock.Elapsed.TotalMilliseconds);

            // Each delta takes the path a daemon notification takes: the session applies it, the
            // coordinator raises Session, the shell flushes and lays out.
            clock.Restart();
            Apply("turn/started", new JsonObject { ["turn"] = new JsonObject { ["id"] = "turn-perf" } });
            foreach (var delta in SyntheticThread.ReplyDeltas(ReplyChunks))
                Apply("item/agentMessage/delta", new JsonObject { ["delta"] = delta });
            Apply("turn/completed", new JsonObject { ["turn"] = new JsonObject { ["id"] = "turn-perf", ["status"] = "completed" } });
            Report(report, "stream", clock.Elapsed.TotalMilliseconds);

            await File.WriteAllTextAsync(o.Out, report.ToString());
            App.ExitCode = 0;

            void Apply(string method, JsonObject p)
            {
                p["threadId"] = session.ThreadId;
                var before = session.RunState;
                session.ApplyNotification(method, p);
                c.Notify(before != session.RunState ? ChangeArea.Session | ChangeArea.Threads : ChangeArea.Session);
                window.Shell.Flush();
                content.UpdateLayout();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await File.WriteAllTextAsync(o.Out + ".error.txt", ex.ToString());
            App.ExitCode = 1;
        }
        finally
        {
            RenderProbe.Enabled = false;
            try
            {
                Directory.Delete(tempRoot, true);
            }
            catch (IOException)
            {
            }
            Environment.Exit(App.ExitCode);
        }
    }

    private static void Report(StringBuilder report, string phase, double wallMs)
    {
        report.Append(CultureInfo.InvariantCulture, $"{phase}\t{wallMs:F1} ms\n");
        foreach (var (probe, (ms, count)) in RenderProbe.TakeAndReset().OrderByDescending(e => e.Value.Ms))
            report.Append(CultureInfo.InvariantCulture, $"  {probe}\t{ms:F1} ms\t{count}\n");
    }
}
