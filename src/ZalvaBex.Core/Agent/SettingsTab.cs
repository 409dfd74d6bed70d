/*
 * Settings tabs, plus the scope of instructions: project or global.
 */
namespace ZalvaBex.Agent;

public enum SettingsTab
{
    General,
    Billing,
    Skills,
    Instructions,
    Diagnostics,
    Account
}

public enum InstructionsScope { Project, Global }
