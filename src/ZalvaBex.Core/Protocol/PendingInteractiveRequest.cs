/*
 * Describes a pending interactive request from the server, keyed by its RPC id, and maps wire
 * method names to the kind of interactive request they carry.
 */
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

public sealed record PendingInteractiveRequest(
    RpcRequestId RpcId,
    InteractiveRequestKind Kind,
    string? ThreadId,
    string Method,
    JsonNode Params)
{
    /// <summary>
    /// Uses the type-prefixed key, so integer 5 and string "5" give different ids ("i:5" and
    /// "s:5").
    /// </summary>
    public string Id => RpcId.Key;

    /// <summary>
    /// Two method names map to each of the command and file-change approval kinds, and any other
    /// method gives null.
    /// </summary>
    public static InteractiveRequestKind? KindForMethod(string method) => method switch
    {
        "item/commandExecution/requestApproval" => InteractiveRequestKind.CommandApproval,
        "execCommandApproval" => InteractiveRequestKind.CommandApproval,
        "item/fileChange/requestApproval" => InteractiveRequestKind.FileChangeApproval,
        "applyPatchApproval" => InteractiveRequestKind.FileChangeApproval,
        "item/permissions/requestApproval" => InteractiveRequestKind.PermissionsApproval,
        "item/tool/requestUserInput" => InteractiveRequestKind.UserInputQuestions,
        "mcpServer/elicitation/request" => InteractiveRequestKind.McpElicitation,
        _ => null
    };
}
