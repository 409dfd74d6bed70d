namespace ZalvaBex.Workspace;

/// <summary>Where the update check stands; the header pill and Settings > General show it.</summary>
public abstract record UpdateState
{
    public sealed record Idle : UpdateState;
    public sealed record Checking : UpdateState;
    public sealed record UpToDate : UpdateState;
    /// <param name="Progress">0..1</param>
    public sealed record Downloading(string Version, double Progress) : UpdateState;
    public sealed record Verifying(string Version) : UpdateState;
    public sealed record ReadyToRestart(string Version, string InstallerPath) : UpdateState;
    public sealed record Failed(string Reason) : UpdateState;
}
