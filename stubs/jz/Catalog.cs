// Stand-in for the jz agent's catalogs: config/read, model/list, skills/list and mcpServerStatus/list,
// all read from the files under CODEX_HOME (config.json, skills/<name>/SKILL.md).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JzStub;

internal static class Catalog
{
    private static readonly string[] Efforts = ["low", "medium", "high"];

    /// <summary>CODEX_HOME/config.json as written, or {} when there is none.</summary>
    public static JsonObject Config()
    {
        var file = Path.Combine(Program.Home, "config.json");
        if (!File.Exists(file)) return new JsonObject();
        try
        {
            return JsonNode.Parse(File.ReadAllText(file)) as JsonObject
                ?? throw new JsonRpcStubException(-32603, $"{file} does not hold a JSON object");
        }
        catch (JsonException e) { throw new JsonRpcStubException(-32603, $"{file}: {e.Message}"); }
    }

    /// <summary>The configured model, else the one the client itself assumes.</summary>
    public static string DefaultModel(JsonObject config) => J.Str(config, "model") ?? "glm-5.3";

    public static string DefaultEffort(JsonObject config) => J.Str(config, "model_reasoning_effort") ?? "medium";

    public static long ContextWindow(JsonObject config) => J.Long(config, "model_context_window") ?? 200_000;

    public static JsonObject Models()
    {
        var config = Catalog.Config();
        var model = DefaultModel(config);
        var label = string.Join(' ', model.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        var provider = J.Str(config, "model_provider");
        return new JsonObject
        {
            ["data"] = new JsonArray(new JsonObject
            {
                ["id"] = model,
                ["model"] = model,
                ["displayName"] = label,
                ["description"] = provider is null ? label : $"{label} from {provider}",
                ["hidden"] = false,
                ["isDefault"] = true,
                ["defaultReasoningEffort"] = DefaultEffort(config),
                ["supportedReasoningEfforts"] = new JsonArray(Efforts.Select(e => (JsonNode)new JsonObject
                {
                    ["reasoningEffort"] = e,
                    ["description"] = $"{char.ToUpperInvariant(e[0])}{e[1..]} reasoning effort",
                }).ToArray()),
            }),
            ["nextCursor"] = null,
        };
    }

    /// <summary>Every CODEX_HOME/skills/&lt;folder&gt;/SKILL.md, named by its front matter.</summary>
    public static JsonObject Skills()
    {
        var skills = new JsonArray();
        var root = Path.Combine(Program.Home, "skills");
        if (Directory.Exists(root))
        {
            foreach (var dir in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
            {
                var file = Path.Combine(dir, "SKILL.md");
                if (!File.Exists(file)) continue;
                var meta = FrontMatter(File.ReadAllLines(file));
                skills.Add(new JsonObject
                {
                    ["name"] = meta.GetValueOrDefault("name") ?? Path.GetFileName(dir),
                    ["description"] = meta.GetValueOrDefault("description") ?? "",
                    ["path"] = file,
                    ["scope"] = "user",
                    ["enabled"] = true,
                });
            }
        }
        return new JsonObject
        {
            ["data"] = new JsonArray(new JsonObject
            {
                ["cwd"] = Environment.CurrentDirectory, ["skills"] = skills, ["errors"] = new JsonArray(),
            }),
        };
    }

    private static Dictionary<string, string> FrontMatter(string[] lines)
    {
        var meta = new Dictionary<string, string>();
        if (lines.Length == 0 || lines[0].Trim() != "---") return meta;
        foreach (var line in lines.Skip(1).TakeWhile(l => l.Trim() != "---"))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) meta[line[..colon].Trim()] = line[(colon + 1)..].Trim().Trim('"', '\'');
        }
        return meta;
    }

    /// <summary>The config's mcp_servers, each with a status made from its entry.</summary>
    public static JsonObject McpStatuses()
    {
        var data = new JsonArray();
        foreach (var (name, entry) in Config()["mcp_servers"] as JsonObject ?? [])
        {
            var target = J.Str(entry, "url") ?? J.Str(entry, "command");
            data.Add(new JsonObject
            {
                ["name"] = name,
                ["status"] = J.Bool(entry, "enabled") == false ? "disabled" : target is null ? "configured" : $"configured: {target}",
            });
        }
        return new JsonObject { ["data"] = data, ["nextCursor"] = null };
    }
}
