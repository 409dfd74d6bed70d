using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using ZalvaBex.Theme;

namespace ZalvaBex.UI.Components;

public static class Ui
{
    private const int MaxPosters = 48;

    /// <summary>Typography is selected by role, never ad‑hoc. Every
    /// TextBlock is born with its size, weight, and family from the token
    /// table, plus wrapping/trimming policy and tabular figures on numeric fonts.</summary>
    public static TextBlock Text(string text, JzFont font, Brush fg, int maxLines = 1,
        TextAlignment align = TextAlignment.Left, int charSpacing = 0)
    {
        var t = new TextBlock { Text = text, Foreground = fg, TextAlignment = align, IsTextSelectionEnabled = false, CharacterSpacing = charSpacing };
        ApplyFont(t, font);
        // A maxLines of 0 or less is the uncapped case. 1 gives a single non-wrapping line with an
        // ellipsis, and more gives wrapped lines with the ellipsis on the last one.
        if (maxLines > 0)
        {
            t.MaxLines = maxLines;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap;
        }
        else
        {
            // Uncapped block (MaxLines = 0): wrap instead of silently clipping long
            // content, or the extra lines are sized out of the layout and just vanish.
            t.TextWrapping = TextWrapping.Wrap;
        }
        return t;
    }

    /// <summary>Applies a token font's weight, family and tabular-figure switch to an
    /// existing <see cref="TextBlock"/>. The factory uses this, but a role needing
    /// inlines (parsed code‑prompt tokens) can't go through the single‑text factory,
    /// so it builds its own block and stamps the same metrics here — one place owns
    /// "how a token font is applied", not per‑feature copies.</summary>
    public static void ApplyFont(TextBlock t, JzFont font)
    {
        t.FontSize = font.Size;                       // token‑driven, re-themes live
        t.FontWeight = font.Weight;
        t.FontFamily = font.Family;
        if (font.Tabular)
            Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
    }

    /// <summary>Font metrics for the <see cref="Control"/> family (buttons, combos,
    /// menu items) — the Control counterpart of <see cref="ApplyFont(TextBlock, JzFont)"/>.
    /// Only size/weight/family are meaningful here, so tabular differences collapse and
    /// every chrome control gets one shared application point instead of three ad‑hoc
    /// spellings.</summary>
    public static void ApplyFont(Control c, JzFont font)
    {
        c.FontSize = font.Size;
        c.FontWeight = font.Weight;
        c.FontFamily = font.Family;
    }

    /// <summary>Segoe Fluent icon glyph — the ONE permitted glyph family.
    /// Width is optional: chrome leaves it content‑driven, the rail pins it so the
    /// column stays a fixed spine.</summary>
    public static FontIcon Icon(string glyph, JzFont font, Brush fg, double? width = null) => new()
    {
        Glyph = glyph,
        FontFamily = JzTheme.IconFamily,
        FontSize = font.Size,
        Foreground = fg,
        VerticalAlignment = VerticalAlignment.Center,
        Width = width ?? double.NaN,
    };

    public static StackPanel H(double spacing, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        // Null children are skipped, so callers can pass conditional elements inline.
        foreach (var c in children) if (c is not null) p.Children.Add(c);
        return p;
    }

    public static StackPanel V(double spacing, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) if (c is not null) p.Children.Add(c);
        return p;
    }

    /// <summary>One settings/inspector row: leading slots pinned left, a single filling
    /// body, trailing slots pinned right, all on one vertical center. The body column is
    /// the sole width consumer, so decoration widths can't steal text width and a long
    /// body ellipsizes instead of stacking over a control. Bodies are
    /// single‑line ATOMS — values, descriptions, buttons; multi‑line content is its own
    /// surface and doesn't belong in a row.</summary>
    public static Grid Row(double spacing,
        IEnumerable<UIElement?> leading, UIElement fill, params IEnumerable<UIElement?> trailing)
    {
        var g = new Grid { ColumnSpacing = spacing };
        int col = 0;
        foreach (var e in leading)
        {
            if (e is null) continue;
            // Slots are cast to FrameworkElement, so a bare UIElement that isn't one throws here.
            // Null slots are skipped and take no column.
            CenterIfUnset((FrameworkElement)e);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)e, col++);
            g.Children.Add(e);
        }
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Text fills, single-line controls and panels are centered on the row; other
        // fills (bordered boxes, pills, scrollers) keep their own alignment.
        if (fill is FrameworkElement fe)
        {
            // A StackPanel counts as a single-line atom here, and Pressable is treated like text.
            // Other fills keep their own vertical alignment.
            bool isText = fe is TextBlock or TextBox or RichTextBlock or Pressable or StackPanel;
            if (isText) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, col);
            g.Children.Add(fill);
        }
        // The column index moves past the fill even when the fill is null or not a
        // FrameworkElement. The star column always exists, so trailing slots stay pinned right.
        col++;
        foreach (var e in trailing)
        {
            if (e is null) continue;
            CenterIfUnset((FrameworkElement)e);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)e, col++);
            g.Children.Add(e);
        }
        return g;
    }

    /// <summary>The same row with a single (or no) leading element.</summary>
    public static Grid Row(double spacing, UIElement? leading, UIElement fill, params IEnumerable<UIElement?> trailing)
        => Row(spacing, [leading], fill, trailing);

    /// <summary>Slots stretch to their row's full height by default, which sizes a
    /// leading badge tall and shifts trailing text off the middle line. Center is the
    /// only sane default for a single‑line row atom.</summary>
    static void CenterIfUnset(FrameworkElement e)
    {
        // Only Stretch and Top count as unset. Bottom or Center chosen by a caller is kept.
        if (e.VerticalAlignment is VerticalAlignment.Stretch or VerticalAlignment.Top)
            e.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>Circular container (dots, pills). Radius is half the SMALLER side —
    /// a 28×16 oval with radius 14 reads as an accident.</summary>
    public static Border Pill(Border border)
    {
        // The radius is recomputed on every resize, so it follows the live size. Until the first
        // SizeChanged, any radius set before keeps applying.
        border.SizeChanged += (_, e) => border.CornerRadius =
            new CornerRadius(Math.Min(e.NewSize.Height, e.NewSize.Width) / 2);
        return border;
    }

    /// <summary>Rounded rect; a radius of 999 or more asks for a pill, whose radius
    /// then follows the live size.</summary>
    public static Border Box(UIElement? child, Brush bg, double radius, Thickness padding,
        Brush? stroke = null, double strokeThickness = 1)
    {
        var box = new Border
        {
            Child = child,
            Background = bg,
            CornerRadius = new CornerRadius(radius),
            Padding = padding,
            BorderBrush = stroke,
            BorderThickness = stroke == null ? new Thickness(0) : new Thickness(strokeThickness),
        };
        // A radius of 999 or more switches to the live pill radius instead of a fixed one.
        return radius >= 999 ? Pill(box) : box;
    }

    /// <summary>1px separator line (horizontal or vertical).</summary>
    public static Border Rule(JzTheme t, Brush brush, bool vertical = false) => new()
    {
        Background = brush,
        Height = vertical ? double.NaN : 1,
        Width = vertical ? 1 : double.NaN,
        HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
        VerticalAlignment = vertical ? VerticalAlignment.Stretch : VerticalAlignment.Top,
    };

    public static Microsoft.UI.Xaml.Thickness Pad(double all) => new(all);
    public static Microsoft.UI.Xaml.Thickness Pad(double h, double v) => new(h, v, h, v);
    public static Microsoft.UI.Xaml.Thickness Pad(double l, double t, double r, double b) => new(l, t, r, b);

    /// <summary>Small accent dot — semantic state indicator in a dot/badge.</summary>
    public static Ellipse Dot(Brush fill, double size) => new()
    {
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Chrome‑free text box: no border/fill of its own, so the composer
    /// and search fields read as one surface with their framing children, while
    /// every theme state keeps a token value (no framework default bleeds through).</summary>
    public static TextBox PlainTextBox(JzTheme t, JzFont font, string placeholder,
        string text = "", bool multiline = false)
    {
        var tb = new TextBox
        {
            PlaceholderText = placeholder,
            BorderThickness = new Thickness(0),
            Background = t.Transparent,
            Foreground = t.FgPrimary,
            Padding = new Thickness(0),
            MinHeight = 0,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            IsSpellCheckEnabled = false,
        };
        tb.Text = text;
        ApplyFont(tb, font);
        // The TextBox template paints its own Background, BorderBrush and padding from
        // per-state theme resources, and those win over the control-level Background/
        // BorderThickness/Padding assignments above in every state (Default/Disabled/
        // Focused/PointerOver). Overriding the per-state template-resource brushes is
        // what actually makes the box chrome-free.
        foreach (string key in new[]
        {
            "TextControlBackground", "TextControlBackgroundPointerOver",
            "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
        })
            tb.Resources[key] = t.Transparent;
        foreach (string key in new[]
        {
            "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
            "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
        })
            tb.Resources[key] = t.Transparent;
        foreach (string key in new[]
        {
            "TextControlForeground", "TextControlForegroundPointerOver",
            "TextControlForegroundFocused",
        })
            tb.Resources[key] = t.FgPrimary;
        foreach (string key in new[]
        {
            "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver",
            "TextControlPlaceholderForegroundFocused",
        })
            tb.Resources[key] = t.FgMuted;

        // The focused border thickness is a separate resource, and a focused box would otherwise
        // draw a border even though its brushes are transparent.
        tb.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // This is the resource a WinUI TextBox template uses for its own internal padding,
        // so zeroing it while leaving the control's Padding set to 0 keeps the textarea
        // flush inside its transparent chrome.
        tb.Resources["TextControlThemePadding"] = new Thickness(0);
        // Button glyphs and selection use theme tokens — otherwise they bleed through
        // as framework defaults and the system-blue highlight.
        tb.Resources["TextControlButtonForeground"] = t.FgMuted;
        tb.Resources["TextControlSelectionHighlightColor"] = t.BorderFocus;
        return tb;
    }

    /// <summary>Canonical text read‑back for any control that can hold newlines.
    /// A WinUI TextBox reports clipboard/IME text with "\r\n"; the app's text model
    /// is "\n", and that gap round‑tripped a phantom "\r" per line into draft state
    /// the very first time a user pasted a multi‑line prompt. Every multi‑line read
    /// path must come through here.</summary>
    public static string NormalizedText(TextBox tb) => NormalizeNewlines(tb.Text);

    /// <summary>"\r\n" alone would still leak every lone old‑Mac "\r" through.</summary>
    public static string NormalizeNewlines(string s) =>
        s.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    public static ScrollViewer Scroll(UIElement content, bool horizontal = false) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        HorizontalScrollMode = horizontal ? ScrollMode.Enabled : ScrollMode.Disabled,
        VerticalScrollBarVisibility = horizontal ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
        VerticalScrollMode = horizontal ? ScrollMode.Disabled : ScrollMode.Auto,
    };

    public static void Tooltip(DependencyObject el, string tip)
    {
        // An empty tip leaves both the tooltip and the automation name untouched, so no blank
        // tooltip appears.
        if (string.IsNullOrEmpty(tip)) return;
        ToolTipService.SetToolTip(el, tip);
        // The tip doubles as the accessible name, so icon-only controls get announced by screen
        // readers.
        AutomationProperties.SetName(el, tip);
    }

    public static void CopyToClipboard(string text)
    {
        var pkg = new DataPackage();
        pkg.SetText(text);
        Clipboard.SetContent(pkg);
    }

    /// <summary>Paints a poster for <paramref name="path"/> into <paramref name="target"/>:
    /// a real video frame when one can be taken, otherwise the shell's thumbnail.
    /// Results are cached per size, file stamp and path.</summary>
    public static async Task LoadVideoPosterAsync(string path, Image target, uint size)
    {
        // The cache key joins size, the file's last-write time in UTC ticks and the path, so a
        // file rewritten in place misses the cache and gets a fresh poster. An unreadable stamp
        // becomes DateTime.MinValue, so such files share one stamp value and key only on size and
        // path.
        // Upper-cased, so the case-insensitive cache and the LRU list hold the same string for
        // any spelling of one path.
        string key = $"{size}|{SafeStamp(path).Ticks}|{path}".ToUpperInvariant();
        if (Posters.TryGetValue(key, out var cached))
        {
            // A hit moves the key to the front of the LRU list, so regularly shown posters survive
            // eviction. LinkedList.Remove by value is a linear scan, which stays cheap while the
            // cache is capped at MaxPosters.
            PosterLru.Remove(key);
            PosterLru.AddFirst(key);
            target.Source = cached;
            return;
        }
        // The real frame is tried first and the shell thumbnail only when it yields null. If both
        // fail, nothing is cached and the target keeps its current Source, so the next call tries
        // again.
        ImageSource? poster = await FramePosterAsync(path, size) ?? await ShellPosterAsync(path, size);
        if (poster is null) return;
        // Another call for the same key may have filled the cache while this one was awaiting.
        // Removing the old list entry first keeps the list free of duplicates, so its count
        // matches the dictionary.
        if (Posters.ContainsKey(key)) PosterLru.Remove(key);
        Posters[key] = poster;
        PosterLru.AddFirst(key);
        // Eviction drops from the tail, the least recently painted poster, until at most
        // MaxPosters remain. The dictionary and the list are always changed together.
        while (PosterLru.Count > MaxPosters && PosterLru.Last is { } oldest)
        {
            Posters.Remove(oldest.Value);
            PosterLru.RemoveLast();
        }
        target.Source = poster;
    }

    /// <summary>
    /// The poster cache is static, unlocked state, so it assumes callers stay on the UI thread,
    /// which is also where BitmapImage is created. Paths compare case-insensitively, as Windows
    /// file paths do.
    /// </summary>
    static readonly Dictionary<string, ImageSource> Posters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>LRU order over the bitmap cache keys — the most recently painted
    /// posters sit at the front. Only posters that resolved to a bitmap enter the
    /// cache; beyond 48 the oldest are dropped.</summary>
    static readonly LinkedList<string> PosterLru = new();

    /// <summary>A REAL frame: the video's frame at a third of its length, or 400 ms in,
    /// whichever is earlier, scaled to fit the poster size. A file whose header yields
    /// no dimensions gets no frame.</summary>
    static async Task<ImageSource?> FramePosterAsync(string path, uint size)
    {
        (int W, int H)? dims = ZalvaBex.Workspace.VideoHeader.TryReadSize(path);
        // Without header dimensions there is no way to size the frame, so the shell thumbnail is
        // used instead.
        if (dims is null) return null;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            var composition = new Windows.Media.Editing.MediaComposition();
            composition.Clips.Add(clip);
            // The scale only ever shrinks a frame so that its longer side fits size. For example,
            // a 1920×1080 clip with size 256 gives scale 0.1333 and a 256×144 frame. A smaller
            // clip keeps its own size.
            double scale = Math.Min(1.0, (double)size / Math.Max(dims.Value.W, dims.Value.H));
            // The frame is taken at 400 ms, or at a third of the clip for short clips. For
            // example, a 900 ms clip gives 300 ms, and a zero-length clip gives 0.
            var at = TimeSpan.FromTicks(Math.Min(TimeSpan.FromMilliseconds(400).Ticks,
                clip.OriginalDuration.Ticks / 3));
            // Math.Max(1, …) keeps each side at least one pixel when a tall or wide clip would
            // scale a side down to zero.
            using var frame = await composition.GetThumbnailAsync(at,
                (int)Math.Max(1, dims.Value.W * scale), (int)Math.Max(1, dims.Value.H * scale),
                Windows.Media.Editing.VideoFramePrecision.NearestFrame);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(frame);
            return bmp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or COMException) { }
        return null;
    }

    /// <summary>Fallback when no frame could be taken: the shell's own thumbnail
    /// for the file.</summary>
    static async Task<ImageSource?> ShellPosterAsync(string path, uint size)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var thumb = await file.GetThumbnailAsync(
                Windows.Storage.FileProperties.ThumbnailMode.VideosView, size);
            if (thumb is null) return null;
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(thumb);
            return bmp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or COMException) { }
        return null;
    }

    static DateTime SafeStamp(string path)
    {
        // Missing or invalid paths must not fail poster loading, so the stamp falls back to
        // DateTime.MinValue and the path is still used in the key.
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return DateTime.MinValue; }
    }

    /// <summary>The clipboard carries two representations — a bitmap (WebP is
    /// transcoded to PNG first, since few paste targets read WebP) and the file item
    /// itself — so paste targets that read image content get pixels and file managers
    /// that read files get the file, whichever they ask for.</summary>
    public static async Task CopyImageToClipboardAsync(string path)
    {
        var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var package = new DataPackage();
        byte[]? png = null;
        // The transcoder is asked for PNG bytes only for paths it says it handles. The transcode
        // runs off the UI thread. A null result falls back to the file itself as the bitmap.
        if (ZalvaBex.Workspace.WebpTranscoder.Handles(path))
            png = await Task.Run(() => ZalvaBex.Workspace.WebpTranscoder.ToPng(path, 0));
        if (png is not null)
        {
            var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await memory.WriteAsync(png.AsBuffer());
            // The stream is rewound after writing, because the clipboard reads from the current
            // position and would otherwise see an empty bitmap.
            memory.Seek(0);
            package.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(memory));
        }
        else
        {
            package.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(storageFile));
        }
        package.SetStorageItems(new Windows.Storage.IStorageItem[] { storageFile });
        // Both representations go into a single package, so one SetContent replaces whatever the
        // clipboard held before.
        Clipboard.SetContent(package);
    }
}
