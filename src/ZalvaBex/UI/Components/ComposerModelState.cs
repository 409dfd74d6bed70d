using ZalvaBex.Protocol;
using Microsoft.UI.Xaml.Controls;

namespace ZalvaBex.UI.Components;

/// <summary>State of the model and reasoning-effort selector above the composer.</summary>
public sealed record ComposerModelState(
    IReadOnlyList<AppModelInfo> Models,
    string SelectedModel,
    string SelectedEffort,
    Func<string, IReadOnlyList<string>> EffortsFor);
