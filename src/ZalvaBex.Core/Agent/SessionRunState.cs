/*
 * Lists the lifecycle states of a session and converts them to and from protocol strings.
 */
namespace ZalvaBex.Agent;

// ---- 会话运行状态 ----
public enum SessionRunState
{
    Idle, Pending, Running, Waiting, Completed, Failed, Stopped,
}

public static class SessionRunStateExtensions
{
    public static string Raw(this SessionRunState s)
    {
        // The default arm covers Stopped.
        return s switch
        {
            SessionRunState.Idle => "idle",
            SessionRunState.Pending => "pending",
            SessionRunState.Running => "running",
            SessionRunState.Waiting => "waiting",
            SessionRunState.Completed => "completed",
            SessionRunState.Failed => "failed",
            _ => "stopped",
        };
    }

    /// <summary>从 <c>thread/list</c> 返回的 <c>thread.status</c> 字符串映射运行状态。</summary>
    public static SessionRunState FromThreadStatus(string raw)
    {
        // Any unlisted status, such as "idle" or an unknown value, maps to Completed, so this
        // method never returns Idle, Pending or Stopped, and it does not reverse Raw for those
        // states.
        return raw switch
        {
            "running" or "inProgress" or "active" => SessionRunState.Running,
            "waiting" => SessionRunState.Waiting,
            "failed" or "error" or "systemError" => SessionRunState.Failed,
            _ => SessionRunState.Completed,
        };
    }
}
