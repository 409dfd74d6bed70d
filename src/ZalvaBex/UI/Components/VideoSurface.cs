using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace ZalvaBex.UI.Components;

/// <summary>Inline video over an optional poster with a centered play badge. The player is
/// created on the first play; a tap or Enter/Space toggles play and pause.</summary>
public sealed class VideoSurface : Grid
{
    private readonly string _path;
    private readonly FrameworkElement _badge;
    private readonly DispatcherQueue _dispatcher;
    private MediaPlayerElement? _element;
    private MediaPlayer? _player;
    private bool _ended;
    /// Every opening keeps settling after its card has moved on; together with the timeout
    /// inside one it is what lets Release dispose the player without racing <c>Opening</c>.
    private readonly Dictionary<MediaPlayer, Opening> _openings = [];

    public VideoSurface(JzEnv env, string path, UIElement? poster, string tooltip)
    {
        var t = env.Theme;
        _path = path;
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        Background = t.BgCodeBlock;
        if (poster is not null) Children.Add(poster);
        var badge = Ui.Box(Ui.Icon("\uE768", t.Type.IconLarge, t.FgPrimary), t.BgElevated,
            t.Radii.Pill, Ui.Pad(t.Spacing.Lg));
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        // The badge ignores hits so taps reach this surface and toggle playback.
        badge.IsHitTestVisible = false;
        _badge = badge;
        Children.Add(_badge);
        Ui.Tooltip(this, tooltip);
        IsTabStop = true;
        UseSystemFocusVisuals = true;
        Tapped += (_, e) => { e.Handled = true; Toggle(); };
        KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter && e.Key != Windows.System.VirtualKey.Space) return;
            e.Handled = true;
            Toggle();
        };
    }

    public bool IsPlaying
        => _player?.PlaybackSession.PlaybackState is MediaPlaybackState.Opening or MediaPlaybackState.Buffering or MediaPlaybackState.Playing;

    /// Raised with true when a player is created and with false when it is released.
    public event Action<bool>? PlayerChanged;

    public void Toggle()
    {
        if (_player is null) { Play(); return; }
        // After the end the position is rewound first; Play alone would not restart a finished
        // track.
        if (_ended) { _ended = false; _player.PlaybackSession.Position = TimeSpan.Zero; _player.Play(); return; }
        if (IsPlaying) _player.Pause(); else _player.Play();
    }

    public void Play()
    {
        // A finished track is rewound first, as in Toggle.
        if (_player is not null) { if (_ended) { _ended = false; _player.PlaybackSession.Position = TimeSpan.Zero; } _player.Play(); return; }
        // AutoPlay starts playback as soon as the source opens, so the first tap both creates and
        // plays.
        var player = new MediaPlayer { AutoPlay = true, Source = MediaSource.CreateFromUri(new Uri(_path)) };
        var opening = new Opening();
        // Each player gets its own Opening, so a released player can still settle after a new one
        // replaces it.
        _openings[player] = opening;
        // Player events arrive off the UI thread; every handler is queued onto the dispatcher
        // captured at construction.
        player.MediaOpened += (_, _) => _dispatcher.TryEnqueue(opening.Settle);
        player.MediaFailed += (_, _) => _dispatcher.TryEnqueue(opening.Settle);
        player.PlaybackSession.PlaybackStateChanged += (_, _) => _dispatcher.TryEnqueue(SyncBadge);
        player.MediaEnded += (_, _) => _dispatcher.TryEnqueue(() => { _ended = true; SyncBadge(); });
        var element = new MediaPlayerElement { AreTransportControlsEnabled = false, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        element.SetMediaPlayer(player);
        _player = player;
        _element = element;
        _ended = false;
        // Inserted just below the badge, which stays the last child and therefore on top of the
        // video.
        Children.Insert(Children.Count - 1, element);
        _badge.Opacity = 0;
        PlayerChanged?.Invoke(true);
    }

    /// Tears playback down together with its MediaPlayerElement.
    public void Release()
    {
        var element = _element;
        var player = _player;
        // Fields are cleared before teardown so queued SyncBadge and Toggle calls see no player.
        _element = null;
        _player = null;
        _ended = false;
        if (element is not null) Children.Remove(element);
        _badge.Opacity = 1;
        if (player is null) return;
        // AutoPlay is turned off so a track that opens after release does not start playing.
        player.AutoPlay = false;
        player.Pause();
        PlayerChanged?.Invoke(false);
        // Disposal waits for the opening to settle or time out; a player whose open is still
        // pending is never disposed directly.
        _openings.Remove(player, out var opening);
        // Low priority lets pending event callbacks for this player run before it is disposed.
        if (opening is null || opening.Settled) _dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => player.Dispose());
        else opening.Then(() => _dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => player.Dispose()), _dispatcher); // runs once the track settled or timed out
    }

    /// Shows the play badge whenever an existing player is not playing or has ended.
    private void SyncBadge()
    {
        if (_player is null) return;
        _badge.Opacity = IsPlaying && !_ended ? 0 : 1;
    }

    /// Settles when the track has loaded or failed; a continuation registered through Then
    /// runs on settling, or after a ten-second timeout at the latest.
    private sealed class Opening
    {
        private Action? _after;
        private DispatcherQueueTimer? _timeout;
        public bool Settled { get; private set; }

        public void Settle()
        {
            // Opened, failed and timer tick may all call Settle; only the first one runs the
            // continuation.
            if (Settled) return;
            Settled = true;
            _timeout?.Stop();
            _timeout = null;
            var after = _after;
            // The continuation is cleared before it runs, so it can run at most once.
            _after = null;
            after?.Invoke();
        }

        public void Then(Action after, DispatcherQueue dispatcher)
        {
            // Only one continuation is kept; a second Then would replace the first and start
            // another timer.
            _after = after;
            _timeout = dispatcher.CreateTimer();
            _timeout.Interval = TimeSpan.FromSeconds(10);
            _timeout.IsRepeating = false;
            _timeout.Tick += (_, _) => Settle();
            _timeout.Start();
        }
    }
}
