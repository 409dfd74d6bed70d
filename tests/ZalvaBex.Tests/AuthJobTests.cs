/*
 * Drives sign-in, sign-out and restart through a real AppCoordinator built by TestHost.
 * SignInAsync starts sign-in without awaiting it, waits until the state exposes a fallback
 * authorize address, fetches that address as a browser would to finish the flow, and then awaits
 * the sign-in task. Restart tests build a second coordinator on the first one's home paths, so the
 * cached files connect the two. Tests that start the agent stop it before they end.
 */
using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Sign-in, sign-out and the cached session, driven through AppCoordinator as SignInView and Settings drive it.</summary>
public class AuthJobTests
{
    /// <summary>
    /// The 10 second timeout makes a stalled authorize request fail the test instead of hanging it.
    /// </summary>
    private static readonly HttpClient Browser = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Clicks the sign-in card, then opens the waiting card's address as a browser would.</summary>
    private static async Task SignInAsync(AppCoordinator c)
    {
        // This is not awaited yet, because it completes only after the address is fetched below.
        var signIn = c.StartCaldanoSignInAsync();
        var url = await WaitForAuthorizeUrl(c);
        (await Browser.GetAsync(url)).EnsureSuccessStatusCode();
        await signIn;
    }

    private static async Task<string> WaitForAuthorizeUrl(AppCoordinator c)
    {
        // This polls until sign-in has reached SigningIn and the address has been filled in.
        await TestHost.WaitUntil(() => c.AuthState is AuthState.SigningIn { FallbackAuthorizeUrl: not null });
        return ((AuthState.SigningIn)c.AuthState).FallbackAuthorizeUrl!;
    }

    [Fact]
    public async Task FirstStartIsSignedOutWithoutDaemon()
    {
        var c = TestHost.NewCoordinator();
        // With no cached session, the coordinator starts out bootstrapping.
        Assert.True(c.IsBootstrappingAuth);

        await c.BootstrapAsync();

        Assert.IsType<AuthState.SignedOut>(c.AuthState);
        Assert.False(c.IsBootstrappingAuth);
        Assert.False(c.Daemon.IsRunning);
    }

    [Fact]
    public async Task SignInThroughBrowserAddressStartsDaemonAndCatalogs()
    {
        using var web = new WebStub();
        var c = TestHost.NewCoordinator();
        // The address stored in the account record after sign-in must match this override.
        c.EnvironmentOverrides["CALDANO_API_URL"] = web.BaseUrl;
        await c.BootstrapAsync();

        await SignInAsync(c);

        var account = CaldanoAccountRecord.Load(c.Paths.CaldanoAccountFile);
        Assert.Equal(new AuthState.SignedIn(account!.DisplayAccountName), c.AuthState);
        Assert.Equal(c.EnvironmentOverrides["CALDANO_API_URL"], account.ApiUrl);
        Assert.True(c.IsDaemonRunning && c.Daemon.IsRunning);
        Assert.NotEmpty(c.Models);
        Assert.Null(c.BillingError);
        Assert.Equal(0, c.AccountProfile!.Bean);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task CancelWhileWaitingReturnsToSignedOutAndSignInStillWorks()
    {
        var c = TestHost.NewCoordinator();
        var signIn = c.StartCaldanoSignInAsync();
        await WaitForAuthorizeUrl(c);

        // Cancelling makes the pending sign-in task complete without throwing, so awaiting it is
        // safe.
        c.CancelSignIn();
        await signIn;

        Assert.IsType<AuthState.SignedOut>(c.AuthState);
        Assert.Null(c.BannerMessage);
        await SignInAsync(c);
        Assert.IsType<AuthState.SignedIn>(c.AuthState);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task RestartWhenSignedInShowsCachedSessionThenConfirmsIt()
    {
        var first = TestHost.NewCoordinator();
        await SignInAsync(first);
        var signedIn = first.AuthState;
        await first.Daemon.StopAsync();

        // Built on the same paths, the second coordinator shows the cached SignedIn state at once,
        // before bootstrap runs.
        var c = TestHost.NewCoordinator(first.Paths);
        Assert.Equal(signedIn, c.AuthState);
        Assert.False(c.IsBootstrappingAuth);

        await c.BootstrapAsync();

        // Bootstrap confirms the cached session and starts the agent.
        Assert.Equal(signedIn, c.AuthState);
        Assert.True(c.Daemon.IsRunning);
        await c.Daemon.StopAsync();
    }

    [Fact]
    public async Task SignOutStopsDaemonClosesSettingsAndForgetsSession()
    {
        var c = TestHost.NewCoordinator();
        await SignInAsync(c);
        c.OpenSettings(SettingsTab.Account);

        await c.SignOutAsync();

        Assert.IsType<AuthState.SignedOut>(c.AuthState);
        Assert.False(c.Daemon.IsRunning);
        Assert.False(c.SettingsOpen);
        Assert.False(File.Exists(c.Paths.AuthJsonFile) || File.Exists(c.Paths.CaldanoAccountFile));
        var next = TestHost.NewCoordinator(c.Paths);
        // No cached files remain, so the next coordinator has to bootstrap again.
        Assert.True(next.IsBootstrappingAuth);
        await next.BootstrapAsync();
        Assert.IsType<AuthState.SignedOut>(next.AuthState);
    }

    [Fact]
    public async Task SignInWithMissingAgentBinaryFailsWithBanner()
    {
        var c = TestHost.NewCoordinator();
        // This names a file that was never created in a fresh temp folder.
        c.EnvironmentOverrides["JZ_BINARY_PATH"] = Path.Combine(TestHost.TempDir(), "jz");
        var failureRaisedAuth = false;
        // This records whether a Changed event flagged Auth while the state was Failed.
        c.Changed += a => failureRaisedAuth |= (a & ChangeArea.Auth) != 0 && c.AuthState is AuthState.Failed;

        // Sign-in catches the missing binary and turns it into a Failed state instead of throwing.
        await c.StartCaldanoSignInAsync();

        Assert.True(failureRaisedAuth);
        var failed = Assert.IsType<AuthState.Failed>(c.AuthState);
        Assert.Contains("jz", failed.Message);
        Assert.Equal(failed.Message, c.BannerMessage);

        var first = TestHost.NewCoordinator();
        first.EnvironmentOverrides["JZ_BINARY_PATH"] = c.EnvironmentOverrides["JZ_BINARY_PATH"];
        // Bootstrap, unlike sign-in, lets the exception through, and still clears
        // IsBootstrappingAuth.
        await Assert.ThrowsAsync<AgentBinaryNotFoundException>(first.BootstrapAsync);
        Assert.False(first.IsBootstrappingAuth);
    }
}
