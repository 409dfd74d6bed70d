using System.Diagnostics;

namespace ZalvaBex.UI.Components;

/// <summary>
/// Opt-in timing of named render blocks, so the perf snapshot reports how long
/// each block took in total and how often it ran.
///
/// <para>Off by default and a no-op in that state, so it can stay in shipping
/// paths. <see cref="Enabled"/> is read on every <see cref="Time"/> call.</para>
/// </summary>
public static class RenderProbe
{
    public static bool Enabled { get; set; }

    /// <summary>Totals accumulated since the last <see cref="TakeAndReset"/>.</summary>
    private static readonly Dictionary<string, (double Ms, int Count)> Totals = new();

    public readonly struct Scope : IDisposable
    {
        private readonly string? _name;
        private readonly long _start;

        public Scope(string? name)
        {
            _name = name;
            // A null name skips the timestamp read, so a disabled scope costs only the struct.
            _start = _name is null ? 0 : Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (_name is null) return;
            var ms = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            // Each scope adds its elapsed time and one count under its name; two scopes of 2 ms
            // and 3 ms give (5, 2).
            Totals[_name] = Totals.TryGetValue(_name, out var s) ? (s.Ms + ms, s.Count + 1) : (ms, 1);
        }
    }

    /// <summary>Times a block; disposes to a no-op when probing is off.</summary>
    public static Scope Time(string name) => new(Enabled ? name : null);

    public static Dictionary<string, (double Ms, int Count)> TakeAndReset()
    {
        // Copy before clearing, so the caller keeps the totals while new scopes start again from
        // zero.
        var snapshot = new Dictionary<string, (double Ms, int Count)>(Totals);
        Totals.Clear();
        return snapshot;
    }
}
