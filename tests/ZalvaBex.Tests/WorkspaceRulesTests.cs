/*
 * Rule tests that need no daemon: how BillingClient.ResolveSource picks the API origin and key
 * from environment, account, config and auth JSON, and which error kind it throws; how
 * HomePaths.Resolve chooses agent and GUI homes; how UIStateRecord saves and loads ui-state.json;
 * and how PathOpener classifies chat links and explicit opens. Each test builds its inputs in a
 * temporary directory or dictionary and calls the static method directly.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaBex.Agent;
using ZalvaBex.Workspace;
using Disposition = ZalvaBex.Workspace.PathOpenDisposition;

namespace ZalvaBex.Tests;

/// <summary>Billing source resolution, state homes, ui-state.json and chat-path opening.</summary>
public class WorkspaceRulesTests
{
    /// <summary>
    /// A config whose caldano provider names a base URL and the environment variable that holds its
    /// key; shared by the precedence test.
    /// </summary>
    private static readonly JsonNode BillingConfig = JsonNode.Parse(
        """{"model_providers":{"caldano":{"base_url":"https://cfg.example/v1","env_key":"CALDANO_KEY"}}}""")!;

    [Fact]
    public void ResolveSource_OriginAndKeyPrecedence()
    {
        var env = new Dictionary<string, string?>
        {
            ["CALDANO_API_URL"] = "https://api.example:8443/v1/",
            ["CALDANO_BASE_URL"] = "https://base.example/x",
            ["CALDANO_KEY"] = "k-env",
        };
        // An account record whose fields are all empty except one URL, the value the origin checks
        // fall back on.
        var account = new CaldanoAccountRecord("", "", "", "", "", "", "https://acct.example/api", "");
        const string auth = """{"OPENAI_API_KEY":" k-auth "}""";
        // Returns only the resolved RootUrl, which is an origin: scheme, host and port, with any
        // path and trailing slash dropped.
        string Origin(JsonNode config, CaldanoAccountRecord? acc) => BillingClient.ResolveSource(config, auth, env, acc).RootUrl;

        // Origin precedence as traced: CALDANO_API_URL first, keeping port 8443 but not its /v1/
        // path; a blank value falls through to CALDANO_BASE_URL, then to the account's URL, then
        // to the config's base_url when no account is given.
        Assert.Equal("https://api.example:8443", Origin(BillingConfig, account));
        env["CALDANO_API_URL"] = " ";
        Assert.Equal("https://base.example", Origin(BillingConfig, account));
        env.Remove("CALDANO_BASE_URL");
        Assert.Equal("https://acct.example", Origin(BillingConfig, account));
        Assert.Equal("https://cfg.example", Origin(BillingConfig, null));
        // A config naming caldano-dev with no provider entries falls back to DefaultApiOrigin.
        Assert.Equal(BillingClient.DefaultApiOrigin, Origin(JsonNode.Parse("""{"model_provider":"caldano-dev"}""")!, null));

        // The key comes from the variable named by env_key; once it is empty, the auth JSON value
        // is used with its surrounding spaces trimmed.
        Assert.Equal("k-env", BillingClient.ResolveSource(BillingConfig, auth, env).ApiKey);
        env["CALDANO_KEY"] = "";
        Assert.Equal("k-auth", BillingClient.ResolveSource(BillingConfig, auth, env).ApiKey);
    }

    /// <summary>
    /// Four cases, each mapped to its own kind: a provider outside caldano, auth JSON that cannot
    /// be parsed, no auth JSON at all, and an API URL that is not a URL, which counts as
    /// Unreachable.
    /// </summary>
    [Theory]
    [InlineData("""{"model_provider":"openai"}""", """{"OPENAI_API_KEY":"k"}""", null, BillingErrorKind.NotCaldanoProvider)]
    [InlineData("""{}""", "{broken", null, BillingErrorKind.MissingApiKey)] // malformed auth.json
    [InlineData("""{}""", null, null, BillingErrorKind.MissingApiKey)]
    [InlineData("""{}""", """{"OPENAI_API_KEY":"k"}""", "not a url", BillingErrorKind.Unreachable)]
    public void ResolveSource_ThrowsEachErrorKind(string config, string? authJson, string? apiUrl, BillingErrorKind kind)
    {
        // Only CALDANO_API_URL is set, possibly to null, so any key must come from the auth JSON.
        var env = new Dictionary<string, string?> { ["CALDANO_API_URL"] = apiUrl };
        var ex = Assert.Throws<BillingClientException>(() => BillingClient.ResolveSource(JsonNode.Parse(config), authJson, env));
        Assert.Equal(kind, ex.Kind);
    }

    [Fact]
    public void HomePathsResolve_EnvironmentWinsTrimmed_BlankIsIgnored()
    {
        // Environment values are trimmed, so the padded CODEX_HOME wins even though that folder
        // does not exist, while a whitespace-only ZALVABEX_GUI_HOME is ignored in favor of the
        // default GUI folder.
        var home = TestHost.TempDir();
        var custom = Path.Combine(home, "not-created");
        Directory.CreateDirectory(Path.Combine(home, ".zalvabex-gui"));
        var p = HomePaths.Resolve(new Dictionary<string, string?> { ["CODEX_HOME"] = $" {custom} ", ["ZALVABEX_GUI_HOME"] = "  " }, home);
        Assert.Equal(new HomePaths(custom, Path.Combine(home, ".zalvabex-gui")), p);
    }

    [Fact]
    public void HomePathsResolve_NewDirThenLegacyDirThenNewName()
    {
        var home = TestHost.TempDir();
        var none = new Dictionary<string, string?>();
        // With nothing on disk, both homes take the new names.
        Assert.Equal(new HomePaths(Path.Combine(home, ".zalvabex"), Path.Combine(home, ".zalvabex-gui")), HomePaths.Resolve(none, home));
        // Once the legacy agent folder exists it is used instead of the missing new one, while the
        // GUI home still takes .zalvabex-gui because that folder exists too.
        foreach (var d in new[] { ".jz-code", ".jz-code-gui", ".zalvabex-gui" })
            Directory.CreateDirectory(Path.Combine(home, d));
        Assert.Equal(new HomePaths(Path.Combine(home, ".jz-code"), Path.Combine(home, ".zalvabex-gui")), HomePaths.Resolve(none, home));
    }

    [Fact]
    public void UiState_RoundTripsWithLocaleTags_AndOmitsNulls()
    {
        var path = Path.Combine(TestHost.TempDir(), "gui", "ui-state.json");
        var state = new UIStateRecord
        {
            Locale = SupportedLocale.En,
            Appearance = AppearancePreference.Dark,
            NotificationsEnabled = false,
            PinnedFolders = ["/w/a"],
            ThreadPermissionModes = { ["t1"] = "plan" },
            CustomJzBinaryPath = "/opt/jz",
        };
        // The saved JSON uses lower-case tags for locale and appearance and leaves out null
        // properties such as selectedModel.
        state.Save(path);
        var text = File.ReadAllText(path);
        Assert.Contains("\"locale\": \"en\"", text);
        Assert.Contains("\"appearance\": \"dark\"", text);
        Assert.DoesNotContain("selectedModel", text);
        // Reloading and reserializing with camelCase, indentation and null-skipping must give
        // identical text, so the saved file round-trips through Load without loss.
        Assert.Equal(text, JsonSerializer.Serialize(UIStateRecord.Load(path), new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        }));
        // ZhCN serializes as the tag zh-CN, not as its member name.
        Assert.Equal("\"zh-CN\"", JsonSerializer.Serialize(SupportedLocale.ZhCN));
    }

    [Fact]
    public void UiState_Load_DefaultsForMissingKeys_CorruptOrAbsentFile()
    {
        var dir = TestHost.TempDir();
        var path = Path.Combine(dir, "ui-state.json");
        // A file with one key keeps it and takes defaults for the rest: width 260, notifications
        // on, "ask" mode and the ZhCN locale.
        File.WriteAllText(path, """{"sidebarCollapsed":true}""");
        var s = UIStateRecord.Load(path);
        Assert.Equal((true, 260d, true, "ask", SupportedLocale.ZhCN),
            (s.SidebarCollapsed, s.SidebarWidth, s.NotificationsEnabled, s.DefaultPermissionMode, s.Locale));
        // A corrupt file and a missing one both load as defaults instead of throwing.
        File.WriteAllText(path, "{oops");
        Assert.False(UIStateRecord.Load(path).SidebarCollapsed);
        Assert.True(UIStateRecord.Load(Path.Combine(dir, "absent.json")).NotificationsEnabled);
    }

    [Fact]
    public void ClassifyChatLink_PreviewsInsideWorkspace_RevealsLaunchables_ReportsMissing()
    {
        var ws = TestHost.TempDir();
        var outside = TestHost.TempDir();
        // The same launchable content is written inside the workspace as tool.exe and outside it
        // as a file with no extension.
        byte[] mz = [(byte)'M', (byte)'Z', 0, 0];
        File.WriteAllBytes(Path.Combine(ws, "shot.png"), [0x89, 0x50]);
        File.WriteAllText(Path.Combine(ws, "notes.txt"), "hi");
        File.WriteAllBytes(Path.Combine(ws, "tool.exe"), mz);
        File.WriteAllBytes(Path.Combine(outside, "payload"), mz);
        File.WriteAllBytes(Path.Combine(outside, "shot.png"), [0x89, 0x50]);
        Directory.CreateDirectory(Path.Combine(ws, "Tool.app"));

        Assert.IsType<Disposition.PreviewInline>(PathOpener.ClassifyChatLink("shot.png", ws));
        var text = Assert.IsType<Disposition.PreviewInline>(PathOpener.ClassifyChatLink("notes.txt:3:5", ws));
        Assert.Equal((Path.Combine(ws, "notes.txt"), 3, 5), (text.Reference.ResolvedPath, text.Reference.Line, text.Reference.Column));
        Assert.IsType<Disposition.RevealedInsteadOfExecuting>(PathOpener.ClassifyChatLink("tool.exe", ws));
        Assert.IsType<Disposition.RevealedInsteadOfExecuting>(PathOpener.ClassifyChatLink(Path.Combine(outside, "payload"), ws)); // MZ sniffed
        Assert.IsType<Disposition.OpenInDefaultApp>(PathOpener.ClassifyChatLink(Path.Combine(outside, "shot.png"), ws)); // outside never previews
        // A .app folder counts as launchable even though it is a directory.
        Assert.IsType<Disposition.RevealedInsteadOfExecuting>(PathOpener.ClassifyChatLink("Tool.app", ws));
        Assert.IsType<Disposition.Missing>(PathOpener.ClassifyChatLink("gone.txt", ws));
    }

    [Fact]
    public void ClassifyExplicitOpen_RevealsLaunchables_OpensOthers_ReportsMissing()
    {
        var ws = TestHost.TempDir();
        File.WriteAllText(Path.Combine(ws, "run.sh"), "echo hi");
        File.WriteAllText(Path.Combine(ws, "notes.txt"), "hi");
        // Explicit opens take no workspace and never preview inline: a shell script is revealed,
        // other files go to the default app, and a missing path is reported.
        Assert.IsType<Disposition.RevealedInsteadOfExecuting>(PathOpener.ClassifyExplicitOpen(Path.Combine(ws, "run.sh")));
        Assert.IsType<Disposition.OpenInDefaultApp>(PathOpener.ClassifyExplicitOpen(Path.Combine(ws, "notes.txt")));
        Assert.IsType<Disposition.Missing>(PathOpener.ClassifyExplicitOpen(Path.Combine(ws, "gone.txt")));
    }
}
