/*
 * Loads corner-radius tokens from a design-token document, each with its own fallback, and exposes
 * them as immutable doubles. Pill is fixed at 999 rather than read from a token. All turns one
 * radius into a uniform CornerRadius.
 */
using Microsoft.UI.Xaml;

namespace ZalvaBex.Theme;

public sealed class JzRadii
{
    public JzRadii(DesignTokensDocument d)
    {
        Xs = d.Radius("xs", 4);
        Sm = d.Radius("sm", 6);
        Md = d.Radius("md", 8);
        Lg = d.Radius("lg", 10);
        Xl = d.Radius("xl", 14);
        Bubble = d.Radius("bubble", 24);
        Composer = d.Radius("composer", 26);
        Pill = 999;
    }

    public double Xs { get; }
    public double Sm { get; }
    public double Md { get; }
    public double Lg { get; }
    public double Xl { get; }
    public double Bubble { get; }
    public double Composer { get; }
    public double Pill { get; }

    public static CornerRadius All(double r) => new(r);
}
