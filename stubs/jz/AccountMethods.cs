// Stand-in for the agent's account session with the Caldano sign-in service: account/read, account/login/start,
// account/login/cancel and account/logout. The sign-in page is a loopback address; whoever opens it is signed in
// as the local user, and the session is written to CODEX_HOME/auth.json and CODEX_HOME/caldano-account.json.
// Each key it issues is told to the billing stand-in at CALDANO_API_URL (POST /test/accounts), so billing knows it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace JzStub;

internal static class AccountMethods
{
    private static readonly ConcurrentDictionary<string, HttpListener> Logins = new();
    private static readonly HttpClient Billing = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static string AuthFile => Path.Combine(Program.Home, "auth.json");
    private static string AccountFile => Path.Combine(Program.Home, "caldano-account.json");

    public static Task<JsonNode?> Handle(string method, JsonObject? @params, Action<string, JsonObject> notify)
    {
        var p = @params ?? new JsonObject();
        JsonNode? result = method switch
        {
            "account/read" => new JsonObject { ["account"] = ReadAccount() },
            "account/login/start" => StartLogin(notify),
            "account/login/cancel" => CancelLogin(J.Need(p, "loginId"), notify),
            "account/logout" => Logout(),
            _ => throw new JsonRpcStubException(-32601, $"Method not found: {method}"),
        };
        return Task.FromResult<JsonNode?>(result);
    }

    /// <summary>The signed-in account: auth.json must hold a key and caldano-account.json must load.</summary>
    private static JsonObject? ReadAccount()
    {
        try
        {
            if (!File.Exists(AuthFile) || !File.Exists(AccountFile)) return null;
            if (J.Str(JsonNode.Parse(File.ReadAllText(AuthFile)), "OPENAI_API_KEY") is not { Length: > 0 }) return null;
            var account = JsonNode.Parse(File.ReadAllText(AccountFile));
            return new JsonObject { ["username"] = J.Str(account, "username"), ["email"] = J.Str(account, "email") };
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
        {
            return null;
        }
    }

    private static JsonObject StartLogin(Action<string, JsonObject> notify)
    {
        var loginId = Guid.NewGuid().ToString("N");
        var port = FreeLoopbackPort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Logins[loginId] = listener;
        _ = Task.Run(() => ServeAsync(loginId, listener, notify));
        Program.Log($"login {loginId} waiting on 127.0.0.1:{port}");
        return new JsonObject { ["loginId"] = loginId, ["authUrl"] = $"http://127.0.0.1:{port}/authorize?login_id={loginId}" };
    }

    /// <summary>Answers requests until one opens this login's address; that one signs in.</summary>
    private static async Task ServeAsync(string loginId, HttpListener listener, Action<string, JsonObject> notify)
    {
        try
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                var mine = ctx.Request.Url?.AbsolutePath == "/authorize" && ctx.Request.QueryString["login_id"] == loginId;
                if (mine) await SignInAsync();
                var html = mine ? "<html><body><p>Signed in. You can close this page.</p></body></html>"
                    : "<html><body><p>Not a sign-in address.</p></body></html>";
                var body = Encoding.UTF8.GetBytes(html);
                ctx.Response.StatusCode = mine ? 200 : 404;
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
                if (!mine) continue;
                if (Logins.TryRemove(loginId, out _)) listener.Close();
                notify("account/login/completed", new JsonObject { ["loginId"] = loginId, ["success"] = true, ["error"] = null });
                return;
            }
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // The listener was closed by account/login/cancel.
        }
    }

    /// <summary>Writes the session as the sign-in service would hand it over: a new key for the local user.</summary>
    private static async Task SignInAsync()
    {
        var key = "sk-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var user = Environment.UserName;
        var account = new JsonObject
        {
            ["username"] = user,
            ["email"] = $"{user}@{Dns.GetHostName().ToLowerInvariant()}",
            ["key_id"] = "key-" + key[3..11],
            ["expires_at"] = DateTimeOffset.Now.AddDays(30).ToString("yyyy-MM-ddTHH:mm:sszzz"),
        };
        var api = Environment.GetEnvironmentVariable("CALDANO_API_URL");
        if (api is { Length: > 0 }) account["api_url"] = api;
        File.WriteAllText(AuthFile, new JsonObject { ["OPENAI_API_KEY"] = key }.ToJsonString());
        File.WriteAllText(AccountFile, account.ToJsonString());
        Program.Log($"signed in as {user} ({account["key_id"]})");
        if (string.IsNullOrEmpty(api)) return;
        try
        {
            var body = new JsonObject { ["key"] = key, ["username"] = user, ["email"] = account["email"]!.DeepClone() };
            (await Billing.PostAsJsonAsync(api.TrimEnd('/') + "/test/accounts", body)).EnsureSuccessStatusCode();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Program.Log($"billing at {api} not told of the key: {e.Message}");
        }
    }

    private static JsonObject CancelLogin(string loginId, Action<string, JsonObject> notify)
    {
        if (!Logins.TryRemove(loginId, out var listener))
            throw new JsonRpcStubException(-32602, $"no login in progress with id {loginId}");
        listener.Close();
        notify("account/login/completed", new JsonObject { ["loginId"] = loginId, ["success"] = false, ["error"] = "cancelled" });
        return new JsonObject();
    }

    private static JsonObject Logout()
    {
        File.Delete(AuthFile);
        File.Delete(AccountFile);
        return new JsonObject();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
