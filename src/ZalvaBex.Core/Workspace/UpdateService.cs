using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvaBex.Workspace;

/// <summary>
/// Reads the release manifest <c>{ "version", "targets": { "&lt;target triple&gt;": ReleaseTargetEntry } }</c>,
/// and when it names a newer version for this machine, downloads the installer into
/// <c>&lt;GuiHome&gt;/updates</c> and checks its SHA-256 before offering a restart.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Used only when ZALVABEX_UPDATE_URL is not set.</summary>
    public const string DefaultManifestUrl = "https://releases.zalvabex.example/manifest.json";
    private static readonly JsonSerializerOptions EntryOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public UpdateService(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>The target triple of the running machine, e.g. x86_64-pc-windows-msvc.</summary>
    public static string CurrentTargetTriple()
    {
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64";
        var os = OperatingSystem.IsWindows() ? "pc-windows-msvc"
            : OperatingSystem.IsMacOS() ? "apple-darwin"
            : "unknown-linux-gnu";
        return $"{arch}-{os}";
    }

    /// <summary>
    /// Reports Checking, then UpToDate, or Downloading/Verifying/ReadyToRestart for a newer version.
    /// Any failure reports Failed on a manual check; an automatic check falls back to Idle quietly.
    /// </summary>
    public async Task CheckAndStageAsync(string currentAppVersion, string guiHome, bool manual,
        Dictionary<string, string> env, Action<UpdateState> onState)
    {
        onState(new UpdateState.Checking());
        try
        {
            var url = env.GetValueOrDefault("ZALVABEX_UPDATE_URL") is { Length: > 0 } u ? u.Trim() : DefaultManifestUrl;
            var manifest = JsonNode.Parse(await _http.GetStringAsync(url));
            var entry = manifest?["targets"]?[CurrentTargetTriple()]?.Deserialize<ReleaseTargetEntry>(EntryOptions);
            var version = entry?.Version is { Length: > 0 } v ? v : manifest?["version"]?.GetValue<string>() ?? "";
            if (entry is null || !IsNewer(version, currentAppVersion))
            {
                onState(new UpdateState.UpToDate());
                return;
            }

            var dir = Path.Combine(guiHome, "updates");
            Directory.CreateDirectory(dir);
            var source = new Uri(new Uri(url), entry.Url);
            var path = Path.Combine(dir, Path.GetFileName(source.LocalPath));
            await DownloadAsync(source, path, p => onState(new UpdateState.Downloading(version, p)));

            onState(new UpdateState.Verifying(version));
            string actual;
            await using (var file = File.OpenRead(path))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
            if (!actual.Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                Report(manual, "checksum mismatch", onState);
                return;
            }
            onState(new UpdateState.ReadyToRestart(version, path));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or JsonException or InvalidOperationException or UriFormatException or UnauthorizedAccessException)
        {
            Report(manual, ex.Message, onState);
        }
    }

    /// <summary>True when <paramref name="candidate"/> is a higher x.y.z than <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate.TrimStart('v'), out var c)
           && (!Version.TryParse(current.TrimStart('v'), out var cur) || c > cur);

    private static void Report(bool manual, string reason, Action<UpdateState> onState)
        => onState(manual ? new UpdateState.Failed(reason) : new UpdateState.Idle());

    private async Task DownloadAsync(Uri source, string path, Action<double> onProgress)
    {
        using var resp = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0;
        await using var input = await resp.Content.ReadAsStreamAsync();
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read, lastPercent = -1;
        onProgress(0);
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            var percent = total > 0 ? (int)(done * 100 / total) : 0;
            if (percent != lastPercent) { lastPercent = percent; onProgress(percent / 100.0); }
        }
    }
}
