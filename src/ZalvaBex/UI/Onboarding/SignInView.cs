/*
 * Builds the full-window sign-in screen: a grid whose top row is a transparent drag strip and
 * whose lower row centres the brand, the title, any banners and one action card. Build reads the
 * coordinator's AuthState and BannerMessage when it is called. An Expired state adds a warning
 * banner, a pending message adds a dismissible banner, and a SigningIn state replaces the
 * clickable option card with a waiting card. The option card starts browser sign-in through
 * ctx.Run. The waiting card offers cancel and, when a fallback URL exists, opening or copying it.
 */
using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZalvaBex.UI.Onboarding;

/// <summary>
/// 登录页 —— CENTRE:简洁 centre 品牌页。品牌图标 + 欢迎 + 单一的
/// Caldano 登录选项卡;点选卡 → 打开浏览器登录(<see cref="AppCoordinator.StartCaldanoSignInAsync"/>)
/// → 等待卡(可取消,附备用链接)。全部走 JzEnv/Theme token。
/// </summary>
public static class SignInView
{
    /// <summary>
    /// Marks this view's drag strip so that a later Build can find its earlier strip in the shared
    /// drag-region list and replace it.
    /// </summary>
    private const string DragTag = "signin-drag";

    /// <summary>构建登录页根视图(全屏,顶部标题栏区可拖拽)。</summary>
    public static FrameworkElement Build(ShellContext ctx)
    {
        var coord = ctx.C;
        var env = ctx.Env;
        var t = env.Theme;

        var subtitle = Ui.Text(env.T("auth_subtitle"), t.Type.Ui, t.FgMuted, maxLines: 0, align: TextAlignment.Center);
        subtitle.MaxWidth = t.Layout.SignInCardWidth;
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Ui.Text(env.T("auth_title"), t.Type.HeroTitle, t.FgPrimary, maxLines: 1, align: TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var brand = Dorvorix.BrandMark(env, t.Layout.BrandMarkLarge);
        brand.HorizontalAlignment = HorizontalAlignment.Center;

        var stack = Ui.V(t.Spacing.Xxl,
            brand,
            Ui.V(t.Spacing.Sm, title, subtitle));

        // An Expired state with a null Reason falls back to the localized expiry text; this banner
        // can appear together with the coordinator banner below it.
        if (coord.AuthState is AuthState.Expired expired)
        {
            var banner = Dorvorix.Banner(env,
                expired.Reason ?? env.T("auth_expiredBanner"),
                BannerTone.Warning);
            banner.MaxWidth = t.Layout.SignInCardWidth;
            stack.Children.Add(banner);
        }
        if (coord.BannerMessage is { } bannerMsg)
        {
            // Passing the close label and DismissBanner lets the user clear the coordinator's
            // message from this screen.
            var banner = Dorvorix.Banner(env, bannerMsg, coord.BannerTone, env.T("common_close"), coord.DismissBanner);
            banner.MaxWidth = t.Layout.SignInCardWidth;
            stack.Children.Add(banner);
        }

        // Only SigningIn shows the waiting card; every other state, Expired included, shows the
        // option card so sign-in can be started again.
        stack.Children.Add(coord.AuthState is AuthState.SigningIn signIn
            ? WaitingCard(ctx, signIn.FallbackAuthorizeUrl)
            : OptionCard(ctx));
        stack.Padding = Ui.Pad(t.Spacing.Hero);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;

        var root = new Grid { Background = t.BgCanvas };
        // Row 0 matches the shell header height so the drag strip sits where a title bar would be,
        // and row 1 takes the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(t.Layout.HeaderHeight) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The trailing margin keeps the strip off the window caption buttons so that they still
        // receive clicks.
        var dragRegion = new Border
        {
            Background = t.Transparent,
            Margin = new Thickness(0, 0, t.Layout.WindowsCaptionTrailingClearance, 0),
        };
        // Removing entries carrying this tag before adding the new strip leaves one strip from
        // this view in ctx.DragRegions however many times Build runs; without it, borders from
        // discarded trees would pile up.
        ctx.DragRegions.RemoveAll(e => e.Tag as string == DragTag);
        dragRegion.Tag = DragTag;
        ctx.DragRegions.Add(dragRegion);
        root.Children.Add(dragRegion);

        // The stack goes in row 1, while dragRegion stays in the default row 0.
        Grid.SetRow(stack, 1);
        root.Children.Add(stack);
        return root;
    }

    private static FrameworkElement OptionCard(ShellContext ctx)
    {
        var env = ctx.Env;
        var t = env.Theme;

        var text = Ui.V(t.Spacing.Xxs,
            Ui.Text(env.T("auth_signInCaldano"), t.Type.NavActive, t.ActionPrimaryFg, maxLines: 1, align: TextAlignment.Left),
            Ui.Text(env.T("auth_signInCaldanoDesc"), t.Type.Caption, t.ActionPrimaryFgSoft, maxLines: 2, align: TextAlignment.Left));

        var row = Ui.Row(t.Spacing.Lg,
            Ui.Icon("\uE77B", t.Type.PageTitle with { Family = JzTheme.IconFamily }, t.ActionPrimaryFg),
            text,
            Ui.Icon("\uE72A", t.Type.Icon, t.ActionPrimaryFg));

        var card = new Border
        {
            Child = row,
            Width = t.Layout.SignInCardWidth,
            Padding = Ui.Pad(t.Spacing.Xl, t.Spacing.Lg),
            CornerRadius = new CornerRadius(t.Radii.Xl),
            Background = t.ActionPrimaryBg,
        };

        // A click runs StartCaldanoSignInAsync through ctx.Run, and the hover callback swaps the
        // card between its hover and normal backgrounds.
        var pressable = new Pressable(card,
            () => ctx.Run(ctx.C.StartCaldanoSignInAsync),
            (_, hovered) => card.Background = hovered ? t.ActionPrimaryHoverBg : t.ActionPrimaryBg,
            true)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Ui.Tooltip(pressable, env.T("auth_signInCaldano"));
        return pressable;
    }

    private static FrameworkElement WaitingCard(ShellContext ctx, string? fallbackUrl)
    {
        var env = ctx.Env;
        var t = env.Theme;

        var spinner = Dorvorix.Spinner(env, 28);
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Ui.Text(env.T("auth_waitingTitle"), t.Type.NavActive, t.FgPrimary, maxLines: 1, align: TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var desc = Ui.Text(env.T("auth_waitingDesc"), t.Type.Caption, t.FgMuted, maxLines: 1, align: TextAlignment.Center);
        desc.HorizontalAlignment = HorizontalAlignment.Center;

        var card = Ui.V(t.Spacing.Lg,
            spinner,
            Ui.V(t.Spacing.Xs, title, desc));

        // The fallback block appears only when the coordinator supplied a URL; the link is
        // selectable and trimmed to two lines so that it can be copied by hand.
        if (fallbackUrl != null)
        {
            var link = Ui.Text(fallbackUrl, t.Type.Code, t.FgPrimary, maxLines: 2, align: TextAlignment.Left);
            link.IsTextSelectionEnabled = true;
            link.TextTrimming = TextTrimming.CharacterEllipsis;

            var fallback = Ui.V(t.Spacing.Sm,
                Ui.Text(env.T("auth_fallbackLinkLabel"), t.Type.Caption, t.FgMuted, maxLines: 0, align: TextAlignment.Left),
                Ui.Box(link, t.BgCodeBlock, t.Radii.Md, Ui.Pad(t.Spacing.Md), null, 1),
                Ui.H(t.Spacing.Md,
                    Dorvorix.Button(env, env.T("auth_openBrowser"), "\uE774", JzButtonVariant.Primary,
                        () => PathOpener.OpenWebUrl(fallbackUrl)),
                    Dorvorix.Button(env, env.T("auth_copyLink"), "\uE8C8", JzButtonVariant.Secondary,
                        () => Ui.CopyToClipboard(fallbackUrl))));
            card.Children.Add(Ui.Box(fallback, t.BgSurface, t.Radii.Lg, Ui.Pad(t.Spacing.Lg), null, 1));
        }

        // Cancel is shown whether or not a fallback URL exists and hands the click straight to
        // CancelSignIn.
        var cancel = Dorvorix.Button(env, env.T("common_cancel"), null, JzButtonVariant.Secondary,
            ctx.C.CancelSignIn);
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        card.Children.Add(cancel);

        // Adds Xxl spacing to the sign-in card width, so the waiting card is wider than the option
        // card.
        card.Width = t.Layout.SignInCardWidth + t.Spacing.Xxl;
        return card;
    }
}
