/*
 * Feeds ThreadSession the JSON notifications the agent sends, and hands thread/read results to
 * AppCoordinator.HydrateTurns. The tests then check the turns, run state, tools, diff, context
 * usage and media that the UI reads. Feed parses each frame and passes its method and params to
 * ApplyNotification one frame at a time, so the order of frames in a test is the order the session
 * sees. Started gives a session on thread th1 that is already inside turn t1. The error and
 * interrupt tests start from that state.
 */
using System.Text.Json.Nodes;
using ZalvaBex.Agent;
using ZalvaBex.Diagnostics;

namespace ZalvaBex.Tests;

/// <summary>Session state the UI reads, built from agent notifications (live) and from thread/read (history).</summary>
public class ThreadSessionRulesTests
{
    private static void Feed(ThreadSession s, params string[] frames)
    {
        foreach (var f in frames)
        {
            var n = JsonNode.Parse(f)!;
            s.ApplyNotification((string)n["method"]!, n["params"]);
        }
    }

    private static ThreadSession Started(string? cwd = null)
    {
        // The workspace defaults to a new temporary folder; it only matters where media files are
        // looked up.
        var s = new ThreadSession("th1", "", cwd ?? TestHost.TempDir());
        Feed(s, """{"method":"turn/started","params":{"threadId":"th1","turn":{"id":"t1","status":"inProgress"}}}""");
        return s;
    }

    [Fact]
    public void ApplyNotification_OneWholeTurn_BuildsTheTimeline()
    {
        var ws = TestHost.TempDir();
        // The reply below names shot.png, and the turn then lists the workspace copy as generated
        // media.
        File.WriteAllBytes(Path.Combine(ws, "shot.png"), [0x89, 0x50]);
        var s = new ThreadSession("th1", "", ws);
        // The optimistic turn is added before the agent answers. turn/started must give it the id
        // t1 instead of adding a second turn.
        s.AppendOptimisticUserTurn("fix a.txt");
        Feed(s, """{"method":"turn/started","params":{"threadId":"th1","turn":{"id":"t1","status":"inProgress"}}}""");
        Assert.Equal(SessionRunState.Running, s.RunState);
        Assert.Equal("t1", s.ActiveTurnId);
        Assert.Equal(new[] { "t1" }, s.TurnIds);
        var turn = Assert.Single(s.Turns); // the optimistic turn takes the real id, no second turn
        Assert.Equal(("t1", "fix a.txt", true), (turn.TurnId, turn.UserText, turn.IsStreaming));

        // The command arrives first as an argument array wrapped in a shell and later as a plain
        // string. The tool's title ends up as git status.
        Feed(s,
            """{"method":"item/reasoning/summaryTextDelta","params":{"threadId":"th1","turnId":"t1","itemId":"r1","delta":"Reading files…"}}""",
            """{"method":"item/started","params":{"threadId":"th1","turnId":"t1","item":{"type":"commandExecution","id":"c1","command":["/bin/bash","-lc","git status"]}}}""",
            """{"method":"item/commandExecution/outputDelta","params":{"threadId":"th1","turnId":"t1","itemId":"c1","delta":" M a.txt\n"}}""",
            """{"method":"item/completed","params":{"threadId":"th1","turnId":"t1","item":{"type":"commandExecution","id":"c1","command":"git status","aggregatedOutput":" M a.txt\n","exitCode":0,"status":"completed"}}}""",
            """{"method":"item/started","params":{"threadId":"th1","turnId":"t1","item":{"type":"fileChange","id":"f1","changes":[]}}}""",
            """{"method":"item/completed","params":{"threadId":"th1","turnId":"t1","item":{"type":"fileChange","id":"f1","changes":[{"path":"a.txt","kind":{"type":"update"},"diff":"@@ -1 +1 @@\n-a\n+b\n"}]}}}""",
            """{"method":"turn/diff/updated","params":{"threadId":"th1","turnId":"t1","diff":"diff --git a/a.txt b/a.txt\n"}}""",
            """{"method":"item/agentMessage/delta","params":{"threadId":"th1","turnId":"t1","itemId":"m1","delta":"Done. "}}""",
            """{"method":"item/agentMessage/delta","params":{"threadId":"th2","turnId":"x","itemId":"m9","delta":"OTHER THREAD"}}""",
            """{"method":"item/agentMessage/delta","params":{"threadId":"th1","turnId":"t1","itemId":"m1","delta":"Saved shot.png."}}""",
            """{"method":"item/completed","params":{"threadId":"th1","turnId":"t1","item":{"type":"agentMessage","id":"m1","text":"Done. Saved shot.png."}}}""",
            """{"method":"thread/tokenUsage/updated","params":{"threadId":"th1","turnId":"t1","tokenUsage":{"last":{"totalTokens":50000},"modelContextWindow":200000}}}""",
            """{"method":"turn/completed","params":{"threadId":"th1","turn":{"id":"t1","status":"completed"}}}""");

        Assert.Equal("Reading files…", turn.ReasoningSummary);
        // One delta belongs to thread th2 and must be dropped. The completed agentMessage repeats
        // the streamed text, which must not be appended again.
        Assert.Equal("Done. Saved shot.png.", turn.AssistantText); // streamed text kept, not doubled; th2 ignored
        Assert.Collection(turn.Tools,
            c => Assert.Equal(("command", "git status", " M a.txt\n", true, false),
                (c.Kind, c.DisplayTitle, c.OutputText, c.IsCompleted, c.IsFailed)),
            f =>
            {
                Assert.Equal(("a.txt", true), (f.DisplayTitle, f.IsCompleted));
                var change = Assert.Single(f.FileChanges);
                Assert.Equal(("a.txt", "update"), (change.Path, change.Kind.Type));
            });
        // LatestDiffText comes from turn/diff/updated, not from the file change's own diff.
        Assert.StartsWith("diff --git", s.LatestDiffText);
        // Usage is last.totalTokens over modelContextWindow: 50000 / 200000 = 25 percent.
        Assert.Equal(25, s.ContextUsagePercent);
        Assert.Equal(new[] { Path.Combine(ws, "shot.png") }, turn.GeneratedMediaPaths);
        Assert.Equal((SessionRunState.Completed, null, false, null),
            (s.RunState, s.ActiveTurnId, turn.IsStreaming, s.LastErrorMessage));
    }

    /// <summary>
    /// A turn error wins over an earlier error notification. Without one, that notification's
    /// message is used. If the notification was marked willRetry, its message is not kept and the
    /// generic text appears.
    /// </summary>
    [Theory]
    [InlineData("""{"threadId":"th1","error":{"message":"quota"},"willRetry":false}""", "final", "final")]
    [InlineData("""{"threadId":"th1","error":{"message":"quota"},"willRetry":false}""", null, "quota")]
    [InlineData("""{"threadId":"th1","error":{"message":"retrying"},"willRetry":true}""", null, "Turn failed")]
    public void ApplyNotification_FailedTurn_ShowsTurnErrorElseEarlierErrorElseGeneric(string error, string? turnError, string expected)
    {
        var s = Started();
        s.ApplyNotification("error", JsonNode.Parse(error));
        var turn = new JsonObject { ["id"] = "t1", ["status"] = "failed" };
        if (turnError is not null) turn["error"] = new JsonObject { ["message"] = turnError };
        s.ApplyNotification("turn/completed", new JsonObject { ["threadId"] = "th1", ["turn"] = turn });
        // A failed turn ends the run: the state is Failed and no turn stays active.
        Assert.Equal((SessionRunState.Failed, expected, null), (s.RunState, s.LastErrorMessage, s.ActiveTurnId));
        Assert.Equal((expected, false), (s.Turns[^1].ErrorMessage, s.Turns[^1].IsStreaming));
    }

    [Fact]
    public void ApplyNotification_InterruptedTurn_StopsAndKeepsCompletedTextWhenNothingStreamed()
    {
        // Nothing is streamed before the completed item, so its text becomes the answer. The
        // status interrupted maps to Stopped.
        var s = Started();
        Feed(s,
            """{"method":"item/completed","params":{"threadId":"th1","turnId":"t1","item":{"type":"agentMessage","id":"m1","text":"Partial answer"}}}""",
            """{"method":"turn/completed","params":{"threadId":"th1","turn":{"id":"t1","status":"interrupted"}}}""");
        Assert.Equal((SessionRunState.Stopped, null), (s.RunState, s.ActiveTurnId));
        Assert.Equal(("Partial answer", false), (s.Turns[^1].AssistantText, s.Turns[^1].IsStreaming));
    }

    [Fact]
    public void HydrateTurns_RebuildsSyntheticThread_AndNeverReplacesPresentTurns()
    {
        var ws = TestHost.TempDir();
        // Writes one image and one video into the workspace for the synthetic thread to refer to.
        var media = SyntheticThread.WriteMedia(ws, images: 1, videos: 1);
        // The frame is a whole response; HydrateTurns takes only its result object.
        var raw = JsonNode.Parse(SyntheticThread.BuildThreadReadFrame("th1", ws, 2, media))!["result"]!;
        var s = new ThreadSession("th1", "", ws);
        AppCoordinator.HydrateTurns(s, raw);

        Assert.Equal(new[] { "turn-0", "turn-1" }, s.TurnIds);
        Assert.Equal(SessionRunState.Completed, s.RunState);
        var first = s.Turns[0];
        Assert.Equal("Turn 0: generate assets, spreadsheets, and verify output.", first.UserText);
        Assert.StartsWith("Completed step 0", first.AssistantText);
        Assert.False(first.IsStreaming);
        Assert.Equal(3, first.Tools.Count);
        Assert.All(first.Tools, t => Assert.True(t.IsCompleted && !t.IsFailed));
        Assert.Equal("python scripts/build_assets.py --step 0", first.Tools[0].DisplayTitle);
        Assert.EndsWith("chars]", first.Tools[0].OutputText); // the 48k burst is truncated
        Assert.Empty(first.GeneratedMediaPaths);
        // Image from the third command's output, then the clip linked in the reply.
        Assert.Equal(new[] { media.Images[0], media.Videos[0] }, s.Turns[1].GeneratedMediaPaths);
        // The conversation list gathers the media of all turns, in turn order.
        Assert.Equal(new[] { media.Images[0], media.Videos[0] }, s.ConversationMediaPaths);

        // An empty turn list changes nothing: hydration never clears or replaces turns the session
        // already holds.
        AppCoordinator.HydrateTurns(s, JsonNode.Parse("""{"thread":{"turns":[]}}"""));
        Assert.Equal(2, s.Turns.Count);

        // A failed last turn comes back as Failed with its message.
        raw["thread"]!["turns"]![1]!["status"] = "failed";
        // The parsed result is edited and then hydrated into a new session, since the first
        // session would keep its present turns. The last turn's status and error then decide the
        // session's state and message.
        raw["thread"]!["turns"]![1]!["error"] = new JsonObject { ["message"] = "quota" };
        var failed = new ThreadSession("th1", "", ws);
        AppCoordinator.HydrateTurns(failed, raw);
        Assert.Equal((SessionRunState.Failed, "quota", "quota"),
            (failed.RunState, failed.LastErrorMessage, failed.Turns[^1].ErrorMessage));
    }
}
