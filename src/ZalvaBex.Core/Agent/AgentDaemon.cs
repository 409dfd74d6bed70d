/*
 * Runs a child app-server process and exchanges JSON-RPC with it over redirected stdin and stdout,
 * with typed wrappers for thread, turn, model, skill, file-search, git, MCP and terminal requests.
 * The caller passes a binary path, typically from ResolveJzBinary, to StartAsync. StartAsync
 * spawns it with RequiredSpawnArguments and a filtered environment, completes the initialize
 * handshake and raises Started. The process, transport, handshake result and stderr buffer are all
 * guarded by _gate. HandleInbound turns transport events into AgentDaemonEvent values on
 * EventReceived, and StopAsync or a disconnect of the current transport raises Stopped. Every
 * wrapper goes through Rpc, so calling one with no transport throws AgentNotRunningException.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.Agent;

public sealed partial class AgentDaemon
{
    /// <summary>
    /// Each entry becomes its own ArgumentList item, so a flag and its value, such as "--enable"
    /// and the feature name, reach the child as two separate arguments with no quoting.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredSpawnArguments =
    [
        "app-server",
        "--enable", "default_mode_request_user_input",
        "--enable", "respect_system_proxy",
        "-c", "suppress_unstable_features_warning=true",
    ];

    /// <summary>
    /// The stderr handler drops the oldest lines past this count, so RecentStderr holds at most the
    /// latest 200 non-empty lines.
    /// </summary>
    private const int MaxStderrLines = 200;

    /// <summary>
    /// The stderr callback runs on a thread-pool thread while callers read the getters, so all four
    /// fields below are read and written only under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _stderr = [];
    private System.Diagnostics.Process? _process;
    private JsonRpcTransport? _transport;
    private InitializeResponse? _initInfo;

    /// <summary>
    /// Raised from transport callbacks, from StartAsync and from StopAsync, always outside _gate,
    /// so handlers may run on any thread.
    /// </summary>
    public event Action<AgentDaemonEvent>? EventReceived;

    public bool IsRunning
    {
        // Both halves must hold. A live process with a closed transport counts as not running, and
        // StartAsync then tears it down and spawns again.
        get { lock (_gate) { return _process is { HasExited: false } && _transport is { IsClosed: false }; } }
    }

    public InitializeResponse? CurrentInitializeInfo { get { lock (_gate) { return _initInfo; } } }

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while the stderr handler keeps
    /// appending.
    /// </summary>
    public IReadOnlyList<string> RecentStderr { get { lock (_gate) { return _stderr.ToList(); } } }

    /// <summary>Resolve the jz binary: env override, explicit override, else beside the app, else the local bundled build.</summary>
    public static string ResolveJzBinary(string? customOverride = null,
        IReadOnlyDictionary<string, string>? environment = null, string? appDir = null)
    {
        environment ??= HomePaths.CurrentEnvironment();
        // The environment variable takes precedence over customOverride. If it is set but points
        // at no file, the method throws instead of falling through to later candidates.
        if (environment.TryGetValue("JZ_BINARY_PATH", out var env) && !string.IsNullOrWhiteSpace(env))
        {
            // Existence is tested on the trimmed path, but the exception carries the raw,
            // untrimmed value.
            if (!File.Exists(env.Trim())) throw new AgentBinaryNotFoundException(env);
            return env.Trim();
        }

        if (!string.IsNullOrWhiteSpace(customOverride))
        {
            if (!File.Exists(customOverride.Trim())) throw new AgentBinaryNotFoundException(customOverride);
            return customOverride.Trim();
        }

        appDir ??= AppContext.BaseDirectory;
        var beside = Path.Combine(appDir, "jz.exe");
        if (File.Exists(beside)) return beside;

        // Walks from appDir up to the filesystem root. At each ancestor that holds the build tree
        // it tries the x86_64 release, then the plain release, then the debug build, and returns
        // the first file that exists. For example, from C:\a\b it checks C:\a\b\jz-code-agent\...,
        // then C:\a\jz-code-agent\..., then C:\jz-code-agent\....
        var cur = new DirectoryInfo(appDir);
        while (cur != null)
        {
            var targetRoot = Path.Combine(cur.FullName, "jz-code-agent", "codex-rs", "target");
            if (Directory.Exists(targetRoot))
            {
                foreach (var found in new[]
                {
                    Path.Combine(targetRoot, "x86_64-pc-windows-msvc", "release", "jz.exe"),
                    Path.Combine(targetRoot, "release", "jz.exe"),
                    Path.Combine(targetRoot, "debug", "jz.exe"),
                })
                {
                    if (File.Exists(found)) return found;
                }
            }
            cur = cur.Parent;
        }

        // Reached only when the override checks were skipped and every candidate path was absent.
        throw new AgentBinaryNotFoundException("jz.exe beside ZalvaBex.exe");
    }

    /// <summary>Base environment minus host Anthropic/account vars.</summary>
    public static Dictionary<string, string> SanitizedChildEnvironment(
        IReadOnlyDictionary<string, string>? baseEnv = null)
    {
        // Keys are copied with case-insensitive comparison, so the prefix filter removes every
        // casing. A source holding two keys that differ only by case makes this constructor throw
        // ArgumentException.
        var env = new Dictionary<string, string>(baseEnv ?? HomePaths.CurrentEnvironment(), StringComparer.OrdinalIgnoreCase);
        // Enumerates a ToList snapshot of the keys, because removing entries while enumerating the
        // live Keys collection would invalidate the enumerator.
        foreach (var key in env.Keys.ToList())
        {
            if (key.StartsWith("ANTHROPIC_", StringComparison.OrdinalIgnoreCase)
                || key.Equals("CLAUDECODE", StringComparison.OrdinalIgnoreCase)) env.Remove(key);
        }
        return env;
    }

    /// <summary>Build the ProcessStartInfo; UTF-8 without BOM everywhere.</summary>
    public static System.Diagnostics.ProcessStartInfo CreateStartInfo(string binary, IEnumerable<string> args,
        IReadOnlyDictionary<string, string> environment, string? workingDirectory = null)
    {
        // UseShellExecute must be false for the stream redirection and the custom environment to
        // take effect. UTF8Encoding(false) keeps a byte-order mark from being written ahead of the
        // first JSON-RPC message on stdin.
        var startInfo = new System.Diagnostics.ProcessStartInfo(binary)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // ProcessStartInfo starts with a copy of the parent's environment. Clearing it means the
        // child sees only the supplied dictionary, which is what makes SanitizedChildEnvironment
        // effective.
        startInfo.Environment.Clear();
        foreach (var (k, v) in environment)
        {
            if (v != null) startInfo.Environment[k] = v;
        }
        if (workingDirectory != null) startInfo.WorkingDirectory = workingDirectory;
        return startInfo;
    }

    public async Task<InitializeResponse> StartAsync(string binary, string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null, string clientVersion = "0.162.7")
    {
        // Returns the cached handshake result when already running. If the process is alive but
        // has no handshake result, for example after a failed initialize or a disconnect,
        // StopAsync below releases it before a fresh spawn.
        if (IsRunning && CurrentInitializeInfo is { } existing) return existing;
        await StopAsync().ConfigureAwait(false);

        // Creates the working directory first, because starting a process in a missing directory
        // fails.
        if (workingDirectory != null) Directory.CreateDirectory(workingDirectory);
        var startInfo = CreateStartInfo(binary, RequiredSpawnArguments, environment ?? SanitizedChildEnvironment(), workingDirectory);

        System.Diagnostics.Process process;
        try
        {
            // Process.Start returning null is turned into an exception, so the code below can
            // assume a live Process.
            process = System.Diagnostics.Process.Start(startInfo)
                ?? throw new InvalidOperationException("Process.Start returned null");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Start failures such as a missing or non-executable binary surface as
            // InvalidOperationException, with the Win32Exception kept as the inner exception.
            throw new InvalidOperationException($"Failed to start jz app-server: {ex.Message}", ex);
        }
        JobObject.Shared.Assign(process);

        // A null Data marks the end of the stream. Lines are stripped of ANSI codes and
        // whitespace, and blanks are dropped. When the 201st line arrives, RemoveRange(0, 1)
        // discards the oldest line.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            var line = StripAnsi(e.Data).Trim();
            if (line.Length == 0) return;
            lock (_gate)
            {
                _stderr.Add(line);
                if (_stderr.Count > MaxStderrLines) _stderr.RemoveRange(0, _stderr.Count - MaxStderrLines);
            }
        };
        // Must follow the handler subscription. Draining stderr asynchronously also keeps the
        // child from blocking on a full stderr pipe.
        process.BeginErrorReadLine();

        var rpc = new JsonRpcTransport(process.StandardInput.BaseStream, process.StandardOutput);
        // The lambda passes this specific rpc instance, so HandleInbound can tell a disconnect of
        // the current transport from one of a transport already replaced.
        rpc.EventReceived += ev => HandleInbound(rpc, ev);
        // Published before the handshake, so StopAsync can tear down a child whose initialize
        // hangs or throws. In that case _initInfo stays null and the next StartAsync restarts.
        lock (_gate) { _process = process; _transport = rpc; }

        // The initialize request has its own 15-second timeout and advertises experimentalApi
        // support.
        var init = await rpc.SendRequestAsync("initialize", new System.Text.Json.Nodes.JsonObject
        {
            ["clientInfo"] = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = "zalvabex-win", ["title"] = "ZalvaBex", ["version"] = clientVersion,
            },
            ["capabilities"] = new System.Text.Json.Nodes.JsonObject { ["experimentalApi"] = true },
        }, 15).ConfigureAwait(false);
        // The initialized notification goes out only after the initialize response arrives, and
        // before Started is raised and the method returns.
        await rpc.SendNotificationAsync("initialized", null).ConfigureAwait(false);

        // userAgent and codexHome fall back to empty strings, while the platform fields stay null
        // when the response omits them.
        var info = new InitializeResponse(
            UserAgent: Json.Str(init, "userAgent") ?? "",
            CodexHome: Json.Str(init, "codexHome") ?? "",
            PlatformFamily: Json.Str(init, "platformFamily"),
            PlatformOs: Json.Str(init, "platformOs"));
        lock (_gate) { _initInfo = info; }
        EventReceived?.Invoke(new AgentDaemonEvent.Started(info));
        return info;
    }

    public async Task StopAsync()
    {
        System.Diagnostics.Process? proc;
        JsonRpcTransport? rpc;
        // Swapping every field to null under the lock lets only one caller take the live
        // references. A concurrent or repeated call returns early below without raising Stopped a
        // second time.
        lock (_gate) { proc = _process; rpc = _transport; _process = null; _transport = null; _initInfo = null; }
        if (rpc == null && proc == null) return;
        rpc?.Dispose();
        if (proc != null)
        {
            try
            {
                // After the transport is disposed, the process gets two seconds to exit on its
                // own. On timeout the whole process tree is killed.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ProcessExit.WaitAsync(proc, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Graceful stop timed out: kill the whole process tree.
                try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already gone */ }
            }
            catch (InvalidOperationException) { /* never started / already exited */ }
            proc.Dispose();
        }
        // Raised whenever there was a process or transport to release, even if the process had
        // already exited.
        EventReceived?.Invoke(new AgentDaemonEvent.Stopped());
    }

    private JsonRpcTransport Rpc
    {
        // The transport reference is read under the lock, but the request is sent outside it. A
        // concurrent StopAsync can therefore dispose the transport while a request is in flight.
        get { lock (_gate) { return _transport ?? throw new AgentNotRunningException(); } }
    }

    public Task<System.Text.Json.Nodes.JsonNode?> RequestAsync(string method,
        System.Text.Json.Nodes.JsonNode? p = null, double timeoutSeconds = 15)
        => Rpc.SendRequestAsync(method, p, timeoutSeconds);

    public async Task<System.Text.Json.Nodes.JsonNode> ReadConfigAsync()
    {
        var res = await RequestAsync("config/read", new System.Text.Json.Nodes.JsonObject()).ConfigureAwait(false);
        // DeepClone detaches the config from the response tree. A missing response or missing
        // config key yields an empty object.
        return res?["config"]?.DeepClone() ?? new System.Text.Json.Nodes.JsonObject();
    }

    public async Task<IReadOnlyList<AppModelInfo>> ListModelsAsync()
    {
        var res = await RequestAsync("model/list", new System.Text.Json.Nodes.JsonObject()).ConfigureAwait(false);
        var list = new List<AppModelInfo>();
        // Skips items with no model and items with hidden set to true. Id falls back to the model
        // string, and an effort entry without reasoningEffort becomes "".
        foreach (var item in Json.Arr(res, "data") ?? [])
        {
            var model = Json.Str(item, "model");
            if (model == null || Json.Bool(item, "hidden") == true) continue;
            List<ReasoningEffortOption>? efforts = null;
            if (Json.Arr(item, "supportedReasoningEfforts") is { } a)
                efforts = a.Select(e => new ReasoningEffortOption(Json.Str(e, "reasoningEffort") ?? "",
                    Json.Str(e, "description"))).ToList();
            list.Add(new AppModelInfo(Id: Json.Str(item, "id") ?? model,
                Model: model, DisplayName: Json.Str(item, "displayName"),
                Description: Json.Str(item, "description"),
                Hidden: Json.Bool(item, "hidden"), IsDefault: Json.Bool(item, "isDefault"),
                DefaultReasoningEffort: Json.Str(item, "defaultReasoningEffort"),
                SupportedReasoningEfforts: efforts));
        }
        return list;
    }

    public async Task<IReadOnlyList<SkillEntry>> ListSkillsAsync()
    {
        var res = await RequestAsync("skills/list", new System.Text.Json.Nodes.JsonObject()).ConfigureAwait(false);
        return ParseSkills(res);
    }

    /// <summary>
    /// Flattens data[].skills[] into one list. Entries without a name are skipped, a missing
    /// enabled flag counts as true, and a missing description or path becomes "".
    /// </summary>
    public static IReadOnlyList<SkillEntry> ParseSkills(System.Text.Json.Nodes.JsonNode? res)
    {
        var seen = new HashSet<string>();
        var list = new List<SkillEntry>();
        foreach (var entry in Json.Arr(res, "data") ?? [])
        {
            foreach (var item in Json.Arr(entry, "skills") ?? [])
            {
                var name = Json.Str(item, "name");
                if (name == null) continue;
                SkillInterfaceMeta? iface = null;
                if (item?["interface"] is System.Text.Json.Nodes.JsonObject ifn)
                    iface = new SkillInterfaceMeta(Json.Str(ifn, "displayName"), Json.Str(ifn, "shortDescription"), Json.Str(ifn, "defaultPrompt"));
                var skill = new SkillEntry(name, Json.Str(item, "description") ?? "",
                    Json.Str(item, "path") ?? "", Json.Str(item, "scope"),
                    Json.Bool(item, "enabled") ?? true, iface);
                // Because && short-circuits, seen.Add runs only for enabled, non-internal skills.
                // A disabled "x" therefore does not block a later enabled "x", while a second
                // enabled "x" is dropped, compared by exact ordinal case.
                if (skill.Enabled && !skill.IsInternalSkill && seen.Add(name)) list.Add(skill);
            }
        }
        return list;
    }

    public async Task<IReadOnlyList<ThreadSummaryRecord>> ListThreadsAsync(int limit = 100)
    {
        var res = await RequestAsync("thread/list", new System.Text.Json.Nodes.JsonObject { ["limit"] = limit })
            .ConfigureAwait(false);
        // Entries that FromNode cannot parse come back null and are removed by OfType. Child
        // threads and threads marked ephemeral are excluded, and a missing ephemeral flag counts
        // as included.
        return (Json.Arr(res, "data") ?? [])
            .OfType<System.Text.Json.Nodes.JsonNode>()
            .Select(ThreadSummaryRecord.FromNode)
            .OfType<ThreadSummaryRecord>()
            .Where(t => t.ParentThreadId == null && t.Ephemeral != true)
            .ToList();
    }

    public async Task<ThreadSummaryRecord> StartThreadAsync(string cwd, string? model = null)
    {
        Directory.CreateDirectory(cwd);
        var p = new System.Text.Json.Nodes.JsonObject { ["cwd"] = cwd };
        if (!string.IsNullOrEmpty(model)) p["model"] = model;
        var res = await RequestAsync("thread/start", p).ConfigureAwait(false);
        // A response without a parsable thread object becomes an exception instead of a null
        // result.
        return ThreadSummaryRecord.FromNode(res?["thread"]) ?? throw new InvalidOperationException("thread/start returned no thread");
    }

    public static System.Text.Json.Nodes.JsonObject BuildTurnStartParams(string threadId,
        IEnumerable<TurnInputPart> parts, string? model, string? effort, ComposerPermissionMode mode)
    {
        var p = new System.Text.Json.Nodes.JsonObject
        {
            ["threadId"] = threadId,
            ["input"] = new System.Text.Json.Nodes.JsonArray(parts.Select(x => (System.Text.Json.Nodes.JsonNode?)x.ToJson()).ToArray()),
        };
        if (!string.IsNullOrEmpty(model)) p["model"] = model;
        if (!string.IsNullOrEmpty(effort)) p["effort"] = effort;
        // Ask maps to untrusted, AutoEdit and Plan share on-request, and FullAccess maps to never
        // with a full-access sandbox. Any other mode sends neither policy field, and sandboxPolicy
        // is set only for FullAccess.
        switch (mode)
        {
            case ComposerPermissionMode.Ask: p["approvalPolicy"] = "untrusted"; break;
            case ComposerPermissionMode.AutoEdit:
            case ComposerPermissionMode.Plan: p["approvalPolicy"] = "on-request"; break;
            case ComposerPermissionMode.FullAccess:
                p["approvalPolicy"] = "never";
                p["sandboxPolicy"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "dangerFullAccess" };
                break;
        }
        return p;
    }

    /// <summary>
    /// Uses a 30-second timeout instead of the default 15.
    /// </summary>
    public Task<System.Text.Json.Nodes.JsonNode?> StartTurnAsync(string threadId, IEnumerable<TurnInputPart> parts,
        string? model = null, string? effort = null, ComposerPermissionMode mode = ComposerPermissionMode.Ask)
        => RequestAsync("turn/start", BuildTurnStartParams(threadId, parts, model, effort, mode), 30);

    public Task<System.Text.Json.Nodes.JsonNode?> ResumeThreadAsync(string threadId, string? cwd = null, bool excludeTurns = false)
    {
        var p = new System.Text.Json.Nodes.JsonObject { ["threadId"] = threadId };
        if (cwd != null) p["cwd"] = cwd;
        if (excludeTurns) p["excludeTurns"] = true;
        return RequestAsync("thread/resume", p);
    }

    public Task<System.Text.Json.Nodes.JsonNode?> ReadThreadAsync(string threadId, bool includeTurns = true)
        => RequestAsync("thread/read", new System.Text.Json.Nodes.JsonObject
        {
            ["threadId"] = threadId, ["includeTurns"] = includeTurns,
        });

    public Task RenameThreadAsync(string threadId, string name)
        => RequestAsync("thread/name/set", new System.Text.Json.Nodes.JsonObject { ["threadId"] = threadId, ["name"] = name });

    public async Task<string> GenerateConversationTitleAsync(string prompt, string cwd, string? model = null,
        double timeoutSeconds = 15)
    {
        var startParams = new System.Text.Json.Nodes.JsonObject
        {
            ["cwd"] = cwd, ["ephemeral"] = true, ["approvalPolicy"] = "never", ["sandbox"] = "read-only",
        };
        if (!string.IsNullOrEmpty(model)) startParams["model"] = model;
        var start = await RequestAsync("thread/start", startParams, timeoutSeconds).ConfigureAwait(false);
        // The id is read from the nested thread.id path. Without it no turn can be started, so the
        // method throws.
        var ephId = Json.Str(start, "thread", "id") ?? throw new InvalidOperationException("thread/start returned no thread");

        // Notifications arrive on transport threads, so the streamed text, the completed text and
        // the completion source are touched only under this local lock.
        var gate = new object();
        var streamed = new StringBuilder();
        var completedText = "";
        // RunContinuationsAsynchronously keeps the awaiting code below from running inline inside
        // the event handler while it holds gate.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEvent(AgentDaemonEvent ev)
        {
            if (ev is AgentDaemonEvent.Notification n)
            {
                // Notifications carry the thread id either as threadId or as thread.id, and
                // anything for another thread is ignored.
                var tid = Json.Str(n.Params, "threadId") ?? Json.Str(n.Params, "thread", "id");
                if (tid != ephId) return;
                lock (gate)
                {
                    if (n.Method == "item/agentMessage/delta" && Json.Str(n.Params, "delta") is { } d)
                        streamed.Append(d);
                    if (n.Method == "item/completed" && Json.Str(n.Params, "item", "type") == "agentMessage"
                        && Json.Str(n.Params, "item", "text") is { } t)
                        completedText = t;
                    // Prefers the concatenated deltas, falls back to the completed agentMessage
                    // text, and yields "" if neither arrived.
                    if (n.Method == "turn/completed")
                        done.TrySetResult(streamed.Length > 0 ? streamed.ToString() : completedText);
                }
            }
            else if (ev is AgentDaemonEvent.Stopped) done.TrySetException(new AgentNotRunningException());
        }

        // Subscribes before turn/start is sent, so deltas that arrive before the request returns
        // are not missed.
        EventReceived += OnEvent;
        try
        {
            var turnParams = new System.Text.Json.Nodes.JsonObject
            {
                ["threadId"] = ephId,
                ["input"] = new System.Text.Json.Nodes.JsonArray(
                    new System.Text.Json.Nodes.JsonObject { ["type"] = "text", ["text"] = prompt }),
                ["effort"] = "low",
                ["approvalPolicy"] = "never",
            };
            if (!string.IsNullOrEmpty(model)) turnParams["model"] = model;
            await RequestAsync("turn/start", turnParams, timeoutSeconds).ConfigureAwait(false);
            // The completion wait is separate from the request timeouts and lasts at least one
            // second. With timeoutSeconds 0.2 it waits 1 second, and on expiry WaitAsync throws
            // TimeoutException.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds))).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, timeout and error alike, so the handler never outlives the call.
            EventReceived -= OnEvent;
        }
    }

    /// <summary>
    /// Deleting a thread is carried out through the thread/archive method.
    /// </summary>
    public Task DeleteThreadAsync(string threadId)
        => RequestAsync("thread/archive", new System.Text.Json.Nodes.JsonObject { ["threadId"] = threadId });

    /// <summary>
    /// The text is wrapped as a single text input item, the same shape the title prompt uses.
    /// </summary>
    public Task SteerTurnAsync(string threadId, string expectedTurnId, string text)
        => RequestAsync("turn/steer", new System.Text.Json.Nodes.JsonObject
        {
            ["threadId"] = threadId,
            ["expectedTurnId"] = expectedTurnId,
            ["input"] = new System.Text.Json.Nodes.JsonArray(
                new System.Text.Json.Nodes.JsonObject { ["type"] = "text", ["text"] = text }),
        });

    public Task InterruptTurnAsync(string threadId, string turnId)
        => RequestAsync("turn/interrupt", new System.Text.Json.Nodes.JsonObject
        {
            ["threadId"] = threadId, ["turnId"] = turnId,
        });

    /// <summary>
    /// The given turn id is sent as beforeTurnId.
    /// </summary>
    public Task RevertThreadAsync(string threadId, string turnId)
        => RequestAsync("thread/revert", new System.Text.Json.Nodes.JsonObject
        {
            ["threadId"] = threadId, ["beforeTurnId"] = turnId,
        });

    /// <summary>
    /// The single root is wrapped in a one-element roots array. Matches that FromNode cannot parse
    /// are dropped.
    /// </summary>
    public async Task<IReadOnlyList<FuzzyFileSearchMatch>> FuzzyFileSearchAsync(string query, string root)
    {
        var res = await RequestAsync("fuzzyFileSearch", new System.Text.Json.Nodes.JsonObject
        {
            ["query"] = query, ["roots"] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode?)root),
        }).ConfigureAwait(false);
        return (Json.Arr(res, "files") ?? [])
            .OfType<System.Text.Json.Nodes.JsonNode>()
            .Select(FuzzyFileSearchMatch.FromNode)
            .OfType<FuzzyFileSearchMatch>()
            .ToList();
    }

    public async Task<string> GitDiffAsync(string cwd)
    {
        var res = await RequestAsync("gitDiffToRemote",
            new System.Text.Json.Nodes.JsonObject { ["cwd"] = cwd }).ConfigureAwait(false);
        // A response without a diff yields an empty string.
        return Json.Str(res, "diff") ?? "";
    }

    public async Task<IReadOnlyList<McpServerStatusEntry>> ListMcpStatusesAsync()
    {
        var res = await RequestAsync("mcpServerStatus/list", new System.Text.Json.Nodes.JsonObject()).ConfigureAwait(false);
        return (Json.Arr(res, "data") ?? [])
            .OfType<System.Text.Json.Nodes.JsonNode>()
            .Select(e =>
            {
                var name = Json.Str(e, "name");
                // Entries without a name are dropped. The status prefers authStatus, then status,
                // and finally the literal "configured".
                return name == null ? null : new McpServerStatusEntry(
                    name, Json.Str(e, "authStatus") ?? Json.Str(e, "status") ?? "configured");
            })
            .OfType<McpServerStatusEntry>()
            .ToList();
    }

    /// <summary>
    /// The caller-chosen handle names the process, and WriteTerminalAsync and KillTerminalAsync
    /// must reuse the same handle to reach it.
    /// </summary>
    public Task SpawnTerminalAsync(string handle, string cwd)
        => RequestAsync("process/spawn", new System.Text.Json.Nodes.JsonObject
        {
            ["command"] = new System.Text.Json.Nodes.JsonArray(
                (System.Text.Json.Nodes.JsonNode)"powershell.exe", "-NoLogo"),
            ["processHandle"] = handle,
            ["cwd"] = cwd,
            ["tty"] = true,
        });

    /// <summary>
    /// Input is UTF-8 encoded and then base64 encoded. For example, "ls\r" becomes the bytes 6C 73
    /// 0D, which encode as "bHMN".
    /// </summary>
    public Task WriteTerminalAsync(string handle, string input)
        => RequestAsync("process/writeStdin", new System.Text.Json.Nodes.JsonObject
        {
            ["processHandle"] = handle,
            ["deltaBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(input)),
        });

    public Task KillTerminalAsync(string handle)
        => RequestAsync("process/kill", new System.Text.Json.Nodes.JsonObject { ["processHandle"] = handle });

    /// <summary>
    /// Answers a server request raised earlier as an Interactive event, matched by its id.
    /// </summary>
    public Task RespondToInteractiveAsync(RpcRequestId id, System.Text.Json.Nodes.JsonNode? result)
        => Rpc.SendServerResponseAsync(id, result);

    // MARK: - Inbound routing

    private void HandleInbound(JsonRpcTransport source, TransportEvent ev)
    {
        switch (ev)
        {
            case TransportEvent.Notification n:
                EventReceived?.Invoke(new AgentDaemonEvent.Notification(n.Method, n.Params));
                return;
            case TransportEvent.ServerRequest req:
                // Methods that KindForMethod recognizes reach subscribers as Interactive events.
                // Any other server request is answered with JSON-RPC error code -32600.
                if (PendingInteractiveRequest.KindForMethod(req.Method) is { } kind)
                {
                    EventReceived?.Invoke(new AgentDaemonEvent.Interactive(new PendingInteractiveRequest(
                        req.Id, kind, Json.Str(req.Params, "threadId"), req.Method, req.Params)));
                }
                else
                {
                    // The continuation reads the exception of a failed send, so the
                    // fire-and-forget task does not surface as an unobserved task exception.
                    _ = source.SendServerErrorAsync(req.Id, $"Unsupported server request: {req.Method}", -32600)
                        .ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                }
                return;
            case TransportEvent.Disconnected:
                bool wasCurrent;
                lock (_gate)
                {
                    // A disconnect from a transport already replaced by a restart neither clears
                    // the new handshake result nor raises Stopped. Only _initInfo is cleared here,
                    // and the next StartAsync calls StopAsync to release the process and
                    // transport.
                    wasCurrent = ReferenceEquals(_transport, source);
                    if (wasCurrent) _initInfo = null;
                }
                if (wasCurrent) EventReceived?.Invoke(new AgentDaemonEvent.Stopped());
                return;
        }
    }

    // MARK: - ANSI stripping

    [GeneratedRegex("\\x1B\\[[0-9;?]*[A-Za-z]|\\x1B\\][^\\x07]*\\x07")]
    private static partial Regex AnsiRegex();

    /// <summary>
    /// Removes CSI sequences, which are ESC [ followed by parameters and a letter, and OSC
    /// sequences terminated by BEL. For example, "\x1B[31mError\x1B[0m" becomes "Error", and other
    /// escape forms are left in place.
    /// </summary>
    public static string StripAnsi(string text) => AnsiRegex().Replace(text, "");
}
