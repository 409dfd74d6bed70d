/*
 * Pressable wraps arbitrary content in a Grid painted with the shared transparent brush, so the
 * whole rectangle receives pointer input. It tracks hover from pointer events and sends both taps
 * and Enter/Space to one optional click callback. The enabled flag is fixed at construction.
 * CursorGrid is a Grid that shows a given system cursor shape while the pointer is over it.
 */
using ZalvaBex.Theme;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace ZalvaBex.UI.Components;

/// <summary>All-enclosing hit-test control over arbitrary content. A bare Grid stops
/// receiving pointer events once its background is null; Background = Transparent keeps
/// the full rect hittable while painting nothing.</summary>
public sealed class Pressable : Grid
{
    private bool _hovered;

    public Pressable(UIElement content, Action? onClick, Action<Pressable, bool>? onHover = null, bool enabled = true)
    {
        Children.Add(content);
        Background = JzTheme.HitTestTransparent;
        IsEnabledState = enabled;
        // The control is only reachable by keyboard when it is enabled and has something to click.
        IsTabStop = enabled && onClick is not null;
        UseSystemFocusVisuals = true;
        PointerEntered += (_, _) => { _hovered = true; onHover?.Invoke(this, true); };
        PointerExited += (_, _) => { _hovered = false; onHover?.Invoke(this, false); };
        // A canceled pointer also clears hover, so a lost pointer does not leave the control stuck
        // in its hovered look.
        PointerCanceled += (_, _) => { _hovered = false; onHover?.Invoke(this, false); };
        Tapped += (_, e) =>
        {
            if (!IsEnabledState || onClick is null) return;
            // Marking the tap handled keeps ancestor Tapped handlers from firing for the same tap.
            e.Handled = true;
            onClick();
        };
        KeyDown += (_, e) =>
        {
            if (!IsEnabledState || onClick is null) return;
            if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
            {
                e.Handled = true;
                onClick();
            }
        };
    }

    /// <summary>
    /// There is no setter, so changing the enabled state means building a new Pressable.
    /// </summary>
    public bool IsEnabledState { get; }
    public bool IsHovered => _hovered;
}

public sealed class CursorGrid : Grid
{
    /// <summary>
    /// ProtectedCursor is protected in WinUI, which is why setting a cursor takes a subclass.
    /// </summary>
    public CursorGrid(InputSystemCursorShape shape) => ProtectedCursor = InputSystemCursor.Create(shape);
}
