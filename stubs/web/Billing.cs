// Stands in for the billing API that BillingClient reads (CALDANO_API_URL): GET /openapi/account/profile,
// /expenses and /purchases with the key in X-API-KEY, each answered in the envelope {code, message, data}.
// It holds accounts in memory; the sign-in stand-in (stubs/jz) registers each key it issues, and a test may
// register one (POST /test/accounts) and add records to it (POST /test/records). Until records are added an
// account is unpaid: balance 0, empty lists.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace WebStub;

internal static class Billing
{
    private const int Ok = 1000;
    private const int InvalidKey = 1004;

    private sealed class Account
    {
        public required JsonObject Profile { get; init; }
        public List<JsonObject> Expenses { get; } = [];
        public List<JsonObject> Purchases { get; } = [];
        public HashSet<string> NotDeployed { get; init; } = [];
    }

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/openapi/account/{endpoint}", (string endpoint, HttpRequest request) =>
        {
            if (endpoint is not ("profile" or "expenses" or "purchases")) return Results.NotFound();
            string key = request.Headers["X-API-KEY"].ToString();
            if (!Accounts.TryGetValue(key, out var account)) return Envelope(InvalidKey, "invalid api key", null);
            if (account.NotDeployed.Contains(endpoint)) return Results.NotFound();
            lock (account)
            {
                return endpoint switch
                {
                    "profile" => Envelope(Ok, "ok", Profile(account)),
                    "expenses" => Envelope(Ok, "ok", Page(account.Expenses, request.Query)),
                    _ => Envelope(Ok, "ok", Page(account.Purchases, request.Query)),
                };
            }
        });

        // Test-only: {key, username, email, key_name, key_label, key_expires_at, not_deployed: ["expenses", ...]}
        // registers (or replaces) the account for key; endpoints named in not_deployed answer HTTP 404 for it.
        app.MapPost("/test/accounts", (JsonObject body) =>
        {
            string? key = (string?)body["key"];
            if (string.IsNullOrEmpty(key)) return Results.BadRequest("key is required");
            var profile = new JsonObject();
            foreach (var name in new[] { "username", "email", "key_name", "key_label", "key_expires_at" })
                profile[name] = body[name]?.DeepClone();
            var notDeployed = (body["not_deployed"] as JsonArray ?? []).Select(n => (string?)n ?? "").ToHashSet();
            var account = new Account { Profile = profile, NotDeployed = notDeployed };
            Accounts[key] = account;
            return Envelope(Ok, "ok", Profile(account));
        });

        // Test-only: {key, expenses: [...], purchases: [...]} appends records to the account for key.
        app.MapPost("/test/records", (JsonObject body) =>
        {
            if (!Accounts.TryGetValue((string?)body["key"] ?? "", out var account))
                return Envelope(InvalidKey, "invalid api key", null);
            lock (account)
            {
                account.Expenses.AddRange((body["expenses"] as JsonArray ?? []).OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()));
                account.Purchases.AddRange((body["purchases"] as JsonArray ?? []).OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()));
                return Envelope(Ok, "ok", Profile(account));
            }
        });
    }

    private static IResult Envelope(int code, string message, JsonNode? data)
        => Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["data"] = data });

    /// <summary>The profile with its balance: beans bought (and rewarded) minus beans consumed.</summary>
    private static JsonObject Profile(Account account)
    {
        var profile = (JsonObject)account.Profile.DeepClone();
        double bought = account.Purchases.Sum(p => (double?)p["bean"] ?? 0);
        double spent = account.Expenses.Sum(e => (double?)e["consumed_beans"] ?? 0);
        profile["bean"] = bought - spent;
        return profile;
    }

    /// <summary>One page of the records; page and page_size default to 1 and 20 and are at least 1,
    /// and a page past the end answers the last page.</summary>
    private static JsonObject Page(List<JsonObject> records, IQueryCollection query)
    {
        int size = Math.Max(1, int.TryParse(query["page_size"], out var s) ? s : 20);
        int totalPages = (records.Count + size - 1) / size;
        int page = Math.Clamp(int.TryParse(query["page"], out var p) ? p : 1, 1, Math.Max(1, totalPages));
        var list = new JsonArray(records.Skip((page - 1) * size).Take(size).Select(r => (JsonNode)r.DeepClone()).ToArray());
        return new JsonObject
        {
            ["page"] = page,
            ["page_size"] = size,
            ["total"] = records.Count,
            ["total_pages"] = totalPages,
            ["list"] = list,
        };
    }
}
