namespace ZalvaBex.Agent;

/// <summary>
/// The permission level the composer applies to agent actions.
/// </summary>
public enum ComposerPermissionMode
{
    Ask,
    AutoEdit,
    Plan,
    FullAccess,
}
