/*
 * Holds an inline composer trigger's kind, query text and start index.
 */
using ZalvaBex.Protocol;

namespace ZalvaBex.Agent;

public sealed record ComposerInlineTrigger(
    ComposerTriggerKind Kind,
    string              Query,
    int                 Start);
