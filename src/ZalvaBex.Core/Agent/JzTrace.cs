namespace ZalvaBex.Agent;

/// <summary>Diagnostic trace: appends lines to the file named by ZALVABEX_DEBUG_LOG when it is set.</summary>
public static class JzTrace
{
    public static void Log(string message)
    {
        var path = Environment.GetEnvironmentVariable("ZALVABEX_DEBUG_LOG");
        if (string.IsNullOrEmpty(path)) return;
        try { File.AppendAllText(path, $"[{DateTime.Now:O}] {message}\n"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
