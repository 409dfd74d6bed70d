using System.Runtime.CompilerServices;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace ZalvaBex.UI.Components;

/// <summary>
/// Rounded input card with a toolbar row: attach, model/effort pill and permission chip on the
/// leading side, send/stop on the trailing side. Enter sends, Shift+Enter inserts a newline,
/// and Enter during IME composition is left to the editor.
/// </summary>
public sealed class JzComposerCard
{
    private readonly JzEnv _env;
    private readonly TextBox _editor;
    private readonly Border _card;
    private readonly Grid _toolbar;

    private bool _composing;
    private bool _suppressTextChanged;
    private ComposerPermissionMode _mode;
    private bool _running;
    private ComposerModelState? _models;
    private string? _toolbarKey;

    public JzComposerCard(JzEnv env)
    {
        _env = env;
        var t = env.Theme;
        var toolbar = new Grid { Margin = Ui.Pad(t.Spacing.MdPlus, t.Spacing.Sm, t.Spacing.MdPlus, t.Spacing.MdPlus) };
        var editor = Ui.PlainTextBox(t, t.Type.Prose, env.T("composer_placeholder"));
        editor.MinHeight = t.Layout.ComposerMinHeight;
        editor.MaxHeight = t.Layout.ComposerMaxEditorHeight;
        editor.Margin = Ui.Pad(t.Spacing.Xxl, t.Spacing.Lg, t.Spacing.Xxl, 0);
        editor.VerticalAlignment = VerticalAlignment.Top;
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Auto);
        // Enter must not send while an IME candidate is still being composed.
        editor.TextCompositionStarted += (_, _) => _composing = true;
        editor.TextCompositionEnded += (_, _) => _composing = false;
        editor.PreviewKeyDown += OnPreviewKeyDown;
        // Forward user edits and refresh the send button state; programmatic updates from
        // Update() are not echoed back.
        editor.TextChanged += (_, _) =>
        {
            if (_suppressTextChanged) return;
            TextChanged?.Invoke(Ui.NormalizedText(editor));
            RefreshToolbar();
        };
        _editor = editor;
        _toolbar = toolbar;

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_toolbar, 1);
        layout.Children.Add(editor);
        layout.Children.Add(toolbar);

        // Dark theme: surface fill; light theme: canvas fill with a soft elevation shadow.
        _card = new Border
        {
            Child = layout,
            CornerRadius = new CornerRadius(t.Radii.Composer),
            Background = t.IsDark ? t.BgSurface : t.BgCanvas,
            BorderBrush = t.BorderDefault,
            BorderThickness = new Thickness(1)
        };
        // The shadow needs a Z translation to render; it is applied only in the light theme.
        if (!t.IsDark)
        {
            _card.Shadow = new ThemeShadow();
            _card.Translation = new System.Numerics.Vector3(0, 0, 2);
        }
        Root = _card;
    }

    public FrameworkElement Root { get; }

    /// <summary>The input card itself, as an anchor for popovers and dialogs.</summary>
    public FrameworkElement AnchorForPopovers => _card;

    public event Action<string>? TextChanged;
    public event Action? SendRequested;
    public event Action? StopRequested;
    public event Action? AttachRequested;
    public event Action<ComposerPermissionMode>? PermissionSelected;
    public event Action<string, string?>? ModelSelected;
    public event Action<string>? EffortSelected;

    public string Text => Ui.NormalizedText(_editor);

    public void Focus() => _editor.Focus(FocusState.Programmatic);

    /// <summary>
    /// Pushes agent state into the card: the border switches to the warning colour for high-risk
    /// permission modes and the toolbar (attach, model · effort pill, permission chip, send/stop)
    /// is rebuilt.
    /// </summary>
    public void Update(string draft, ComposerPermissionMode mode, bool running, ComposerModelState? models = null)
    {
        // A null catalog keeps the previous one, so callers can update draft and mode without
        // resending models.
        if (models is not null) _models = models;
        // Comparing normalized text avoids overwriting the editor, and moving the caret, when the
        // draft only differs by normalization.
        if (Ui.NormalizedText(_editor) != draft)
        {
            // Suppression must wrap the assignment so the pushed draft is not raised back as a
            // user edit and re-sent to the agent; it is cleared right after because TextChanged
            // fires synchronously here.
            _suppressTextChanged = true;
            _editor.Text = draft;
            // Caret goes to the end of the new draft so typing continues after restored text.
            _editor.SelectionStart = draft.Length;
            _suppressTextChanged = false;
        }
        _mode = mode;
        _running = running;
        _editor.PlaceholderText = _env.T(running ? "composer_placeholderRunning" : "composer_placeholder");
        _card.BorderBrush = mode.IsHighRisk() ? _env.Theme.StatusWarningDot : _env.Theme.BorderDefault;
        RefreshToolbar();
    }

    /// <summary>
    /// Whitespace-only input never sends; Enter on it is still swallowed.
    /// </summary>
    private bool CanSend => _editor.Text.Trim().Length > 0;

    private void RefreshToolbar()
    {
        var env = _env;
        var t = env.Theme;
        string key = $"{_running}|{CanSend}|{_mode}|{_models?.SelectedModel}|{_models?.SelectedEffort}" +
                     $"|{RuntimeHelpers.GetHashCode(_models?.Models!)}";
        // The key folds in every input the toolbar renders from, so per-keystroke TextChanged
        // calls rebuild nothing unless CanSend flips; the catalog list enters by reference
        // identity, so a new list instance forces a rebuild even with equal contents.
        if (key == _toolbarKey) return;                   // skip-unchanged (editor typing per keystroke)
        _toolbarKey = key;

        _toolbar.Children.Clear();
        _toolbar.ColumnDefinitions.Clear();
        // Stop shows only while running with an empty editor; once the user types during a run the
        // button turns back into send, so a follow-up can be queued instead of stopping.
        FrameworkElement send = _running && !CanSend
            ? Dorvorix.Button(env, null, "\uE71A", JzButtonVariant.CirclePrimary, () => StopRequested?.Invoke(), env.T("composer_stop"))
            : Dorvorix.Button(env, null, "\uE74A", JzButtonVariant.CirclePrimary, () => SendRequested?.Invoke(), env.T("composer_send"), disabled: !CanSend);
        FrameworkElement? permChip = null;
        // The handler closes over permChip, so it is declared first and assigned here; it is
        // non-null by the time a click can happen.
        permChip = Dorvorix.Chip(env, env.T(_mode.ShortKey()), _mode.IsHighRisk() ? "\uE7BA" : "\uEA18",
            () => PermissionMenu().ShowAt(permChip!), outlined: true, tooltip: env.T(LongKey(_mode)));
        // The permission chip shows the short label and carries the long label as its tooltip.
        var row = Ui.Row(t.Spacing.Xs,
            [Dorvorix.Button(env, null, "\uE710", JzButtonVariant.CircleIcon, () => AttachRequested?.Invoke(), env.T("composer_attach")),
             ModelPill(), permChip],
            null,
            [send]);
        _toolbar.Children.Add(row);
    }

    /// <summary>
    /// Localized effort label; a missing key falls back to the raw effort id.
    /// </summary>
    public static string EffortLabel(JzEnv env, string effort)
    {
        string key = "composer_effort_" + effort;
        // Falling back to the raw id keeps unknown efforts visible rather than showing a
        // missing-key marker.
        return env.Loc.Has(key) ? env.T(key) : effort;
    }

    /// <summary>
    /// The collapsed "model · effort" pill. Renders nothing for an empty catalog; with a single
    /// model and at most one effort it is a static label, otherwise a chip opening the model menu.
    /// Tooltip is 选项 section header.
    /// </summary>
    private FrameworkElement? ModelPill()
    {
        var env = _env;
        var t = env.Theme;
        var m = _models;
        if (m is null || m.Models.Count == 0) return null;
        // A selected model missing from the catalog falls back to the first entry; the empty case
        // returned above, so index 0 exists.
        var active = m.Models.FirstOrDefault(model => model.Model == m.SelectedModel) ?? m.Models[0];
        var efforts = m.EffortsFor(active.Model);
        string? effort = m.SelectedEffort;
        // Effort is appended only when there is one selected and the model has efforts or a
        // default; for example a single-effort model with a default still shows "model · effort".
        string label = !string.IsNullOrEmpty(effort) && (efforts.Count > 0 || active.DefaultReasoningEffort is not null)
            ? env.Loc.T("composer_modelWithEffort", new Dictionary<string, string> { ["model"] = active.Label, ["effort"] = EffortLabel(env, effort!) })
            : active.Label;
        // Fewer than two models and fewer than two efforts leaves nothing to choose, so no menu is
        // offered.
        if (m.Models.Count < 2 && efforts.Count < 2)
        {
            // Static label, no menu — single model AND a single (no-choice) effort.
            var staticLabel = Ui.Text(label, t.Type.CaptionMedium, t.FgMuted);
            staticLabel.VerticalAlignment = VerticalAlignment.Center;
            staticLabel.Margin = Ui.Pad(t.Spacing.Md, 0);
            return staticLabel;
        }
        // Same late-assignment pattern as the permission chip, so the flyout anchors to the chip
        // itself.
        FrameworkElement? chip = null;
        chip = Dorvorix.Chip(env, label, null, () => ModelMenu(m, active, efforts).ShowAt(chip!),
            outlined: true, tooltip: env.T("composer_modelSection"));
        return chip;
    }

    /// <summary>
    /// Model menu: models are listed first (a model with several efforts fans out into a
    /// submenu of its efforts), then the flat 选择思考深度 efforts of the ACTIVE model.
    /// </summary>
    private MenuFlyout ModelMenu(ComposerModelState m, AppModelInfo active, IReadOnlyList<string> activeEfforts)
    {
        // The model's default effort is labelled with a default suffix in both sections.
        string EffortDisplay(AppModelInfo model, string effort) => effort == model.DefaultReasoningEffort
            ? _env.T("composer_effortDefaultSuffix", "effort", EffortLabel(_env, effort)) : EffortLabel(_env, effort);

        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
        // The model section appears only with a real choice of models; with one model the menu
        // holds just the effort section.
        if (m.Models.Count >= 2)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = _env.T("composer_modelSection"), IsEnabled = false });
            foreach (AppModelInfo model in m.Models)
            {
                // Locals are copied per iteration so each click handler keeps its own model and
                // effort.
                var captured = model;
                var efforts = m.EffortsFor(model.Model);
                bool isActive = model.Model == active.Model;
                if (efforts.Count >= 2)
                {
                    // Parent row checks the MODEL; the nested row checks model AND effort.
                    var sub = new MenuFlyoutSubItem { Text = model.Label };
                    if (isActive) sub.Icon = new FontIcon { Glyph = "\uE73E" };
                    foreach (string e in efforts)
                    {
                        string effortValue = e;
                        // An effort row is checked only under the active model, since
                        // SelectedEffort belongs to that model.
                        bool selected = isActive && effortValue == m.SelectedEffort;
                        sub.Items.Add(Dorvorix.CheckItem(EffortDisplay(model, effortValue), selected,
                            () => ModelSelected?.Invoke(captured.Model, effortValue)));
                    }
                    menu.Items.Add(sub);
                }
                else
                {
                    // Models with fewer than two efforts send a null effort, leaving the effort
                    // choice to the receiver.
                    menu.Items.Add(Dorvorix.CheckItem(model.Label, isActive,
                        () => ModelSelected?.Invoke(captured.Model, null)));
                }
            }
        }
        if (activeEfforts.Count >= 2)
        {
            // The separator appears only when the model section was added above it.
            if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(new MenuFlyoutItem { Text = _env.T("composer_effortSection"), IsEnabled = false });
            foreach (string effort in activeEfforts)
            {
                var captured = effort;
                bool selected = effort == m.SelectedEffort;
                menu.Items.Add(Dorvorix.CheckItem(EffortDisplay(active, effort), selected,
                    () => EffortSelected?.Invoke(captured)));
            }
        }
        return menu;
    }

    public static string LongKey(ComposerPermissionMode m) => m switch
    {
        ComposerPermissionMode.Ask => "composer_permAsk",
        ComposerPermissionMode.AutoEdit => "composer_permAutoEdit",
        ComposerPermissionMode.Plan => "composer_permPlan",
        _ => "composer_permFullAccess"
    };

    private MenuFlyout PermissionMenu()
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
        // Every enum value is listed in declaration order, with the current mode checked and
        // high-risk modes tinted.
        foreach (ComposerPermissionMode m in Enum.GetValues(typeof(ComposerPermissionMode)))
        {
            var item = new ToggleMenuFlyoutItem { Text = _env.T(LongKey(m)), IsChecked = m == _mode };
            if (m.IsHighRisk()) item.Foreground = _env.Theme.StatusWarning;
            var captured = m;
            item.Click += (_, _) => PermissionSelected?.Invoke(captured);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Enter sends, Shift+Enter inserts a newline. During IME composition Enter commits the
    /// candidate instead of sending. Newlines come from the TextBox itself, not from this handler.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Shift is read from the thread keyboard state because the key event for Enter carries no
        // modifier information.
        bool shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Returning without setting Handled lets the TextBox commit the IME candidate or insert
        // the Shift+Enter newline itself.
        if (_composing || shift) return;
        // Enter is always consumed outside composition, even when there is nothing to send, so a
        // bare Enter never adds a newline.
        e.Handled = true;
        if (CanSend) SendRequested?.Invoke();
    }
}
