using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalvaBex.Workspace;

/// <summary>A path scanned out of chat text, resolved to absolute.</summary>
/// <param name="ResolvedPath">Absolute, normalized by Path.GetFullPath</param>
/// <param name="Line">1-based</param>
/// <param name="Column">1-based</param>
public sealed record ParsedFileReference(string ResolvedPath, int? Line, int? Column);

public abstract record PathOpenDisposition
{
    /// <summary>Image/video/text rendered inline in the Files pane</summary>
    public sealed record PreviewInline(ParsedFileReference Reference) : PathOpenDisposition;
    /// <summary>Safe, non‑executable — Shell.Execute it; the file type's handler decides</summary>
    public sealed record OpenInDefaultApp(string Path) : PathOpenDisposition;
    /// <summary>Launchable — explorer.exe /select instead of running it</summary>
    public sealed record RevealedInsteadOfExecuting(string Path) : PathOpenDisposition;
    public sealed record Missing(string Path) : PathOpenDisposition;
}

/// <summary>
/// Pure decisions behind every chat-path click and context-menu action:
/// what counts as a path, whether a file may execute, where a click lands,
/// and the reveal-instead-of-run fallback.
/// </summary>
public static partial class PathOpener
{
    /// <summary>Extensions whose files <em>execute</em> when opened. Exact, case-insensitive match.</summary>
    public static readonly HashSet<string> LaunchableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "com", "bat", "cmd", "ps1", "psm1", "psd1", "vbs", "vbe", "js",
        "jse", "wsf", "wsh", "msi", "msp", "mst", "scr", "pif", "lnk", "url",
        "cpl", "hta", "reg", "inf", "msc", "gadget", "appref-ms", "application",
        "jar", "app", "command", "tool", "terminal", "workflow", "pkg", "mpkg",
        "scpt", "applescript", "osascript", "sh", "bash", "zsh", "csh", "ksh",
        "fish", "py", "pyw", "pl", "rb", "php",
    };

    public static readonly HashSet<string> InlineImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "png", "jpg", "jpeg", "gif", "webp", "svg", "bmp", "heic", "tiff" };

    public static readonly HashSet<string> InlineVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "mp4", "mov", "m4v", "webm" };

    public static readonly HashSet<string> InlineTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "md", "markdown", "json", "jsonl", "yaml", "yml", "toml", "xml",
        "csv", "tsv", "html", "htm", "css", "scss", "ts", "tsx", "js", "jsx",
        "mjs", "cjs", "svelte", "vue", "rs", "swift", "go", "py", "rb", "java",
        "kt", "c", "h", "cpp", "hpp", "cs", "sql", "sh", "zsh", "bash", "ps1",
        "dockerfile", "gitignore", "env", "ini", "conf", "log",
    };

    /// <summary>Files above this size stay out of the inline text preview.</summary>
    public const long MaxInlineTextBytes = 1024 * 1024;

    public static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Turns raw text (a markdown link target, an auto-linked match, a typed
    /// path) into an absolute reference. file://-URI targets do NOT fall
    /// through to relative resolution. A '#L10' fragment sets the line; a
    /// ':line[:col]' suffix, when present, overrides it.
    /// Returns null for empty input or a path that cannot be resolved.
    /// </summary>
    public static ParsedFileReference? ParseReference(string rawInput, string? workspaceRoot)
    {
        var raw = rawInput.Trim();
        if (raw.Length == 0) return null;

        if (raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            var hashLine = ParseHashLine(uri.Fragment.TrimStart('#'));
            return new(Path.GetFullPath(uri.LocalPath), hashLine, null);
        }

        int? line = null, column = null;
        var hash = raw.LastIndexOf('#');
        // Only a fragment shaped like 'L' plus digits is stripped; any other '#' stays part of the
        // path, so a file named 'a#b.txt' still resolves.
        if (hash >= 0 && ParseHashLine(raw[(hash + 1)..]) is { } hl) { line = hl; raw = raw[..hash]; }

        var m = LineSuffixRegex().Match(raw);
        // The path group must exceed one character so a drive letter such as 'C:' followed by
        // digits is not read as a one-letter path with a line suffix.
        if (m.Success && m.Groups["path"].Value.Length > 1)
        {
            // \d+ guarantees digits; a run longer than int range cannot be a line or column, so the
            // reference is not resolved.
            try
            {
                line = int.Parse(m.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture);
                column = m.Groups["col"].Success
                    ? int.Parse(m.Groups["col"].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : null;
            }
            catch (OverflowException) { return null; }
            raw = m.Groups["path"].Value;
        }

        try
        {
            string resolved;
            // '~/' and '~\' expand to the user profile; a bare '~' or '~user' falls through to
            // workspace-relative resolution.
            if (raw.StartsWith("~/", StringComparison.Ordinal) || raw.StartsWith(@"~\", StringComparison.Ordinal))
                resolved = Path.GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), raw[2..]));
            else if (Path.IsPathFullyQualified(raw))
                resolved = Path.GetFullPath(raw);
            else
                resolved = Path.GetFullPath(Path.Combine(workspaceRoot!, raw.TrimStart('/', '\\')));
            return new(resolved, line, column);
        }
        catch (ArgumentException) { return null; }       // null bytes, device names — malformed paths
        catch (NotSupportedException) { return null; }   // ':' inside a what-ever-:a:b path
    }

    /// <summary>
    /// Digits are taken only up to the first non-digit, so 'L12-L20' yields 12; 'L' alone or 'Lx'
    /// yields null.
    /// </summary>
    static int? ParseHashLine(string fragment) =>
        fragment is ['L', .. { Length: > 0 } digits]
        && int.TryParse(new string([.. digits.TakeWhile(char.IsAsciiDigit)]), out var n) ? n : null;

    /// <summary>
    /// Trusts the extension only for the launchable list; elsewhere reads the
    /// MZ magic (absent/unreadable is not launchable).
    /// </summary>
    public static bool IsLaunchable(string path)
    {
        // A listed extension wins before any file access, so a missing 'setup.exe' still counts as
        // launchable.
        if (LaunchableExtensions.Contains(Ext(path))) return true;
        if (!File.Exists(path)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[2];
            // A file shorter than two bytes reads fewer than 2 and is not launchable.
            return fs.Read(head) == 2 && head[0] == (byte)'M' && head[1] == (byte)'Z';
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Containment on Path.GetFullPath-normalized strings, always with a
    /// directory separator so /tmp/m2 never passes /tmp/m.
    /// </summary>
    public static bool IsInsideWorkspace(string filePath, string workspaceRoot)
    {
        var file = Normalize(filePath);
        var root = Normalize(workspaceRoot);
        // The root itself counts as inside; the separator appended to root makes 'C:\ws2\a' fail
        // against 'C:\ws'.
        return string.Equals(file, root, StringComparison.OrdinalIgnoreCase)
            || file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trailing separators are removed so 'C:\ws\' and 'C:\ws' compare equal and the appended
    /// separator is never doubled.
    /// </summary>
    static string Normalize(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Chat-path click decision: preview in-app only when the resolved path is a
    /// real inline-renderable text/image/video file INSIDE the workspace; a path
    /// outside the workspace never previews and never runs.
    /// </summary>
    public static PathOpenDisposition ClassifyChatLink(string rawLink, string workspaceRoot)
    {
        var parsed = ParseReference(rawLink, workspaceRoot);
        if (parsed is null) return new PathOpenDisposition.Missing(rawLink);
        var resolved = parsed.ResolvedPath;
        // Directories are checked before files and never preview; only the 'app' extension turns
        // one into a reveal.
        if (Directory.Exists(resolved))
            // .app is a directory on macOS — opening it from chat reveals, never launches.
            return Ext(resolved) == "app"
                ? new PathOpenDisposition.RevealedInsteadOfExecuting(resolved)
                : new PathOpenDisposition.OpenInDefaultApp(resolved);
        if (!File.Exists(resolved)) return new PathOpenDisposition.Missing(resolved);

        if (IsInsideWorkspace(resolved, workspaceRoot))
        {
            var ext = Ext(resolved);
            // Images and videos preview regardless of size; only text is held to
            // MaxInlineTextBytes.
            if (InlineImageExtensions.Contains(ext) || InlineVideoExtensions.Contains(ext))
                return new PathOpenDisposition.PreviewInline(parsed);
            // The size check comes first so the UTF-8 sniff never opens a file too large to show.
            if (new FileInfo(resolved).Length <= MaxInlineTextBytes
                && (InlineTextExtensions.Contains(ext) || IsValidUtf8Sample(resolved)))
                return new PathOpenDisposition.PreviewInline(parsed);
        }
        // Outside the workspace, or not previewable, the file still goes through the launch check,
        // so an executable never reaches the shell.
        return IsLaunchable(resolved)
            ? new PathOpenDisposition.RevealedInsteadOfExecuting(resolved)
            : new PathOpenDisposition.OpenInDefaultApp(resolved);
    }

    /// <summary>
    /// Sniffs the first 4 KiB: NUL-free and valid UTF-8 (a cut-off final
    /// code point allowed) counts as text the pane can show.
    /// </summary>
    static bool IsValidUtf8Sample(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[4096];
            var n = fs.Read(buf, 0, buf.Length);
            var sample = buf.AsSpan(0, n);
            // A NUL byte marks the sample as binary even when it is otherwise valid UTF-8.
            if (sample.Contains((byte)0x00)) return false;
            return System.Text.Unicode.Utf8.IsValid(sample) || IsValidUtf8Prefix(sample);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>A NUL-free sample whose final multibyte code point got sliced.</summary>
    static bool IsValidUtf8Prefix(ReadOnlySpan<byte> sample)
    {
        // A UTF-8 code point is at most 4 bytes, so a cut point leaves at most 3 trailing bytes;
        // dropping 1 to 3 covers it. The cut < length bound keeps at least one byte.
        for (var cut = 1; cut <= 3 && cut < sample.Length; cut++)
            if (System.Text.Unicode.Utf8.IsValid(sample[..^cut])) return true;
        return false;
    }

    /// <summary>
    /// Explicit navigation (File menu, palette commands, file-tree selection).
    /// Navigating does NOT execute — launchable files reveal instead.
    /// </summary>
    public static PathOpenDisposition ClassifyExplicitOpen(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return new PathOpenDisposition.Missing(path);
        return IsLaunchable(path)
            ? new PathOpenDisposition.RevealedInsteadOfExecuting(path)
            : new PathOpenDisposition.OpenInDefaultApp(path);
    }

    /// <summary>
    /// The OS boundary, isolated (no UI toolkit). Previews and missing paths
    /// are left to the caller.
    /// </summary>
    public static void Execute(PathOpenDisposition disposition)
    {
        switch (disposition)
        {
            case PathOpenDisposition.OpenInDefaultApp(var path):
                // The launch check is repeated here so an OpenInDefaultApp built elsewhere still
                // cannot run an executable.
                if (IsLaunchable(path)) RevealInExplorer(path);
                else OpenWithShell(path);
                break;
            case PathOpenDisposition.RevealedInsteadOfExecuting(var path):
                RevealInExplorer(path);
                break;
        }
    }

    /// <summary>Highlights the path in Explorer via explorer.exe /select.</summary>
    public static void RevealInExplorer(string path)
    {
        var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false, CreateNoWindow = true };
        // '/select,' and the path form one argument with no space, as explorer.exe expects.
        psi.ArgumentList.Add("/select," + path);
        try { Process.Start(psi)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { /* explorer.exe reveal is best-effort */ }
    }

    static void OpenWithShell(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { /* shell open is best-effort */ }
    }

    /// <summary>Explicit browser intent (a clicked http(s) chat link) — the only sanctioned browser launch.</summary>
    public static bool OpenWebUrl(string url)
    {
        // Only http and https pass; file:, javascript: and other schemes return false without
        // launching anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
        // AbsoluteUri is passed rather than the raw text, so the shell sees the parsed, escaped
        // form.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); return true; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// The lazy path group takes the shortest match, so 'a.cs:10:5' gives path 'a.cs', line 10,
    /// column 5 instead of 'a.cs:10' with line 5.
    /// </summary>
    [GeneratedRegex(@"^(?<path>.+?):(?<line>\d+)(?::(?<col>\d+))?$")]
    private static partial Regex LineSuffixRegex();
}
