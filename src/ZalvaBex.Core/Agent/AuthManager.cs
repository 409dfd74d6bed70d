using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;

namespace ZalvaBex.Agent;

/// <summary>Sign-in failed; the message is the agent's error text.</summary>
public sealed class AuthException(string message) : Exception(message);

/// <summary>
/// Detects, starts, cancels and ends the account session. Each call talks to the agent over the
/// same JSON-RPC as the conversation daemon, through its own short-lived agent process.
/// </summary>
public sealed class AuthManager
{
    private readonly object _gate = new();
    private CancellationTokenSource? _signIn;

    /// <summary>
    /// The session left by an earlier sign-in, read from disk without starting the agent: signed in
    /// when auth.json holds a key and the account record loads, otherwise null.
    /// </summary>
    public static AuthState? CachedSignedInState(HomePaths paths, Dictionary<string, string?> environment)
    {
        try
        {
            if (!File.Exists(paths.AuthJsonFile)) return null;
            var key = Json.Str(JsonNode.Parse(File.ReadAllText(paths.AuthJsonFile)), "OPENAI_API_KEY");
            if (string.IsNullOrWhiteSpace(key)) return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return CaldanoAccountRecord.Load(paths.CaldanoAccountFile) is { } account
            ? new AuthState.SignedIn(account.DisplayAccountName ?? "")
            : null;
    }

    public async Task<AuthState> DetectAsync(string jzBinary, IReadOnlyDictionary<string, string> env,
        Action<AuthState> onIntermediate)
    {
        // The cached session is reported first so the shell can leave its loading view while the
        // agent confirms it.
        if (CachedSignedInState(PathsFrom(env), new Dictionary<string, string?>(env!)) is { } cached)
            onIntermediate(cached);
        var daemon = await StartAsync(jzBinary, env);
        try { return await ReadAccountAsync(daemon); }
        finally { await daemon.StopAsync(); }
    }

    public async Task<AuthState> SignInAsync(string jzBinary, IReadOnlyDictionary<string, string> env,
        Action<string> onAuthorizeUrl)
    {
        var cts = new CancellationTokenSource();
        lock (_gate) { _signIn?.Cancel(); _signIn = cts; }
        var daemon = await StartAsync(jzBinary, env);
        var completed = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? loginId = null;
        daemon.EventReceived += ev =>
        {
            if (ev is AgentDaemonEvent.Notification { Method: "account/login/completed" } n
                && Json.Str(n.Params, "loginId") is { } id && id == Volatile.Read(ref loginId))
                completed.TrySetResult(n.Params);
            else if (ev is AgentDaemonEvent.Stopped)
                completed.TrySetException(new AgentNotRunningException());
        };
        try
        {
            var start = await daemon.RequestAsync("account/login/start", new JsonObject());
            Volatile.Write(ref loginId, Json.Str(start, "loginId"));
            if (Json.Str(start, "authUrl") is { Length: > 0 } url) onAuthorizeUrl(url);
            JsonNode? result;
            using (cts.Token.Register(() => completed.TrySetCanceled(cts.Token)))
            {
                try { result = await completed.Task; }
                catch (OperationCanceledException)
                {
                    try { await daemon.RequestAsync("account/login/cancel", new JsonObject { ["loginId"] = loginId }, 5); }
                    catch (Exception ex) when (ex is RpcErrorException or TimeoutException or TransportClosedException or AgentNotRunningException) { }
                    throw;
                }
            }
            if (Json.Bool(result, "success") != true)
                throw new AuthException(Json.Str(result, "error") is { Length: > 0 } error ? error : "Sign-in failed.");
            return await ReadAccountAsync(daemon);
        }
        finally
        {
            lock (_gate) { if (_signIn == cts) _signIn = null; }
            cts.Dispose();
            await daemon.StopAsync();
        }
    }

    /// <summary>Ends a sign-in that is waiting for the browser; it then throws OperationCanceledException.</summary>
    public void CancelSignIn()
    {
        lock (_gate) { _signIn?.Cancel(); }
    }

    public async Task SignOutAsync(string jzBinary, IReadOnlyDictionary<string, string> env)
    {
        var daemon = await StartAsync(jzBinary, env);
        try { await daemon.RequestAsync("account/logout", new JsonObject()); }
        finally { await daemon.StopAsync(); }
    }

    private static async Task<AgentDaemon> StartAsync(string jzBinary, IReadOnlyDictionary<string, string> env)
    {
        var daemon = new AgentDaemon();
        try
        {
            await daemon.StartAsync(jzBinary, env.GetValueOrDefault("CODEX_HOME"), env);
            return daemon;
        }
        catch (InvalidOperationException ex)
        {
            await daemon.StopAsync();
            throw new AuthException(ex.Message);
        }
    }

    private static async Task<AuthState> ReadAccountAsync(AgentDaemon daemon)
    {
        var res = await daemon.RequestAsync("account/read", new JsonObject());
        if (res?["account"] is not JsonObject account) return new AuthState.SignedOut();
        var name = Json.Str(account, "username") is { Length: > 0 } u ? u : Json.Str(account, "email") ?? "";
        return new AuthState.SignedIn(name);
    }

    private static HomePaths PathsFrom(IReadOnlyDictionary<string, string> env)
        => new(env.GetValueOrDefault("CODEX_HOME") ?? "", env.GetValueOrDefault("ZALVABEX_GUI_HOME") ?? "");
}
