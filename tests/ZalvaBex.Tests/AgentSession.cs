using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>A signed-in coordinator on the stand-in agent, as the app is after sign-in and start.</summary>
internal static class AgentSession
{
    /// <summary>Writes the files sign-in leaves (auth.json, caldano-account.json), then makes the coordinator.</summary>
    public static AppCoordinator SignedIn(HomePaths? paths = null)
    {
        paths ??= new HomePaths(TestHost.TempDir(), TestHost.TempDir());
        Directory.CreateDirectory(paths.AgentHome);
        File.WriteAllText(paths.AuthJsonFile, """{"OPENAI_API_KEY": "sk-test"}""");
        File.WriteAllText(paths.CaldanoAccountFile, """{"username": "tester"}""");
        return TestHost.NewCoordinator(paths);
    }

    /// <summary>A signed-in coordinator with the agent started and its catalogs loaded.</summary>
    public static async Task<AppCoordinator> StartedAsync(HomePaths? paths = null)
    {
        var c = SignedIn(paths);
        await c.StartDaemonAndRefreshAsync();
        return c;
    }

    /// <summary>Types the prompt into the composer and sends it; returns the active session.</summary>
    public static async Task<ThreadSession> SendAsync(AppCoordinator c, string prompt)
    {
        c.DraftText = prompt;
        await c.SendCurrentDraftAsync();
        return c.ActiveSession ?? throw new InvalidOperationException("no active session after send");
    }

    /// <summary>Waits until the session's turn has ended (no active turn) in the given run state.</summary>
    public static Task WaitForEnd(ThreadSession s, SessionRunState state)
        => TestHost.WaitUntil(() => s.RunState == state && s.ActiveTurnId is null);
}
