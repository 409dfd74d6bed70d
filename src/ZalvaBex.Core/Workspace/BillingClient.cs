/*
 * Reads an account profile, expense pages and purchase pages from a billing backend over HTTP GET.
 * ResolveSource first turns provider config, auth JSON, the environment and an optional account
 * record into an origin and an API key. The three fetch methods then build a URL from that source.
 * GetAsync sends the request with the key and maps transport and HTTP status failures to error
 * kinds. FetchOpenApiAsync unwraps the JSON envelope and deserializes its data. Failures surface
 * as BillingClientException, carrying a kind plus a status or envelope code where one applies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using static ZalvaBex.Protocol.Json;

namespace ZalvaBex.Workspace;

/// <summary>后端计费 API 客户端：
/// JSON 信封 {code,message,data}（code 1000 成功、1004/3003 失效，HTTP 恒 200）；
/// 端点 profile/expenses/purchases；X-API-KEY + Bearer 同值鉴权。</summary>
public sealed class BillingClient
{
    public const string DefaultApiOrigin = "https://api.billing.example";
    public const int DefaultPageSize = 20;
    private readonly HttpClient _http;

    public BillingClient(HttpClient? http = null)
    {
        // Only a client created here gets the 10-second timeout; a caller-supplied client keeps
        // its own timeout and handlers.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>解析只读端点来源。key 优先级：env_key 对应的环境变量值
    /// （config.toml 通常为空，防误记项）→ auth.json OPENAI_API_KEY。</summary>
    public static BillingEndpointSource ResolveSource(JsonNode? config, string? authJson,
        IReadOnlyDictionary<string, string?> environment,
        CaldanoAccountRecord? account = null)
    {
        // A missing model_provider counts as "caldano"; any provider name not starting with
        // "caldano" (ordinal, case-sensitive) is rejected before any key lookup.
        string provider = Str(config, "model_provider") ?? "caldano";
        if (!provider.StartsWith("caldano", StringComparison.Ordinal))
            throw new BillingClientException(BillingErrorKind.NotCaldanoProvider, 0);
        var block = Walk(config, "model_providers", provider);
        // 同账号动态地址优先取本次 OAuth 会话返回的 api_url；config.toml 的固定 base_url 只作老状态回退。
        string origin = ExtractOrigin(
                NonEmpty(environment.GetValueOrDefault("CALDANO_API_URL"))
                ?? NonEmpty(environment.GetValueOrDefault("CALDANO_BASE_URL"))
                ?? account?.ResolvedApiOrigin
                ?? NonEmpty(Str(block, "base_url"))
                ?? DefaultApiOrigin)
            ?? throw new BillingClientException(BillingErrorKind.Unreachable, 0);

        // key：env_key 指向的环境变量优先；config.toml 里通常为空串（防误记项）
        string? key = null;
        string? envKeyName = Str(block, "env_key");
        // A blank or absent env_key name skips the environment lookup and goes straight to
        // auth.json.
        if (!string.IsNullOrEmpty(envKeyName))
            key = NonEmpty(environment.GetValueOrDefault(envKeyName));
        if (key is null && authJson is not null)
        {
            // Malformed auth.json counts as "no key" rather than letting JsonException escape; a
            // blank key value also yields null.
            try { key = NonEmpty(Str(JsonNode.Parse(authJson), "OPENAI_API_KEY")); }
            catch (JsonException) { key = null; }
        }
        // For example, if the env_key variable is unset and auth.json is null, this throws
        // MissingApiKey with status 0.
        if (key is null)
            throw new BillingClientException(BillingErrorKind.MissingApiKey, 0);
        return new BillingEndpointSource(origin, key);
    }

    /// <summary>取 scheme://host(:port) 根；非绝对 URL 返回 null。</summary>
    public static string? ExtractOrigin(string raw)
    {
        // The input is trimmed first. The host check rejects absolute URIs with no host part,
        // which therefore cannot serve as an origin.
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Returns trimmed text or null, so whitespace-only values fall through the ?? chains above.
    /// </summary>
    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // —— 三个只读端点 ——

    public Task<AccountProfileInfo> FetchProfileAsync(BillingEndpointSource source, CancellationToken ct = default)
        => FetchOpenApiAsync<AccountProfileInfo>(source, "/openapi/account/profile", null, ct);

    /// <summary>
    /// Both page and pageSize are clamped to at least 1, with no upper bound. For example, page 0
    /// and pageSize -5 produce "page=1&amp;page_size=1".
    /// </summary>
    public Task<PaginatedList<ExpenseRecordItem>> FetchExpensesAsync(BillingEndpointSource source,
        int page, int pageSize = DefaultPageSize, CancellationToken ct = default)
        => FetchOpenApiAsync<PaginatedList<ExpenseRecordItem>>(source, "/openapi/account/expenses",
            $"page={Math.Max(1, page)}&page_size={Math.Max(1, pageSize)}", ct);

    public Task<PaginatedList<PurchaseRecordItem>> FetchPurchasesAsync(BillingEndpointSource source,
        int page, int pageSize = DefaultPageSize, CancellationToken ct = default)
        => FetchOpenApiAsync<PaginatedList<PurchaseRecordItem>>(source, "/openapi/account/purchases",
            $"page={Math.Max(1, page)}&page_size={Math.Max(1, pageSize)}", ct);

    private async Task<T> FetchOpenApiAsync<T>(BillingEndpointSource source, string path,
        string? query, CancellationToken ct)
    {
        // Path and query are concatenated as they are; the query holds only integers, so no
        // escaping is applied.
        string url = source.RootUrl + path + (query is null ? "" : "?" + query);
        string body = await GetAsync(url, source.ApiKey, ct).ConfigureAwait(false);
        JsonNode? envelope;
        try { envelope = JsonNode.Parse(body); }
        catch (JsonException) { throw new BillingClientException(BillingErrorKind.Unreachable, 0); }
        // When Num yields no value, the envelope is treated as a success and goes on to the data
        // check. Any other code besides 1000, 1004 and 3003 is reported through the status slot:
        // code 2001 gives HttpStatus with status 2001.
        if (Num(envelope, "code") is { } code && (int)code != 1000)
        {
            // code==1004/3003 都算鉴权失效（后端在 1004 与 3003 分叉表达 token 失效）
            if ((int)code is 1004 or 3003)
                throw new BillingClientException(BillingErrorKind.Unauthorized, 0);
            throw new BillingClientException(BillingErrorKind.HttpStatus, (int)code);
        }
        // A body of literal JSON null leaves envelope null and also ends here as Unreachable.
        JsonNode? data = envelope?["data"];
        if (data is null) throw new BillingClientException(BillingErrorKind.Unreachable, 0);
        try
        {
            // A null result and a deserialization JsonException both map to Unreachable, so
            // callers see one kind for any malformed payload.
            return JsonSerializer.Deserialize<T>(data)
                   ?? throw new BillingClientException(BillingErrorKind.Unreachable, 0);
        }
        catch (JsonException) { throw new BillingClientException(BillingErrorKind.Unreachable, 0); }
    }

    private async Task<string> GetAsync(string url, string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The same key goes in both X-API-KEY and a Bearer Authorization header.
        req.Headers.Add("X-API-KEY", apiKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        HttpResponseMessage resp;
        // A TaskCanceledException while the caller's token is not cancelled comes from the
        // client's own timeout and becomes Timeout. A real caller cancellation is not caught here.
        try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new BillingClientException(BillingErrorKind.Timeout, 0); }
        catch (HttpRequestException) { throw new BillingClientException(BillingErrorKind.Unreachable, 0); }
        using (resp)
        {
            // Unlike the envelope path, which reports 0, this path carries the actual 401 or 403.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new BillingClientException(BillingErrorKind.Unauthorized, (int)resp.StatusCode);
            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new BillingClientException(BillingErrorKind.EndpointNotDeployed, 404);
            if (!resp.IsSuccessStatusCode)
                throw new BillingClientException(BillingErrorKind.HttpStatus, (int)resp.StatusCode);
            // Reading the body honours ct; failures while reading are not wrapped into
            // BillingClientException.
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
    }
}
