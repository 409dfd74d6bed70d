using System.Text.Json.Serialization;

namespace ZalvaBex.Workspace;

/// <summary>Where the billing API lives (scheme://host:port) and the key it is called with.</summary>
public sealed record BillingEndpointSource(string RootUrl, string ApiKey);

/// <summary>The <c>/openapi/account/profile</c> data: account, bean balance and API key.</summary>
public sealed record AccountProfileInfo(
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("bean")] double Bean,
    [property: JsonPropertyName("key_name")] string? KeyName,
    [property: JsonPropertyName("key_label")] string? KeyLabel,
    [property: JsonPropertyName("key_expires_at")] string? KeyExpiresAt);

/// <summary>One page of a billing list; TotalPages is computed when the server does not send it.</summary>
public sealed record PaginatedList<T>(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize,
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("list")] List<T> List)
{
    [JsonPropertyName("total_pages")]
    public int TotalPages { get; init; } = PageSize > 0 ? (int)((Total + PageSize - 1) / PageSize) : 0;
}

/// <summary>One usage (expense) row.</summary>
public sealed record ExpenseRecordItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("feature")] string? Feature,
    [property: JsonPropertyName("product_name")] string? ProductName,
    [property: JsonPropertyName("consumed_beans")] double ConsumedBeans,
    [property: JsonPropertyName("resources_consumed")] string? ResourcesConsumed,
    [property: JsonPropertyName("input_tokens")] long InputTokens,
    [property: JsonPropertyName("output_tokens")] long OutputTokens);

/// <summary>One purchase row; a row with no price paid is a reward.</summary>
public sealed record PurchaseRecordItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("order_no")] string? OrderNo,
    [property: JsonPropertyName("product_name")] string? ProductName,
    [property: JsonPropertyName("amount")] double Amount,
    [property: JsonPropertyName("quantity")] int Quantity,
    [property: JsonPropertyName("status")] int Status,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("bean")] double Bean,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("transaction_time")] string? TransactionTime)
{
    [JsonIgnore]
    public bool IsReward => Amount <= 0;
}

/// <summary>A billing request failed; <see cref="Kind"/> says how, <see cref="Status"/> carries the code.</summary>
public sealed class BillingClientException(BillingErrorKind kind, int status = 0)
    : Exception($"Billing request failed: {kind}{(status != 0 ? $" ({status})" : "")}")
{
    public BillingErrorKind Kind { get; } = kind;
    public int Status { get; } = status;
    public string LocalizationKey => "error_billing" + Kind;
}
