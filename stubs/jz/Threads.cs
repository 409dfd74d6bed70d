// Stand-in for the jz agent's thread store: one JSON file per thread under CODEX_HOME/threads (so a restart
// lists them again); archived threads move to CODEX_HOME/archived_threads; ephemeral threads stay in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JzStub;

internal static class Threads
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Map = new();
    private static readonly JsonSerializerOptions Indented = new(Rpc.Options) { WriteIndented = true };
    private static string _dir = "", _archiveDir = "";

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void Load(string home)
    {
        _dir = Path.Combine(home, "threads");
        _archiveDir = Path.Combine(home, "archived_threads");
        Directory.CreateDirectory(_dir);
        foreach (var file in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject thread || J.Str(thread, "id") is not { } id) continue;
                // A turn still in progress when the last process ended did not finish.
                foreach (var turn in TurnsOf(thread).Where(t => J.Str(t, "status") == "inProgress"))
                    turn["status"] = "interrupted";
                Map[id] = thread;
            }
            catch (JsonException e) { Program.Log($"skipped {file}: {e.Message}"); }
        }
        Program.Log($"{Map.Count} thread(s) in {_dir}");
    }

    private static IEnumerable<JsonObject> TurnsOf(JsonObject thread) => (thread["turns"] as JsonArray ?? []).OfType<JsonObject>();

    private static JsonObject Find(string id)
        => Map.GetValueOrDefault(id) ?? throw new JsonRpcStubException(-32600, $"thread not found: {id}");

    private static void Save(JsonObject thread)
    {
        if (J.Bool(thread, "ephemeral") == true) return;
        File.WriteAllText(Path.Combine(_dir, J.Str(thread, "id") + ".json"), thread.ToJsonString(Indented));
    }

    /// <summary>The thread as the client lists it: no turns, status from whether a turn runs now.</summary>
    private static JsonObject View(JsonObject thread, bool withTurns)
    {
        var view = (JsonObject)thread.DeepClone();
        if (!withTurns) view.Remove("turns");
        view["status"] = new JsonObject { ["type"] = Turns.IsRunning(J.Str(thread, "id")!) ? "active" : "idle" };
        return view;
    }

    public static JsonObject Start(JsonObject p)
    {
        var config = Catalog.Config();
        var now = Now();
        var thread = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["preview"] = "",
            ["cwd"] = Path.GetFullPath(J.Str(p, "cwd") ?? Environment.CurrentDirectory),
            ["modelProvider"] = J.Str(config, "model_provider"),
            ["model"] = J.Str(p, "model") ?? Catalog.DefaultModel(config),
            ["reasoningEffort"] = Catalog.DefaultEffort(config),
            ["approvalPolicy"] = J.Str(p, "approvalPolicy"),
            ["createdAt"] = now,
            ["updatedAt"] = now,
            ["ephemeral"] = J.Bool(p, "ephemeral") == true,
            ["turns"] = new JsonArray(),
        };
        lock (Gate)
        {
            Map[J.Str(thread, "id")!] = thread;
            Save(thread);
            return new JsonObject { ["thread"] = View(thread, false), ["model"] = J.Str(thread, "model"), ["cwd"] = J.Str(thread, "cwd") };
        }
    }

    public static JsonObject List(JsonObject p)
    {
        var limit = (int)(J.Long(p, "limit") ?? 50);
        lock (Gate)
        {
            var data = Map.Values.Where(t => J.Bool(t, "ephemeral") != true)
                .OrderByDescending(t => J.Long(t, "updatedAt") ?? 0).ThenBy(t => J.Str(t, "id"), StringComparer.Ordinal)
                .Take(limit).Select(t => (JsonNode)View(t, false));
            return new JsonObject { ["data"] = new JsonArray(data.ToArray()), ["nextCursor"] = null };
        }
    }

    public static JsonObject Read(JsonObject p)
    {
        lock (Gate) return new JsonObject { ["thread"] = View(Find(J.Need(p, "threadId")), J.Bool(p, "includeTurns") == true) };
    }

    public static JsonObject Resume(JsonObject p)
    {
        lock (Gate)
        {
            var thread = Find(J.Need(p, "threadId"));
            return new JsonObject
            {
                ["thread"] = View(thread, J.Bool(p, "excludeTurns") != true),
                ["model"] = J.Str(thread, "model"),
                ["cwd"] = J.Str(thread, "cwd"),
            };
        }
    }

    public static JsonObject Archive(JsonObject p)
    {
        var id = J.Need(p, "threadId");
        lock (Gate)
        {
            Find(id);
            Map.Remove(id);
            var file = Path.Combine(_dir, id + ".json");
            if (File.Exists(file))
            {
                Directory.CreateDirectory(_archiveDir);
                File.Move(file, Path.Combine(_archiveDir, id + ".json"), overwrite: true);
            }
        }
        return new JsonObject();
    }

    public static JsonObject SetName(JsonObject p)
    {
        var id = J.Need(p, "threadId");
        var name = J.Need(p, "name").Trim();
        if (name.Length == 0) throw new JsonRpcStubException(-32602, "a thread name cannot be empty");
        lock (Gate)
        {
            var thread = Find(id);
            thread["name"] = name;
            thread["updatedAt"] = Now();
            Save(thread);
        }
        Rpc.Notify("thread/name/updated", new JsonObject { ["threadId"] = id, ["threadName"] = name });
        return new JsonObject();
    }

    /// <summary>Drops the given turn and every later one.</summary>
    public static JsonObject Revert(JsonObject p)
    {
        var id = J.Need(p, "threadId");
        var turnId = J.Need(p, "beforeTurnId");
        JsonObject view;
        lock (Gate)
        {
            var thread = Find(id);
            var turns = (JsonArray)thread["turns"]!;
            var index = turns.Select(t => J.Str(t, "id")).ToList().IndexOf(turnId);
            if (index < 0) throw new JsonRpcStubException(-32600, $"turn {turnId} is not in thread {id}");
            while (turns.Count > index) turns.RemoveAt(turns.Count - 1);
            thread["updatedAt"] = Now();
            Save(thread);
            view = View(thread, false);
        }
        Rpc.Notify("thread/reverted", new JsonObject { ["threadId"] = id, ["turnId"] = turnId });
        return new JsonObject { ["thread"] = view };
    }

    /// <summary>Records a new turn with its user message; returns the thread's cwd, policy and kind.</summary>
    public static (string Cwd, string? Policy, bool Ephemeral) BeginTurn(string threadId, string turnId, JsonObject p)
    {
        lock (Gate)
        {
            var thread = Find(threadId);
            var input = (JsonArray)p["input"]!.DeepClone();
            var text = input.Select(i => J.Str(i, "text")).OfType<string>().FirstOrDefault(t => t.Trim().Length > 0);
            if (string.IsNullOrEmpty(J.Str(thread, "preview")) && text != null)
                thread["preview"] = text.Trim().Split('\n')[0];
            if (J.Str(p, "model") is { } model) thread["model"] = model;
            if (J.Str(p, "effort") is { } effort) thread["reasoningEffort"] = effort;
            thread["updatedAt"] = Now();
            ((JsonArray)thread["turns"]!).Add(new JsonObject
            {
                ["id"] = turnId,
                ["status"] = "inProgress",
                ["items"] = new JsonArray(new JsonObject { ["type"] = "userMessage", ["id"] = turnId + "-user", ["content"] = input }),
            });
            Save(thread);
            return (J.Str(thread, "cwd") ?? Environment.CurrentDirectory, J.Str(thread, "approvalPolicy"), J.Bool(thread, "ephemeral") == true);
        }
    }

    private static JsonObject? FindTurn(string threadId, string turnId)
        => Map.GetValueOrDefault(threadId) is { } thread ? TurnsOf(thread).FirstOrDefault(t => J.Str(t, "id") == turnId) : null;

    /// <summary>Appends a finished item to the turn (ignored when the thread or turn is gone).</summary>
    public static void AddItem(string threadId, string turnId, JsonObject item)
    {
        lock (Gate)
        {
            if (FindTurn(threadId, turnId) is not { } turn) return;
            ((JsonArray)turn["items"]!).Add(item.DeepClone());
            Save(Map[threadId]);
        }
    }

    /// <summary>Closes the turn; returns the thread's size in estimated tokens (4 characters each).</summary>
    public static long EndTurn(string threadId, string turnId, string status, string? error)
    {
        lock (Gate)
        {
            if (FindTurn(threadId, turnId) is not { } turn) return 0;
            turn["status"] = status;
            if (error != null) turn["error"] = new JsonObject { ["message"] = error };
            var thread = Map[threadId];
            thread["updatedAt"] = Now();
            Save(thread);
            var chars = TurnsOf(thread).SelectMany(t => (JsonArray)t["items"]!).Sum(i =>
                (J.Str(i, "text") ?? "").Length + (J.Str(i, "aggregatedOutput") ?? "").Length
                + (i?["content"] as JsonArray ?? []).Sum(c => (J.Str(c, "text") ?? "").Length));
            return (chars + 3) / 4;
        }
    }
}
