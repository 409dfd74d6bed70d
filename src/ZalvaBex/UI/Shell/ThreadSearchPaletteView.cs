/*
 * Builds a floating search palette for threads: a text box pushes each edit into the controller's
 * search query, and a result list is rebuilt from the controller's FilteredThreads. The
 * constructor calls Render once, and Render clears and refills the list each time it is called.
 * Enter, a row press and Escape all go through the controller. Opening a thread closes the palette
 * first and then selects the thread through the context's Run.
 */
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using static ZalvaBex.UI.Components.Ui;

namespace ZalvaBex.UI.Shell;

public sealed class ThreadSearchPaletteView
{
    /// <summary>
    /// Shared context that supplies the controller, the environment and the async runner.
    /// </summary>
    private readonly ShellContext _ctx;
    private readonly Border _card;
    private readonly StackPanel _results;

    public ThreadSearchPaletteView(ShellContext ctx)
    {
        _ctx = ctx;
        var c = ctx.C;
        var env = ctx.Env;
        var th = env.Theme;

        var input = PlainTextBox(th, th.Type.Nav, env.T("sidebar_searchThreads"), c.SearchQuery);
        // Every keystroke updates the query; the list itself changes only when Render is called.
        input.TextChanged += (_, _) => c.SetSearchQuery(input.Text);
        input.KeyDown += (_, e) =>
        {
            // Escape is marked handled so that the key goes no further after the palette closes.
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                c.CloseSearchPalette();
            }
            else if (e.Key == VirtualKey.Enter)
            {
                // Enter opens the top match, which is also the first visible row. If nothing
                // matches, the key is left unhandled.
                var first = c.FilteredThreads.FirstOrDefault();
                if (first is not null)
                {
                    e.Handled = true;
                    Open(first);
                }
            }
        };
        // Focus is set on Loaded because the box cannot take focus before it is in the visual
        // tree.
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);

        var head = Row(th.Spacing.Md,
            Icon("\uE721", th.Type.Icon, th.FgMuted),
            input,
            Dorvorix.Button(env, null, "\uE711", JzButtonVariant.Icon, c.CloseSearchPalette,
                env.T("common_close")));
        head.Padding = Pad(th.Spacing.Lg, th.Spacing.Sm, th.Spacing.Sm, th.Spacing.Sm);

        _results = V(th.Spacing.Xxs);
        var scroll = Scroll(_results);
        // Caps the list height so that long result sets scroll inside the card.
        scroll.MaxHeight = 360;
        scroll.Padding = Pad(th.Spacing.Sm, 0, th.Spacing.Sm, th.Spacing.Sm);

        var card = new Border
        {
            Child = V(0, head, scroll),
            Width = th.Layout.SearchPaletteWidth,
            CornerRadius = new CornerRadius(th.Radii.Xl),
            Background = th.BgElevated,
            BorderBrush = th.BorderDefault,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, th.Layout.SearchPaletteTop, 0, 0),
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32),
        };
        // Kept so that Root can expose the whole card as the palette's element.
        _card = card;
        // Taps inside the card don't bubble further up.
        card.Tapped += (_, e) => e.Handled = true;

        Render();
    }

    public FrameworkElement Root => _card;

    public void Render()
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        var th = env.Theme;
        // Every call rebuilds from scratch, so rows from an earlier query never linger.
        _results.Children.Clear();

        var records = c.FilteredThreads;
        if (records.Count == 0)
        {
            var empty = Text(env.T("search_paletteEmpty"), th.Type.Ui, th.FgMuted, 1, TextAlignment.Left);
            empty.Margin = Pad(th.Spacing.Lg, th.Spacing.Md);
            _results.Children.Add(empty);
            return;
        }

        // At most 50 rows are built, even when FilteredThreads holds more.
        foreach (var thread in records.Take(50))
        {
            var title = c.TitleFor(thread);
            // An empty title falls back to the localized untitled label, so the row and its
            // automation name are never blank.
            if (title.Length == 0) title = env.T("header_untitledThread");
            var titleLine = Text(title, th.Type.UiMedium, th.FgPrimary, 1, TextAlignment.Left);

            UIElement? projectLabel = null;
            var project = c.ProjectFolderFor(thread);
            if (project != null)
                projectLabel = H(th.Spacing.Xxs,
                    Icon("\uE8B7", th.Type.IconMicro, th.FgMuted),
                    Text(c.ProjectDisplayName(project), th.Type.Caption, th.FgMuted, 1, TextAlignment.Left));

            // A thread in an active run state shows its state indicator. Otherwise it shows a
            // relative time from UpdatedAt, or from CreatedAt when UpdatedAt is null.
            var trailing = Dorvorix.IsActiveState(c.RunStateFor(thread))
                ? Dorvorix.RowStateIndicator(env, c.RunStateFor(thread))
                : Text(env.Loc.RelativeTime(thread.UpdatedAt ?? thread.CreatedAt), th.Type.Micro, th.FgMuted, 1,
                    TextAlignment.Left);

            var content = Row(th.Spacing.Md, Icon("\uE8BD", th.Type.Icon, th.FgMuted),
                H(th.Spacing.Md, titleLine, projectLabel), trailing);
            var box = Box(content, th.Transparent, th.Radii.Md, Pad(th.Spacing.MdPlus, th.Spacing.Md),
                stroke: null, strokeThickness: 1);
            var captured = thread;
            // The row's press opens this thread, and hover swaps the box background between the
            // hover and transparent brushes.
            var row = new Pressable(box, () => Open(captured),
                (_, hover) => box.Background = hover ? th.BgHover : th.Transparent);
            // Screen readers announce the same title the row displays.
            AutomationProperties.SetName(row, title);
            _results.Children.Add(row);
        }
    }

    private void Open(ThreadSummaryRecord thread)
    {
        var c = _ctx.C;
        // The palette closes before the selection starts, so it does not stay open while the
        // thread loads.
        c.CloseSearchPalette();
        _ctx.Run(() => c.SelectThreadAsync(thread));
    }
}
