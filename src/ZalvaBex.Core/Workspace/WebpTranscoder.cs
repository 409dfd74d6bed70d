/*
 * Decodes a WebP file with SkiaSharp and returns PNG bytes, first scaling it down to maxWidth with
 * the aspect ratio kept when the image is wider than that. Handles matches on the lowercased
 * extension alone.
 */
using SkiaSharp;

namespace ZalvaBex.Workspace;

public static class WebpTranscoder
{
    public static bool Handles(string path) => PathOpener.Ext(path) == "webp";

    /// <summary>Decode failure (malformed input, unsupported profile) yields null.</summary>
    public static byte[]? ToPng(string path, int maxWidth = 0)
    {
        try
        {
            using var decoded = SKBitmap.Decode(path);
            if (decoded is null) return null;
            // bitmap stays as decoded unless a resize runs. For example, 4000x3000 with maxWidth
            // 1000 becomes 1000x750, and Math.Max keeps a very wide image at least one pixel high.
            SKBitmap bitmap = decoded;
            using SKBitmap? scaled = maxWidth > 0 && decoded.Width > maxWidth
                ? decoded.Resize(
                        new SKImageInfo(maxWidth,
                            Math.Max(1, (int)Math.Round(decoded.Height * (double)maxWidth / decoded.Width))),
                        new SKSamplingOptions(SKCubicResampler.Mitchell))
                : null;
            if (scaled is not null) bitmap = scaled;
            // PNG is lossless, so the quality value 100 has no effect on the output.
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            // A null encode result yields null, as a failed decode does.
            return data?.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
