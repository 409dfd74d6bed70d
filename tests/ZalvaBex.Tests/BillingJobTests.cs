using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZalvaBex.Agent;
using ZalvaBex.Workspace;

namespace ZalvaBex.Tests;

/// <summary>Settings > Billing and Account against the billing stand-in (stubs/web), through the real coordinator.</summary>
public sealed class BillingJobTests(BillingJobTests.Server server) : IClassFixture<BillingJobTests.Server>
{
    /// <summary>One stand-in for the whole class; each test uses its own key.</summary>
    public sealed class Server : IDisposable
    {
        internal WebStub Web { get; } = new();
        public void Dispose() => Web.Dispose();
    }

    private readonly WebStub _web = server.Web;

    /// <summary>The homes as sign-in leaves them (auth.json with the key, caldano-account.json), and a
    /// coordinator pointed at the stand-in.</summary>
    private AppCoordinator SignedIn(string? key, string? apiUrl = null)
    {
        var paths = new HomePaths(TestHost.TempDir(), TestHost.TempDir());
        // A null key leaves out auth.json, which produces the MissingApiKey case.
        if (key is not null)
            File.WriteAllText(paths.AuthJsonFile, JsonSerializer.Serialize(new { OPENAI_API_KEY = key }));
        File.WriteAllText(paths.CaldanoAccountFile, JsonSerializer.Serialize(new
        {
            username = "local-user", email = "local@example.test", key_id = "key-local",
            expires_at = "2030-01-01T00:00:00Z", api_url = _web.BaseUrl,
        }));
        var c = TestHost.NewCoordinator(paths);
        // The override can differ from the record's api_url, which the Unreachable case relies on.
        c.EnvironmentOverrides["CALDANO_API_URL"] = apiUrl ?? _web.BaseUrl;
        return c;
    }

    private async Task<string> NewAccount(string? username = null, string[]? notDeployed = null)
    {
        var key = "sk-" + Guid.NewGuid().ToString("N");
        await _web.PostAsync("/test/accounts", new
        {
            key, username, email = "user@example.test", key_name = "key-7f2c", key_label = "Desk",
            key_expires_at = "2027-01-01T00:00:00+08:00", not_deployed = notDeployed ?? [],
        });
        return key;
    }

    /// <summary>
    /// Expense ids run from 1000 and input tokens from 100, with 2.0 beans consumed each. Purchase
    /// ids run from 2000, order numbers from JZ4410, and each gives 100 beans. The first purchase
    /// has 0 where the others have 9.9, and the test expects that one to be a reward.
    /// </summary>
    private Task AddRecords(string key, int expenses, int purchases) => _web.PostAsync("/test/records", new
    {
        key,
        expenses = Enumerable.Range(0, expenses).Select(i => new ExpenseRecordItem(1000 + i,
            "2026-05-01T10:00:00Z", null, "GLM 5.3", 2.0, "", 100 + i, 10)).ToList(),
        purchases = Enumerable.Range(0, purchases).Select(i => new PurchaseRecordItem(2000 + i,
            $"JZ{4410 + i}", null, i == 0 ? 0 : 9.9, 1, 1, "2026-04-01T10:00:00Z", 100, "CNY", null)).ToList(),
    });

    /// <summary>
    /// OpenSettings starts loading without awaiting it, so the test waits until loading clears.
    /// </summary>
    private static async Task Settle(AppCoordinator c) => await TestHost.WaitUntil(() => !c.BillingLoading);

    [Fact]
    public async Task OpenBillingTab_ShowsProfileRecordsAndTotals()
    {
        var key = await NewAccount("blue-star");
        await AddRecords(key, expenses: 25, purchases: 3);
        var c = SignedIn(key);

        c.OpenSettings(SettingsTab.Billing);
        await Settle(c);

        Assert.Null(c.BillingErrorMessage);
        var p = c.AccountProfile!;
        Assert.Equal(("blue-star", "user@example.test", "key-7f2c", "2027-01-01T00:00:00+08:00"), (p.Username, p.Email, p.KeyName, p.KeyExpiresAt));
        // 3 purchases × 100 beans − 25 expenses × 2.0 = 250.
        Assert.Equal(3 * 100 - 25 * 2.0, p.Bean);
        Assert.Equal("blue-star", c.AccountDisplayName);
        // With the default page size of 20, 25 expenses give 20 items on page 1 and 2 pages in
        // all.
        Assert.Equal((20, 25L, 2), (c.ExpenseItems.Count, c.ExpensesTotal, c.ExpensesTotalPages));
        Assert.Equal((1000L, "GLM 5.3", 100L), (c.ExpenseItems[0].Id, c.ExpenseItems[0].ProductName, c.ExpenseItems[0].InputTokens));
        Assert.Equal((3, 3L, 1), (c.PurchaseItems.Count, c.PurchasesTotal, c.PurchasesTotalPages));
        Assert.True(c.PurchaseItems[0].IsReward);
        Assert.Equal("JZ4411", c.PurchaseItems[1].OrderNo);
    }

    [Fact]
    public async Task Paging_AppliesThePageTheServerReports()
    {
        var key = await NewAccount("pager");
        await AddRecords(key, expenses: 45, purchases: 25);
        var c = SignedIn(key);

        await c.LoadExpensesAsync(2);
        // 45 records at 20 per page give 3 pages, and page 2 starts at index 20, which is id 1020.
        Assert.Equal((2, 3, 20, 1020L), (c.ExpensesPage, c.ExpensesTotalPages, c.ExpenseItems.Count, c.ExpenseItems[0].Id));

        // Past the last page the server answers its last page, and that is the page shown.
        await c.LoadPurchasesAsync(9);
        // 25 purchases give 2 pages, so the request for page 9 is answered with page 2: 5 items
        // starting at id 2020.
        Assert.Equal((2, 2, 5, 2020L), (c.PurchasesPage, c.PurchasesTotalPages, c.PurchaseItems.Count, c.PurchaseItems[0].Id));
    }

    [Fact]
    public async Task UnpaidAccount_EmptyPagesZeroBalance_NameFromLocalRecord()
    {
        // With a null username, the server profile carries no name.
        var c = SignedIn(await NewAccount(username: null));

        await c.RefreshBillingAsync();

        Assert.Null(c.BillingErrorMessage);
        Assert.Equal(0, c.AccountProfile!.Bean);
        Assert.Empty(c.ExpenseItems);
        Assert.Empty(c.PurchaseItems);
        Assert.Equal((0L, 0L), (c.ExpensesTotal, c.PurchasesTotal));
        // The name then comes from the local account record.
        Assert.Equal("local-user", c.AccountDisplayName);
    }

    [Theory]
    [InlineData(BillingErrorKind.Unauthorized)]
    [InlineData(BillingErrorKind.MissingApiKey)]
    [InlineData(BillingErrorKind.NotCaldanoProvider)]
    [InlineData(BillingErrorKind.Unreachable)]
    [InlineData(BillingErrorKind.EndpointNotDeployed)]
    public async Task BillingErrors_ShowTheCatalogMessage(BillingErrorKind kind)
    {
        var c = kind switch
        {
            // A key the server does not (or no longer) know answers code 1004.
            BillingErrorKind.Unauthorized => SignedIn("sk-unknown-" + Guid.NewGuid().ToString("N")),
            BillingErrorKind.MissingApiKey => SignedIn(key: null),
            BillingErrorKind.Unreachable => SignedIn(await NewAccount("x"), apiUrl: $"http://127.0.0.1:{FreePort()}"),
            BillingErrorKind.EndpointNotDeployed => SignedIn(await NewAccount("x", notDeployed: ["purchases"])),
            _ => SignedIn(await NewAccount("x")),
        };
        if (kind == BillingErrorKind.NotCaldanoProvider)
        {
            // The provider comes from the agent's config, read only while the agent runs.
            File.WriteAllText(Path.Combine(c.Paths.AgentHome, "config.json"), """{"model_provider":"local-llm"}""");
            // The agent must be running for its config to be read.
            await c.StartDaemonAndRefreshAsync();
        }

        // The finally block stops the agent even when the refresh throws.
        try { await c.RefreshBillingAsync(); }
        finally { await c.Daemon.StopAsync(); }

        Assert.Equal(kind, c.BillingError?.Kind);
        // The message is looked up under "error_billing" plus the kind's name, and Has confirms
        // that the catalog defines that key.
        Assert.Equal(c.Localizer.T("error_billing" + kind), c.BillingErrorMessage);
        Assert.True(c.Localizer.Has("error_billing" + kind));
        // Only Unauthorized moves the session to Expired.
        Assert.Equal(kind == BillingErrorKind.Unauthorized, c.AuthState is AuthState.Expired);
    }

    [Fact]
    public void Recharge_OpensTheWebUrl()
    {
        var c = SignedIn(key: null);
        c.EnvironmentOverrides["CALDANO_WEB_URL"] = _web.BaseUrl + "/recharge";
        string? opened = null;
        // Replacing OpenUrl captures the address and keeps a browser from opening.
        c.OpenUrl = url => { opened = url; return true; };

        c.OpenWebRecharge();

        Assert.Equal(_web.BaseUrl + "/recharge", opened);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener leaves nothing
        // listening on it, so connections to it fail.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
