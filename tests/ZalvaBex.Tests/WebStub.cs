using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZalvaBex.Tests;

/// <summary>The built stubs/web stand-in, started on a free loopback port for one test and stopped with it.</summary>
internal sealed class WebStub : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public string BaseUrl { get; }

    public WebStub(params string[] extraArgs)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "web.dll"));
        // Port 0: the server picks a free port and logs the address it listens on.
        foreach (var arg in (string[])["--urls", "http://127.0.0.1:0", .. extraArgs]) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) is { } i and >= 0)
                listening.TrySetResult(e.Data[(i + "Now listening on: ".Length)..].Trim());
        };
        _process.ErrorDataReceived += (_, _) => { };
        _process.Exited += (_, _) => listening.TrySetException(new InvalidOperationException("web stand-in exited"));
        _process.EnableRaisingEvents = true;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(20))) { Dispose(); throw new TimeoutException("web stand-in did not start"); }
        BaseUrl = listening.Task.Result;
    }

    /// <summary>POSTs a JSON body to one of the stand-in's test-only endpoints and returns its reply.</summary>
    public async Task<JsonNode?> PostAsync(string path, object body)
    {
        using var resp = await _http.PostAsJsonAsync(BaseUrl + path, body);
        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync());
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); }
        catch (InvalidOperationException) { }
        _process.Dispose();
        _http.Dispose();
    }
}
