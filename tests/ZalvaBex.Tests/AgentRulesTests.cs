/*
 * Tests the app's pure rules by calling static methods of AppCoordinator, AgentDaemon and
 * AutoTitlePolicy directly, with no agent running and no coordinator built. Most cases are table
 * rows that pair an input with the exact result expected. Only the binary lookup test touches
 * disk: it builds files in temp folders and checks which path wins as more candidates appear.
 */
using ZalvaBex.Agent;
using ZalvaBex.Protocol;

namespace ZalvaBex.Tests;

/// <summary>Composer triggers, turn/start parameters, agent binary lookup and the auto-title policy.</summary>
public class AgentRulesTests
{
    [Theory]
    [InlineData("", null, null, -1)]
    [InlineData("hello", null, null, -1)]                            // no marker
    [InlineData("fix @src ", null, null, -1)]                        // a space ends the token
    [InlineData("fix @src", ComposerTriggerKind.Mention, "src", 4)]
    [InlineData("mail a@b @x@y", null, null, -1)]                    // second '@' in the token
    [InlineData("run /", ComposerTriggerKind.Slash, "", 4)]
    [InlineData("see /a/b", null, null, -1)]                         // a path, not a command
    public void ParseTrailingComposerTrigger_MatchesOnlyABareTrailingToken(string text, ComposerTriggerKind? kind, string? query, int start)
    {
        var trigger = AppCoordinator.ParseTrailingComposerTrigger(text);
        // A null kind means no trigger is expected, so the parser must return null for those rows.
        Assert.Equal(kind is null ? null : new ComposerInlineTrigger(kind.Value, query!, start), trigger);
    }

    [Fact]
    public void ReplaceTrigger_ReplacesTheTrailingTokenOnly()
    {
        var text = "fix @ma";
        // "fix @ma" yields a Mention at index 4 with query "ma".
        var trigger = AppCoordinator.ParseTrailingComposerTrigger(text)!;
        // Everything from index 4 to the end is swapped for the replacement: "fix " +
        // "@src/main.cs " gives the result, and the trailing space comes from the replacement
        // itself.
        Assert.Equal("fix @src/main.cs ", AppCoordinator.ReplaceTrigger(text, trigger, "@src/main.cs "));
    }

    /// <summary>
    /// Only FullAccess sets a sandbox type; for the other modes Json.Str finds no
    /// sandboxPolicy.type and yields null.
    /// </summary>
    [Theory]
    [InlineData(ComposerPermissionMode.Ask, "untrusted", null)]
    [InlineData(ComposerPermissionMode.AutoEdit, "on-request", null)]
    [InlineData(ComposerPermissionMode.Plan, "on-request", null)]
    [InlineData(ComposerPermissionMode.FullAccess, "never", "dangerFullAccess")]
    public void BuildTurnStartParams_SetsApprovalAndSandboxPerMode(ComposerPermissionMode mode, string approval, string? sandbox)
    {
        // A null model and an empty effort are passed, so both count as "no choice" and neither
        // key may appear.
        var p = AgentDaemon.BuildTurnStartParams("th1", [new TurnInputPart.Text("hi")], null, "", mode);
        Assert.Equal(approval, Json.Str(p, "approvalPolicy"));
        Assert.Equal(sandbox, Json.Str(p, "sandboxPolicy", "type"));
        Assert.False(p.ContainsKey("model") || p.ContainsKey("effort")); // empty choices are left to the agent
    }

    [Fact]
    public void BuildTurnStartParams_CarriesThreadInputModelAndEffort()
    {
        var p = AgentDaemon.BuildTurnStartParams("th1",
            [new TurnInputPart.Text("hi"), new TurnInputPart.LocalImage("/w/a.png")], "m1", "high", ComposerPermissionMode.Ask);
        Assert.Equal(("th1", "m1", "high"), (Json.Str(p, "threadId"), Json.Str(p, "model"), Json.Str(p, "effort")));
        // The exact JSON string fixes the part order, the type tags ("text", "localImage") and the
        // property names.
        Assert.Equal("""[{"type":"text","text":"hi"},{"type":"localImage","path":"/w/a.png"}]""", p["input"]!.ToJsonString());
    }

    [Fact]
    public void ResolveJzBinary_EnvThenOverrideThenBesideAppThenBuildTree()
    {
        static Dictionary<string, string> Env(string v) => new() { ["JZ_BINARY_PATH"] = v };
        var dir = TestHost.TempDir();
        var env = Path.Combine(dir, "env-jz");
        var custom = Path.Combine(dir, "custom-jz");
        var missing = Path.Combine(dir, "missing-jz");
        // Empty files are enough, since the lookup only needs a path that exists.
        File.WriteAllText(env, "");
        File.WriteAllText(custom, "");

        // Set but missing throws, even though a valid override exists.
        Assert.Throws<AgentBinaryNotFoundException>(() => AgentDaemon.ResolveJzBinary(custom, Env(missing), dir));
        // The spaces around the environment value are trimmed before the path is checked.
        Assert.Equal(env, AgentDaemon.ResolveJzBinary(custom, Env($" {env} "), dir));
        // A whitespace-only value counts as unset, so the override is used.
        Assert.Equal(custom, AgentDaemon.ResolveJzBinary(custom, Env("  "), dir));
        // An override naming a missing file throws instead of falling back to later candidates.
        Assert.Throws<AgentBinaryNotFoundException>(() => AgentDaemon.ResolveJzBinary(missing, Env(""), dir));

        // The "app" subfolder gives a parent folder in which the sibling build tree can be
        // created.
        var appDir = Path.Combine(TestHost.TempDir(), "app");
        Directory.CreateDirectory(appDir);
        Assert.Throws<AgentBinaryNotFoundException>(() => AgentDaemon.ResolveJzBinary(null, Env(""), appDir));
        // The build tree is looked up at ../jz-code-agent/codex-rs/target, relative to the app
        // folder.
        var target = Path.Combine(appDir, "..", "jz-code-agent", "codex-rs", "target");
        foreach (var build in new[] { "debug", "release" })
        {
            Directory.CreateDirectory(Path.Combine(target, build));
            File.WriteAllText(Path.Combine(target, build, "jz.exe"), "");
        }
        // Both debug and release builds exist and release is chosen. GetFullPath folds the ".." so
        // both paths are spelled alike.
        Assert.Equal(Path.GetFullPath(Path.Combine(target, "release", "jz.exe")),
            Path.GetFullPath(AgentDaemon.ResolveJzBinary(null, Env(""), appDir)));
        // A jz.exe beside the app outranks the build tree.
        File.WriteAllText(Path.Combine(appDir, "jz.exe"), "");
        Assert.Equal(Path.Combine(appDir, "jz.exe"), AgentDaemon.ResolveJzBinary(null, Env(""), appDir));
    }

    /// <summary>
    /// A title is generated only with at least one completed turn, a non-blank first prompt, a
    /// title that is empty or still the prompt preview ("Fix the pars…"), no user rename and no
    /// earlier pass.
    /// </summary>
    [Theory]
    [InlineData(1, "Fix the parser bug", "", false, 0, true)]
    [InlineData(1, "Fix the parser bug", "Fix the pars…", false, 0, true)] // still the prompt preview
    [InlineData(1, "Fix the parser bug", "Parser work", false, 0, false)]  // already a real title
    [InlineData(1, "Fix the parser bug", "", true, 0, false)]              // renamed by the user
    [InlineData(1, "Fix the parser bug", "", false, 1, false)]             // generated once already
    [InlineData(0, "Fix the parser bug", "", false, 0, false)]             // no completed turn yet
    [InlineData(1, "   ", "", false, 0, false)]                           // nothing to title
    public void ShouldGenerateTitle_OnceForAnUntitledThread(int completed, string first, string title, bool renamed, int passes, bool expected)
        => Assert.Equal(expected, AutoTitlePolicy.ShouldGenerateTitle(completed, first, title, renamed, passes));

    [Fact]
    public void SanitizeTitle_TakesTheFirstLineBare_AndRejectsEmptyOrLong()
    {
        // The leading blank line is skipped, then the "Title:" prefix, the quotes and the final
        // period are stripped, and later lines are dropped.
        Assert.Equal("Fix parser crash", AutoTitlePolicy.SanitizeTitle("\n  Title: \"Fix parser crash.\"\nmore text"));
        // The first non-blank line is just a pair of quotes, which is empty once stripped, so the
        // result is null.
        Assert.Null(AutoTitlePolicy.SanitizeTitle(" \n\"\"\n"));
        // 60 characters is the limit: 60 are kept as they are, and 61 are rejected outright rather
        // than cut.
        Assert.Equal(new string('a', 60), AutoTitlePolicy.SanitizeTitle(new string('a', 60)));
        Assert.Null(AutoTitlePolicy.SanitizeTitle(new string('a', 61)));
    }

    [Fact]
    public void BuildPrompt_CarriesTheFirstTurnsTextCompacted()
    {
        var turns = new List<ConversationTurnModel>
        {
            new("1", "first   question\n with spaces") { AssistantText = "answer one" },
            new("2", "second") { AssistantText = "  " },
            new("3", new string('x', 500)),
            new("4", "fourth"),
        };
        // Turn 1 collapses runs of whitespace to single spaces. Turn 2's blank assistant text is
        // left out while its user text stays. Turn 3's 500 x's are cut to 399 plus an ellipsis.
        // Turn 4 is not included.
        var lines = AutoTitlePolicy.BuildPrompt(turns).Split('\n');
        Assert.Contains("User: first question with spaces", lines);
        Assert.Contains("Assistant: answer one", lines);
        Assert.Contains("User: second", lines);
        Assert.Contains("User: " + new string('x', 399) + "…", lines);
        Assert.Single(lines, l => l.StartsWith("Assistant:"));
        Assert.DoesNotContain("User: fourth", lines);
    }
}
