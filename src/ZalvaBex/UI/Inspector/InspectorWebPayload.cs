namespace ZalvaBex.UI.Inspector;

/// <summary>
/// 检视器 Web 载荷:一种 Web 渲染形态。Diff/File 皆用本形态。
/// </summary>
public abstract record InspectorWebPayload
{
    /// <summary>diff 载荷(标题 + unified diff 文本)。</summary>
    public sealed record Diff(string Title, string DiffText) : InspectorWebPayload;

    /// <summary>文件载荷(路径 + 文本内容 + 可选跳转行)。</summary>
    public sealed record File(string Path, string Content, int? Line) : InspectorWebPayload;
}
