/*
 * Five kinds of interactive request: three approvals, user questions and MCP elicitation.
 */
namespace ZalvaBex.Protocol;

public enum InteractiveRequestKind
{
    CommandApproval,
    FileChangeApproval,
    PermissionsApproval,
    UserInputQuestions,
    McpElicitation,
}
