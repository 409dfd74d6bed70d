/*
 * Puts the AppCoordinator into a fixed state for a named demo scene and writes the files that
 * scene needs under root. Apply picks Chinese or English text from the locale, settles the auth
 * state, and returns early for the two sign-in scenes. Otherwise it signs in, creates the zalvabex
 * work folder, and seeds skills, two threads and two models. Draft scenes stop at a new draft
 * thread; all others build a one-turn session for the first thread, then the switch layers
 * per-scene extras, with SeedBilling supplying account, expense and purchase data.
 */
using SkiaSharp;

using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.UI.Snapshot;

/// <summary>
/// Seeds the app state for named demo scenes.
///
/// Display prose is localized for the zh and en states. The workspace
/// <em>folder name</em> stays <c>zalvabex</c> in both: it is a directory on disk.
/// </summary>
public static class DemoScenarios
{
    public static void Apply(string scenario, AppCoordinator c, string root)
    {
        bool zh = c.UiState.Locale == SupportedLocale.ZhCN;
        // T returns the text for the current locale, and it is also passed to SeedBilling as that
        // method's localizing delegate.
        string T(string zhText, string enText) => zh ? zhText : enText;

        // Unix seconds used to age the threads: the first was updated 180 s ago and the second
        // 3700 s ago, just over an hour.
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The scene's auth state is set here, so the shell shows it rather than its loading view.
        c.IsBootstrappingAuth = false;
        // The sign-in scenes stop before any workspace is seeded.
        if (scenario == "signin")
        {
            c.AuthState = new AuthState.SignedOut();
            return;
        }

        if (scenario == "signin-waiting")
        {
            // The waiting scene holds a fixed authorization URL string rather than one produced by
            // a real sign-in.
            c.AuthState = new AuthState.SigningIn(
                "https://account.example/client-auth?client_id=zalvabex"
                + "&redirect_uri=http%3A%2F%2F127.0.0.1%3A53682%2Fcallback"
                + "&code_challenge=Xq3...&state=7f2c");
            return;
        }

        // From here on every scene is signed in, with the daemon reported as running.
        c.AuthState = new AuthState.SignedIn("designer@studio.example");
        c.IsDaemonRunning = true;
        c.AgentVersion = "0.162.7";

        // The files are rewritten on every run, so applying a scene again leaves the same
        // contents, and the folder is registered only after it exists on disk.
        string workspace = Path.Combine(root, "zalvabex");
        Directory.CreateDirectory(workspace);
        File.WriteAllText(Path.Combine(workspace, "README.md"), "# Dorvorix Desk\n\nNative Windows shell.\n");
        File.WriteAllText(Path.Combine(workspace, "Cargo.toml"), "[workspace]\n");
        Directory.CreateDirectory(Path.Combine(workspace, "src"));
        c.AddProjectFolder(workspace);

        // Order matters here: the media scenes attach Skills[1], which is the video-gen entry.
        c.Skills =
        [
            new SkillEntry("image-gen", "", @"C:\skills\image-gen\SKILL.md", "system", true, null),
            new SkillEntry("video-gen", "", @"C:\skills\video-gen\SKILL.md", "system", true, null),
            new SkillEntry("pdf", "", @"C:\skills\pdf\SKILL.md", "system", true, null),
            new SkillEntry("docx", "", @"C:\skills\docx\SKILL.md", "system", true, null),
            new SkillEntry("xlsx", "", @"C:\skills\xlsx\SKILL.md", "system", true, null),
        ];

        var t1 = new ThreadSummaryRecord(
            "th-proj",
            T("重构 SwiftUI 令牌与组件", "Refactor SwiftUI tokens & components"),
            null, workspace, null, "caldano", "glm-5.3", "medium",
            null, now - 180, null, null, null, null);
        // The second thread lives in the general workspace, the same folder the media scenes later
        // write their images into.
        var t2 = new ThreadSummaryRecord(
            "th-poster",
            T("生成产品发布会主视觉海报", "Generate launch keynote poster"),
            null, c.Paths.GeneralWorkspaceDir, null, "caldano", "glm-5.3", "medium",
            null, now - 3700, null, null, null, null);
        c.Threads = [t1, t2];

        c.Models =
        [
            new AppModelInfo("glm-5.3", "glm-5.3", "GLM 5.3", null, null, true, "medium",
                [
                    new ReasoningEffortOption("low", null),
                    new ReasoningEffortOption("medium", null),
                    new ReasoningEffortOption("high", null),
                ]),
            new AppModelInfo("gpt-5.5", "gpt-5.5", "GPT 5.5", null, null, null, "high",
                [
                    new ReasoningEffortOption("medium", null),
                    new ReasoningEffortOption("high", null),
                    new ReasoningEffortOption("xhigh", null),
                ]),
        ];

        // Called after Models is assigned, with an id that is in that list.
        c.SelectModel("glm-5.3", null);

        // The shell-welcome scene needs nothing beyond the draft thread, so it reaches the final
        // return.
        if (scenario is "shell-welcome" or "search-palette" or "slash-completion" or "sidebar-collapsed")
        {
            // A draft scene is shown before any turns land. The palette/completion
            // scenarios layer their pop-over on top of the same shell.
            c.StartNewDraftThread(workspace);
            if (scenario == "search-palette")
            {
                c.OpenSearchPalette();
                return;
            }
            if (scenario == "slash-completion")
            {
                c.DraftText = "/";
                return;
            }
            if (scenario == "sidebar-collapsed")
            {
                c.SetSidebarCollapsed(true);
                return;
            }
            return;
        }

        // The session is registered under its thread id and made active; the turn id goes into
        // TurnIds and the turn itself into Turns.
        var session = new ThreadSession(t1.Id, t1.Name, workspace);
        c.Sessions[session.ThreadId] = session;
        c.ActiveThreadId = session.ThreadId;
        session.TurnIds.Add("turn-1");
        var turn = new ConversationTurnModel(
            "turn-1",
            T("检查 `Sources/ZalvaBex/Theme/JzTheme.swift` 并在严格并发下运行测试。",
              "Inspect `Sources/ZalvaBex/Theme/JzTheme.swift` and run tests under strict concurrency."))
        {
            ReasoningSummary = T("先阅读主题文件，再运行测试套件。",
                                 "Read the theme file, then run the suite."),
            Tools =
            [
                new ToolActivityItem(
                    "tool-1", "command",
                    "powershell.exe -NoProfile -Command \"swift test --parallel\"",
                    "Test Suite 'All tests' passed",
                    null, true, false),
            ],
            AssistantText =
                T("已完成严格并发验证和全部单元测试：\n\n```swift\npublic struct JzTheme: Sendable {\n    public static let light = JzTheme(isDark: false)\n    public static let dark = JzTheme(isDark: true)\n}\n```\n\n全部 10 项检查通过。",
                  "Completed strict concurrency verification and all unit tests:\n\n```swift\npublic struct JzTheme: Sendable {\n    public static let light = JzTheme(isDark: false)\n    public static let dark = JzTheme(isDark: true)\n}\n```\n\nAll 10 suite checks passed."),
            IsStreaming = false,
        };
        session.Turns.Add(turn);
        session.RunState = SessionRunState.Idle;
        session.ContextUsagePercent = 28;

        // This draft stays in the composer for every later scene except the media ones, which
        // clear it.
        c.DraftText = T("在右侧检查器中添加统一 diff 预览", "Add unified diff preview to the right inspector");

        // A name with no case here, including conversation, leaves the state built above
        // unchanged.
        switch (scenario)
        {
            case "conversation":
                break;

            case "image-viewer" or "interactive-media":
            {
                // 'interactive-media': a two-turn thread (a sketch turn and a
                // generated poster turn) ending in a pending follow-up question.
                // 'image-viewer': the same thread with the media viewer open.
                string media = c.Paths.GeneralWorkspaceDir;
                Directory.CreateDirectory(media);
                string png = Path.Combine(media, "keynote-poster-draft.png");
                // The 640×360 cool-toned PNG stays as the sketch; the 1024×1536 warm PNG only
                // serves as the source for the WebP poster and is deleted once converted.
                DemoImage.WritePng(png, 640, 360, warm: false);
                string source = Path.Combine(media, "keynote-poster-source.png");
                DemoImage.WritePng(source, 1024, 1536, warm: true);
                string webp = Path.Combine(media, "keynote-poster.webp");
                // SkiaSharp decodes the PNG and re-encodes it as WebP at quality 90. The using
                // blocks release the bitmap and the encoded data before the source file is
                // deleted.
                using (var bitmap = SKBitmap.Decode(source))
                using (var data = bitmap.Encode(SKEncodedImageFormat.Webp, 90))
                    File.WriteAllBytes(webp, data.ToArray());
                File.Delete(source);

                var poster = new ThreadSession(t2.Id, t2.Name, media);
                poster.TurnIds.Add("turn-m");
                poster.Turns.Add(new ConversationTurnModel(
                    "turn-m",
                    T("/image-gen 生成产品发布会主视觉海报",
                      "/image-gen Generate a launch keynote poster"))
                {
                    Tools =
                    [
                        new ToolActivityItem("img", "command", "python scripts/image_gen.py --size 1024x1536", "saved keynote-poster.webp", null, true, false),
                    ],
                    AssistantText = T("海报已生成：`keynote-poster.webp`。接下来要做视频版本吗？",
                                      "Poster generated: `keynote-poster.webp`. Shall I make a video version next?"),
                    GeneratedMediaPaths = [webp],
                    IsStreaming = false,
                });
                // Inserted at index 0 after the poster turn is added, so the sketch turn comes
                // first in Turns.
                poster.Turns.Insert(0, new ConversationTurnModel("turn-d",
                    T("先出一版横幅草图", "Start with a banner sketch"))
                {
                    AssistantText = T("草图：`keynote-poster-draft.png`", "Sketch: `keynote-poster-draft.png`"),
                    GeneratedMediaPaths = [png],
                    IsStreaming = false,
                });
                poster.ActiveTurnId = "turn-m";
                // After delivering the poster the agent asks a follow-up with
                // choice options.
                poster.EnqueueInteractive(new PendingInteractiveRequest(
                    RpcRequestId.FromInt(42),
                    InteractiveRequestKind.UserInputQuestions,
                    poster.ThreadId,
                    "item/tool/requestUserInput",
                    System.Text.Json.Nodes.JsonNode.Parse($$"""
                    {"threadId":"{{poster.ThreadId}}","questions":[{"id":"q1","header":"Format",
                      "question":"{{T("视频使用哪种画幅？", "Which aspect ratio should the video use?")}}","isOther":true,
                      "options":[{"label":"9:16","description":"{{T("竖屏，适合手机", "Vertical, for phones")}}"},{"label":"16:9","description":"{{T("横屏，适合发布会大屏", "Landscape, for the keynote screen")}}"}]}]}
                    """)!));
                // ActiveThreadId is set on both sides of UseGeneralWorkspace so the poster thread
                // is active when the skill is attached and the draft is cleared.
                c.Sessions[poster.ThreadId] = poster;
                c.ActiveThreadId = poster.ThreadId;
                // General workspace, video-gen skill attached, empty draft.
                c.UseGeneralWorkspace();
                c.ActiveThreadId = poster.ThreadId;
                c.AttachSkill(c.Skills[1]);
                c.DraftText = "";
                poster.ContextUsagePercent = 41;
                // The viewer scene drops the queued question, so only the interactive-media scene
                // keeps it.
                if (scenario == "image-viewer")
                {
                    poster.PendingRequests.Clear();
                    c.OpenMediaViewer(webp);
                }
                break;
            }

            case "update-ready":
                // Only the update state is seeded; no installer file is written at that path.
                c.SeedUpdateState(new ZalvaBex.Workspace.UpdateState.ReadyToRestart(
                    "0.162.8",
                    Path.Combine(root, "Dorvorix-Desk-0.162.8-x86_64-pc-windows-msvc.exe")));
                break;

            case "settings-general":
                c.OpenSettings(ZalvaBex.Agent.SettingsTab.General);
                break;

            case "settings-skills":
                // General is opened first and the tab is then switched by setting SettingsTab
                // directly; the billing and account scenes do the same.
                c.OpenSettings(ZalvaBex.Agent.SettingsTab.General);
                c.SettingsTab = ZalvaBex.Agent.SettingsTab.Skills;
                break;

            case "settings-billing" or "settings-billing-purchases":
                c.OpenSettings(ZalvaBex.Agent.SettingsTab.General);
                c.SettingsTab = ZalvaBex.Agent.SettingsTab.Billing;
                SeedBilling(c, T);
                // This is true only for the purchases variant.
                c.BillingShowPurchases = scenario == "settings-billing-purchases";
                break;

            case "inspector-terminal":
                // Inspector open on the terminal tab with a running shell and sample output.
                c.InspectorOpen = true;
                c.InspectorTab = ZalvaBex.Agent.InspectorTab.Terminal;
                c.TerminalRunning = true;
                // A canned PowerShell transcript whose prompts show the work folder path and end
                // at an open prompt.
                c.TerminalOutput = $"Windows PowerShell\nPS {workspace}> git status --short\n M src/theme.rs\nPS {workspace}> echo jz-live-pty-verified\njz-live-pty-verified\nPS {workspace}> ";
                break;

            case "inspector-blocked":
                // A downloaded script outside the work folder, opened from a chat link.
                string downloads = Path.Combine(root, "downloads");
                Directory.CreateDirectory(downloads);
                string downloaded = Path.Combine(downloads, "setup.bat");
                File.WriteAllText(downloaded, "@echo off\n");
                c.SelectWorkspaceFolder(workspace);
                // Restores the conversation session as active after the folder is selected.
                c.ActiveThreadId = session.ThreadId;
                // Route it through the real path classifier.
                c.ApplyPathDisposition(ZalvaBex.Workspace.PathOpener.ClassifyChatLink(downloaded, workspace));
                break;

            case "settings-account":
                c.OpenSettings(ZalvaBex.Agent.SettingsTab.General);
                c.SettingsTab = ZalvaBex.Agent.SettingsTab.Account;
                SeedBilling(c, T);
                break;

            case "settings-instructions":
                // The instructions tab editing the work folder's AGENTS.md.
                File.WriteAllText(Path.Combine(workspace, "AGENTS.md"),
                    T("# 项目说明\n\n- 使用 design-tokens.json 中的语义令牌\n- 提交信息使用英文单行\n- 运行 verify.ps1 后再提交\n",
                      "# Project Instructions\n\n- Use semantic tokens from design-tokens.json\n- Single-line English commit messages\n- Run verify.ps1 before committing\n"));
                c.SelectWorkspaceFolder(workspace);
                c.ActiveThreadId = session.ThreadId;
                c.OpenSettings(ZalvaBex.Agent.SettingsTab.Instructions);
                break;
        }
    }

    /// <summary>Seeds a billing snapshot: 20 expense rows and 20 purchase rows,
    /// each as page 1 of a paginated list.</summary>
    private static void SeedBilling(AppCoordinator c, Func<string, string, string> L)
    {
        var now = System.DateTimeOffset.Now;
        var kinds = new (string Kind, string Detail, double Points)[]
        {
            ("GLM 5.3", "2840 in / 690 out", 2.0),
            ("GPT Image 2", L("1 张图片 (1024x1024)", "1 image (1024x1024)"), 10.0),
            ("Google Veo Omni", L("1 段视频 (5s 1080p)", "1 video (5s 1080p)"), 40.0),
            ("GLM 5.3", "1520 in / 410 out", 2.0),
            ("GLM 5.3", "4120 in / 980 out", 3.0),
        };
        // Ids run from 1000 to 1019, each row 47 minutes older than the last, with timestamps in
        // round-trip ISO 8601. Kinds cycle every five rows, so row 7 uses the third kind at 40
        // points.
        var expenses = Enumerable.Range(0, 20).Select(i => {
            var kind = kinds[i % kinds.Length];
            return new ExpenseRecordItem(1000 + i,
                now.AddMinutes(-47 * (i + 1)).ToString("O"), null,
                kind.Kind, kind.Points, kind.Detail, 0, 0);
        }).ToList();
        // Ids run from 2000 to 2019. Rows with i % 4 == 3 get 0, 5 and 50.0 in place of 9.9 × (i %
        // 3 + 1), 1 and 100 × (i % 3 + 1). So row 3 gets 0, and row 4 gets 19.8 and 200.
        var purchases = Enumerable.Range(0, 20).Select(i => new PurchaseRecordItem(
            2000 + i, $"JZ2026120{i % 9 + 1}{4410 + i}", null,
            i % 4 == 3 ? 0 : 9.9 * (i % 3 + 1), i % 4 == 3 ? 5 : 1, 1,
            now.AddDays(-(i + 1)).ToString("O"),
            i % 4 == 3 ? 50.0 : 100 * (i % 3 + 1), "CNY", null)).ToList();
        // Each list carries 20 rows, while the constructors also receive 45 and 25, counts larger
        // than the rows supplied.
        c.SeedBilling(
            new AccountProfileInfo("blue-star-8116", "designer@studio.example",
                1280, "key-7f2c",
                L("Dorvorix Desk / Windows 工作站", "Dorvorix Desk / Windows Workstation"),
                "2027-01-01T00:00:00+08:00"),
            new PaginatedList<ExpenseRecordItem>(1, 20, 45, expenses),
            new PaginatedList<PurchaseRecordItem>(1, 20, 25, purchases),
            null);
    }
}
