/*
 * Bit flags for app areas, so several can be combined in one value.
 */
namespace ZalvaBex.Agent;

[Flags]
public enum ChangeArea
{
    None = 0,
    Auth = 1 << 0,
    Threads = 1 << 1,
    Session = 1 << 2,
    Composer = 1 << 3,
    Inspector = 1 << 4,
    Settings = 1 << 5,
    Appearance = 1 << 6,
    Banner = 1 << 7,
    Daemon = 1 << 8,
    MediaViewer = 1 << 9,
    /// <summary>
    /// All is the OR of every flag above, so a new flag needs adding here too.
    /// </summary>
    All = Auth | Threads | Session | Composer | Inspector | Settings | Appearance | Banner | Daemon | MediaViewer,
}
