/*
 * Turns a thread list JSON entry into a record and derives a working directory and a display title
 * from its fields. FromNode rejects anything that is not an object or lacks an id string. It reads
 * status in either of two shapes, maps the environments array element by element and copies the
 * other fields through the Json helpers.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using ZalvaBex.Protocol;

namespace ZalvaBex.Protocol;

/// <summary>Thread list item with the fields used for UI.</summary>
public sealed record ThreadSummaryRecord(
    string Id,
    string? Name = null,
    string? Preview = null,
    string? Cwd = null,
    IReadOnlyList<ThreadEnvironmentInfo>? Environments = null,
    string ModelProvider = "caldano",
    string Model = "glm-5.3",
    string ReasoningEffort = "medium",
    long? CreatedAt = null,
    long? UpdatedAt = null,
    long? RecencyAt = null,
    string? ParentThreadId = null,
    ThreadStatusPayload? Status = null,
    bool? Ephemeral = null)
{
    /// <summary>First non-empty cwd: thread row, then first environment.</summary>
    public string? ResolvedCwd =>
        !string.IsNullOrEmpty(Cwd) ? Cwd :
        Environments is { } envs ? System.Linq.Enumerable.FirstOrDefault(envs)?.Cwd :
        null;

    /// <summary>Name unless whitespace-only, else preview (empty when the preview is whitespace-only).</summary>
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Preview) ? "" : Preview!) : Name!;

    /// <summary>Returns null when <paramref name="node"/> is not a JSON object. Returns null when <c>id</c> is missing.</summary>
    public static ThreadSummaryRecord? FromNode(JsonNode? node)
    {
        if (node is not JsonObject)
            return null;
        var id = Json.Str(node, "id");
        if (id is null) return null;
        ThreadStatusPayload? status = null;
        // An object status contributes its type string; because the string case sits in an else
        // branch, an object without a string type leaves status null.
        if (node["status"] is JsonObject so) {
            var st = Json.Str(so, "type");
            if (st is not null) status = new ThreadStatusPayload(st);
        } else if (node["status"] is JsonValue sv && sv.TryGetValue<string?>(out var sstr) && sstr is not null) {
            status = new ThreadStatusPayload(sstr);
        }

        List<ThreadEnvironmentInfo>? envs = null;
        // Absent environments leave the list null, while an empty array gives an empty list; an
        // element missing environmentId or cwd still yields an entry, with null in that field.
        if (Json.Arr(node, "environments") is { } ea) {
            envs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ea, e => new ThreadEnvironmentInfo(Json.Str(e, "environmentId"), Json.Str(e, "cwd"))));
        }

        // Each timestamp becomes a long? only when Json.Num yields a value; otherwise that
        // timestamp stays null.
        return new ThreadSummaryRecord(
            id,
            Json.Str(node, "name"),
            Json.Str(node, "preview"),
            Json.Str(node, "cwd"),
            envs,
            ModelProvider: Json.Str(node, "modelProvider"),
            Model: Json.Str(node, "model"),
            ReasoningEffort: Json.Str(node, "reasoningEffort"),
            (Json.Num(node, "createdAt") is { } ca ? (long?)ca : null),
            (Json.Num(node, "updatedAt") is { } ua ? (long?)ua : null),
            (Json.Num(node, "recencyAt") is { } ra ? (long?)ra : null),
            ParentThreadId: Json.Str(node, "parentThreadId"),
            Status: status,
            Ephemeral: Json.Bool(node, "ephemeral"));
    }
}
