/*
 * Builds and keeps current the main conversation area: a four-row grid holding a header, an
 * optional details strip, a banner and a body that is either a welcome hero or a scrolling
 * timeline with the composer pinned under it. Render is the single entry point; it reads
 * _ctx.C.ActiveSession, rebuilds the header only when a key string changes, and swaps the body
 * only when switching between welcome and conversation modes. The timeline is patched in place:
 * turn views are cached by turn id and request cards by request id, so unchanged elements are
 * reused across renders. A thread switch clears those caches, builds only the newest few turns,
 * and then adds the rest of the turn window in low-priority dispatcher batches that re-enter
 * RenderTimeline. The _stickToBottom flag is shared between the scroll handlers and RenderTimeline
 * and decides whether growth of the timeline pulls the view to the end.
 */
using System.Globalization;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZalvaBex.UI.Conversation;

/// <summary>
/// The inner conversation stage. Header, an optional expandable details strip and a top
/// banner sit above a clamped reading column that holds either the welcome hero (no active
/// project) or the tool-activity timeline; the composer is a persistent full-width
/// container that never rebuilds. The stage is a pure projection — it subscribes nothing.
/// </summary>
public sealed class ConversationStageView
{
    private readonly ShellContext _ctx;
    /// <summary>
    /// One composer instance for the whole stage; it is detached and remounted when the body
    /// switches between the welcome hero and the bottom layout, never recreated.
    /// </summary>
    private readonly ComposerContainer _composer;
    private readonly Grid _root = new();
    /// <summary>
    /// The host borders stay fixed in their grid rows; each render only swaps their Child, so the
    /// row layout is set up once.
    /// </summary>
    private readonly Border _headerHost = new();
    private readonly Border _detailsHost = new();
    private readonly Border _bannerHost = new();
    private readonly Border _bodyHost = new();
    /// <summary>
    /// The timeline and its scroll viewer are created once and moved into each newly built
    /// conversation body; PatchChildren keeps the timeline's children matching the desired list.
    /// </summary>
    private readonly StackPanel _timeline;
    private readonly ScrollViewer _timelineScroll;
    /// <summary>
    /// Keyed by turn.Id; an entry is evicted when its turn falls outside the built range, and the
    /// whole map is cleared on a thread switch.
    /// </summary>
    private readonly Dictionary<string, TurnEntry> _turnViews = new();
    /// <summary>
    /// A card is built once per pending request id and the same element is reused on every render
    /// until the session stops listing that request.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _requestViews = new();
    private FrameworkElement _loadingRow;
    /// <summary>
    /// Stored with the hidden count it was labelled for, because the button text carries that count
    /// and must be rebuilt when it changes.
    /// </summary>
    private (int Hidden, FrameworkElement Row)? _earlierRow;
    private FrameworkElement _runningRow;
    /// <summary>
    /// Stored with the error text it shows, so the error card is rebuilt only when the text
    /// differs.
    /// </summary>
    private (string Error, FrameworkElement Row)? _failureRow;
    /// <summary>
    /// Thread whose turns are currently in _timeline; a different ThreadId on the next render
    /// resets every timeline cache.
    /// </summary>
    private string _renderedThreadId;
    /// <summary>
    /// Null before the first Render, so the first call always builds the header and the body
    /// whichever mode applies.
    /// </summary>
    private bool? _renderedWelcome;
    /// <summary>
    /// Written by ViewChanged when scrolling settles and by RenderTimeline and ShowEarlierTurns;
    /// read by the timeline SizeChanged handler.
    /// </summary>
    private bool _stickToBottom = true;
    /// <summary>
    /// Part of the header key, so entering or leaving title editing always changes the key.
    /// </summary>
    private bool _editingTitle;
    /// <summary>
    /// Keeps ConfirmUpdate from queuing a second dialog while one is still open, since every header
    /// rebuild calls it while the confirm flag is set.
    /// </summary>
    private bool _confirmingUpdate;

    /// <summary>
    /// Number of most recent turns in the window; each "load earlier" action widens the window by
    /// this many.
    /// </summary>
    public const int TurnWindow = 30;
    /// <summary>
    /// On a thread switch only the newest 8 turns of the window are built in the first pass.
    /// </summary>
    private const int FirstPaintTurns = 8;
    private const int FillBatchTurns = 8;
    /// <summary>
    /// Size of the turn window, counted from the newest turn.
    /// </summary>
    private int _visibleTurnCount = TurnWindow;
    /// <summary>
    /// Cap on how many window turns are built so far; int.MaxValue means no cap, which
    /// ShowEarlierTurns sets.
    /// </summary>
    private int _builtTurnLimit = int.MaxValue;
    private bool _fillQueued;
    /// <summary>
    /// True while fewer turns are built than the window holds; the "load earlier" row is withheld
    /// until it turns false.
    /// </summary>
    public bool IsFilling { get; private set; }

    public ConversationStageView(ShellContext ctx)
    {
        _ctx = ctx;
        var t = ctx.Env.Theme;
        _composer = new ComposerContainer(ctx);

        // Fixed-height header row, auto rows for details and banner, and a star row that gives the
        // body all remaining height.
        foreach (var height in new GridLength[] { new(t.Layout.HeaderHeight), GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star) })
        {
            _root.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        // THE BOTTOM LINE: the clamp wraps the *timeline alone*, and the stage is a full-width
        // column that holds the transcript and the composer container.
        Add(_headerHost, row: 0);
        Add(_detailsHost, row: 1);
        Add(_bannerHost, row: 2);
        Add(_bodyHost, row: 3);

        _timeline = Ui.V(t.Spacing.Section);
        _timeline.Padding = Ui.Pad(t.Spacing.Section, t.Spacing.Section, t.Spacing.Section, t.Spacing.Hero);
        _timeline.MaxWidth = t.Layout.ReadingColumnMaxWidth;
        _timeline.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The grid stretches to the viewport width inside the scroll viewer, giving the
        // SizeChanged handler below a width to clamp the centered timeline against.
        var scrollContent = new Grid();
        scrollContent.Children.Add(_timeline);
        _timeline.HorizontalAlignment = HorizontalAlignment.Center;  // desired width = min(viewport, max) below
        _timeline.Width = double.NaN;                                // width is clamped directly (below)
        _timelineScroll = Ui.Scroll(scrollContent, horizontal: false);
        // Clamp to the smaller of viewport and maximum: with a hypothetical 720 maximum, a
        // 1,000-pixel viewport gives a centered 720 column and a 500-pixel viewport gives 500.
        scrollContent.SizeChanged += (_, e) => _timeline.Width = Math.Min(t.Layout.ReadingColumnMaxWidth, e.NewSize.Width);
        // A streaming reply resizes its TextBlock as text lands: chase the bottom only
        // while the reader was following it, never while they are reading upward.
        _timeline.SizeChanged += (_, _) =>
        {
            // Scrolls to the end with animation disabled, so repeated size changes during
            // streaming do not queue animated jumps.
            if (_stickToBottom) _timelineScroll.ChangeView(null, double.MaxValue, null, true);
        };
        _timelineScroll.ViewChanged += (_, e) =>
        {
            // Only settled (non-intermediate) positions update the flag; within 80 pixels of the
            // end counts as following, e.g. ScrollableHeight 2000 gives true at offset 1930 and
            // false at 1900.
            if (!e.IsIntermediate)
                _stickToBottom = _timelineScroll.VerticalOffset >= _timelineScroll.ScrollableHeight - 80;
        };

        // Initial render with every change area set, so all hosts are filled before Root is first
        // shown.
        Render(ChangeArea.All);
    }

    public FrameworkElement Root => _root;
    public ComposerContainer Composer => _composer;

    private void Add(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        _root.Children.Add(element);
    }

    /// <summary>
    /// area is a flag set; each part below checks only the flags that can affect it.
    /// </summary>
    public void Render(ChangeArea area)
    {
        var session = _ctx.C.ActiveSession;
        var showWelcome = session is null;
        // Header rebuilds when a header-related flag is set and the computed key differs from the
        // last one built, or whenever the welcome mode flips, since the header's bottom border
        // depends on having a session.
        if (((area & (ChangeArea.Appearance | ChangeArea.Session | ChangeArea.Daemon)) != 0 && HeaderKey(session) != _headerKey)
            || _renderedWelcome != showWelcome)
        {
            using (RenderProbe.Time("stage.header")) RenderHeader(session);
        }
        // The banner is rebuilt on every call; it is either removed or replaced outright.
        RenderBanner();

        if (showWelcome)
        {
            // The hero is rebuilt on entering welcome mode and on any Session or Threads change
            // while in it.
            if (_renderedWelcome != true || (area & (ChangeArea.Session | ChangeArea.Threads)) != 0)
            {
                // Detach the composer from whatever non-welcome layout it was in, then mount it
                // inside the hero.
                _bodyHost.Child = null;
                _composer.Detach();
                _bodyHost.Child = WelcomeHeroView.Build(_ctx, _composer.Mount());
                // The details strip belongs only to a session, so it is removed in welcome mode.
                _detailsHost.Child = null;
            }
        }
        else
        {
            // The conversation body is built only when entering conversation mode; later renders
            // keep it and only patch the timeline.
            if (_renderedWelcome != false)
            {
                _bodyHost.Child = null;
                _composer.Detach();                       // back to the bottom layout
                _bodyHost.Child = BuildConversationBody();
            }
            // A different thread resets all timeline caches and the turn window, and limits the
            // first pass to FirstPaintTurns.
            if (_renderedThreadId != session!.ThreadId)
            {
                _turnViews.Clear();
                _requestViews.Clear();
                _earlierRow = null; _failureRow = null;
                _timeline.Children.Clear();
                _renderedThreadId = session.ThreadId;
                _visibleTurnCount = TurnWindow;
                _builtTurnLimit = FirstPaintTurns;
                // A batch still queued for the previous thread is dropped when it runs, so the new
                // thread queues its own.
                _fillQueued = false;
                // A newly opened thread always starts by following the end of its transcript.
                _stickToBottom = true;
            }
            using (RenderProbe.Time("stage.details")) RenderDetails(session);
            using (RenderProbe.Time("stage.timeline")) RenderTimeline(session);
        }
        // Recorded after the body work so the next call can tell whether the mode changed.
        _renderedWelcome = showWelcome;

        // The composer is updated on every render, in both modes.
        using (RenderProbe.Time("stage.composer")) _composer.Update();
    }

    /// <summary>
    /// The bottom layout: transcript above, composer container pinned under it. The composer
    /// is centered inside the same reading-width rule as the transcript, so both share one
    /// column even on a wide window.
    /// </summary>
    private FrameworkElement BuildConversationBody()
    {
        var t = _ctx.Env.Theme;
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The shared scroll viewer may still sit in the body built for an earlier conversation;
        // an element can have only one parent, so it is taken out of that grid first.
        (_timelineScroll.Parent as Panel)?.Children.Remove(_timelineScroll);
        body.Children.Add(_timelineScroll);

        // Mounted in the second, auto-height row, so the transcript row takes all the remaining
        // height above it.
        var composerWrap = _composer.Mount();
        composerWrap.MaxWidth = t.Layout.ReadingColumnMaxWidth;
        composerWrap.Padding = Ui.Pad(t.Spacing.Section, t.Spacing.Lg, t.Spacing.Section, t.Spacing.Xl);
    
        var composerColumn = new Grid();
        composerColumn.Children.Add(composerWrap);
        composerWrap.HorizontalAlignment = HorizontalAlignment.Center;
        // Same clamp rule as the timeline, so the composer and transcript share one centered
        // column width.
        composerColumn.SizeChanged += (_, e) => composerWrap.Width = Math.Min(t.Layout.ReadingColumnMaxWidth, e.NewSize.Width);
        Grid.SetRow(composerColumn, 1);
        body.Children.Add(composerColumn);

        return body;
    }

    /// <summary>
    /// Key of the header currently shown; null until the first RenderHeader.
    /// </summary>
    private string _headerKey;

    /// <summary>
    /// Joins every value the header depends on with '|', e.g.
    /// "False|t1|Notes|Running|True|42|False|False|False|False"; a null session leaves its segments
    /// empty.
    /// </summary>
    private string HeaderKey(ThreadSession session)
    {
        var c = _ctx.C;
        return $"{c.UiState.SidebarCollapsed}|{session?.ThreadId}|{session?.Title}|{session?.RunState}|{c.IsDaemonRunning}|{session?.ContextUsagePercent}|{c.UpdateState is UpdateState.ReadyToRestart}|{c.InspectorOpen}|{c.ConfirmUpdateWhileRunning}|{_editingTitle}";
    }

    /// <summary>
    /// Also called directly by the title edit handlers, bypassing Render's key check; the key is
    /// stored first so the next Render sees the header as current.
    /// </summary>
    private void RenderHeader(ThreadSession session)
    {
        _headerKey = HeaderKey(session);
        var c = _ctx.C;
        var env = _ctx.Env;
        var t = env.Theme;

        // Drops the previous header's drag strip, found by its "stage-drag" tag, before
        // registering the new one, so rebuilds do not pile up stale regions.
        _ctx.DragRegions.RemoveAll(e => e.Tag as string == "stage-drag");
        // Transparent strip between title and actions with a minimum width, so some draggable area
        // always remains.
        var dragStrip = new Border { Background = t.Transparent, Tag = "stage-drag", MinWidth = t.Spacing.Section };
        _ctx.DragRegions.Add(dragStrip);

        var title = new List<UIElement>();
        var actions = new List<UIElement>();

        if (c.UiState.SidebarCollapsed) title.Add(WorkspaceSidebarView.ToolbarButtons(_ctx));

        if (session is not null)
        {
            title.Add(Dorvorix.StatusDot(env, session.RunState, c.IsDaemonRunning));
            title.Add(TitleElement(session));
            // Percentage is formatted with the invariant culture and turns the warning colour at
            // 80 or more: 79 is muted, 80 is warning.
            if (session.ContextUsagePercent is { } pct)
            {
                title.Add(Ui.Text(env.T("header_contextUsage", "percent", pct.ToString(CultureInfo.InvariantCulture)),
                    t.Type.Micro, pct >= 80 ? t.StatusWarning : t.FgMuted));
            }
        }
        if (c.UpdateState is UpdateState.ReadyToRestart) actions.Add(UpdatePill());
        // The details button flips HeaderDetailsExpanded and then calls Notify with
        // ChangeArea.Session.
        if (session is not null)
        {
            actions.Add(Dorvorix.Button(env, null, "\uE946", JzButtonVariant.Icon,
                () => { c.HeaderDetailsExpanded = !c.HeaderDetailsExpanded; c.Notify(ChangeArea.Session); }, env.T("header_details")));
        }
        actions.Add(Dorvorix.Button(env, null, "\uE90D", JzButtonVariant.Icon,
            () => _ctx.Run(c.ToggleInspectorAsync), env.T("header_toggleInspector")));
        // Opening the dialog is a side effect of building the header whenever
        // ConfirmUpdateWhileRunning is set.
        if (c.ConfirmUpdateWhileRunning) ConfirmUpdate();

        var row = Ui.Row(t.Spacing.Md, title, dragStrip, actions);
        // With the inspector closed, trailing padding adds WindowsCaptionTrailingClearance so the
        // actions stay clear of the window caption area.
        var trailing = c.InspectorOpen ? t.Spacing.Xl : t.Layout.WindowsCaptionTrailingClearance + t.Spacing.Md;
        var leading = c.UiState.SidebarCollapsed ? WorkspaceSidebarView.ToolbarLeading(t) : t.Spacing.Xl;
        row.Padding = new Thickness(leading, 0, trailing, 0);
        // The bottom border is drawn only when a session exists; the welcome header has none.
        _headerHost.Child = new Border
        {
            Child = row,
            BorderBrush = session is null ? null : t.BorderSubtle,
            BorderThickness = new Thickness(0, 0, 0, session is null ? 0 : 1),
        };
    }

    private FrameworkElement TitleElement(ThreadSession session)
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var t = env.Theme;
        // An empty title shows the fallback text, but the edit box below starts with the raw,
        // empty title.
        var title = session.Title.Length == 0 ? env.T("header_untitledThread") : session.Title;

        if (_editingTitle)
        {
            var box = new TextBox { Text = session.Title, Width = 240, VerticalAlignment = VerticalAlignment.Center };
            box.KeyDown += (_, e) =>
            {
                // Only Enter or Escape end editing; both leave edit mode, and only Enter sends the
                // rename with the box's text.
                if (e.Key is not (Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Escape)) return;
                e.Handled = true;
                _editingTitle = false;
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    var name = box.Text;
                    // The text is read before the async call, and the thread id comes from the
                    // session this header was built for.
                    _ctx.Run(() => c.RenameThreadAsync(session.ThreadId, name));
                }
                // Rebuilds the header at once so the text box is replaced by the plain title
                // without waiting for a Render.
                RenderHeader(session);
            };
            // Focus and selection wait for Loaded because the box is not yet in the visual tree
            // when created.
            box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
            return box;
        }

        var text = Ui.Text(title, t.Type.NavActive, t.FgPrimary, maxLines: 1);
        text.MaxWidth = 360;
        // Pressing the title switches to edit mode and rebuilds the header immediately.
        return new Pressable(text, () => { _editingTitle = true; RenderHeader(session); });
    }

    private FrameworkElement UpdatePill()
    {
        var c = _ctx.C;
        var t = _ctx.Env.Theme;

        var label = Ui.Text(_ctx.Env.T("update_restartPill"), t.Type.CaptionMedium, t.StatusUpdateFg, maxLines: 1);
        var icon = Ui.Icon("\uE72A", t.Type.IconMicro, t.StatusUpdateFg);
        // Height is the icon button size minus Xs, so the pill sits slightly shorter than the
        // neighbouring icon buttons.
        var box = new Border
        {
            Child = Ui.H(t.Spacing.Xs, label, icon),
            Height = t.Layout.IconButtonSize - t.Spacing.Xs,
            Padding = Ui.Pad(t.Spacing.Lg, 0),
            Background = t.StatusUpdateBg,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Ui.Pill(box);
        // Pressing requests the restart; the hover callback swaps between the normal and hover
        // backgrounds.
        var pill = new Pressable(box, c.RequestRestartToUpdate, (_, h) => box.Background = h ? t.StatusUpdateHoverBg : t.StatusUpdateBg)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip is added only when the state carries a version to show.
        if (c.UpdateState is UpdateState.ReadyToRestart ready)
        {
            Ui.Tooltip(pill, _ctx.Env.T("update_readyButton", "version", ready.Version));
        }
        // Gives assistive technology the same label the pill displays.
        AutomationProperties.SetName(pill, _ctx.Env.T("update_restartPill"));
        return pill;
    }

    private void ConfirmUpdate()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        // Returns when a dialog is already pending or the update is no longer ready to restart;
        // the pattern match also captures the version for the message.
        if (_confirmingUpdate || c.UpdateState is not UpdateState.ReadyToRestart ready) return;

        _confirmingUpdate = true;
        // The dialog starts from a later dispatcher callback rather than inside the header build
        // that triggered it.
        _ctx.Dispatcher.TryEnqueue(() =>
        {
            _ctx.Run(async () =>
            {
                try
                {
                    var confirmed = await _ctx.ConfirmAsync(
                        env.T("update_confirmRunningTitle"),
                        env.T("update_confirmRunningDesc", "version", ready.Version),
                        env.T("update_restartPill"),
                        destructive: false);
                    // The request flag is cleared whatever the answer, so the next header rebuild
                    // does not reopen the dialog; the restart runs only on confirmation.
                    c.ConfirmUpdateWhileRunning = false;
                    if (confirmed) await c.ExecuteRestartToUpdateAsync();
                }
                finally { _confirmingUpdate = false; }
            });
        });
    }

    private void RenderDetails(ThreadSession session)
    {
        var c = _ctx.C;
        var t = _ctx.Env.Theme;
        // Collapsed details remove the strip entirely instead of hiding it.
        if (!c.HeaderDetailsExpanded)
        {
            _detailsHost.Child = null;
            return;
        }
        var cwd = Ui.Text(_ctx.Env.T("header_cwdLabel") + ": " + session.Cwd, t.Type.Code, t.FgMuted);
        // Long working directories are cut with an ellipsis rather than wrapping.
        cwd.TextTrimming = TextTrimming.CharacterEllipsis;
        _detailsHost.Child = new Border
        {
            Child = Ui.Row(t.Spacing.Xl, Array.Empty<UIElement>(), cwd,
                Ui.Text(c.AgentVersion, t.Type.Micro, t.FgMuted)),
            Padding = Ui.Pad(t.Spacing.Xl, t.Spacing.Sm),
            Background = t.BgSurface,
        };
    }

    private void RenderBanner()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var t = env.Theme;
        var message = c.BannerMessage;
        if (message is null)
        {
            _bannerHost.Child = null;
            return;
        }
        // The close action calls DismissBanner; the banner is confined to the reading column
        // width.
        var banner = Dorvorix.Banner(env, message, c.BannerTone, env.T("common_close"), c.DismissBanner);
        _bannerHost.Child = new Border
        {
            Child = banner,
            MaxWidth = t.Layout.ReadingColumnMaxWidth,
            Padding = Ui.Pad(t.Spacing.Section, t.Spacing.Md, t.Spacing.Section, 0),
        };
    }

    /// <summary>
    /// Example: 50 turns, window 30 gives hidden 20 and windowLen 30; a first pass builds min(30,
    /// 8) = 8 turns; batches raise the cap to 16, 24, 32, and at limit 30 IsFilling ends and the
    /// "load 20 earlier" row appears.
    /// </summary>
    private void RenderTimeline(ThreadSession session)
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var t = env.Theme;
        // Measured before patching; used at the end, together with a structural change, growth of
        // the list, and an unwidened window, to decide whether to follow the end again.
        var wasAtBottom = _timelineScroll.VerticalOffset >= _timelineScroll.ScrollableHeight - 80;
        var oldCount = _timeline.Children.Count;
        var desired = new List<UIElement>();

        // The loading row appears only while history is loading and no turns have arrived yet.
        if (session.IsLoadingHistory && session.Turns.Count == 0)
            desired.Add(_loadingRow ??= LoadingRow());

        var hidden = Math.Max(0, session.Turns.Count - _visibleTurnCount);
        var windowLen = session.Turns.Count - hidden;
        var limit = Math.Min(windowLen, _builtTurnLimit);
        IsFilling = limit < windowLen;
        if (hidden > 0 && !IsFilling)
        {
            // The existing button is reused unless the hidden count differs from the one it was
            // built with.
            if (_earlierRow is not { Hidden: var h } || h != hidden)
            {
                var btn = Dorvorix.NativeButton(env, env.T("turn_loadEarlier", "count", hidden.ToString(CultureInfo.InvariantCulture)), () => ShowEarlierTurns(session));
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                _earlierRow = (hidden, btn);
            }
            desired.Add(_earlierRow.Value.Row);
        }
        var lastTurn = session.Turns.LastOrDefault();
        var liveIds = new HashSet<string>();
        // Skipping Count minus limit keeps the newest limit turns in order.
        foreach (var turn in session.Turns.Skip(session.Turns.Count - limit))
        {
            liveIds.Add(turn.Id);
            // Retry is offered only on the last turn, and only while the session is not running.
            var showRetry = ReferenceEquals(turn, lastTurn) && session.RunState != SessionRunState.Running;
            // The retry and rewind markers are appended to both signatures, so gaining or losing
            // either action changes the structure signature and forces a full rebuild.
            var decor = (showRetry ? "|r" : "") + (session.TurnIds.Contains(turn.TurnId) ? "|w" : "");
            var sig = turn.Signature + decor;
            var structureSig = turn.StructureSignature + decor;

            // In-place path: the content changed but the structure did not, so the live parts take
            // the new turn and the entry records the new signature, which skips the rebuild below.
            if (_turnViews.TryGetValue(turn.Id, out var entry) && entry.Sig != sig && entry.StructureSig == structureSig)
            {
                // The streaming agent reply mutates its TextBlock in place:
                // no rebuild, no children-collection rewrite, no ScrollViewer reflow.
                using (RenderProbe.Time("timeline.updateTurnText"))
                {
                    entry.Live.Update(turn);
                    _turnViews[turn.Id] = entry = entry with { Sig = sig };
                }
            }

            // Full rebuild for a turn with no entry or whose signature still differs after the
            // in-place step.
            if (entry is null || entry.Sig != sig)
            {
                using (RenderProbe.Time("timeline.buildTurn"))
                {
                    var captured = turn;
                    // A rebuild reuses the existing live parts; the reply root is detached from
                    // its old parent first because an element can have only one parent.
                    var lv = entry?.Live ?? new ZalvaBex.UI.Components.JzConversation.TurnLiveParts(env, c.HandleChatFileLink);
                    (lv.Reply.Root.Parent as Panel)?.Children.Remove(lv.Reply.Root);
                    var mediaCards = captured.GeneratedMediaPaths.Select(path =>
                        ZalvaBex.UI.Components.JzConversation.InlineMediaCard(env, path, new ZalvaBex.UI.Components.JzConversation.MediaCardActions(
                            () => c.OpenMediaViewer(path),
                            () => c.SelectWorkspaceFileForPreview(path),
                            () => _ctx.Run(() => SaveCopyAsync(path)),
                            () => c.RevealInExplorer(path),
                            () => _ctx.Run(() => Ui.CopyImageToClipboardAsync(path))))).ToList();
                    // Timestamp is local time as HH:mm; rewind is wired only for turns listed in
                    // TurnIds and retry only when showRetry holds.
                    var element = ZalvaBex.UI.Components.JzConversation.TurnView(env, captured, captured.Timestamp.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                        onRewind: session.TurnIds.Contains(captured.TurnId) ? () => _ctx.Run(() => ConfirmRewindAsync(captured.TurnId)) : null,
                        onOpenLink: c.HandleChatFileLink,
                        onRetry: showRetry ? () => _ctx.Run(() => c.RetryTurnAsync(captured)) : null,
                        onOpenMedia: c.OpenMediaViewer,
                        media: mediaCards,
                        live: lv);
                    _turnViews[turn.Id] = entry = new TurnEntry(sig, structureSig, element, lv);
                }
            }
            desired.Add(entry.View);
        }

        // Evicts views for turns no longer built, so a turn that leaves and re-enters the range is
        // rebuilt.
        foreach (var id in _turnViews.Keys.Where(k => !liveIds.Contains(k)).ToList()) _turnViews.Remove(id);
        // On every timeline update, drop any request that the authoritative session no
        // longer reports pending.
        var liveRequests = new HashSet<string>();
        // Request cards follow the turns, in the order the session lists them.
        foreach (var request in session.PendingRequests)
        {
            liveRequests.Add(request.Id);
            if (!_requestViews.TryGetValue(request.Id, out var cached))
            {
                cached = InteractiveCard(request);
                _requestViews[request.Id] = cached;
            }
            desired.Add(cached);
        }
        foreach (var stale in _requestViews.Keys.Where(k => !liveRequests.Contains(k)).ToList()) _requestViews.Remove(stale);

        // The running row is built once with the first spinner verb and reused while the session
        // runs.
        if (session.RunState == SessionRunState.Running)
            desired.Add(_runningRow ??= Ui.H(t.Spacing.Sm, Dorvorix.Spinner(env, 14), Ui.Text(env.Loc.SpinnerVerbs[0], t.Type.Caption, t.FgMuted)));
        else if (session.RunState == SessionRunState.Failed && session.LastErrorMessage is { } errorText && lastTurn?.ErrorMessage is null)
        {
            // The session-level error card is shown only when the last turn has no ErrorMessage of
            // its own.
            if (_failureRow is not { Error: var lastErr } || lastErr != errorText)
                _failureRow = (errorText, ZalvaBex.UI.Components.JzConversation.ErrorCard(env, ThreadSession.ReadableErrorMessage(errorText, env.T)));
            desired.Add(_failureRow.Value.Row);
        }

        bool structural;
        using (RenderProbe.Time("timeline.patchChildren"))
        {
            // Reports whether any child was added, moved or removed; in-place text updates leave
            // this false.
            structural = PatchChildren(_timeline.Children, desired);
        }

        // Each batch re-enters RenderTimeline, which queues the next batch while IsFilling stays
        // true. _fillQueued keeps at most one batch pending for the thread shown.
        if (IsFilling && !_fillQueued)
        {
            _fillQueued = true;
            // Captured so a batch can tell whether the thread it was queued for is still shown.
            var threadId = session.ThreadId;
            // Low priority, so the loop yields to input between batches: the shell is
            // already interactive, the transcript just keeps building in the background.
            _ctx.Dispatcher.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                // Cleared first so the re-entered RenderTimeline can queue the following batch.
                _fillQueued = false;
                // A batch for a thread that is no longer rendered or active does nothing.
                if (_renderedThreadId != threadId) return;
                if (_ctx.C.ActiveSession is not { } active || active.ThreadId != threadId) return;
                // Each batch builds 8 more turns of the window.
                _builtTurnLimit += FillBatchTurns;
                using (RenderProbe.Time("timeline.fillBatch")) RenderTimeline(active);
            });
        }

        // Only a structural change (different turn, expand/collapse) may re-anchor the
        // viewport to the bottom; a shrinking in-place reflow must never yank the reader's
        // scroll position while they are reading earlier history.
        if (structural && (wasAtBottom || desired.Count > oldCount) && hidden == Math.Max(0, session.Turns.Count - TurnWindow))
            _stickToBottom = true;
    }

    /// <summary>
    /// Make a panel hold exactly the desired elements, in order, REUSING children that are
    /// already in place, and report whether the child list had to change.
    /// </summary>
    private static bool PatchChildren(UIElementCollection col, List<UIElement> desired)
    {
        // Example: children [A,B,C], desired [A,C,D]: index 0 matches; C is removed from index 2
        // and replaces B at index 1; D is inserted at index 2; result [A,C,D], structural true.
        var structural = false;
        var liveIndex = new HashSet<UIElement>(desired);
        for (var i = 0; i < desired.Count; i++)
        {
            var want = desired[i];
            // An element already in the right slot is left untouched, which keeps unchanged views
            // in the visual tree.
            if (i < col.Count && ReferenceEquals(col[i], want)) continue;
            structural = true;

            var found = col.IndexOf(want);
            // Removing the wanted element from its old slot first keeps it from being in the
            // collection twice.
            if (found >= 0) col.RemoveAt(found);
            // A slot holding an element no longer desired is overwritten instead of inserting in
            // front of it.
            if (i < col.Count && !liveIndex.Contains(col[i]))
                col[i] = want; // the head is a dying already-removed turn
            else
                col.Insert(i, want);
        }

        while (col.Count > desired.Count)
        {
            // Whatever remains past the desired count is trimmed from the end.
            col.RemoveAt(col.Count - 1);
            structural = true;
        }

        return structural;
    }

    private FrameworkElement LoadingRow()
    {
        var env = _ctx.Env;
        var t = env.Theme;
        var row = Ui.V(t.Spacing.Md, Dorvorix.Spinner(env, 28), Ui.Text(env.T("common_loading"), t.Type.Caption, t.FgMuted, 1, TextAlignment.Center));
        row.HorizontalAlignment = HorizontalAlignment.Center;
        // The top margin of four Hero spacings pushes the loading indicator well down the empty
        // timeline.
        row.Margin = new(0, t.Spacing.Hero * 4, 0, 0);
        ((FrameworkElement)row.Children[0]).HorizontalAlignment = HorizontalAlignment.Center;
        return row;
    }

    /// <summary>Reveal the next window of earlier turns. Triggered by the explicit
    /// "Load earlier" action.</summary>
    public void ShowEarlierTurns(ThreadSession session)
    {
        // Widens the window by another 30 and lifts the build cap so the revealed turns are built
        // in this one pass, e.g. 50 turns with a window of 60 shows all 50 and the button
        // disappears.
        _visibleTurnCount += TurnWindow;
        _builtTurnLimit = int.MaxValue;
        // Turning off follow keeps the timeline's SizeChanged handler from jumping to the end as
        // earlier turns are inserted above.
        _stickToBottom = false;
        RenderTimeline(session);
    }

    public ScrollViewer TimelineScroll => _timelineScroll;

    private FrameworkElement InteractiveCard(PendingInteractiveRequest req)
    {
        var env = _ctx.Env;
        // Every approval card sends its allow or deny answer through RespondApprovalAsync with the
        // request it came from.
        void Respond(bool allow) => _ctx.Run(() => _ctx.C.RespondApprovalAsync(req, allow));
        switch (req.Kind)
        {
            case InteractiveRequestKind.UserInputQuestions:
                // The questions parameter is parsed into prompts, and answers go back through
                // RespondQuestionsAsync.
                var prompts = UserQuestionPrompt.ParseList(req.Params["questions"]);
                return ZalvaBex.UI.Components.JzConversation.QuestionCard(env, prompts,
                    ans => _ctx.Run(() => _ctx.C.RespondQuestionsAsync(req, ans)));
            case InteractiveRequestKind.CommandApproval:
                // Takes "command" as a string, or else joins its array elements with spaces, e.g.
                // ["git","status"] becomes "git status"; with neither it is an empty string.
                var command = Json.Str(req.Params, "command")
                    ?? string.Join(" ", (Json.Arr(req.Params, "command") ?? new System.Text.Json.Nodes.JsonArray())
                        .Select(n => n?.ToString()));
                return ZalvaBex.UI.Components.JzConversation.ApprovalCard(env, env.T("approval_commandTitle"),
                    ToolActivityItem.CleanCommandHeader(command),
                    () => Respond(true), () => Respond(false));
            case InteractiveRequestKind.FileChangeApproval:
                // A file change approval shows its "reason", or an empty line when there is none.
                return ZalvaBex.UI.Components.JzConversation.ApprovalCard(env, env.T("approval_fileTitle"),
                    Json.Str(req.Params, "reason") ?? "", () => Respond(true), () => Respond(false));
            default:
                // Any other kind shows "reason", then "message", then the request method as the
                // last fallback.
                return ZalvaBex.UI.Components.JzConversation.ApprovalCard(env, env.T("approval_permissionTitle"),
                    Json.Str(req.Params, "reason") ?? Json.Str(req.Params, "message") ?? req.Method,
                    () => Respond(true), () => Respond(false));
        }
    }

    /// <summary>
    /// Asks for a destructive confirmation and rewinds to the turn only when the user accepts.
    /// </summary>
    private async Task ConfirmRewindAsync(string turnId)
    {
        var env = _ctx.Env;
        var ok = await _ctx.ConfirmAsync(env.T("turn_rewindConfirmTitle"), env.T("turn_rewindConfirmDesc"),
            env.T("turn_rewindConfirmAction"), destructive: true);
        if (ok) await _ctx.C.RewindToTurnAsync(turnId);
    }

    private async Task SaveCopyAsync(string path)
    {
        // The picker is seeded with the source file name; a null result means nothing is copied,
        // and an existing target is overwritten.
        var target = await _ctx.Window.PickSaveAsync(Path.GetFileName(path));
        if (target is not null) File.Copy(path, target, overwrite: true);
    }

    /// <summary>
    /// Sig tracks content and StructureSig tracks layout, both with the retry and rewind markers;
    /// View is the element in the timeline and Live the parts updated in place.
    /// </summary>
    private sealed record TurnEntry(string Sig, string StructureSig, FrameworkElement View,
        ZalvaBex.UI.Components.JzConversation.TurnLiveParts Live);
}
