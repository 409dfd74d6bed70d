/*
 * Works out where agent state and GUI state live, and derives fixed file paths under each. Resolve
 * takes an environment map and a home folder, defaulting to the current process's own. For each
 * root it prefers an override variable, otherwise it picks between a new and a legacy folder name
 * by what exists on disk. Two further helpers locate shared resources and the repository root by
 * walking upward from the app's base directory.
 */
namespace ZalvaBex.Workspace;

/// <summary>两个真实状态目录：Agent 状态（config/threads/logs/skills/sessions/参考文件）
/// 与 GUI 状态（ui-state/lockfile）。环境变量优先，
/// 否则 ~/.zalvabex exists ⇒ 用之，否则 fallback 旧 ~/.jz-code。</summary>
public sealed record HomePaths(string AgentHome, string GuiHome)
{
    public static HomePaths Resolve(
        IReadOnlyDictionary<string, string?>? environment = null,
        string? userHome = null)
    {
        // Both inputs can be injected, so tests can pass a fixed map and home folder without
        // reading the real process state.
        environment ??= CurrentEnvironment();
        userHome ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // A CODEX_HOME value is trimmed; a whitespace-only value is ignored as if unset.
        string agentHome = NonEmpty(environment, "CODEX_HOME")
            ?? ResolveRenamedDir(userHome, ".zalvabex", ".jz-code");
        string guiHome = NonEmpty(environment, "ZALVABEX_GUI_HOME")
            ?? ResolveRenamedDir(userHome, ".zalvabex-gui", ".jz-code-gui");
        return new HomePaths(agentHome, guiHome);
    }

    public string GeneralWorkspaceDir => Path.Combine(AgentHome, "workspace");
    public string UiStateFile => Path.Combine(GuiHome, "ui-state.json");
    public string AuthJsonFile => Path.Combine(AgentHome, "auth.json");
    public string CaldanoAccountFile => Path.Combine(AgentHome, "caldano-account.json");
    public string GlobalAgentsMdFile => Path.Combine(AgentHome, "AGENTS.md");
    public string InstanceLockFile => Path.Combine(GuiHome, ".instance.lock");

    // ~/.zalvabex > ~/.jz-code；都不存在时返回新名路径，
    // 跨平台新装保持同一个 .zalvabex 根。
    private static string ResolveRenamedDir(string home, string newName, string oldName)
    {
        // Only existence is checked, so an empty new-name folder wins over a populated legacy one.
        string primary = Path.Combine(home, newName);
        if (Directory.Exists(primary)) return primary;
        string legacy = Path.Combine(home, oldName);
        if (Directory.Exists(legacy)) return legacy;
        // When neither folder exists, the new-name path is returned without being created.
        return primary;
    }

    private static string? NonEmpty(IReadOnlyDictionary<string, string?> env, string key)
        => env.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    public static Dictionary<string, string?> CurrentEnvironment()
    {
        // Keys are case-insensitive, so "CODEX_HOME" matches regardless of casing. On a
        // case-sensitive OS, variables that differ only in case collapse into one entry, and the
        // last one enumerated wins.
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
            dict[(string)e.Key] = e.Value as string;
        return dict;
    }

    // 跨仓共享资源目录（zalvabex-shared：token/服饰/皮肤）定位。
    // 优先级：ZALVABEX_SHARED_DIR 环境变量 → BaseDirectory\Resources\Shared（随包分发的 fallback）
    // → 从 BaseDirectory 向上探测仓库布局的 zalvabex-shared。
    public static string ResolveSharedResourcesDir(
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        environment ??= CurrentEnvironment();
        // An override is returned without checking that the folder exists.
        if (NonEmpty(environment, "ZALVABEX_SHARED_DIR") is { } viaEnv) return viaEnv;

        string bundled = Path.Combine(AppContext.BaseDirectory, "Resources", "Shared");
        // The bundled folder is accepted only when the marker file tokens/design-tokens.json is
        // present.
        if (File.Exists(Path.Combine(bundled, "tokens", "design-tokens.json"))) return bundled;

        // Walks every ancestor up to the filesystem root, so the nearest zalvabex-shared above the
        // binary wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "zalvabex-shared");
            if (File.Exists(Path.Combine(candidate, "tokens", "design-tokens.json")))
                return candidate;
        }
        return bundled; // 不存在时交由调用方处理
    }

    // 仓库根目录（含 zalvabex-shared 与 mock）：从 BaseDirectory 向上探测。找不到返回 null。
    public static string? FindRepoRoot()
    {
        // The walk starts at the base directory itself, so a binary sitting directly in the root
        // also matches.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            // Both zalvabex-shared and mock must sit side by side for a folder to be taken as the
            // root.
            if (Directory.Exists(Path.Combine(dir.FullName, "zalvabex-shared")) &&
                Directory.Exists(Path.Combine(dir.FullName, "mock")))
                return dir.FullName;
        }
        return null;
    }
}
