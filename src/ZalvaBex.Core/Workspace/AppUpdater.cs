using System.Diagnostics;

namespace ZalvaBex.Workspace;

/// <summary>When the app checks for updates by itself, and how a staged installer is run.</summary>
public static class AppUpdater
{
    /// <summary>
    /// Whether the background loop that checks every four hours starts: it does in an installed app,
    /// and not in a development build (run from a source checkout, which has ZalvaBex.sln above it)
    /// unless ZALVABEX_UPDATE_URL points it at a feed. The one check at start runs either way.
    /// </summary>
    public static bool ShouldRunAutomaticChecks(string appBaseDir, Dictionary<string, string> env)
    {
        if (env.GetValueOrDefault("ZALVABEX_UPDATE_URL") is { Length: > 0 }) return true;
        for (var dir = new DirectoryInfo(appBaseDir); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "ZalvaBex.sln"))) return false;
        return true;
    }

    /// <summary>
    /// Starts the installer silently (a Win32Exception when it cannot start), and a watcher that
    /// starts the app again once the installer has exited.
    /// </summary>
    public static void LaunchSilentInstallAndRelaunch(string installerPath, string appExePath)
    {
        var msi = installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        var installer = msi
            ? new ProcessStartInfo("msiexec") { ArgumentList = { "/i", installerPath, "/quiet", "/norestart" } }
            : new ProcessStartInfo(installerPath) { ArgumentList = { "/S" } };
        installer.UseShellExecute = false;
        using var process = Process.Start(installer)
            ?? throw new System.ComponentModel.Win32Exception("The installer did not start.");

        var watcher = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("powershell") { ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command",
                $"Wait-Process -Id {process.Id} -ErrorAction SilentlyContinue; Start-Process -FilePath '{appExePath.Replace("'", "''")}'" } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c",
                $"while kill -0 {process.Id} 2>/dev/null; do sleep 1; done; exec \"$0\"", appExePath } };
        watcher.UseShellExecute = false;
        watcher.CreateNoWindow = true;
        Process.Start(watcher)?.Dispose();
    }
}
