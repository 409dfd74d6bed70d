/*
 * Drives the coordinator's update flow end to end against a release feed served by a WebStub
 * process started with --releases over a temporary directory. Each test writes installer files
 * named by version and target triple into that directory, points the coordinator at the feed's
 * manifest through an environment override, and calls CheckForUpdatesAsync. Connect records each
 * distinct UpdateState the coordinator passes through, so whole sequences can be asserted. The
 * restart tests then go on to RequestRestartToUpdate and ExecuteRestartToUpdateAsync, and the last
 * two check when automatic checks are allowed to run at all.
 */
using System.Security.Cryptography;
using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Issue 6: update check, download, verify and restart, against the release feed of stubs/web.</summary>
public class UpdateJobTests
{
    /// <summary>
    /// Installer names embed the triple UpdateService reports for this machine, so the files
    /// written to the release directory match the platform the check runs on.
    /// </summary>
    private static readonly string Triple = UpdateService.CurrentTargetTriple();

    /// <summary>A coordinator pointed at the feed; every UpdateState it passes through is recorded.</summary>
    private static (AppCoordinator C, List<UpdateState> States) Connect(WebStub web)
    {
        var c = TestHost.NewCoordinator();
        // The override applies to this coordinator only and aims its update checks at the stub's
        // manifest.
        c.EnvironmentOverrides["ZALVABEX_UPDATE_URL"] = web.BaseUrl + "/manifest.json";
        var states = new List<UpdateState>();
        // Compared by reference, not by record equality: repeated Changed events for the same
        // state object add nothing, while two separately created states with equal values are both
        // kept.
        c.Changed += _ => { if (states.Count == 0 || !ReferenceEquals(states[^1], c.UpdateState)) states.Add(c.UpdateState); };
        return (c, states);
    }

    /// <summary>The current version with its third part moved by <paramref name="by"/>.</summary>
    private static string Bump(string current, int by)
    {
        var v = Version.Parse(current);
        // Build is -1 when the version has only two parts, so Math.Max treats it as 0, and any
        // revision part is dropped; for example 1.4.7 with by = -1 gives 1.4.6, and 1.4 with by =
        // 1 gives 1.4.1.
        return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build) + by}";
    }

    /// <summary>
    /// The restart test passes "sh" here so the downloaded installer is a shell script it can
    /// inspect.
    /// </summary>
    private static string Installer(string dir, string version, string ext = "exe")
        => Path.Combine(dir, $"ZalvaBex-{version}-{Triple}.{ext}");

    /// <summary>
    /// Returns an empty array when GuiHome/updates was never created, so a check that staged
    /// nothing needs no special case.
    /// </summary>
    private static string[] Staged(AppCoordinator c)
        => Directory.Exists(Path.Combine(c.Paths.GuiHome, "updates")) ? Directory.GetFiles(Path.Combine(c.Paths.GuiHome, "updates")) : [];

    [Fact]
    public async Task ManualCheckWithNothingNewerIsUpToDate()
    {
        var releases = TestHost.TempDir();
        using var web = new WebStub("--releases", releases);
        var (c, states) = Connect(web);
        // Only the current version and one below it are published, so the feed has nothing newer
        // to offer.
        File.WriteAllText(Installer(releases, c.CurrentAppVersion), "same");
        File.WriteAllText(Installer(releases, Bump(c.CurrentAppVersion, -1)), "older");

        await c.CheckForUpdatesAsync(true);

        // Exactly two states, Checking then UpToDate, with no Downloading in between.
        Assert.Equal([new UpdateState.Checking(), new UpdateState.UpToDate()], states);
        Assert.Empty(Staged(c));
    }

    [Fact]
    public async Task ManualCheckDownloadsVerifiesAndStagesANewerVersion()
    {
        var releases = TestHost.TempDir();
        using var web = new WebStub("--releases", releases);
        var (c, states) = Connect(web);
        var newer = Bump(c.CurrentAppVersion, 1);
        // 300 000 random bytes give the download room for several progress reports and make the
        // byte-for-byte comparison of the staged copy meaningful.
        File.WriteAllBytes(Installer(releases, newer), RandomNumberGenerator.GetBytes(300_000));

        await c.CheckForUpdatesAsync(true);

        var ready = Assert.IsType<UpdateState.ReadyToRestart>(states[^1]);
        Assert.Equal(newer, ready.Version);
        // The staged installer must sit directly in GuiHome/updates, the folder Staged inspects.
        Assert.Equal(Path.Combine(c.Paths.GuiHome, "updates"), Path.GetDirectoryName(ready.InstallerPath));
        Assert.Equal(File.ReadAllBytes(Installer(releases, newer)), File.ReadAllBytes(ready.InstallerPath));
        Assert.IsType<UpdateState.Checking>(states[0]);
        var progress = states.OfType<UpdateState.Downloading>().ToList();
        Assert.All(progress, d => Assert.Equal(newer, d.Version));
        // More than two Downloading states, the first at exactly 0 and the last at exactly 1, so
        // at least one intermediate progress value is reported.
        Assert.True(progress.Count > 2 && progress[0].Progress == 0 && progress[^1].Progress == 1);
        // Verifying comes right before ReadyToRestart, so verification follows the completed
        // download.
        Assert.Equal(new UpdateState.Verifying(newer), states[^2]);
    }

    [Fact]
    public async Task ATamperedInstallerFailsAndLeavesNothingReady()
    {
        var releases = TestHost.TempDir();
        using var web = new WebStub("--releases", releases);
        var (c, states) = Connect(web);
        var installer = Installer(releases, Bump(c.CurrentAppVersion, 1));
        File.WriteAllText(installer, "genuine installer");
        // The manifest is published with the genuine file's hash; the file is changed afterwards.
        using (var http = new HttpClient())
            File.WriteAllText(Path.Combine(releases, "manifest.json"), await http.GetStringAsync(web.BaseUrl + "/manifest.json"));
        // Appending after the manifest was saved makes the served file's hash differ from the
        // published one.
        File.AppendAllText(installer, " with something added");

        await c.CheckForUpdatesAsync(true);

        // The failure is tied to verification: Verifying was reached, ReadyToRestart never was,
        // and no file is left in the updates folder.
        Assert.IsType<UpdateState.Failed>(c.UpdateState);
        Assert.Contains(states, s => s is UpdateState.Verifying);
        Assert.DoesNotContain(states, s => s is UpdateState.ReadyToRestart);
        Assert.Empty(Staged(c));
    }

    [Fact]
    public async Task RestartWhileAConversationRunsAsksFirstThenStopsTheAgentAndRunsTheInstaller()
    {
        var dir = TestHost.TempDir();
        var releases = TestHost.TempDir();
        using var web = new WebStub("--releases", releases);
        var (c, _) = Connect(web);
        // A signed-in session with a running daemon and a "wait: 5" turn keeps a conversation
        // active, which is what makes the restart ask for confirmation.
        c.AuthState = new AuthState.SignedIn("tester");
        await c.StartDaemonAndRefreshAsync();
        c.DraftText = "wait: 5";
        await c.SendCurrentDraftAsync();
        await TestHost.WaitUntil(() => c.HasRunningConversation);

        // The installer records its arguments; the app, started again after it, leaves a mark.
        File.WriteAllText(Installer(releases, Bump(c.CurrentAppVersion, 1), "sh"), $"#!/bin/sh\necho \"$@\" > '{dir}/installer-args'\n");
        // The app path is pointed at a script so the relaunch after the installer can be observed.
        c.AppExePath = Path.Combine(dir, "app.sh");
        File.WriteAllText(c.AppExePath, $"#!/bin/sh\ntouch '{dir}/relaunched'\n");
        await c.CheckForUpdatesAsync(true);
        var ready = Assert.IsType<UpdateState.ReadyToRestart>(c.UpdateState);
        // A downloaded file has no execute bit here; on Windows an .exe runs as it is.
        if (!OperatingSystem.IsWindows())
            foreach (var script in (string[])[ready.InstallerPath, c.AppExePath])
                File.SetUnixFileMode(script, File.GetUnixFileMode(script) | UnixFileMode.UserExecute);
        // Counts ExitRequested events to show the app asks to exit only once the restart is
        // confirmed.
        var exits = 0;
        c.ExitRequested += () => exits++;

        // With a conversation running, the request only raises the confirmation flag; nothing
        // exits yet.
        c.RequestRestartToUpdate();
        Assert.True(c.ConfirmUpdateWhileRunning);
        Assert.Equal(0, exits);

        // Confirming clears the flag, stops the daemon, requests exit exactly once and starts the
        // installer, whose run leads to the relaunch mark.
        await c.ExecuteRestartToUpdateAsync();
        Assert.False(c.ConfirmUpdateWhileRunning);
        Assert.False(c.IsDaemonRunning);
        Assert.Equal(1, exits);
        await TestHost.WaitUntil(() => File.Exists(Path.Combine(dir, "relaunched")));
        // The installer is started with /S as its only argument.
        Assert.Equal("/S", File.ReadAllText(Path.Combine(dir, "installer-args")).Trim());
    }

    [Fact]
    public async Task AnInstallerThatCannotStartShowsABannerAndTheAppStays()
    {
        var releases = TestHost.TempDir();
        using var web = new WebStub("--releases", releases);
        var (c, _) = Connect(web);
        File.WriteAllText(Installer(releases, Bump(c.CurrentAppVersion, 1)), "installer");
        await c.CheckForUpdatesAsync(true);
        var ready = Assert.IsType<UpdateState.ReadyToRestart>(c.UpdateState);
        // Removing the staged file makes starting the installer fail.
        File.Delete(ready.InstallerPath);
        var exits = 0;
        c.ExitRequested += () => exits++;

        // No conversation is running here, so the request goes straight to launching without
        // asking for confirmation.
        c.RequestRestartToUpdate();

        // The failure surfaces asynchronously through BannerMessage, hence the wait; afterwards
        // the app has not exited and the same ReadyToRestart state is kept.
        await TestHost.WaitUntil(() => c.BannerMessage is not null);
        Assert.False(c.ConfirmUpdateWhileRunning);
        Assert.Equal(0, exits);
        Assert.Equal(ready, c.UpdateState);
    }

    [Fact]
    public void AutomaticChecksRunInAnInstalledApp()
        => Assert.True(AppUpdater.ShouldRunAutomaticChecks(TestHost.TempDir(), []));

    [Fact]
    public void AutomaticChecksSkipASourceCheckoutUnlessAFeedIsNamed()
    {
        var checkout = TestHost.TempDir();
        // A solution file two levels above the binary folder marks a source checkout, which turns
        // automatic checks off.
        File.WriteAllText(Path.Combine(checkout, "ZalvaBex.sln"), "");
        var bin = Directory.CreateDirectory(Path.Combine(checkout, "bin", "Debug")).FullName;

        Assert.False(AppUpdater.ShouldRunAutomaticChecks(bin, []));
        // Naming a feed through ZALVABEX_UPDATE_URL turns automatic checks back on for the same
        // checkout.
        Assert.True(AppUpdater.ShouldRunAutomaticChecks(bin, new() { ["ZALVABEX_UPDATE_URL"] = "http://127.0.0.1:1/manifest.json" }));
    }
}
