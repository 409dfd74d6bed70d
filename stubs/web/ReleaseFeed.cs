// Stands in for the release host that UpdateService reads (ZALVABEX_UPDATE_URL): a manifest and the
// installer files it names, served from a folder given with `--releases <dir>`.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStub;

/// <summary>
/// GET /manifest.json: a <c>manifest.json</c> in the folder is served as it stands (a release published
/// earlier); otherwise the manifest is made now from the installer files, named
/// <c>&lt;name&gt;-&lt;x.y.z&gt;-&lt;target triple&gt;.&lt;ext&gt;</c>: per triple the highest version, its url
/// <c>files/&lt;file&gt;</c> (relative to the manifest) and the file's SHA-256; the top version is the highest.
/// GET /files/&lt;file&gt; streams that file.
/// </summary>
internal static partial class ReleaseFeed
{
    [GeneratedRegex(@"^.+?-(?<version>\d+\.\d+\.\d+)-(?<triple>[^.]+)\.[^.]+$")]
    private static partial Regex InstallerName();

    public static void Map(WebApplication app, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        var dir = Path.GetFullPath(folder);

        app.MapGet("/manifest.json", () =>
        {
            var published = Path.Combine(dir, "manifest.json");
            if (File.Exists(published)) return Results.File(published, "application/json");

            var targets = new JsonObject();
            Version? top = null;
            var newest = new Dictionary<string, (Version Version, string Path)>();
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                var m = InstallerName().Match(Path.GetFileName(path));
                if (!m.Success) continue;
                var version = Version.Parse(m.Groups["version"].Value);
                var triple = m.Groups["triple"].Value;
                if (!newest.TryGetValue(triple, out var seen) || version > seen.Version) newest[triple] = (version, path);
                if (top is null || version > top) top = version;
            }
            foreach (var (triple, (version, path)) in newest)
            {
                using var file = File.OpenRead(path);
                targets[triple] = new JsonObject
                {
                    ["version"] = version.ToString(),
                    ["url"] = "files/" + Uri.EscapeDataString(Path.GetFileName(path)),
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(file)),
                };
            }
            return Results.Json(new JsonObject { ["version"] = top?.ToString(), ["targets"] = targets });
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(dir, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }
}
