/*
 * Produces repeatable test data for a coding-agent session: WriteMedia writes gradient stills and
 * MP4 files into a workspace, BuildThreadReadFrame serializes a JSON-RPC thread/read response, and
 * ReplyDeltas slices a markdown reply into 40-character pieces. BuildThreadReadFrame takes the
 * MediaSet returned by WriteMedia and links its paths from the final turns, so media is written
 * first. No state is shared between calls, and each output depends only on the arguments and, for
 * videos, on the optional source file.
 */
using System.Text.Json.Nodes;

namespace ZalvaBex.Diagnostics;

/// <summary>
/// Deterministic stand-in for a long coding-agent session: reusable file assets
/// (encoded PNG/WEBP stills, MP4 clips) plus large threads and split replies,
/// so the transport, session and UI stacks can be driven with realistic shapes.
/// </summary>
public static class SyntheticThread
{
    /// <summary>
    /// Writes a media set to the given workspace: 1536x1024 gradient stills,
    /// alternating PNG and WEBP, plus MP4 clips copied from
    /// <paramref name="videoSource"/> when it exists, else a bare header.
    /// </summary>
    public static MediaSet WriteMedia(
        string workspace, int images, int videos, string? videoSource = null)
    {
        Directory.CreateDirectory(workspace);
        var framePaths = new List<string>();
        // The bitmap is painted and encoded once, and those encoded bytes are reused for every
        // image file.
        using (var frame = new SkiaSharp.SKBitmap(1536, 1024, isOpaque: false))
        using (var canvas = new SkiaSharp.SKCanvas(frame))
        {
            using var paint = new SkiaSharp.SKPaint();
            // The gradient runs from the top-left to the bottom-right corner, and Clamp holds the
            // end colours beyond that span.
            paint.Shader = SkiaSharp.SKShader.CreateLinearGradient(
                new SkiaSharp.SKPoint(0, 0),
                new SkiaSharp.SKPoint(1536, 1024),
                [new SkiaSharp.SKColor(40, 60, 160), new SkiaSharp.SKColor(250, 150, 80)],
                SkiaSharp.SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, 1536, 1024, paint);

            using var png = frame.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var webp = frame.Encode(SkiaSharp.SKEncodedImageFormat.Webp, 85);
            for (var index = 1; index <= images; index++)
            {
                // Odd indices get PNG and even indices get WEBP, so the files are render-1.png,
                // render-2.webp, render-3.png and so on.
                var isWebp = index % 2 == 0;
                var bytes = isWebp ? webp : png;
                var path = Path.Combine(workspace, $"render-{index}.{(isWebp ? "webp" : "png")}");
                File.WriteAllBytes(path, bytes.ToArray());
                framePaths.Add(path);
            }
        }

        var videoPaths = new List<string>();
        var mp4Header = new byte[]
        {
            // Start of an ISO-BMFF 'ftyp' box with the 'mp42' brand.
            0, 0, 0, 24, 102, 116, 121, 112, 109, 112, 52, 50,
        };
        for (var index = 1; index <= videos; index++)
        {
            var path = Path.Combine(workspace, $"clip-{index}.mp4");
            // The source is checked on every iteration. With overwrite set, a rerun into the same
            // workspace replaces existing clips instead of throwing.
            if (videoSource is not null && File.Exists(videoSource))
            {
                File.Copy(videoSource, path, overwrite: true);
            }
            else
            {
                File.WriteAllBytes(path, mp4Header);
            }
            videoPaths.Add(path);
        }

        return new MediaSet(framePaths, videoPaths);
    }

    /// <summary>
    /// A raw <c>thread/read</c> response with <paramref name="turnCount"/> turns,
    /// each carrying user input, three chunky command outputs, an agent reply
    /// with file links and a fenced block. The last turns reference the media.
    /// </summary>
    public static string BuildThreadReadFrame(
        string threadId,
        string workspace,
        int turnCount,
        MediaSet media,
        int requestId = 42)
    {
        // The same 140-line block of log noise is added to every command output, which keeps each
        // command item large.
        var noisy = string.Concat(Enumerable.Repeat(
            "Collecting package metadata (repodata.json): done -- "
            + "verifying wheel checksums...\n", 140));

        var turns = new JsonArray();
        // Only the last N turns reference media. For example, with 50 turns and 4 images,
        // firstImageTurn is 46, and turns 46 to 49 link Images[0] to Images[3]. If there are more
        // images than turns, the value goes negative and the earliest images are never linked.
        var firstImageTurn = turnCount - media.Images.Count;
        var firstVideoTurn = turnCount - media.Videos.Count;
        for (var turn = 0; turn < turnCount; turn++)
        {
            // Tool commands run before the final assistant answer.
            var items = new JsonArray
            {
                new JsonObject
                {
                    ["id"] = $"u-{turn}",
                    ["type"] = "userMessage",
                    ["content"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = $"Turn {turn}: generate assets, spreadsheets, "
                                       + "and verify output.",
                        },
                    },
                },
            };

            for (var cmd = 0; cmd < 3; cmd++)
            {
                // An image path is added only to the third command of a media turn, so each image
                // appears once.
                var note = turn >= firstImageTurn && cmd == 2
                    ? "\nSaved output to " + media.Images[turn - firstImageTurn]
                    : "";
                // The first command of turns 0, 10, 20 and so on carries an extra 48,000
                // characters, to test unusually large single items.
                var big = turn % 10 == 0 && cmd == 0 ? new string('x', 48_000) : "";
                items.Add(new JsonObject
                {
                    ["id"] = $"cmd-{turn}-{cmd}",
                    ["type"] = "commandExecution",
                    ["command"] = $"powershell.exe -NoProfile "
                                  + $"-Command \"python scripts/build_assets.py --step {cmd}\"",
                    ["aggregatedOutput"] = noisy + big + note,
                    ["exitCode"] = 0,
                });
            }

            // This uses the same tail-alignment as the images, but against the video count, so it
            // appends a markdown link to the clip.
            var extra = turn >= firstVideoTurn
                ? "\n- [Preview video clip](" + media.Videos[turn - firstVideoTurn] + ")"
                : "";
            items.Add(new JsonObject
            {
                ["id"] = $"a-{turn}",
                ["type"] = "agentMessage",
                ["text"] = $"Completed step {turn} and verified generated artifacts:\n"
                           + "- [Presentation deck](deck.pptx) -- slide summary and layout checks.\n"
                           + $"- [Spreadsheet workbook](report.xlsx) -- formulas and chart series.{extra}\n\n"
                           + "```python\ndef compute_series(n: int) -> int:\n    return n * (n + 1) // 2\n```\n",
            });

            turns.Add(new JsonObject { ["id"] = $"turn-{turn}", ["status"] = "completed", ["items"] = items });
        }

        // The id echoes requestId, which lets the frame be matched to a pending request with that
        // id.
        var msg = new JsonObject
        {
            ["id"] = requestId,
            ["result"] = new JsonObject
            {
                ["thread"] = new JsonObject
                {
                    ["id"] = threadId,
                    ["name"] = $"Large {turnCount}-turn multimedia benchmark",
                    ["cwd"] = workspace,
                    ["turns"] = turns,
                },
            },
        };
        // Serializing without indentation keeps the whole response on one line.
        return msg.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// A markdown reply split into roughly <paramref name="chunks"/> deltas of
    /// 40 characters each.
    /// </summary>
    public static IReadOnlyList<string> ReplyDeltas(int chunks)
    {
        var text = new System.Text.StringBuilder();
        text.Append("Here is the plan for the release build:\n\n");
        // Lines are appended until the text reaches at least chunks × 40 characters. The final
        // length usually overshoots, so the split can yield a few more pieces than requested. With
        // chunks at zero or below, only the header is produced.
        for (var index = 0; text.Length < chunks * 40; index++)
        {
            // Indices 3, 9, 15 and so on get a fenced PowerShell block, and all other indices get
            // a bullet with bold text, inline code and a link.
            text.Append(index % 6 == 3
                ? $"```powershell\n.\\scripts\\release-gui.ps1 -Step {index}\nGet-ChildItem dist\\ | Measure-Object\n```\n\n"
                : $"- Step {index}: verify the **bundle** `jz.exe` sidecar, then the [installer](dist/setup-{index}.exe) checksum.\n");
        }

        var whole = text.ToString();
        var pieces = new List<string>();
        for (var index = 0; index < whole.Length; index += 40)
            pieces.Add(whole.Substring(index, Math.Min(40, whole.Length - index)));
        return pieces;
    }

    /// <summary>
    /// Both lists hold file paths in the order they were written.
    /// </summary>
    public sealed record MediaSet(IReadOnlyList<string> Images, IReadOnlyList<string> Videos);
}
