/*
 * Holds the chat composer's permission mode and the per-turn records of a conversation, made of
 * user text, reasoning, answer, tool activity and media paths. Mode helpers map the four modes to
 * localization keys and raw strings, and cycle through them. Each tool entry builds its display
 * title by stripping a shell wrapper from the command line. Turns and tools expose signature
 * strings built from lengths, counts and flags, so those strings change when any of these change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;

namespace ZalvaBex.Agent;

// ---- 权限模式 ----
public enum ComposerPermissionMode
{
    Ask,
    AutoEdit,
    Plan,
    FullAccess,
}

public static class ComposerPermissionModeExtensions
{
    /// <summary>是否属于高风险模式：fullAccess 标红提醒。</summary>
    public static bool IsHighRisk(this ComposerPermissionMode m) => m == ComposerPermissionMode.FullAccess;

    /// <summary>短版 key（芯片文字），如「Ask」「Full Access」「Auto Edit」「Plan」。</summary>
    public static string ShortKey(this ComposerPermissionMode m) => m switch
    {
        ComposerPermissionMode.Ask => "composer_permAskShort",
        ComposerPermissionMode.AutoEdit => "composer_permAutoEditShort",
        ComposerPermissionMode.Plan => "composer_permPlanShort",
        _ => "composer_permFullAccessShort",
    };

    /// <summary>
    /// 完整 raw key，用于下一条消息把模式写入 planner。
    /// </summary>
    public static string Raw(this ComposerPermissionMode m) => m switch
    {
        ComposerPermissionMode.Ask => "ask",
        ComposerPermissionMode.AutoEdit => "autoEdit",
        ComposerPermissionMode.Plan => "plan",
        _ => "fullAccess",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and "ask", null or any unknown text all give Ask; for
    /// all four modes, Parse(Raw(m)) returns m.
    /// </summary>
    public static ComposerPermissionMode Parse(string? raw) => raw switch
    {
        "autoEdit" => ComposerPermissionMode.AutoEdit,
        "plan" => ComposerPermissionMode.Plan,
        "fullAccess" => ComposerPermissionMode.FullAccess,
        _ => ComposerPermissionMode.Ask,
    };

    public static ComposerPermissionMode Next(this ComposerPermissionMode m)
    {
        // Cycles in declaration order and wraps around, e.g. FullAccess (3) gives (3 + 1) % 4 = 0,
        // which is Ask; the modulus assumes exactly four members valued 0 to 3.
        return (ComposerPermissionMode)(((int)m + 1) % 4);
    }
}

// ---- 工具活动项 ----
public sealed partial class ToolActivityItem(
    string id,
    string kind,
    string rawTitle,
    string outputText = "",
    IReadOnlyList<CodexFileChange>? fileChanges = null,
    bool isCompleted = false,
    bool isFailed = false)
{
    public string Id { get; } = id;
    public string Kind { get; set; } = kind;
    public string RawTitle { get; set; } = rawTitle;
    /// <summary>
    /// Computed once from the constructor arguments; setting RawTitle or FileChanges later does not
    /// recompute it.
    /// </summary>
    public string DisplayTitle { get; set; } = CleanCommandHeader(rawTitle, fileChanges ?? []);
    public string OutputText { get; set; } = outputText;
    public IReadOnlyList<CodexFileChange> FileChanges { get; set; } = fileChanges ?? [];
    public bool IsCompleted { get; set; } = isCompleted;
    public bool IsFailed { get; set; } = isFailed;

    /// <summary>
    /// Uses the output's length, not its content, so output replaced by text of equal length leaves
    /// the signature unchanged.
    /// </summary>
    public string Signature => $"{Kind}|{DisplayTitle}|{OutputText.Length}|{FileChanges.Count}|{IsCompleted}|{IsFailed}";

    /// <summary>去掉 shell 包装层。</summary>
    [GeneratedRegex(@"powershell(?:\.exe)?[""']?\s+(?:-[A-Za-z]+\s+)*-Command\s+", RegexOptions.IgnoreCase)]
    private static partial Regex PowerShellWrapper();

    /// <summary>
    /// Anchored at the start and optionally preceded by a quoted drive path, e.g.
    /// C:\Windows\System32\cmd.exe /c dir becomes dir; the PowerShell pattern is not anchored, so
    /// any text before its match is dropped as well.
    /// </summary>
    [GeneratedRegex(@"^(?:[""']?[A-Za-z]:\\[^""']*\\)?cmd(?:\.exe)?[""']?\s+/[cC]\s+", RegexOptions.IgnoreCase)]
    private static partial Regex CmdWrapper();

    /// <summary>
    /// Checked in order with ordinal, case-sensitive prefix matching, and each marker includes its
    /// trailing space; only the first match is stripped.
    /// </summary>
    private static readonly string[] PosixWrappers =
        ["/bin/zsh -lc ", "/bin/bash -lc ", "/bin/sh -c ", "zsh -lc ", "bash -lc "];

    public static string CleanCommandHeader(string raw, IReadOnlyList<CodexFileChange>? fileChanges = null)
    {
        var trimmed = raw.Trim();
        foreach (var marker in PosixWrappers)
        {
            if (trimmed.StartsWith(marker, StringComparison.Ordinal))
            {
                // Strips the prefix and one pair of outer quotes, e.g. /bin/zsh -lc 'ls -la'
                // becomes ls -la; the PowerShell and cmd checks below then run on this result.
                trimmed = UnquoteOuter(trimmed[marker.Length..].Trim());
                break;
            }
        }

        var pwshMatch = PowerShellWrapper().Match(trimmed);
        if (pwshMatch.Success)
        {
            // Keeps only the text after the end of the match, so "powershell.exe -NoProfile
            // -Command "Get-Date"" becomes Get-Date.
            trimmed = UnquoteOuter(trimmed[(pwshMatch.Index + pwshMatch.Length)..].Trim());
        }
        else
        {
            var cmdMatch = CmdWrapper().Match(trimmed);
            if (cmdMatch.Success)
            {
                trimmed = UnquoteOuter(trimmed[cmdMatch.Length..].Trim());
            }
        }

        // Any command text left after stripping wins over the file-change fallback.
        if (trimmed.Length > 0)
        {
            return trimmed;
        }

        // 标题里没有命令文本时，用文件变更生成友好的标题。
        if (fileChanges is { Count: > 0 })
        {
            // Forward slashes are turned into the platform separator first, so GetFileName returns
            // the last segment of a path like src/a.cs.
            var firstFile = System.IO.Path.GetFileName(fileChanges[0].Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            // Two changes, src/a.cs and b.cs, give "a.cs +1"; a single change gives just its file
            // name.
            return fileChanges.Count <= 1 ? firstFile : $"{firstFile} +{fileChanges.Count - 1}";
        }

        return "";
    }

    private static string UnquoteOuter(string s)
    {
        // Strips only when both ends carry the same quote kind; a lone quote stays as it is, and
        // inner quotes are kept, e.g. 'a'b' becomes a'b.
        if (s.Length >= 2 && ((s[0] == '\'' && s[^1] == '\'') || (s[0] == '"' && s[^1] == '"')))
        {
            return s[1..^1];
        }
        return s;
    }
}

// ---- 会话轮次 ----
public sealed class ConversationTurnModel(string id, string userText)
{
    public string Id { get; } = id;
    /// <summary>Codex 协议里的轮次 id。</summary>
    public string TurnId { get; set; } = id;
    public string UserText { get; set; } = userText;
    public List<string> Attachments { get; set; } = [];
    /// <summary>Codex 推理过程汇总。</summary>
    public string ReasoningSummary { get; set; } = "";
    /// <summary>助手纯文本答复。</summary>
    public string AssistantText { get; set; } = "";
    public List<ToolActivityItem> Tools { get; set; } = [];
    /// <summary>生成产物的本地路径。</summary>
    public List<string> GeneratedMediaPaths { get; set; } = [];
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public bool IsStreaming { get; set; } = true;
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Adds the two text lengths to the structure signature, so growing reasoning or answer text
    /// changes Signature but not StructureSignature.
    /// </summary>
    public string Signature => $"{StructureSignature}|{ReasoningSummary.Length}|{AssistantText.Length}";

    /// <summary>
    /// Records only whether the reasoning and answer texts are empty; a null ErrorMessage adds an
    /// empty field, and each tool adds its own signature.
    /// </summary>
    public string StructureSignature =>
        $"{Id}|{TurnId}|{UserText.Length}|{Attachments.Count}|{ReasoningSummary.Length > 0}|{AssistantText.Length > 0}|{IsStreaming}|{GeneratedMediaPaths.Count}|{ErrorMessage?.Length}|{string.Join(',', Tools.Select(t => t.Signature))}";
}
