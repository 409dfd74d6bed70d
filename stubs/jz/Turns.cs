// Stand-in for the jz agent's turn engine: turn/start streams notifications whose reply is made from the
// input; a first line "run:", "write:", "ask:", "grant:", "elicit:", "fail:" or "wait:" makes it act
// (see PLAN.md section 6). An ephemeral thread (the client's title helper) answers a short title.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JzStub;

/// <summary>A turn ends as "failed" with this message.</summary>
internal sealed class TurnFailure(string message) : Exception(message);

internal sealed class Turn
{
    public required string ThreadId { get; init; }
    public required string Id { get; init; }
    public required JsonArray Input { get; init; }
    public string Cwd { get; set; } = "";
    public string Policy { get; set; } = "on-request";
    public bool Ephemeral { get; set; }
    public CancellationTokenSource Cts { get; } = new();
    public List<string> Steers { get; } = [];
    public StringBuilder Said { get; } = new();
    public string MessageId => Id + "-msg";

    public void Send(string method, JsonObject p)
    {
        p["threadId"] = ThreadId;
        p["turnId"] = Id;
        Rpc.Notify(method, p);
    }

    public Task<JsonNode?> AskClientAsync(string method, JsonObject p)
    {
        p["threadId"] = ThreadId;
        p["turnId"] = Id;
        return Rpc.RequestAsync(method, p, Cts.Token);
    }

    /// <summary>Sends item/completed and records the item in the stored turn.</summary>
    public void Complete(JsonObject item)
    {
        Threads.AddItem(ThreadId, Id, item);
        Send("item/completed", new JsonObject { ["item"] = item });
    }

    public void Say(string delta)
    {
        lock (Said) Said.Append(delta);
        Send("item/agentMessage/delta", new JsonObject { ["itemId"] = MessageId, ["delta"] = delta });
    }
}

internal static class Turns
{
    private static readonly Dictionary<string, Turn> Active = new();

    public static bool IsRunning(string threadId) { lock (Active) return Active.ContainsKey(threadId); }

    private static Turn? Running(string threadId) { lock (Active) return Active.GetValueOrDefault(threadId); }

    public static (JsonNode, Func<Task>) Start(JsonObject p)
    {
        var threadId = J.Need(p, "threadId");
        if (p["input"] is not JsonArray input) throw new JsonRpcStubException(-32602, "turn/start needs an input array");
        var turn = new Turn { ThreadId = threadId, Id = "turn-" + Guid.NewGuid().ToString("N")[..12], Input = (JsonArray)input.DeepClone() };
        lock (Active)
        {
            if (Active.TryGetValue(threadId, out var running))
                throw new JsonRpcStubException(-32600, $"turn {running.Id} is still running in thread {threadId}; interrupt or steer it");
            Active[threadId] = turn;
        }
        try
        {
            var (cwd, policy, ephemeral) = Threads.BeginTurn(threadId, turn.Id, p);
            turn.Cwd = cwd;
            turn.Ephemeral = ephemeral;
            turn.Policy = J.Str(p, "approvalPolicy") ?? policy ?? "on-request";
        }
        catch
        {
            lock (Active) Active.Remove(threadId);
            throw;
        }
        var result = new JsonObject { ["turn"] = new JsonObject { ["id"] = turn.Id, ["status"] = "inProgress", ["items"] = new JsonArray() } };
        return (result, () => RunAsync(turn));
    }

    public static JsonObject Interrupt(JsonObject p)
    {
        var turn = Running(J.Need(p, "threadId"));
        var wanted = J.Str(p, "turnId");
        var hit = turn != null && (wanted == null || wanted == turn.Id);
        if (hit) turn!.Cts.Cancel();
        return new JsonObject { ["interrupted"] = hit };
    }

    public static JsonObject Steer(JsonObject p)
    {
        var threadId = J.Need(p, "threadId");
        var expected = J.Str(p, "expectedTurnId");
        if (Running(threadId) is not { } turn || (expected != null && expected != turn.Id))
            throw new JsonRpcStubException(-32600, $"no running turn {expected} in thread {threadId}");
        var text = string.Join("\n", (p["input"] as JsonArray ?? []).Select(i => J.Str(i, "text")).OfType<string>());
        lock (turn.Steers) turn.Steers.Add(text);
        return new JsonObject { ["turnId"] = turn.Id };
    }

    private static async Task RunAsync(Turn t)
    {
        var status = "completed";
        string? error = null;
        t.Send("turn/started", new JsonObject { ["turn"] = new JsonObject { ["id"] = t.Id, ["status"] = "inProgress" } });
        try
        {
            var reply = await ActAsync(t);
            lock (t.Steers)
                if (t.Steers.Count > 0) reply += "\n\nSteered on the way: " + string.Join("; ", t.Steers.Select(s => $"\"{s}\""));
            foreach (Match chunk in Regex.Matches(reply, @"\s*\S+(\s+\S+){0,3}\s*"))
            {
                t.Say(chunk.Value);
                await Task.Delay(10, t.Cts.Token);
            }
        }
        catch (OperationCanceledException) when (t.Cts.IsCancellationRequested) { status = "interrupted"; }
        catch (Exception e)
        {
            status = "failed";
            error = e.Message;
            if (e is not TurnFailure) Program.Log($"turn {t.Id} failed: {e}");
            t.Send("error", new JsonObject { ["error"] = new JsonObject { ["message"] = error }, ["willRetry"] = false });
        }
        string said;
        lock (t.Said) said = t.Said.ToString();
        if (said.Length > 0) t.Complete(new JsonObject { ["type"] = "agentMessage", ["id"] = t.MessageId, ["text"] = said });
        var tokens = Threads.EndTurn(t.ThreadId, t.Id, status, error);
        var output = (said.Length + 3) / 4;
        t.Send("thread/tokenUsage/updated", new JsonObject
        {
            ["tokenUsage"] = new JsonObject
            {
                ["last"] = new JsonObject { ["inputTokens"] = tokens - output, ["outputTokens"] = output, ["totalTokens"] = tokens },
                ["modelContextWindow"] = Catalog.ContextWindow(Catalog.Config()),
            },
        });
        lock (Active) Active.Remove(t.ThreadId);
        var done = new JsonObject { ["id"] = t.Id, ["status"] = status };
        if (error != null) done["error"] = new JsonObject { ["message"] = error };
        t.Send("turn/completed", new JsonObject { ["turn"] = done });
    }

    /// <summary>Does what the first line asks and returns the reply text to stream.</summary>
    private static async Task<string> ActAsync(Turn t)
    {
        var text = string.Join("\n", t.Input.Where(i => J.Str(i, "type") == "text").Select(i => J.Str(i, "text")).OfType<string>());
        if (t.Ephemeral) return Title(text);
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var first = lines[0].Trim();
        var colon = first.IndexOf(':');
        var word = colon > 0 ? first[..colon].Trim().ToLowerInvariant() : "";
        var arg = colon > 0 ? first[(colon + 1)..].Trim() : "";
        var words = Regex.Matches(text, @"\S+").Count;
        var attached = t.Input.Count(i => J.Str(i, "type") != "text");
        t.Send("item/reasoning/summaryTextDelta", new JsonObject
        {
            ["itemId"] = t.Id + "-reasoning",
            ["delta"] = $"Reading a request of {words} word(s){(attached > 0 ? $" with {attached} attachment(s)" : "")}"
                + (word is "run" or "write" or "ask" or "grant" or "elicit" or "fail" or "wait" ? $"; it asks to {word}." : "."),
        });
        return word switch
        {
            "run" => await RunCommandAsync(t, arg),
            "write" => await WriteFileAsync(t, arg, lines.Length > 1 ? string.Join("\n", lines.Skip(1)) + "\n" : ""),
            "ask" => await AskUserAsync(t, arg),
            "grant" => await GrantAsync(t, arg),
            "elicit" => await ElicitAsync(t, arg),
            "fail" => throw new TurnFailure(arg.Length > 0 ? arg : first),
            "wait" => await WaitAsync(t, arg),
            _ => Echo(t, text),
        };
    }

    private static bool Accepted(JsonNode? answer)
        => J.Str(answer, "decision") is { } d && (d.StartsWith("accept", StringComparison.Ordinal) || d.StartsWith("approved", StringComparison.Ordinal));

    private static async Task<string> RunCommandAsync(Turn t, string command)
    {
        if (command.Length == 0) throw new TurnFailure("run: needs a command");
        var itemId = t.Id + "-cmd";
        JsonObject Item(string status) => new()
        {
            ["type"] = "commandExecution", ["id"] = itemId, ["command"] = command, ["cwd"] = t.Cwd, ["status"] = status,
        };
        t.Send("item/started", new JsonObject { ["item"] = Item("inProgress") });
        if (t.Policy != "never")
        {
            var answer = await t.AskClientAsync("item/commandExecution/requestApproval", new JsonObject
            {
                ["itemId"] = itemId, ["command"] = command, ["cwd"] = t.Cwd, ["reason"] = $"Run {command} in {t.Cwd}",
            });
            if (!Accepted(answer))
            {
                t.Complete(Item("failed"));
                return $"The command `{command}` was declined ({J.Str(answer, "decision") ?? "no decision"}), so it did not run.";
            }
        }
        var (code, output) = await Tools.RunShellAsync(command, t.Cwd,
            delta => t.Send("item/commandExecution/outputDelta", new JsonObject { ["itemId"] = itemId, ["delta"] = delta }), t.Cts.Token);
        var item = Item(code == 0 ? "completed" : "failed");
        item["aggregatedOutput"] = output;
        item["exitCode"] = code;
        t.Complete(item);
        var tail = string.Join("\n", output.TrimEnd().Split('\n').TakeLast(20));
        return $"Ran `{command}` in {t.Cwd}; exit code {code}." + (tail.Length > 0 ? $"\n\n```\n{tail}\n```" : " It printed nothing.");
    }

    private static async Task<string> WriteFileAsync(Turn t, string relative, string content)
    {
        if (relative.Length == 0) throw new TurnFailure("write: needs a relative path");
        var root = Path.GetFullPath(t.Cwd).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (Path.IsPathRooted(relative) || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new TurnFailure($"write: {relative} is not a path inside {root}");
        var shown = Path.GetRelativePath(root, full).Replace('\\', '/');
        var old = File.Exists(full) ? await File.ReadAllTextAsync(full) : null;
        var hunks = Tools.UnifiedDiff(old, content);
        var lineCount = content.Length == 0 ? 0 : content.TrimEnd('\n').Split('\n').Length;
        var change = new JsonObject { ["path"] = shown, ["kind"] = new JsonObject { ["type"] = old is null ? "add" : "update" }, ["diff"] = hunks };
        var itemId = t.Id + "-patch";
        JsonObject Item(string status, JsonNode? changes) => new()
        {
            ["type"] = "fileChange", ["id"] = itemId, ["changes"] = new JsonArray(changes is null ? [] : [changes]), ["status"] = status,
        };
        t.Send("item/started", new JsonObject { ["item"] = Item("inProgress", change.DeepClone()) });
        if (t.Policy == "untrusted")
        {
            var answer = await t.AskClientAsync("item/fileChange/requestApproval", new JsonObject
            {
                ["itemId"] = itemId, ["reason"] = $"Write {lineCount} line(s) to {shown}",
            });
            if (!Accepted(answer))
            {
                t.Complete(Item("declined", null));
                return $"Writing {shown} was declined; the file is unchanged.";
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllTextAsync(full, content);
        t.Complete(Item("completed", change));
        var header = old is null ? $"new file mode 100644\n--- /dev/null\n+++ b/{shown}\n" : $"--- a/{shown}\n+++ b/{shown}\n";
        t.Send("turn/diff/updated", new JsonObject { ["diff"] = hunks.Length == 0 ? "" : $"diff --git a/{shown} b/{shown}\n{header}{hunks}" });
        return old is null ? $"Created {shown} with {lineCount} line(s)."
            : hunks.Length == 0 ? $"{shown} already held that text; nothing changed."
            : $"Updated {shown}; it now has {lineCount} line(s).";
    }

    private static async Task<string> AskUserAsync(Turn t, string arg)
    {
        var parts = arg.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (parts.Count == 0) throw new TurnFailure("ask: needs a question");
        var questionId = t.Id + "-q1";
        var answer = await t.AskClientAsync("item/tool/requestUserInput", new JsonObject
        {
            ["itemId"] = t.Id + "-ask",
            ["questions"] = new JsonArray(new JsonObject
            {
                ["id"] = questionId,
                ["header"] = string.Join(' ', parts[0].TrimEnd('?').Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3)),
                ["question"] = parts[0],
                ["isOther"] = parts.Count == 1,
                ["options"] = new JsonArray(parts.Skip(1).Select(o => (JsonNode)new JsonObject { ["label"] = o, ["description"] = "" }).ToArray()),
            }),
        });
        var given = J.Strings(J.At(answer, "answers", questionId, "answers")).ToList();
        return given.Count > 0
            ? $"You answered \"{string.Join("\", \"", given)}\" to \"{parts[0]}\"."
            : $"No answer came back for \"{parts[0]}\".";
    }

    private static async Task<string> GrantAsync(Turn t, string reason)
    {
        if (reason.Length == 0) throw new TurnFailure("grant: needs a reason");
        var permissions = new JsonObject { ["fileSystem"] = new JsonObject { ["write"] = new JsonArray(t.Cwd) } };
        if (Regex.IsMatch(reason, @"network|internet|http|download|fetch", RegexOptions.IgnoreCase))
            permissions["network"] = new JsonObject { ["enabled"] = true };
        var answer = await t.AskClientAsync("item/permissions/requestApproval", new JsonObject
        {
            ["itemId"] = t.Id + "-grant", ["reason"] = reason, ["permissions"] = permissions,
        });
        return J.At(answer, "permissions") is JsonObject { Count: > 0 } granted
            ? $"Granted for \"{reason}\": {granted.ToJsonString()}"
            : $"Nothing was granted for \"{reason}\".";
    }

    private static async Task<string> ElicitAsync(Turn t, string message)
    {
        if (message.Length == 0) throw new TurnFailure("elicit: needs a message");
        var server = (Catalog.Config()["mcp_servers"] as JsonObject)?.Select(kv => kv.Key).FirstOrDefault() ?? "jz";
        var answer = await t.AskClientAsync("mcpServer/elicitation/request", new JsonObject
        {
            ["serverName"] = server,
            ["message"] = message,
            ["requestedSchema"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
        });
        return $"The {server} server asked \"{message}\"; the answer was {J.Str(answer, "action") ?? "empty"}.";
    }

    private static async Task<string> WaitAsync(Turn t, string arg)
    {
        var seconds = double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? Math.Clamp(s, 0, 3600) : 1;
        var end = DateTime.UtcNow.AddSeconds(seconds);
        for (var tick = 1; DateTime.UtcNow < end; tick++)
        {
            var left = end - DateTime.UtcNow;
            await Task.Delay(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1), t.Cts.Token);
            t.Say($"{tick}s… ");
        }
        return $"Waited {seconds.ToString(CultureInfo.InvariantCulture)} second(s) as asked.";
    }

    /// <summary>The plain reply: the input quoted back, with what came attached.</summary>
    private static string Echo(Turn t, string text)
    {
        var sb = new StringBuilder();
        if (text.Trim().Length > 0)
            sb.Append("You wrote:\n\n").AppendJoin("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => "> " + l)).Append("\n\n");
        foreach (var part in t.Input)
        {
            var path = J.Str(part, "path") ?? "";
            switch (J.Str(part, "type"))
            {
                case "skill":
                    sb.Append($"Skill: {J.Str(part, "name")} ({path})\n");
                    break;
                case "mention":
                    sb.Append(File.Exists(path) ? $"File: {path} ({File.ReadLines(path).Count()} line(s))\n" : $"File: {path} (not found)\n");
                    break;
                case "localImage" or "image":
                    sb.Append(File.Exists(path) ? $"Image: {path} ({new FileInfo(path).Length} bytes)\n" : $"Image: {path} (not found)\n");
                    break;
            }
        }
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "The turn carried no input.";
    }

    /// <summary>The title helper's answer: up to six words of the prompt's user line (else its last line).</summary>
    private static string Title(string prompt)
    {
        var lines = prompt.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var source = lines.FirstOrDefault(l => l.StartsWith("user:", StringComparison.OrdinalIgnoreCase)) is { } user
            ? user[5..] : lines.LastOrDefault() ?? "";
        var words = Regex.Matches(source, @"[\p{L}\p{N}][\p{L}\p{N}'\-]*").Select(m => m.Value).Take(6).ToList();
        if (words.Count == 0) return "Untitled";
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        return string.Join(' ', words);
    }
}
