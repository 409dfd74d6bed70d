/*
 * Holds GUI preferences stored as camelCase JSON, with defaults for keys that are absent, plus a
 * helper that writes through a temp file and rename. Load falls back to defaults when the file is
 * missing, unreadable or malformed. Save writes through AtomicFile. Clone makes a copy through a
 * JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaBex.Workspace;

public static class SupportedLocaleExtensions
{
    /// <summary>
    /// Every locale except ZhCN maps to "en".
    /// </summary>
    public static string Code(this SupportedLocale l) => l switch
    {
        SupportedLocale.ZhCN => "zh-CN",
        _ => "en"
    };
}

/// <summary>GUI 级 UI 偏好（ui-state.json）。旧 JSON 无对应键时取默认值；
/// enum 缺失或非法 → 默认（兼容未知值回落）。</summary>
public sealed class UIStateRecord
{
    public AppearancePreference Appearance { get; set; }
    public SupportedLocale Locale { get; set; } = SupportedLocale.ZhCN;
    public bool SidebarCollapsed { get; set; }
    public double SidebarWidth { get; set; } = 260;
    public List<string> PinnedFolders { get; set; } = new();
    public List<string> FavoriteProjects { get; set; } = new();
    public Dictionary<string, string> ProjectAliases { get; set; } = new();
    public Dictionary<string, string> ThreadPermissionModes { get; set; } = new();
    public string DefaultPermissionMode { get; set; } = "ask";
    public Dictionary<string, string> ModelReasoningEfforts { get; set; } = new();
    public string? SelectedModel { get; set; }
    public string? LastActiveFolder { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    /// <summary>手动改名且被阻断的线程即使仍在 `.codex/session_index.jsonl` 尾段老名也不应覆盖。</summary>
    public List<string> ManualRenamedThreadIds { get; set; } = new();
    public string? CustomJzBinaryPath { get; set; }

    /// <summary>
    /// Null properties are omitted on write, so a null SelectedModel is absent from the file and
    /// reloads as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static UIStateRecord Load(string path)
    {
        try
        {
            // A file containing literal null deserializes to null and is replaced with defaults.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<UIStateRecord>(File.ReadAllText(path), Options)
                       ?? new UIStateRecord();
        }
        catch (JsonException) { /* 文件损坏等价于丢偏好，回默认 */ }
        catch (IOException) { }
        return new UIStateRecord();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }

    /// <summary>
    /// The serialize–deserialize round trip gives the copy its own lists and dictionaries, so
    /// editing the clone leaves the original untouched.
    /// </summary>
    public UIStateRecord Clone() => JsonSerializer.Deserialize<UIStateRecord>(
        JsonSerializer.Serialize(this, Options), Options)!;
}

/// <summary>临时写入 + 覆盖，避免写盘期崩溃留下半截状态文件。</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // The temp file sits in the target's own folder, so the move stays on one volume. A dot
        // prefix plus a GUID keeps concurrent writers from sharing a temp name.
        string tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, content, new System.Text.UTF8Encoding(false));
        // overwrite: true replaces an existing target, so readers see either the old content or
        // the complete new content.
        File.Move(tmp, path, overwrite: true);
    }
}
