using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

/// <summary>
/// A structured question the agent asks the user. Each question carries an
/// id (the answer-map key), a header, the question text, whether a free
/// text "none of the above" option is allowed, and an optional list of
/// choices.
/// </summary>
public sealed record UserQuestionPrompt(
    string Id,
    string Header,
    string Question,
    bool? IsOther = false,
    IReadOnlyList<UserQuestionOption>? Options = null
)
{
    public static List<UserQuestionPrompt> ParseList(JsonNode? node)
    {
        // Anything other than a JSON array, including null, yields an empty list rather than an
        // error.
        if (node is not JsonArray arr) return new();
        return arr.Select(q =>
        {
            var id = Json.Str(q, "id") ?? "";
            var header = Json.Str(q, "header") ?? "";
            var question = Json.Str(q, "question") ?? "";
            var isOther = Json.Bool(q, "isOther");
            var optArr = Json.Arr(q, "options");
            // Option order is kept, so choice positions match the agent's list.
            List<UserQuestionOption>? options = optArr?.Select(o => new UserQuestionOption(
                Json.Str(o, "label") ?? "",
                Json.Str(o, "description") ?? ""
            )).ToList();
            // Missing strings become empty, so one malformed question never fails the batch;
            // options stay null when absent, unlike an empty array.
            return new UserQuestionPrompt(id, header, question, isOther, options);
        }).Where(q => q.Id.Length > 0).ToList();
    }
}
