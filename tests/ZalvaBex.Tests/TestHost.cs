using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Temporary homes and the built stand-ins, joined to a real AppCoordinator as the app joins them.</summary>
internal static class TestHost
{
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>The stand-in agent's apphost, copied beside the tests by the project reference.</summary>
    public static string JzPath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "jz.exe" : "jz");

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalvabex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A coordinator on fresh (or the given) homes, pointed at the stand-in agent; billing and the
    /// update feed point at a closed loopback port until a test points them at the web stand-in.
    /// </summary>
    public static AppCoordinator NewCoordinator(HomePaths? paths = null)
    {
        paths ??= new HomePaths(TempDir(), TempDir());
        // Built without the test runner's synchronization context, so posted updates run inline and
        // in order, as the coordinator documents for a context-free host.
        var runnerContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        AppCoordinator c;
        try { c = new AppCoordinator(paths); }
        finally { SynchronizationContext.SetSynchronizationContext(runnerContext); }
        c.EnvironmentOverrides["JZ_BINARY_PATH"] = JzPath;
        c.EnvironmentOverrides["CALDANO_API_URL"] = "http://127.0.0.1:9";
        c.EnvironmentOverrides["ZALVABEX_UPDATE_URL"] = "http://127.0.0.1:9/manifest.json";
        return c;
    }

    /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10_000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached in time");
            await Task.Delay(20);
        }
    }

    private static string FindRepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "ZalvaBex.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("ZalvaBex.sln not found above the test output");
    }
}
