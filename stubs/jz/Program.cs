// Stand-in for the agent program `jz` started as `jz app-server ...`: JSON-RPC 2.0, one JSON object per
// line on stdin/stdout, state under CODEX_HOME, diagnostics on stderr. It exits at the end of stdin.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace JzStub;

internal static class Program
{
    public static string Home { get; private set; } = "";

    public static string Version
    {
        get
        {
            var v = typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public static void Log(string line) => Console.Error.WriteLine("jz: " + line);

    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "app-server")
        {
            Console.Error.WriteLine("usage: jz app-server [--enable <feature>] [-c key=value]");
            return 2;
        }
        Home = Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jz");
        Directory.CreateDirectory(Home);
        Rpc.Attach(Console.OpenStandardOutput());
        // Anything else written to Console.Out lands on stderr, so stdout carries only JSON-RPC.
        Console.SetOut(Console.Error);
        Threads.Load(Home);
        Log($"stand-in {Version} app-server ({string.Join(' ', args.Skip(1))}); home {Home}; cwd {Environment.CurrentDirectory}");

        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (await input.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            JsonObject? msg;
            try { msg = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { msg = null; }
            if (msg is null) { Log("dropped a line that is not a JSON object"); continue; }
            var method = J.Str(msg, "method");
            var id = msg["id"]?.DeepClone();
            if (method is null) Rpc.Resolve(msg);
            else if (id is null) Log($"notification {method}");
            else
            {
                var p = msg["params"]?.DeepClone() as JsonObject ?? new JsonObject();
                _ = Task.Run(() => DispatchAsync(id, method, p));
            }
        }
        Tools.KillAll();
        Log("stdin closed; exiting");
        return 0;
    }

    private static async Task DispatchAsync(JsonNode id, string method, JsonObject p)
    {
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        Func<Task>? then = null;
        try
        {
            JsonNode? result;
            if (method.StartsWith("account/", StringComparison.Ordinal))
                result = await AccountMethods.Handle(method, p, Rpc.Notify);
            else
                (result, then) = await HandleAsync(method, p);
            reply["result"] = result ?? new JsonObject();
        }
        catch (JsonRpcStubException e)
        {
            reply["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message };
        }
        catch (Exception e)
        {
            Log($"{method} failed: {e}");
            reply["error"] = new JsonObject { ["code"] = -32603, ["message"] = e.Message };
        }
        Rpc.Send(reply);
        // Work that streams notifications (a turn) starts only after its reply is on the wire.
        if (then != null) _ = Task.Run(then);
    }

    private static async Task<(JsonNode?, Func<Task>?)> HandleAsync(string method, JsonObject p) => method switch
    {
        "initialize" => (Initialize(p), null),
        "model/list" => (Catalog.Models(), null),
        "skills/list" => (Catalog.Skills(), null),
        "config/read" => (new JsonObject { ["config"] = Catalog.Config() }, null),
        "mcpServerStatus/list" => (Catalog.McpStatuses(), null),
        "thread/list" => (Threads.List(p), null),
        "thread/start" => (Threads.Start(p), null),
        "thread/read" => (Threads.Read(p), null),
        "thread/resume" => (Threads.Resume(p), null),
        "thread/archive" => (Threads.Archive(p), null),
        "thread/name/set" => (Threads.SetName(p), null),
        "thread/revert" => (Threads.Revert(p), null),
        "turn/start" => Turns.Start(p),
        "turn/interrupt" => (Turns.Interrupt(p), null),
        "turn/steer" => (Turns.Steer(p), null),
        "fuzzyFileSearch" => (Tools.FuzzyFileSearch(p), null),
        "gitDiffToRemote" => (await Tools.GitDiffAsync(p), null),
        "process/spawn" => (Tools.Spawn(p), null),
        "process/writeStdin" => (await Tools.WriteStdinAsync(p), null),
        "process/kill" => (Tools.Kill(p), null),
        _ => throw new JsonRpcStubException(-32601, $"Method not found: {method}"),
    };

    private static JsonObject Initialize(JsonObject p)
    {
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        var client = J.At(p, "clientInfo");
        var clientText = J.Str(client, "name") is { } name ? $" {name}/{J.Str(client, "version") ?? "?"}" : "";
        return new JsonObject
        {
            ["userAgent"] = $"jz/{Version} ({RuntimeInformation.OSDescription.Trim()}; {RuntimeInformation.OSArchitecture}){clientText}",
            ["codexHome"] = Home,
            ["platformFamily"] = OperatingSystem.IsWindows() ? "windows" : "unix",
            ["platformOs"] = os,
        };
    }
}

/// <summary>The wire: serialized writes to stdout and the agent's own requests to the client.</summary>
internal static class Rpc
{
    /// <summary>Plain text on the wire (no \u escapes for quotes, '+' or '>'); the client parses it alike.</summary>
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly object WriteGate = new();
    private static readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> Pending = new();
    private static Stream _out = Stream.Null;
    private static long _nextId;

    public static void Attach(Stream stdout) => _out = stdout;

    public static void Send(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(Options) + "\n");
        lock (WriteGate)
        {
            _out.Write(bytes);
            _out.Flush();
        }
    }

    public static void Notify(string method, JsonObject p)
        => Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = p });

    /// <summary>Sends a server request and waits for the client's result (null for an error reply).</summary>
    public static async Task<JsonNode?> RequestAsync(string method, JsonObject p, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Pending[id] = tcs;
        using var reg = ct.Register(() => { if (Pending.TryRemove(id, out _)) tcs.TrySetCanceled(ct); });
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = p });
        return await tcs.Task;
    }

    public static void Resolve(JsonObject message)
    {
        if (message["id"] is not JsonValue v || !v.TryGetValue<long>(out var id) || !Pending.TryRemove(id, out var tcs))
        {
            Program.Log($"dropped a reply with no matching request: {message.ToJsonString()}");
            return;
        }
        if (message["error"] is JsonObject error) Program.Log($"request {id} answered with error {error.ToJsonString()}");
        tcs.TrySetResult(message["error"] is null ? message["result"]?.DeepClone() : null);
    }
}

/// <summary>Lenient readers, in the manner of the client's own Json helpers.</summary>
internal static class J
{
    public static JsonNode? At(JsonNode? node, params string[] path)
    {
        foreach (var key in path)
            if (node is not JsonObject o || !o.TryGetPropertyValue(key, out node)) return null;
        return node;
    }

    public static string? Str(JsonNode? node, params string[] path)
        => At(node, path) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(JsonNode? node, params string[] path)
        => At(node, path) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static long? Long(JsonNode? node, params string[] path)
        => At(node, path) is not JsonValue v ? null
            : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<double>(out var d) ? (long)d : null;

    public static string Need(JsonObject p, string key)
        => Str(p, key) ?? throw new JsonRpcStubException(-32602, $"missing string parameter \"{key}\"");

    public static IEnumerable<string> Strings(JsonNode? node)
        => (node as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>();
}
