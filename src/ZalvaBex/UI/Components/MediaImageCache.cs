using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace ZalvaBex.UI.Components;

/// <summary>
/// Decoded-image cache for WinUI.
///
/// <para>Caching the decoded source across bindings makes every re-render hit
/// warm pixels.</para>
///
/// <para>Key includes the file's write time, so a replaced file is decoded
/// again instead of reusing a stale decode.</para>
/// </summary>
public static class MediaImageCache
{
    public const int InlineDecodeWidth = 1040;
    public const int ThumbnailDecodeWidth = 160;

    private const int MaxEntries = 96;
    private static readonly Dictionary<string, (ImageSource Source, LinkedListNode<string> Lru)> Images =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> Lru = new();

    public static ImageSource Get(string path, int decodeWidth)
    {
        var stamp = Stamp(path);
        // Width and write time are part of the key, so the same file shown inline and as a
        // thumbnail keeps two entries, and a rewritten file misses and decodes again.
        var key = $"{decodeWidth}|{stamp.Ticks}|{path}";
        if (Images.TryGetValue(key, out var hit))
        {
            // Moving the hit node to the front keeps the list ordered newest first, so eviction
            // always drops the least recently used key.
            Lru.Remove(hit.Lru);
            Lru.AddFirst(hit.Lru);
            return hit.Source;
        }

        ImageSource source;
        var ext = ZalvaBex.Workspace.PathOpener.Ext(path);
        if (ext == "svg")
        {
            source = new SvgImageSource(new Uri(path));
        }
        else if (ZalvaBex.Workspace.WebpTranscoder.Handles(path))
        {
            // WebP has no WinRT decoder.
            source = TranscodedWebp(path, decodeWidth);
        }
        else
        {
            var bitmap = new BitmapImage { DecodePixelType = DecodePixelType.Physical };
            // Decode (do not merely display) at the width we will show it; an
            // unset width with UriSource decodes at the file's native pixel size.
            if (decodeWidth > 0)
            {
                var size = PixelSize(path);
                // Only shrink; a picture already narrower than the target, or of unknown size,
                // decodes at native width.
                if (size is { W: var w } && w > decodeWidth)
                    bitmap.DecodePixelWidth = decodeWidth;
            }
            // DecodePixelWidth is set before UriSource so the decode uses it.
            bitmap.UriSource = new Uri(path);
            source = bitmap;
        }

        var node = Lru.AddFirst(key);
        Images[key] = (source, node);
        // Evict LRU. Disposal of the evictee is left to the GC: a popup still
        // referencing it keeps the decoded pixels alive regardless.
        while (Lru.Count > MaxEntries)
        {
            var last = Lru.Last;
            if (last is null) break;
            Images.Remove(last.Value);
            Lru.RemoveLast();
        }
        return source;
    }

    private static BitmapImage TranscodedWebp(string path, int decodeWidth)
    {
        // SetSourceAsync is async and the binding might re-run first; the placeholder
        // is a legal BitmapImage, so it's safe to use as a Source immediately.
        var bmp = new BitmapImage { DecodePixelType = DecodePixelType.Physical };
        // Fire-and-forget: a failed or null transcode leaves the placeholder empty and nothing
        // observes the task.
        _ = Load();
        return bmp;

        async Task Load()
        {
            var png = await Task.Run(() => ZalvaBex.Workspace.WebpTranscoder.ToPng(path, decodeWidth));
            if (png is null) return;
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer());
            // Rewind after writing, or SetSourceAsync reads from the end of the stream.
            stream.Seek(0);
            await bmp.SetSourceAsync(stream);
        }
    }

    /// <summary>The file's native pixel size, cached by path+mtime.</summary>
    public static (int W, int H)? PixelSize(string path)
    {
        var stamp = Stamp(path);
        // Keyed by path alone; a changed write time misses and overwrites the old entry, and this
        // map has no size limit.
        if (Sizes.TryGetValue(path, out var hit) && hit.Stamp == stamp) return hit.Size;
        var size = ZalvaBex.Workspace.PathOpener.InlineVideoExtensions.Contains(ZalvaBex.Workspace.PathOpener.Ext(path))
            ? ZalvaBex.Workspace.VideoHeader.TryReadSize(path)
            : ZalvaBex.Workspace.ImageHeader.TryReadSize(path);
        Sizes[path] = (size, stamp);
        return size;
    }

    private static readonly Dictionary<string, ((int W, int H)? Size, DateTime Stamp)> Sizes =
        new(StringComparer.OrdinalIgnoreCase);

    private static DateTime Stamp(string path)
    {
        // An unreadable path yields DateTime.MinValue, so such files share one stamp until they
        // become readable.
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return DateTime.MinValue; }
    }
}
