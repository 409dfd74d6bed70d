namespace ZalvaBex.Workspace;

/// <summary>解析后的文件引用：路径（可含 `#L行:列` 解析出的行与列）。</summary>
public sealed record ParsedFileReference(string ResolvedPath, int? Line = null, int? Column = null);
