/*
 * Records that System.Text.Json fills from a billing transactions response: a list of entries,
 * each mapping snake_case fields to token counts, a cost and nullable descriptive strings.
 */
using System.Text.Json.Serialization;

namespace ZalvaBex.Protocol;

public sealed record BillingEntry(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("feature")] string? Feature,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("input_tokens")] long InputTokens,
    [property: JsonPropertyName("output_tokens")] long OutputTokens,
    [property: JsonPropertyName("cost")] double Cost);

public sealed record BillingTransactionsResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<BillingEntry> Items);
