using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;

namespace ZalvaBex.UI.Workspace;

/// <summary>
/// Full-window viewer over the conversation's media: the item at
/// <c>MediaViewerIndex</c> of <c>MediaViewerItems</c> fills the window, a strip of
/// thumbnails jumps to any item, and the bottom bar steps and closes. Images come from
/// <see cref="MediaImageCache"/>, videos play in a <see cref="VideoSurface"/>. The shell
/// routes Escape, the arrow keys and Space here while the viewer is open.
/// </summary>
public sealed class ConversationMediaViewer
{
    private readonly ShellContext _ctx;
    private readonly Grid _root = new() { IsTabStop = true };
    private VideoSurface? _video;
    private IReadOnlyList<string>? _shownItems;
    private int _shownIndex = -1;

    public ConversationMediaViewer(ShellContext ctx)
    {
        _ctx = ctx;
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Focus moves into the viewer so the keys reach the shell's handler instead of the
        // composer or a list behind it.
        _root.Loaded += (_, _) => _root.Focus(FocusState.Programmatic);
        Render();
    }

    public FrameworkElement Root => _root;

    public void Render()
    {
        var c = _ctx.C;
        if (!c.MediaViewerOpen) return;
        // Only a new item or a new list rebuilds, so an unrelated change leaves a playing video
        // alone.
        if (ReferenceEquals(c.MediaViewerItems, _shownItems) && c.MediaViewerIndex == _shownIndex) return;
        _shownItems = c.MediaViewerItems;
        _shownIndex = c.MediaViewerIndex;
        StopVideo();
        _root.Children.Clear();

        var env = _ctx.Env;
        var t = env.Theme;
        var items = c.MediaViewerItems;
        var index = c.MediaViewerIndex;
        var path = items[index];
        _root.Background = t.BgCanvas;

        FrameworkElement stage;
        if (PathOpener.InlineVideoExtensions.Contains(PathOpener.Ext(path)))
        {
            var poster = new Image { Stretch = Stretch.Uniform };
            _ = Ui.LoadVideoPosterAsync(path, poster, (uint)MediaImageCache.InlineDecodeWidth);
            _video = new VideoSurface(env, path, poster, env.T("media_generatedVideo"));
            stage = _video;
        }
        else
        {
            stage = new Image { Source = MediaImageCache.Get(path, 0), Stretch = Stretch.Uniform };
        }
        stage.Margin = Ui.Pad(t.Spacing.Xl);
        _root.Children.Add(stage);

        if (items.Count > 1)
        {
            var strip = Ui.H(t.Spacing.Sm);
            strip.HorizontalAlignment = HorizontalAlignment.Center;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var thumb = new Image { Stretch = Stretch.UniformToFill };
                if (PathOpener.InlineVideoExtensions.Contains(PathOpener.Ext(item)))
                    _ = Ui.LoadVideoPosterAsync(item, thumb, (uint)MediaImageCache.ThumbnailDecodeWidth);
                else
                    thumb.Source = MediaImageCache.Get(item, MediaImageCache.ThumbnailDecodeWidth);
                var frame = new Border
                {
                    Child = thumb,
                    Width = 56, Height = 56,
                    CornerRadius = new CornerRadius(t.Radii.Md),
                    Background = t.BgSubtle,
                    BorderBrush = i == index ? t.BorderFocus : t.BorderSubtle,
                    BorderThickness = new Thickness(i == index ? 2 : 1),
                };
                var at = i;
                var press = new Pressable(frame, () => c.ShowMediaViewerItem(at));
                Ui.Tooltip(press, Path.GetFileName(item));
                strip.Children.Add(press);
            }
            var strips = Ui.Scroll(strip, horizontal: true);
            strips.Padding = Ui.Pad(t.Spacing.Lg, t.Spacing.Sm);
            Grid.SetRow(strips, 1);
            _root.Children.Add(strips);
        }

        var counter = Ui.Text(string.Create(CultureInfo.InvariantCulture, $"{index + 1} / {items.Count}"),
            t.Type.Caption with { Tabular = true }, t.FgMuted);
        var bar = Ui.Row(t.Spacing.Sm,
            [Dorvorix.Button(env, null, Glyph.ChevronLeft, JzButtonVariant.Icon, () => c.StepMediaViewer(-1),
                env.T("pagination_prev"), disabled: index == 0),
             counter,
             Dorvorix.Button(env, null, Glyph.ChevronRight, JzButtonVariant.Icon, () => c.StepMediaViewer(1),
                env.T("pagination_next"), disabled: index == items.Count - 1)],
            Ui.Text(Path.GetFileName(path), t.Type.UiMedium, t.FgPrimary),
            [Dorvorix.Button(env, null, Glyph.Close, JzButtonVariant.Icon, c.CloseMediaViewer, env.T("common_close"))]);
        var barHost = new Border
        {
            Child = bar,
            Background = t.BgSurface,
            BorderBrush = t.BorderSubtle,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = Ui.Pad(t.Spacing.Lg, t.Spacing.Sm),
        };
        Grid.SetRow(barHost, 2);
        _root.Children.Add(barHost);
        // The pressed step button may have left the tree with the old content, so focus returns
        // to the viewer itself.
        _root.Focus(FocusState.Programmatic);
    }

    /// <summary>Toggles the current video; an image ignores it.</summary>
    public void TogglePlayback() => _video?.Toggle();

    public void StopVideo()
    {
        _video?.Release();
        _video = null;
    }
}
