namespace ZalvaBex.Agent;

/// <summary>
/// Run state of a session; ThreadSession moves between these as notifications arrive.
/// </summary>
public enum SessionRunState
{
    Idle,
    Pending,
    Running,
    Waiting,
    Completed,
    Failed,
    Stopped,
}
