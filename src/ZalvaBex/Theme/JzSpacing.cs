/*
 * Builds the spacing scale from a design-token document, passing each key and its fallback to
 * Space and storing the result in a get-only property. The fallbacks rise in step with the names,
 * from 2 for Xxs to 32 for Hero.
 */
namespace ZalvaBex.Theme;

public sealed class JzSpacing
{
    public JzSpacing(DesignTokensDocument d)
    {
        Xxs = d.Space("xxs", 2);
        Xs = d.Space("xs", 4);
        Sm = d.Space("sm", 6);
        Md = d.Space("md", 8);
        // MdPlus falls between Md (fallback 8) and Lg (fallback 12), with a fallback of 10.
        MdPlus = d.Space("mdPlus", 10);
        Lg = d.Space("lg", 12);
        Xl = d.Space("xl", 16);
        Xxl = d.Space("xxl", 20);
        Section = d.Space("section", 24);
        Hero = d.Space("hero", 32);
    }

    public double Xxs { get; }
    public double Xs { get; }
    public double Sm { get; }
    public double Md { get; }
    public double MdPlus { get; }
    public double Lg { get; }
    public double Xl { get; }
    public double Xxl { get; }
    public double Section { get; }
    public double Hero { get; }
}
