/*
 * Tabs of the inspector panel: changes, files and terminal.
 */
namespace ZalvaBex.Agent;

public enum InspectorTab
{
    Changes,
    Files,
    Terminal,
}
