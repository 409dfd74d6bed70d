using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace ZalvaBex.Theme;

/// Immutable font description: size, weight, family, line height and tabular-figure flag.
 public sealed record JzFont(double Size, FontWeight Weight, FontFamily Family, double LineHeight, bool Tabular = false);
