// Stand-in for the jz agent's workspace tools: fuzzyFileSearch over the files under a root, gitDiffToRemote
// (runs `git diff`), process/spawn|writeStdin|kill for the workspace terminal, the shell behind "run:",
// and the unified diff behind "write:".
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace JzStub;

internal static class Tools
{
    private static readonly ConcurrentDictionary<string, Process> Terminals = new();
    private static readonly ConcurrentDictionary<int, Process> Children = new();

    public static void KillAll()
    {
        foreach (var proc in Children.Values)
            try { proc.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    private static ProcessStartInfo StartInfo(string file, IEnumerable<string> args, string cwd)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = cwd,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private static Process Start(ProcessStartInfo psi)
    {
        try
        {
            var proc = Process.Start(psi) ?? throw new JsonRpcStubException(-32603, $"could not start {psi.FileName}");
            Children[proc.Id] = proc;
            return proc;
        }
        catch (Win32Exception e) { throw new JsonRpcStubException(-32603, $"could not start {psi.FileName}: {e.Message}"); }
    }

    private static bool OnPath(string exe)
    {
        if (Path.IsPathRooted(exe) || exe.Contains('/') || exe.Contains('\\')) return File.Exists(exe);
        string[] exts = OperatingSystem.IsWindows() ? ["", .. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE").Split(';')] : [""];
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => exts.Any(ext => File.Exists(Path.Combine(dir, exe + ext))));
    }

    /// <summary>Runs a command line with the system shell in cwd, reporting output as it comes.</summary>
    public static async Task<(int Code, string Output)> RunShellAsync(string command, string cwd, Action<string> onOutput, CancellationToken ct)
    {
        var psi = OperatingSystem.IsWindows()
            ? StartInfo("cmd.exe", ["/d", "/s", "/c", command], cwd)
            : StartInfo("/bin/sh", ["-c", command], cwd);
        using var proc = Start(psi);
        proc.StandardInput.Close();
        var output = new StringBuilder();
        async Task PumpAsync(StreamReader reader)
        {
            var buffer = new char[4096];
            int n;
            while ((n = await reader.ReadAsync(buffer)) > 0)
            {
                var text = new string(buffer, 0, n);
                lock (output) output.Append(text);
                onOutput(text);
            }
        }
        using (ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }))
        {
            await Task.WhenAll(PumpAsync(proc.StandardOutput), PumpAsync(proc.StandardError));
            await proc.WaitForExitAsync();
        }
        Children.TryRemove(proc.Id, out _);
        ct.ThrowIfCancellationRequested();
        return (proc.ExitCode, output.ToString());
    }

    public static JsonObject Spawn(JsonObject p)
    {
        var handle = J.Need(p, "processHandle");
        var command = J.Strings(p["command"]).ToList();
        if (command.Count == 0) throw new JsonRpcStubException(-32602, "process/spawn needs a command array");
        var cwd = J.Str(p, "cwd") ?? Environment.CurrentDirectory;
        if (Terminals.ContainsKey(handle)) throw new JsonRpcStubException(-32600, $"process handle {handle} is already running");
        if (!OnPath(command[0]))
        {
            var shell = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";
            Program.Log($"process/spawn: {command[0]} not found here; using {shell}");
            command = [shell];
        }
        var proc = Start(StartInfo(command[0], command.Skip(1), cwd));
        Terminals[handle] = proc;
        _ = Task.Run(async () =>
        {
            await Task.WhenAll(PumpBytesAsync(proc.StandardOutput.BaseStream, handle, "stdout"),
                PumpBytesAsync(proc.StandardError.BaseStream, handle, "stderr"));
            await proc.WaitForExitAsync();
            Terminals.TryRemove(handle, out _);
            Children.TryRemove(proc.Id, out _);
            Rpc.Notify("process/exited", new JsonObject { ["processHandle"] = handle, ["exitCode"] = proc.ExitCode });
            proc.Dispose();
        });
        return new JsonObject { ["processHandle"] = handle, ["pid"] = proc.Id };
    }

    private static async Task PumpBytesAsync(Stream stream, string handle, string name)
    {
        var buffer = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buffer)) > 0)
            Rpc.Notify("process/outputDelta", new JsonObject
            {
                ["processHandle"] = handle, ["stream"] = name, ["deltaBase64"] = Convert.ToBase64String(buffer, 0, n),
            });
    }

    private static Process Terminal(JsonObject p)
    {
        var handle = J.Need(p, "processHandle");
        return Terminals.GetValueOrDefault(handle) ?? throw new JsonRpcStubException(-32600, $"no running process {handle}");
    }

    public static async Task<JsonObject> WriteStdinAsync(JsonObject p)
    {
        var proc = Terminal(p);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(J.Need(p, "deltaBase64")); }
        catch (FormatException) { throw new JsonRpcStubException(-32602, "deltaBase64 is not base64"); }
        // The client ends lines with \r\n for its Windows shell; a Unix shell wants \n.
        if (!OperatingSystem.IsWindows()) bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n"));
        await proc.StandardInput.BaseStream.WriteAsync(bytes);
        await proc.StandardInput.BaseStream.FlushAsync();
        return new JsonObject { ["written"] = bytes.Length };
    }

    public static JsonObject Kill(JsonObject p)
    {
        var proc = Terminal(p);
        try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        return new JsonObject();
    }

    /// <summary>Files under the roots whose relative path holds the query's characters in order.</summary>
    public static JsonObject FuzzyFileSearch(JsonObject p)
    {
        var query = J.Str(p, "query") ?? "";
        var hits = new List<(int Score, string Root, string Path)>();
        foreach (var root in J.Strings(p["roots"]).Where(Directory.Exists))
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(root, "*", options).Take(20_000))
            {
                var rel = Path.GetRelativePath(root, file);
                if (Score(query, rel) is { } score) hits.Add((score, root, rel));
            }
        }
        var files = hits.OrderByDescending(h => h.Score).ThenBy(h => h.Path, StringComparer.Ordinal).Take(50)
            .Select(h => (JsonNode)new JsonObject
            {
                ["root"] = h.Root, ["path"] = h.Path, ["file_name"] = Path.GetFileName(h.Path), ["score"] = h.Score,
            });
        return new JsonObject { ["files"] = new JsonArray(files.ToArray()) };
    }

    /// <summary>Null when the query's characters are not all in the path in order; tighter and in-name matches score higher.</summary>
    private static int? Score(string query, string path)
    {
        int pos = 0, first = -1, last = -1;
        foreach (var c in query.Where(c => !char.IsWhiteSpace(c)))
        {
            var i = path.IndexOf(c.ToString(), pos, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            if (first < 0) first = i;
            last = i;
            pos = i + 1;
        }
        var nameStart = path.Length - Path.GetFileName(path).Length;
        return 10_000 - (last - first) - path.Length + (first >= nameStart ? 1_000 : 0);
    }

    public static async Task<JsonObject> GitDiffAsync(JsonObject p)
    {
        var cwd = J.Str(p, "cwd") ?? Environment.CurrentDirectory;
        if (!Directory.Exists(cwd)) throw new JsonRpcStubException(-32602, $"no folder {cwd}");
        using var proc = Start(StartInfo("git", ["diff", "--no-color"], cwd));
        proc.StandardInput.Close();
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        Children.TryRemove(proc.Id, out _);
        if (proc.ExitCode != 0)
            throw new JsonRpcStubException(-32603, (await stderr).Trim().Split('\n')[0] is { Length: > 0 } m ? m : $"git diff exited with {proc.ExitCode}");
        return new JsonObject { ["diff"] = await stdout };
    }

    /// <summary>One hunk from the first to the last changed line, with up to three lines of context.</summary>
    public static string UnifiedDiff(string? oldText, string newText)
    {
        string[] Lines(string? t) => string.IsNullOrEmpty(t) ? [] : t.TrimEnd('\n').Split('\n');
        var a = Lines(oldText);
        var b = Lines(newText);
        var pre = 0;
        while (pre < a.Length && pre < b.Length && a[pre] == b[pre]) pre++;
        var suf = 0;
        while (suf < a.Length - pre && suf < b.Length - pre && a[^(suf + 1)] == b[^(suf + 1)]) suf++;
        if (pre == a.Length && pre == b.Length) return "";
        var start = Math.Max(0, pre - 3);
        var after = Math.Min(suf, 3);
        var aCount = a.Length - suf + after - start;
        var bCount = b.Length - suf + after - start;
        var sb = new StringBuilder($"@@ -{(aCount == 0 ? start : start + 1)},{aCount} +{(bCount == 0 ? start : start + 1)},{bCount} @@\n");
        for (var i = start; i < pre; i++) sb.Append(' ').Append(a[i]).Append('\n');
        for (var i = pre; i < a.Length - suf; i++) sb.Append('-').Append(a[i]).Append('\n');
        for (var i = pre; i < b.Length - suf; i++) sb.Append('+').Append(b[i]).Append('\n');
        for (var i = a.Length - suf; i < a.Length - suf + after; i++) sb.Append(' ').Append(a[i]).Append('\n');
        return sb.ToString();
    }
}
