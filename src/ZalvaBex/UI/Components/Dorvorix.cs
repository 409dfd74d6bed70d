using ZalvaBex.Agent;
using ZalvaBex.Theme;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;

namespace ZalvaBex.UI.Components;

/// <summary>
/// The styled component library. Every builder takes the <see cref="JzEnv"/> (theme + localisation),
/// so visuals never re-fetch tokens and stay coherent.
/// </summary>
public static class Dorvorix
{
    private static SvgImageSource? _logo;

    /// <summary>The brand mark: the logo.svg rasterised, with a flat primary-action fallback.</summary>
    public static FrameworkElement BrandMark(JzEnv env, double size)
    {
        var brand = Path.Combine(ZalvaBex.Workspace.HomePaths.ResolveSharedResourcesDir(), "assets", "logo.svg");
        // `??=` keeps a loaded logo for every later call. While the file is missing the field
        // stays null, so the existence check runs again on each call.
        _logo ??= File.Exists(brand) ? new SvgImageSource(new Uri(brand)) : null;
        UIElement art = _logo is not null
            ? new Microsoft.UI.Xaml.Controls.Image { Source = _logo, Stretch = Stretch.Uniform }
            : new Border { Background = env.Theme.ActionPrimaryBg };
        // The rounding scales with size: 40 gives a radius of 8.8.
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.22),
            Child = art, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The button primitive: variant-driven visuals and a hover state via <see cref="Pressable"/>.</summary>
    public static FrameworkElement Button(JzEnv env, string? label, string? glyph, JzButtonVariant variant, Action onClick, string? tooltip = null, bool disabled = false, bool fullWidth = false)
    {
        var t = env.Theme;
        bool iconOnly = variant is JzButtonVariant.Icon or JzButtonVariant.CircleIcon or JzButtonVariant.CirclePrimary;
        // Icon-only variants get a fixed square width only when the label is absent or at most two
        // characters; a longer label keeps padding and auto width.
        bool circle = iconOnly && (label is null || label.Length <= 2);
        var radius = variant switch
        {
            JzButtonVariant.CircleIcon or JzButtonVariant.CirclePrimary => t.Radii.Pill,
            JzButtonVariant.Ghost or JzButtonVariant.Icon or JzButtonVariant.DestructiveGhost => t.Radii.Md,
            _ => t.Radii.Lg
        };

        double height = iconOnly ? t.Layout.IconButtonSize : t.Layout.SidebarRowHeight;

        // Icon and text are each null when their glyph or label is absent. The initial colours use
        // the non-hover state.
        FontIcon? icon = glyph is null ? null : Ui.Icon(glyph, t.Type.Icon, ForegroundBrush(false));
        TextBlock? text = string.IsNullOrEmpty(label) ? null : Ui.Text(label!, t.Type.UiMedium, ForegroundBrush(false));
        var inner = Ui.H(t.Spacing.Sm, icon!, text!);
        inner.HorizontalAlignment = HorizontalAlignment.Center;

        var box = new Border
        {
            Child = inner, Height = height,
            Width = circle ? t.Layout.IconButtonSize : double.NaN,
            Padding = circle ? default : Ui.Pad(t.Spacing.Lg, 0),
            CornerRadius = new CornerRadius(radius),
            Background = BackgroundBrush(false),
            BorderBrush = variant == JzButtonVariant.Secondary ? t.BorderDefault : null,
            BorderThickness = variant == JzButtonVariant.Secondary ? new Thickness(1) : new Thickness(0)
        };
        // Only radii at or above the pill token get pill treatment. With the shown switch that is
        // the circle variants, unless the theme makes Md or Lg that large.
        if (radius >= t.Radii.Pill) Ui.Pill(box);

        // Local functions are usable above their declaration. They capture disabled and variant,
        // so every state change recomputes from the same rules.
        Brush ForegroundBrush(bool hover) => disabled ? t.ActionDisabledFg : variant switch
        {
            JzButtonVariant.Primary or JzButtonVariant.CirclePrimary => t.ActionPrimaryFg,
            JzButtonVariant.Secondary => t.FgPrimary,
            JzButtonVariant.DestructiveGhost => hover ? t.StatusDanger : t.FgMuted,
            _ => hover ? t.FgPrimary : t.FgMuted
        };
        Brush BackgroundBrush(bool hover) => disabled
            ? (variant is JzButtonVariant.Primary or JzButtonVariant.CirclePrimary ? t.ActionDisabledBg : t.Transparent)
            : variant switch
            {
                JzButtonVariant.Primary or JzButtonVariant.CirclePrimary => hover ? t.ActionPrimaryHoverBg : t.ActionPrimaryBg,
                JzButtonVariant.DestructiveGhost => hover ? t.StatusDangerSubtle : t.Transparent,
                _ => hover ? t.BgHover : t.Transparent
            };
        void ApplyVisuals(Pressable _, bool hover)
        {
            box.Background = BackgroundBrush(hover);
            if (icon is not null) icon.Foreground = ForegroundBrush(hover);
            if (text is not null) text.Foreground = ForegroundBrush(hover);
        }

        // A disabled button gets no click action and disabled actions, while the visuals still
        // come from ApplyVisuals.
        var pressable = new Pressable(box, disabled ? null : onClick, ApplyVisuals, enabled: !disabled) { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = fullWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        // The tooltip falls back to the label. An icon-only button with neither gets a null
        // tooltip.
        Ui.Tooltip(pressable, tooltip ?? label);
        return pressable;
    }

    /// <summary>Maps a session run state to its status-dot brush (a `live` turn overrides to LIVE).</summary>
    public static Brush StatusDotBrush(JzTheme t, SessionRunState state, bool live) => state switch
    {
        SessionRunState.Pending or SessionRunState.Idle => t.StatusWarningDot,
        SessionRunState.Failed => t.StatusDangerDot,
        SessionRunState.Running => live ? t.StatusLive : t.FgPrimary,
        _ => live ? t.StatusLive : t.FgSubtle
    };

    public static FrameworkElement StatusDot(JzEnv env, SessionRunState state, bool live = false)
        => Ui.Dot(StatusDotBrush(env.Theme, state, live), env.Theme.Layout.StatusDot);

    /// <summary>True for the run states that warrant a persistent per-row marker.</summary>
    public static bool IsActiveState(SessionRunState state) => state
        is SessionRunState.Running or SessionRunState.Pending or SessionRunState.Idle
        or SessionRunState.Failed;

    /// <summary>
    /// The long-lived per-row run-state marker: chase dots while running or bootstrapping, a pinging
    /// beacon while idle, an exclamation on error. A locked equal-footprint box so
    /// starting, failing, or finishing a turn does not change layout width.
    /// </summary>
    public static FrameworkElement? RowStateIndicator(JzEnv env, SessionRunState state)
    {
        var theme = env.Theme;
        FrameworkElement? content = state switch
        {
            SessionRunState.Running or SessionRunState.Pending => ChaseDots(theme, 18),
            SessionRunState.Idle => Beacon(theme, 18),
            SessionRunState.Failed => Ui.Icon("\uEA39", theme.Type.IconSmall, theme.StatusDangerDot),
            _ => null
        };
        if (content is null) return null;
        // The marker box is a fixed 18 × 18 for every state. Both animations are built at 18 to
        // fill it, so switching state does not shift the row.
        var box = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        box.Children.Add(content);
        // The tooltip and the accessible name share the same localised key per state.
        Ui.Tooltip(box, env.T($"statusBadge_{state.Raw()}"));
        AutomationProperties.SetName(box, env.T($"statusBadge_{state.Raw()}"));
        return box;
    }
    private static FrameworkElement ChaseDots(JzTheme t, double size)
    {
        // The 10.2 is the grid's footprint: one step (6.6) plus one dot (3.6). With size 18 the
        // inset is (18 - 10.2) / 2 = 3.9, so the dots sit at 3.9 and 10.5 and their far edges end
        // at 14.1, leaving an equal 3.9 on each side.
        double inset = (size - 10.2) / 2, step = 6.6;
        Canvas canvas = new() { Width = size, Height = size };
        Storyboard sb = new() { RepeatBehavior = RepeatBehavior.Forever };
        TimeSpan cycle = TimeSpan.FromMilliseconds(1050);
        // The corners are visited top-left, top-right, bottom-right, bottom-left, so the highlight
        // chases round the square.
        var order = new (int x, int y)[] { (0, 0), (1, 0), (1, 1), (0, 1) };
        for (int i = 0; i < order.Length; i++)
        {
            Ellipse dot = Ui.Dot(t.FgPrimary, 3.6);
            Canvas.SetLeft(dot, inset + order[i].x * step);
            Canvas.SetTop(dot, inset + order[i].y * step);
            dot.Opacity = 0.25;
            canvas.Children.Add(dot);
            DoubleAnimationUsingKeyFrames anim = new() { Duration = cycle };
            // Each dot peaks a quarter cycle (262.5 ms) after the previous one. Dot 0 ramps from 0
            // to 130 ms and fades back by 530 ms; dot 1 ramps from 262.5 to 392.5 ms.
            TimeSpan peak = TimeSpan.FromMilliseconds(cycle.TotalMilliseconds / 4.0 * i + 130);
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0.25 });
            // The ramp always starts 130 ms before the peak and stays at rest opacity until then.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = peak - TimeSpan.FromMilliseconds(130), Value = 0.25 });
            anim.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = peak, Value = 1.0, EasingFunction = new SineEase() });
            // The fade-back ends by the cycle's end, so the later dots fade faster instead of
            // being cut and snapping back when the loop restarts.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(Math.Min(peak.TotalMilliseconds + 400, cycle.TotalMilliseconds)), Value = 0.25, EasingFunction = new SineEase() });
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = cycle, Value = 0.25 });
            Storyboard.SetTarget(anim, dot);
            Storyboard.SetTargetProperty(anim, "Opacity");
            sb.Children.Add(anim);
        }
        // The storyboard repeats forever, so it runs only while the canvas is in the tree: it
        // starts on each Loaded and stops on Unloaded.
        canvas.Loaded += (_, _) => sb.Begin();
        canvas.Unloaded += (_, _) => sb.Stop();
        return canvas;
    }

    /// <summary>A quiet core inside a ring fading in and out, seamless loop.</summary>
    private static FrameworkElement Beacon(JzTheme t, double size)
    {
        Ellipse core = Ui.Dot(t.StatusWarningDot, 5.5);
        core.HorizontalAlignment = HorizontalAlignment.Center;
        Ellipse ring = new()
        {
            Width = 13, Height = 13, Stroke = t.StatusWarningDot, StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        Grid host = new() { Width = size, Height = size };
        // The ring is added before the core, so the core draws on top.
        host.Children.Add(ring);
        host.Children.Add(core);

        // AutoReverse makes one full fade out and back take 1500 ms, so the loop has no jump.
        // Opacity animates without the dependent-animation opt-in.
        DoubleAnimation fade = new()
        {
            From = 0.85, To = 0.10,
            Duration = TimeSpan.FromMilliseconds(750),
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = false
        };
        Storyboard.SetTarget(fade, ring);
        Storyboard.SetTargetProperty(fade, "Opacity");
        Storyboard sb = new();
        sb.Children.Add(fade);

        host.Loaded += (_, _) => sb.Begin();
        host.Unloaded += (_, _) => sb.Stop();
        return host;
    }

    /// <summary>The sidebar session row: a padded, rounded, hover-aware row with a state marker + relative time; rename/delete actions on hover via row-actions callbacks.</summary>
    public static FrameworkElement SidebarRow(JzEnv env, string title, string? glyph, bool selected, Action onSelect,
        SessionRunState state = SessionRunState.Stopped, string? trailingTime = null, Action? onRename = null, Action? onDelete = null, JzFont? font = null)
    {
        var t = env.Theme;
        // Only the four active states get a marker. All other states show the trailing time
        // instead.
        bool live = IsActiveState(state);
        // The per-row indicator is the single source of truth for live state, so
        // the trailing relative time can never fight it for the right edge. The
        // caller keeps passing the timestamp; here it is retired while a turn runs.
        if (live) trailingTime = null;
        var label = Ui.Text(title, font ?? (selected ? t.Type.NavActive : t.Type.Ui), t.FgPrimary);
        label.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(label, title); // disclose tail-trimmed titles
        // The fixed-footprint state marker (Running breathes chase dots, Idle a
        // beacon, Error an exclamation).
        FrameworkElement? beacon = live ? RowStateIndicator(env, state) : null;
        // Always null while live, because trailingTime was cleared above.
        TextBlock? time = string.IsNullOrEmpty(trailingTime) ? null : Ui.Text(trailingTime!, t.Type.Micro, t.FgMuted);
        StackPanel? actions = null;
        if (onRename is not null || onDelete is not null)
        {
            actions = Ui.H(t.Spacing.Xxs, onRename is null ? null! : RowAction(env, "\uE8AC", t.FgMuted, env.T("common_rename"), onRename), onDelete is null ? null! : RowAction(env, "\uE74D", t.StatusDanger, env.T("common_delete"), onDelete));
            // Actions start hidden and appear only on hover.
            actions.Visibility = Visibility.Collapsed;
        }
        // One trailing slot holds relative time (default) or the row actions (hovered).
        Grid tail = new() { VerticalAlignment = VerticalAlignment.Center };
        if (time is not null) tail.Children.Add(time);
        if (actions is not null) tail.Children.Add(actions);
        // Leading glyph slot: fgMuted for unselected rows, fgPrimary for the selected row. The state marker sits beside the trailing slot.
        var row = Ui.Row(t.Spacing.MdPlus,
            glyph is null ? null : Ui.Icon(glyph, t.Type.Icon, selected ? t.FgPrimary : t.FgMuted, 16),
            label,
            beacon, tail);
        row.VerticalAlignment = VerticalAlignment.Center;
        var box = new Border
        {
            Child = row, Height = t.Layout.SidebarRowHeight,
            Padding = Ui.Pad(t.Spacing.MdPlus, 0),
            CornerRadius = new CornerRadius(t.Radii.Md),
            Background = selected ? t.BgSidebarActive : t.Transparent
        };

        var pressable = new Pressable(box, onSelect, (_, hover) =>
        {
            // A selected row keeps its active background whatever the hover state.
            box.Background = selected ? t.BgSidebarActive : hover ? t.BgSidebarHover : t.Transparent;
            if (actions is not null)
            {
                // Swap the row's single trailing slot between the time and its actions.
                actions.Visibility = hover ? Visibility.Visible : Visibility.Collapsed;
                // Without row actions the time is never hidden, even on hover.
                if (time is not null) time.Visibility = hover ? Visibility.Collapsed : Visibility.Visible;
            }
        });
        AutomationProperties.SetName(pressable, title);
        if (onRename is not null || onDelete is not null)
        {
            // The context menu offers the same rename and delete actions as the hover buttons, so
            // they also work from right-click.
            var flyout = new MenuFlyout();
            if (onRename is not null) flyout.Items.Add(MenuItem(env.T("common_rename"), "\uE8AC", onRename));
            if (onDelete is not null) flyout.Items.Add(MenuItem(env.T("common_delete"), "\uE74D", onDelete));
            pressable.ContextFlyout = flyout;
        }
        return pressable;
    }

    /// <summary>A flat native menu row. <paramref name="enabled"/> false renders it disabled but still
    /// visible rather than omitting it.</summary>
    public static MenuFlyoutItem MenuItem(string label, string? glyph, Action onClick, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = label, IsEnabled = enabled };
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>A native toggle menu row.</summary>
    public static ToggleMenuFlyoutItem CheckItem(string label, bool isChecked, Action onClick)
    {
        var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = isChecked };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>A compact hover action inside a sidebar row (rename pencil / delete trash): hover
    /// highlights the action, the tooltip names it.</summary>
    private static FrameworkElement RowAction(JzEnv env, string glyph, Brush fg, string tip, Action onClick)
    {
        var t = env.Theme;
        var box = new Border
        {
            Width = t.Layout.RowActionSize, Height = t.Layout.RowActionSize, CornerRadius = new CornerRadius(t.Radii.Xs),
            Child = Ui.Icon(glyph, t.Type.IconSmall, fg), Background = t.Transparent
        };
        var pressable = new Pressable(box, onClick, (_, hover) => box.Background = hover ? t.BgHover : t.Transparent);
        Ui.Tooltip(pressable, tip);
        return pressable;
    }

    /// <summary>A hover-aware outlined/ghost chip, with an optional trailing chevron for menu indicators.</summary>
    public static FrameworkElement Chip(JzEnv env, string label, string? glyph, Action onClick, bool chevron = false, bool outlined = true, string? tooltip = null)
    {
        var t = env.Theme;
        var icon = glyph is null ? null : Ui.Icon(glyph, t.Type.IconSmall, t.FgSecondary);
        var text = Ui.Text(label, t.Type.CaptionMedium, t.FgSecondary);
        FontIcon? chev = chevron ? Ui.Icon("\uE70D", t.Type.IconMicro, t.FgMuted) : null;
        var box = new Border
        {
            Child = Ui.H(t.Spacing.Sm, icon!, text, chev!),
            Height = outlined ? t.Layout.SidebarRowHeight : t.Layout.IconButtonSize, Padding = Ui.Pad(t.Spacing.Lg, 0),
            CornerRadius = new CornerRadius((outlined ? t.Layout.SidebarRowHeight : t.Layout.IconButtonSize) / 2.0),
            BorderBrush = outlined ? t.BorderDefault : null, BorderThickness = new Thickness(outlined ? 1 : 0),
            Background = t.Transparent
        };
        var pressable = new Pressable(box, onClick, (_, hover) =>
        {
            box.Background = hover ? t.BgHover : t.Transparent;
            text.Foreground = hover ? t.FgPrimary : t.FgSecondary;
            if (icon is not null) icon.Foreground = hover ? t.FgPrimary : t.FgSecondary;
        }) { VerticalAlignment = VerticalAlignment.Center };
        Ui.Tooltip(pressable, tooltip ?? label);
        return pressable;
    }

    /// <summary>The segmented picker. <paramref name="tabs"/> are (value, label) pairs.</summary>
    public static FrameworkElement Selector<T>(JzEnv env, IReadOnlyList<(T value, string label)> tabs, T selected, Action<T> onSelect)
    {
        SelectorBar bar = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        bool ready = false;
        foreach (var (value, label) in tabs)
        {
            var item = new SelectorBarItem { Text = label, Tag = value };
            bar.Items.Add(item);
            // If several tabs match, the last one ends up selected.
            if (EqualityComparer<T>.Default.Equals(value, selected)) bar.SelectedItem = item;
        }
        bar.SelectionChanged += (_, _) =>
        {
            // Events raised before construction finishes are ignored, so building the bar never
            // calls onSelect.
            if (!ready) return;
            // A cleared selection gives no tag and is ignored, and choosing the value already
            // selected raises no callback.
            if ((bar.SelectedItem as SelectorBarItem)?.Tag is T value && !EqualityComparer<T>.Default.Equals(value, selected))
            {
                selected = value;
                onSelect(value);
            }
        };
        ready = true;
        return bar;
    }

    /// <summary>The native picker-menu ComboBox: one list row per option, the selected one preselected.</summary>
    public static ComboBox Picker<T>(JzEnv env, IReadOnlyList<(T value, string label)> options, T selected, Action<T> onSelect, double width = 180)
    {
        ComboBox box = new() { MinWidth = width, VerticalAlignment = VerticalAlignment.Center };
        // Stays -1 when no option equals selected, so the box opens with nothing chosen. If
        // several options match, the last one wins.
        int index = -1;
        for (int i = 0; i < options.Count; i++)
        {
            box.Items.Add(new ComboBoxItem { Content = options[i].label, Tag = options[i].value });
            if (EqualityComparer<T>.Default.Equals(options[i].value, selected)) index = i;
        }
        // The handler is attached after this assignment, so the initial selection never calls
        // onSelect.
        box.SelectedIndex = index;
        box.SelectionChanged += (_, _) =>
        {
            // Items were added in the same order as options, so SelectedIndex indexes options
            // directly. Tracking index suppresses repeat callbacks for the current choice and
            // ignores a cleared selection (-1).
            if (box.SelectedIndex >= 0 && box.SelectedIndex != index) { index = box.SelectedIndex; onSelect(options[index].value); }
        };
        return box;
    }

    /// <summary>A standard native button: `AccentButtonStyle` for <paramref name="accent"/> (Save), the plain style otherwise.</summary>
    public static Microsoft.UI.Xaml.Controls.Button NativeButton(JzEnv env, string label, Action onClick, bool accent = false, string? glyph = null, bool enabled = true)
    {
        var t = env.Theme;
        object content = glyph is null ? label :
            Ui.H(t.Spacing.Sm, new FontIcon { Glyph = glyph, FontSize = t.Type.IconSmall.Size }, new TextBlock { Text = label });
        var button = new Microsoft.UI.Xaml.Controls.Button { Content = content, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
        // When the app resources have no style with this key, the button silently keeps the plain
        // style.
        if (accent && Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) && style is Style s)
            button.Style = s;
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A toggle switch whose on-state track and knob use the theme's primary action brushes instead of the system accent.</summary>
    public static ToggleSwitch Switch(JzEnv env, bool isOn, Action<bool> onToggled, string accessibleName)
    {
        var t = env.Theme;
        // Empty on/off content with a MinWidth of 0 drops the default state text and the width it
        // reserves.
        ToggleSwitch toggle = new() { IsOn = isOn, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        // These are per-instance resource overrides, so only this switch changes and the system
        // accent stays elsewhere. The pressed state reuses the hover brush.
        toggle.Resources["ToggleSwitchFillOn"] = t.ActionPrimaryBg;
        toggle.Resources["ToggleSwitchFillOnPointerOver"] = t.ActionPrimaryHoverBg;
        toggle.Resources["ToggleSwitchFillOnPressed"] = t.ActionPrimaryHoverBg;
        toggle.Resources["ToggleSwitchKnobFillOn"] = t.ActionPrimaryFg;
        toggle.Resources["ToggleSwitchKnobFillOnPointerOver"] = t.ActionPrimaryFg;
        toggle.Resources["ToggleSwitchKnobFillOnPressed"] = t.ActionPrimaryFg;
        AutomationProperties.SetName(toggle, accessibleName);
        // IsOn is set in the initializer before this handler exists, so construction never calls
        // onToggled.
        toggle.Toggled += (_, _) => onToggled(toggle.IsOn);
        return toggle;
    }

    /// <summary>A settings group: a bgSurface rounded card, rows top to bottom with a `BorderSubtle` hairline between adjacent rows, the whole optionally under a label.</summary>
    public static FrameworkElement SettingsGroup(JzEnv env, string? title, params UIElement?[] rows)
    {
        var t = env.Theme;
        var list = Ui.V(0);
        bool first = true;
        foreach (var row in rows)
        {
            if (row is null) continue; // dropped rows leave no hairline
            // A rule goes in only before a row that follows an earlier kept row. Rows (a, null, b)
            // give a, rule, b; all-null rows give an empty card.
            if (!first) list.Children.Add(Ui.Rule(t, t.BorderSubtle));
            list.Children.Add(row);
            first = false;
        }
        var card = Ui.Box(list, t.BgSurface, t.Radii.Lg, Ui.Pad(0), t.BorderSubtle, 1);
        if (title is null) return card;
        return Ui.V(t.Spacing.Md,
            Ui.Text(title, t.Type.UiMedium, t.FgSecondary), // label above its group, never inline
            card);
    }

    /// <summary>A settings row: a leading column (label over an optional small muted description)
    /// and a trailing control, padded xl horizontally / lg vertically.</summary>
    public static FrameworkElement SettingsRow(JzEnv env, string label, string? desc, UIElement? trailing)
    {
        var t = env.Theme;
        var leading = Ui.V(t.Spacing.Xxs, Ui.Text(label, t.Type.Ui, t.FgPrimary), desc is null ? null : Ui.Text(desc, t.Type.Caption, t.FgMuted, 0));
        leading.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Row(t.Spacing.Lg, Array.Empty<UIElement>(), leading, trailing);
        // MinHeight is the sidebar row height plus Lg, so one-line rows match the height of rows
        // with a description.
        return new Border { Child = row, Padding = Ui.Pad(t.Spacing.Xl, t.Spacing.Lg), MinHeight = t.Layout.SidebarRowHeight + t.Spacing.Lg };
    }

    /// <summary>A free-form settings cell: the same padding without the two-column row layout.</summary>
    public static FrameworkElement SettingsBlock(JzEnv env, UIElement child)
        => new Border { Child = child, Padding = Ui.Pad(env.Theme.Spacing.Xl, env.Theme.Spacing.Lg) };

    /// <summary>A tinted strip: warning / danger (tinted bg + tinted icon and copy) or the neutral surface; icon • message • action.</summary>
    public static FrameworkElement Banner(JzEnv env, string message, BannerTone tone, string? actionLabel = null, Action? onAction = null)
    {
        var t = env.Theme;
        var (glyph, bg, fg) = tone switch
        {
            BannerTone.Warning => ("\uE7BA", t.StatusWarningSubtle, t.StatusWarning),
            BannerTone.Danger => ("\uEA39", t.StatusDangerSubtle, t.StatusDanger),
            _ => ("\uE946", t.BgSurface, t.FgPrimary)
        };
        var copy = Ui.Text(message, t.Type.Ui, fg, 0);
        copy.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Row(t.Spacing.MdPlus, Ui.Icon(glyph, t.Type.Icon, fg), copy,
            actionLabel is not null && onAction is not null ? Button(env, actionLabel, null, JzButtonVariant.Secondary, onAction) : null);
        return Ui.Box(row, bg, t.Radii.Lg, Ui.Pad(t.Spacing.Lg, t.Spacing.MdPlus));
    }

    /// <summary>A centred empty/unavailable placeholder: icon • title • desc • action.</summary>
    public static FrameworkElement Unavailable(JzEnv env, string? glyph, string title, string? desc = null, string? actionLabel = null, Action? onAction = null)
    {
        var t = env.Theme;
        var icon = Ui.Icon(glyph!, t.Type.IconLarge, t.FgSubtle);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var column = Ui.V(t.Spacing.Md, icon, Ui.Text(title, t.Type.UiMedium, t.FgSecondary, 0, TextAlignment.Center));
        if (desc is not null) column.Children.Add(Ui.Text(desc, t.Type.Caption, t.FgMuted, 0, TextAlignment.Center));
        // As in Banner, both a label and a callback are needed before the button is added.
        if (actionLabel is not null && onAction is not null)
        {
            var button = NativeButton(env, actionLabel, onAction);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, t.Spacing.Sm, 0, 0);
            column.Children.Add(button);
        }
        column.HorizontalAlignment = HorizontalAlignment.Center;
        column.VerticalAlignment = VerticalAlignment.Center;
        // Caps the column width, which limits how wide the title and description can run.
        column.MaxWidth = 360;
        return new Border { Child = column, Padding = Ui.Pad(t.Spacing.Hero) };
    }

    /// <summary>An indeterminate ring tinted fgMuted.</summary>
    public static FrameworkElement Spinner(JzEnv env, double size = 14)
    {
        // The ring is active from creation. Callers hide it by removing it.
        ProgressRing ring = new() { IsActive = true, Width = size, Height = size };
        ring.Foreground = env.Theme.FgMuted;
        ring.VerticalAlignment = VerticalAlignment.Center;
        return ring;
    }
}
