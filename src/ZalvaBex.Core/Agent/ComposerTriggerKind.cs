/*
 * Two kinds of composer trigger: slash and mention.
 */
namespace ZalvaBex.Agent;

public enum ComposerTriggerKind
{
    Slash,
    Mention,
}
